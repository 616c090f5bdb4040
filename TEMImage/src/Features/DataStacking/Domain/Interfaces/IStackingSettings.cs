/*
 * Exposes read-only stacking thresholds; the minimum relative error is nullable, so it can be
 * unset.
 */
namespace TEMImage.Features.DataStacking.Domain.Interfaces;

public interface IStackingSettings
{
    double MinDistanceThreshold { get; }
    int MinRawPerStation { get; }
    double? MinimumRelativeError { get; }
}
