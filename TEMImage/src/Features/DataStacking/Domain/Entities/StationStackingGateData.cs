namespace TEMImage.Features.DataStacking.Domain.Entities;

/// <summary>
/// Per-gate stacked values for both moments, with timing and raw contribution counts.
/// </summary>
public class StationStackingGateData
{
    public int GateIndex { get; init; }
    public double CenterTime { get; init; }
    public double OpenTime { get; init; }
    public double CloseTime { get; init; }
    public double? LMMean { get; init; }
    public double? HMMean { get; init; }
    public double? LMStandardError { get; init; }
    public double? HMStandardError { get; init; }
    public bool InUse { get; init; }
    public double? AuxValue { get; init; }
    public int LMRawContributionCount { get; init; }
    public int HMRawContributionCount { get; init; }
    /// <summary>
    /// Sum over both moments, so a gate counted in either moment is non-zero.
    /// </summary>
    public int RawContributionCount => LMRawContributionCount + HMRawContributionCount;
    public int? GateShape { get; init; }
    public double? GateShapeParam1 { get; init; }
    /// <summary>
    /// Returns the effective dB/dt mean, preferring the moment specified by <paramref name="preferHighMoment"/>.
    /// Falls back to the other moment if the preferred one is null.
    /// </summary>
    public double GetDbDt(bool preferHighMoment = false)
    {
        // Falls back across moments and ends at 0 when both are null, so 0 can mean missing data
        // rather than a measured zero.
        if (!preferHighMoment)
        {
            return LMMean ?? HMMean ?? 0;
        }
        return HMMean ?? LMMean ?? 0;
    }
    /// <summary>
    /// Returns the effective standard error, preferring the moment specified by <paramref name="preferHighMoment"/>.
    /// Falls back to the other moment if the preferred one is null.
    /// </summary>
    public double GetStandardError(bool preferHighMoment = false)
    {
        // Same fallback order as GetDbDt; 0 is returned when neither moment has an error.
        if (!preferHighMoment)
        {
            return LMStandardError ?? HMStandardError ?? 0;
        }
        return HMStandardError ?? LMStandardError ?? 0;
    }
}
