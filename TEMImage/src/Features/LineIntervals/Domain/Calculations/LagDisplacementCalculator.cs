using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.LineIntervals.Domain.Calculations;

/// <summary>
/// How far each lag-corrected position lies from the raw GPS fix it was derived from, both in the
/// project's UTM zone. Driving straight this is the lag distance; in a turn it shrinks.
/// </summary>
public static class LagDisplacementCalculator
{
    /// <returns>One displacement per point; null where the point has no raw fix.</returns>
    public static double?[] Calculate(IReadOnlyList<TrackPoint> points, int epsg)
    {
        var toUtm = new CoordinateTransform(CoordinateTransform.LatLng, CoordinateTransform.EPSG(epsg));
        var displacements = new double?[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            if (points[i].RawLat is not { } lat || points[i].RawLon is not { } lon)
                continue;
            var (x, y) = toUtm.Transform(lon, lat);
            displacements[i] = UtmCalculations.Distance(points[i].UtmX, points[i].UtmY, x, y);
        }
        return displacements;
    }
}
