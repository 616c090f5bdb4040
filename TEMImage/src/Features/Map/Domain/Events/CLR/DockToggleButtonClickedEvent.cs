/*
 * Event arguments carrying one read-only docked flag, fixed when created.
 */
namespace TEMImage.Features.Map.Domain.Events.CLR;

public class DockToggleButtonClickedEvent : EventArgs
{
    public bool IsDocked { get; }

    public DockToggleButtonClickedEvent(bool isDocked)
    {
        IsDocked = isDocked;
    }
}
