namespace TEMImage.Features.DataStacking.Domain.Calculations;

/// <summary>
/// Raises the std of the gates around the first sign change of dB/dt to fixed floors.
/// Mutates <paramref name="std"/> in place; gates that already exceed their floor are left alone.
/// </summary>
public static class SignReversalStdInflation
{
    private const double SignTolerance = 1e-18;
    /// <summary>
    /// Floor by distance from the change gate: offset 0 gets 0.20, offsets ±1 get 0.15, down to ±4
    /// at 0.05.
    /// </summary>
    private static readonly double[] Floors = { 0.20, 0.15, 0.10, 0.07, 0.05 };

    public static void Apply(IReadOnlyList<float> dBdt, IList<float> std)
    {
        // Null or empty input leaves std untouched.
        if (dBdt is null || std is null || dBdt.Count == 0 || std.Count == 0)
            return;

        var changeIndex = FindFirstSignChangeIndex(dBdt);
        if (changeIndex is not { } center)
            return;

        // Offset 0 is applied once; later offsets raise both sides, so up to nine gates change.
        // With center 2, gates 2, 1, 3, 0, 4 through 6 are raised, and indices below 0 are
        // skipped.
        for (var offset = 0; offset < Floors.Length; offset++)
        {
            FloorAt(std, center - offset, Floors[offset]);
            if (offset > 0)
                FloorAt(std, center + offset, Floors[offset]);
        }
    }

    // Walk forward, recording the first non-zero sample. The first later non-zero sample
    // with the opposite sign gives us the change location.
    private static int? FindFirstSignChangeIndex(IReadOnlyList<float> values)
    {
        // Zero and near-zero samples are skipped, so a run of tiny values before or between signs
        // never counts as a change.
        var firstSign = 0;
        for (var i = 0; i < values.Count; i++)
        {
            var sign = SignWithTolerance(values[i]);
            if (sign == 0) continue;

            if (firstSign == 0)
            {
                firstSign = sign;
                continue;
            }

            if (sign != firstSign)
                return i;
        }
        return null;
    }

    private static int SignWithTolerance(float value)
    {
        // NaN and infinity count as no sign.
        if (!float.IsFinite(value) || Math.Abs(value) <= SignTolerance)
            return 0;
        return value > 0 ? 1 : -1;
    }

    private static void FloorAt(IList<float> std, int index, double floor)
    {
        if (index < 0 || index >= std.Count) return;
        var existing = std[index];
        // A non-finite or negative existing std is treated as 0, so it is always replaced by the
        // floor.
        if (!float.IsFinite(existing) || existing < 0)
            existing = 0;
        if (existing < floor)
            std[index] = (float)floor;
    }
}
