namespace Brisaza.Core.UI.Event;

/// <summary>
/// Something that SceneEventController updates every frame.
/// </summary>
public interface IOnUpdateEvent
{
    /// <summary>Called once a frame.</summary>
    void OnUpdate();
}
