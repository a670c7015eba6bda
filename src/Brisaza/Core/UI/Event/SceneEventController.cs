/*
 * The game's autoload /root/EventController. Each frame it calls OnUpdate on every registered
 * listener, lower Priority first as with Godot's process priority; a listener without
 * IEventPriority counts as 0, and equal priorities run in the order they were added.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brisaza.Core.UI.Event;

/// <summary>
/// Calls the registered update listeners every frame.
/// </summary>
public partial class SceneEventController : Node
{
    private readonly List<IOnUpdateEvent> _updateListeners = new();

    /// <summary>
    /// Registers a listener to be updated every frame; one already registered stays as it is.
    /// </summary>
    /// <param name="listener">The listener.</param>
    public void AddUpdateEventListener(IOnUpdateEvent listener)
    {
        if (!_updateListeners.Contains(listener)) _updateListeners.Add(listener);
    }

    /// <summary>
    /// Stops updating a listener.
    /// </summary>
    /// <param name="listener">The listener.</param>
    public void RemoveUpdateEventListener(IOnUpdateEvent listener) => _updateListeners.Remove(listener);

    /// <summary>
    /// Calls every listener's OnUpdate in priority order.
    /// </summary>
    /// <param name="delta">Seconds since the last frame.</param>
    public override void _Process(double delta)
    {
        // OrderBy is stable and copies the list, so a listener may register another while it runs.
        foreach (var listener in _updateListeners.OrderBy(l => (l as IEventPriority)?.Priority ?? 0))
            listener.OnUpdate();
    }
}
