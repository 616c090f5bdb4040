/*
 * Computes the median of float or double values, averaging the two middle values when the count is
 * even and returning 0 for empty input.
 */
using TEMImage.Shared.Extensions;
namespace TEMImage.Shared.Calculations;

public static class Statistics
{
    public static double Median(IReadOnlyList<float> arr)
    {
        if (arr.Count == 0) return 0;
        var sorted = arr.OrderBy(x => x).ToArray();
        var mid = sorted.Length / 2;
        // Example: sorted {1,2,3,4} gives mid 2, so 0.5*(2+3)=2.5; sorted {1,2,3} gives mid 1, so
        // 2.
        return (sorted.Length % 2 == 1) ? sorted[mid] : 0.5 * (sorted[mid - 1] + sorted[mid]);
    }

    public static double Median(IReadOnlyList<double> arr)
    {
        if (arr.Count == 0) return 0;
        var sorted = arr.OrderBy(x => x).ToArray();
        var mid = sorted.Length / 2;
        return (sorted.Length % 2 == 1) ? sorted[mid] : 0.5 * (sorted[mid - 1] + sorted[mid]);
    }

    public static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(x => x).ToArray();
        if (sorted.Length == 0) return 0;
        var mid = sorted.Length / 2;
        return (sorted.Length % 2 == 1) ? sorted[mid] : 0.5 * (sorted[mid - 1] + sorted[mid]);
    }
}
