/*
 * Plays motions in the order they were started, each over the ones before it. Starting a motion
 * fades out every motion already playing over that motion's own FadeOutSeconds; once the time
 * reaches an entry's end it is applied one last time, so its last values land, and then dropped.
 * A motion with no end of its own (an expression, a looping motion) plays until a newer one has
 * faded it out or StopAllMotions drops it.
 */
using System.Collections.Generic;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Plays motions on a model and fades out the older ones when a newer one starts.
/// </summary>
public class CubismMotionQueueManager
{
    private readonly List<CubismMotionQueueEntry> _entries = [];

    /// <summary>
    /// Starts a motion and fades out the motions already playing.
    /// </summary>
    /// <param name="motion">The motion to play.</param>
    /// <param name="autoDelete">Kept for the callers: a finished motion is dropped either way, and
    /// nothing needs freeing in a managed runtime.</param>
    /// <param name="userTimeSeconds">Current time in seconds.</param>
    public void StartMotion(ACubismMotion motion, bool autoDelete, float userTimeSeconds)
    {
        foreach (var entry in _entries)
        {
            entry.StartFadeOut(entry.Motion.FadeOutSeconds, userTimeSeconds);
        }

        _entries.Add(new CubismMotionQueueEntry(motion, userTimeSeconds));
    }

    /// <summary>
    /// Applies every playing motion to the model, oldest first, and drops the finished ones.
    /// </summary>
    /// <param name="model">The Cubism model to be updated.</param>
    /// <param name="userTimeSeconds">Current time in seconds.</param>
    public void DoUpdateMotion(CubismNativeModel model, float userTimeSeconds)
    {
        foreach (var entry in _entries)
        {
            entry.Motion.UpdateParameters(model, entry, userTimeSeconds);
        }

        _entries.RemoveAll(entry => entry.EndTime >= 0f && userTimeSeconds >= entry.EndTime);
    }

    /// <summary>
    /// Stops and drops every motion.
    /// </summary>
    public void StopAllMotions() => _entries.Clear();
}
