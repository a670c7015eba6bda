namespace Brisaza.Core.Utils;

/// <summary>
/// How serious a logged message is.
/// </summary>
public enum LogLevel
{
    /// <summary>A plain message.</summary>
    Normal,
    /// <summary>Progress worth knowing.</summary>
    Info,
    /// <summary>Something went wrong but the work goes on.</summary>
    Warning,
    /// <summary>Something failed.</summary>
    Error
}
