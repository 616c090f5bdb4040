/*
 * Shares a plot cursor among subscribers and exposes the active plot section. That section is read
 * through a provider function that callers set and later clear by passing the provider in again.
 */
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.Plotting;

public interface ICursorSyncGroup
{
    SharedCursorState? GetCurrentCursor();
    PlotSection ActiveSection { get; }
    void SetActiveSectionProvider(Func<PlotSection> provider);
    void ClearActiveSectionProvider(Func<PlotSection> provider);
    IDisposable Subscribe(Guid subscriberId, Action<SharedCursorState> onCursor);
    void SetCursor(CursorIntent intent);
}
