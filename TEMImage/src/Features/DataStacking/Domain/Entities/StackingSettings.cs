/*
 * Holds two settable stacking limits: minimum raw points per station and a distance threshold.
 */
namespace TEMImage.Features.DataStacking.Domain.Entities;

public class StackingSettings
{
    public int MinRawPerStation { get; set; }
    public double MinDistanceThreshold { get; set; }
}
