/*
 * Immutable value records for sharing an axis view: an intent carries its sender's id, a sharing
 * mode, two min–max ranges and a project-and-section load identity.
 */
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.Plotting
{
    public readonly record struct AxisLoadIdentity(
        int ProjectId,
        PlotSection Section);

    /// <summary>
    /// Record struct equality compares every field, so two intents differing only in IsGesture are
    /// unequal.
    /// </summary>
    public readonly record struct AxisViewIntent(
        Guid SourceId,
        XSharedAxisMode Mode,
        double Min,
        double Max,
        double WorldMin,
        double WorldMax,
        AxisLoadIdentity LoadIdentity,
        bool IsGesture = false);
}
