/*
 * Lets plots share an x-axis view: SetView publishes an intent, subscribers receive views, and the
 * current view is read per mode.
 */
using TEMImage.Shared.Events.Events.Plotting;

namespace TEMImage.Shared.Contracts.Plotting;

public interface IAxisSyncGroup
{
    SharedAxisView? GetCurrentView(XSharedAxisMode mode);
    IDisposable Subscribe(Guid subscriberId, Action<SharedAxisView> onView);
    void SetView(AxisViewIntent intent);
}
