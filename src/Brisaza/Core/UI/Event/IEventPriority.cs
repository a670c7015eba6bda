namespace Brisaza.Core.UI.Event;

/// <summary>
/// The order of a listener among the others: lower runs first.
/// </summary>
public interface IEventPriority
{
    /// <summary>The listener's priority; lower runs first.</summary>
    int Priority { get; }
}
