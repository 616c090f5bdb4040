using TEMImage.Shared.Types;

namespace TEMImage.Shared.Calculations;

/// <summary>
/// Auto-bins a distance range into fixed-length sections.
/// </summary>
public static class SectionBinning
{
    public const double DefaultSectionLengthMeters = 500.0;

    /// <summary>
    /// Bins a distance range into fixed-length sections.
    /// </summary>
    /// <param name="min">Minimum distance in meters</param>
    /// <param name="max">Maximum distance in meters</param>
    /// <param name="distance">Distance threshold for each section</param>
    public static IReadOnlyList<PlotSection> Bin(double min, double max, double distance)
    {
        var res = new List<PlotSection>();
        if (distance <= 0) return res;

        // The start is floored to a whole metre. The last section may run past max. If max <=
        // floor(min), the list is empty. Example: 12.7 to 1100 with a length of 500 gives 12–512,
        // 512–1012 and 1012–1512.
        for (double d = Math.Floor(min); d < max; d += distance)
            res.Add(new PlotSection(d, d + distance, null));

        return res;
    }

    /// <summary>
    /// Returns the section that Bin would put first, or null for a non-positive length.
    /// </summary>
    public static PlotSection? FirstSection(double min, double distance)
    {
        if (distance <= 0) return null;
        var d = Math.Floor(min);
        return new PlotSection(d, d + distance, null);
    }
}
