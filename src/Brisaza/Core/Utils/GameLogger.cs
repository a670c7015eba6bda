/*
 * Writes one line per message, "[Level] [CATEGORY] message", to the engine's output: plain and
 * info lines through GD.Print, warnings through GD.PushWarning, errors through GD.PushError.
 */
using Godot;

namespace Brisaza.Core.Utils;

/// <summary>
/// The game's logger.
/// </summary>
public static class GameLogger
{
    /// <summary>
    /// Logs a message under a category at the given level.
    /// </summary>
    /// <param name="category">The part of the game the message comes from, e.g. "LIVE2D".</param>
    /// <param name="message">The message.</param>
    /// <param name="level">How serious it is.</param>
    public static void Log(string category, string message, LogLevel level)
    {
        string line = $"[{level}] [{category}] {message}";
        switch (level)
        {
            case LogLevel.Warning: GD.PushWarning(line); break;
            case LogLevel.Error: GD.PushError(line); break;
            default: GD.Print(line); break;
        }
    }
}
