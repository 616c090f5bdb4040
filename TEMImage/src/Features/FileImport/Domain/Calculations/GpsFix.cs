using STBReaderNET.STB;

namespace TEMImage.Features.FileImport.Domain.Calculations;

/// <summary>
/// Whether an .STB record's GPS fix is real: finite, non-zero coordinates
/// within the valid latitude and longitude ranges.
/// </summary>
public static class GpsFix
{
    // GPS times before this are fallback values, not real recording times.
    private static readonly DateTime EarliestRecordTime = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Whether <paramref name="gps"/> is present and carries a real fix.
    /// </summary>
    public static bool IsValid(GPS? gps) =>
        gps is not null && IsValid(gps.Latitude, gps.Longitude);

    /// <summary>
    /// Whether <paramref name="gps"/>'s own clock is a usable recording time,
    /// i.e. not before 2000-01-01 UTC. Positions are still read from the
    /// record: only the stamped time is checked.
    /// </summary>
    public static bool HasUsableTime(GPS gps) => gps.Time >= EarliestRecordTime;

    /// <summary>
    /// Whether a raw coordinate pair is a real fix. Public so the
    /// station-position correction (which has no <see cref="GPS"/> object)
    /// shares the exact same definition.
    /// </summary>
    public static bool IsValid(double latitude, double longitude) =>
        double.IsFinite(latitude) && double.IsFinite(longitude)
        && latitude != 0 && longitude != 0
        && Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180;
}
