using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Presentation.MetaData;

/// <summary>
/// Hover payload for a data point in the sounding/decay plot.
/// </summary>
public sealed record SoundingPointMetadata(
    long CurveId,
    SourceType Source,
    MomentType Moment,
    int GateIndex,
    double X,
    double Y,
    double RawValue,
    double? Std,
    FilteringReason FilterReason)
{
    /// <summary>True when the gate is filtered out.</summary>
    public bool IsFiltered => !FilterReason.IsEnabled();
}
