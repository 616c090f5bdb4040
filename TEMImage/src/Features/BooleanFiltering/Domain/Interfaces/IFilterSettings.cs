/*
 * Declares read-only settings for each boolean filter and groups them by moment. IFilterSettings
 * holds one IFilterSettingsMoment for the high and one for the low moment, and each moment bundles
 * eight settings: Tx, Dbdt, Spike, Slope, Sign, Std, EnoughPoints and MinimumGates.
 */
namespace TEMImage.Features.BooleanFiltering.Domain.Interfaces;

public interface ITxFilterSettings
{
    bool Enabled { get; }
    double Tolerance { get; }
}

public interface IDbDtFilterSettings
{
    bool Enabled { get; }
    double Minimum { get; }
}

public interface ISpikeFilterSettings
{
    bool Enabled { get; }
    double Threshold { get; }
    int WindowSize { get; }
    int Overlap { get; }
}

public interface ISlopeFilterSettings
{
    bool Enabled { get; }
    double FromTime { get; }
    int BackStep { get; }
    double Threshold { get; }
}

public interface ISignFilterSettings
{
    bool Enabled { get; }
}

public interface IStdFilterSettings
{
    bool Enabled { get; }
    double FromTime { get; }
    double Maximum { get; }
}

/// <summary>
/// Unlike the other settings here, it has no Enabled flag, only a minimum point count.
/// </summary>
public interface IEnoughPointsFilterSettings
{
    int MinimumPoints { get; }
}

public interface IFilterSettingsMoment
{
    ITxFilterSettings Tx { get; }
    IDbDtFilterSettings Dbdt { get; }
    ISpikeFilterSettings Spike { get; }
    ISlopeFilterSettings Slope { get; }
    ISignFilterSettings Sign { get; }
    IStdFilterSettings Std { get; }
    IEnoughPointsFilterSettings EnoughPoints { get; }
    IMinimumGatesFilterSettings MinimumGates { get; }
}

public interface IFilterSettings
{
    IFilterSettingsMoment HighMoment { get; }
    IFilterSettingsMoment LowMoment { get; }
}
