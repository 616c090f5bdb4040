namespace TEMImage.Shared.Calculations;

/// <summary>
/// Analyzes how a set of lat/lon positions fits UTM zones and gives the option to either
///choose a zone or reproject.
/// </summary>
public static class UtmZoneSpanAnalysis
{
    /// Distortion threshold above which a zone's scale error is rendered as a warning.
    public const double HighDistortionPpm = 500.0;

    /// <summary>
    /// Analyzes <paramref name="positions"/> (latitude, longitude pairs in decimal degrees) and
    /// reports the UTM zone span: which zones the points fall into, which fits best, and by how much.
    /// Returns <see cref="ZoneSpan.None"/> when nothing usable (finite, not (0,0)) is supplied.
    /// </summary>
    public static UtmZoneSpanAnalysis.ZoneSpan Analyze(IEnumerable<(double Latitude, double Longitude)> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);

        // (0,0) is treated as a missing fix and dropped, along with NaN and infinite coordinates.
        var valid = positions
            .Where(p => double.IsFinite(p.Latitude) && double.IsFinite(p.Longitude))
            .Where(p => p.Latitude != 0.0 || p.Longitude != 0.0)
            .ToList();

        if (valid.Count == 0)
            return ZoneSpan.None;

        var centroidLongitude = valid.Average(p => p.Longitude);
        var centroidLatitude = valid.Average(p => p.Latitude);
        // The hemisphere comes from the centroid, so every zone option shares it, even if points
        // lie on both sides of the equator.
        var isNorth = centroidLatitude >= 0.0;

        // One option per zone containing points. They are sorted so that the zone whose central
        // meridian is closest to the centroid comes first, with ties going to the larger point
        // count.
        var zones = valid
            .GroupBy(p => CoordinateTransform.UTMZoneFromLatLng(p.Latitude, p.Longitude).utmZone)
            .Select(g => (Zone: g.Key, Count: g.Count()))
            .Select(z =>
            {
                var centralMeridian = CentralMeridianOf(z.Zone);
                var offset = Math.Abs(centroidLongitude - centralMeridian);
                return new ZoneOption(
                    CoordinateTransform.EPSGFromUTMZone(z.Zone, isNorth),
                    z.Zone,
                    isNorth,
                    centralMeridian,
                    z.Count,
                    offset,
                    ScaleErrorPpm(centroidLatitude, offset));
            })
            .OrderBy(o => o.CentroidOffsetDegrees)
            .ThenByDescending(o => o.PointCount)
            .ToList();

        // zones always has at least one entry here, so zones[0] exists.
        return new ZoneSpan(
            SpansMultipleZones: zones.Count > 1,
            BestFit: zones[0],
            Zones: zones);
    }

    /// <summary>Central meridian, in degrees, for UTM zone <paramref name="zone"/>.</summary>
    public static double CentralMeridianOf(int zone) => (zone - 1) * 6.0 - 180.0 + 3.0;

    /// <summary>
    /// Estimated point scale error in parts-per-million relative to true scale, for <c>k0 = 0.9996</c>
    /// at the given latitude and offset from the zone's central meridian.
    /// </summary>
    public static double ScaleErrorPpm(double latitudeDegrees, double offsetDegrees)
    {
        // Spherical approximation with a radius of 6371 km. On the meridian the result is -400
        // ppm, and it becomes positive roughly 180 km east or west of it.
        var latitudeRadians = latitudeDegrees * Math.PI / 180.0;
        var dx = offsetDegrees * Math.PI / 180.0 * 6371000.0 * Math.Cos(latitudeRadians);
        // The divisor is treated as 2·R² for the scale-factor series k ≈ k0(1 + x²/2R²).
        var kApprox = 0.9996 * (1.0 + dx * dx / 8.1179282e13);
        return (kApprox - 1.0) * 1e6;
    }

    /// <summary>
    /// How one UTM zone fits a point set: the zone's EPSG code, the longitude offset of the
    /// data's centroid from the zone's central meridian, and the scale error at that offset.
    /// </summary>
    public sealed record ZoneOption(
        int Epsg,
        int Zone,
        bool IsNorth,
        double CentralMeridian,
        int PointCount,
        double CentroidOffsetDegrees,
        double ScaleErrorPpm)
    {
        /// <summary>Zone name, e.g. "UTM 7N".</summary>
        public string ZoneName => $"UTM {Zone}{(IsNorth ? "N" : "S")}";

        /// True when the scale error exceeds <see cref="HighDistortionPpm"/>.
        public bool IsHighDistortion => Math.Abs(ScaleErrorPpm) > HighDistortionPpm;
    }

    /// <summary>
    /// Result of analyzing a set of lat/lon positions against UTM zones.
    /// </summary>
    public sealed record ZoneSpan(
        bool SpansMultipleZones,
        UtmZoneSpanAnalysis.ZoneOption BestFit,
        IReadOnlyList<UtmZoneSpanAnalysis.ZoneOption> Zones)
    {
        /// <summary>Names of all zones the points fall into, best-fit first - for messages such as "Zones 7N, 8N".</summary>
        public string SpannedZonesText => string.Join(", ", Zones.Select(z => z.ZoneName));

        /// <summary>Span result for input with no usable (finite, not (0,0)) positions.</summary>
        public static ZoneSpan None { get; } = new(false, null!, Array.Empty<ZoneOption>());
    }
}
