/*
 * Holds the shared axis view copied from an AxisViewIntent and lets callers check whether an
 * incoming intent would change it.
 */
using TEMImage.Shared.Events.Events.Plotting;

namespace TEMImage.Shared.Contracts.Plotting;

/// <summary>Canonical world x-span plus its visible fraction view, not any widget's pixel view.</summary>
public readonly record struct SharedAxisView(Guid SourceId, XSharedAxisMode Mode, double Min, double Max,
    double WorldMin, double WorldMax, AxisLoadIdentity LoadIdentity)
{
    public static SharedAxisView FromIntent(in AxisViewIntent i) =>
        new(i.SourceId, i.Mode, i.Min, i.Max, i.WorldMin, i.WorldMax, i.LoadIdentity);

    /// <summary>
    /// Uses exact double equality and ignores SourceId, so the same view arriving from another
    /// source counts as unchanged.
    /// </summary>
    public bool SameAs(in AxisViewIntent intent) =>
        Mode == intent.Mode
        && LoadIdentity == intent.LoadIdentity
        && Min.Equals(intent.Min)
        && Max.Equals(intent.Max)
        && WorldMin.Equals(intent.WorldMin)
        && WorldMax.Equals(intent.WorldMax);
}
