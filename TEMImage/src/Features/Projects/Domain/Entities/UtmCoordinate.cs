/*
 * Immutable UTM position whose X, Y, Z, zone and hemisphere are each nullable, so any of them may
 * be unknown.
 */
namespace TEMImage.Features.Projects.Domain.Entities;

public class UtmCoordinate
{
    public double? X { get; }
    public double? Y { get; }
    public double? Z { get; }
    public int? Zone { get; }
    public bool? IsNorthHemisphere { get; }
    
    public UtmCoordinate(double? x, double? y, double? z, int? zone, bool? isNorthHemisphere)
    {
        X = x;
        Y = y;
        Z = z;
        Zone = zone;
        IsNorthHemisphere = isNorthHemisphere;
    }
}
