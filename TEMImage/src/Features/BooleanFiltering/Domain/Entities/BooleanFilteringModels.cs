/*
 * Defines the point records that the boolean-filtering repository reads and writes, along with the
 * settings and result counts for raw-stack filtering. SavableRawFilterPoint adds a database id to
 * FilterPoint, which holds the measurement values. SavableFilterPoint has only an id, a station
 * flag and the reasons, enough to write flags back. The two classes at the end hold filter
 * thresholds with their enable flags, and per-filter counts, and each prints them on one line.
 */
using System.Collections.Generic;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Domain.Entities;

public sealed record SavableRawFilterPoint : FilterPoint, ISavableFilterPoint
{
    public required long DataId { get; init; }
    public bool IsStation => false; // Initialized here to avoid being required in construction
}

public sealed record SavableFilterPoint : ISavableFilterPoint
{
    public required long DataId { get; init; }
    /// <summary>
    /// Defaults to a raw point, so station points must set this to true explicitly.
    /// </summary>
    public bool IsStation { get; init; } = false;
    public required List<FilteringReason> FilterReason { get; init; }
}

/// <summary>
/// Each filter has its own min/max bounds or spike settings, plus a flag that turns it on or off.
/// </summary>
public class RawStackFilterParameters
{
    public double TxCurrentMin { get; set; }
    public double TxCurrentMax { get; set; }
    public double DbDtMin { get; set; }
    public double DbDtMax { get; set; }
    public double SpikeFilterThreshold { get; set; }
    public int SpikeFilterWindowSize { get; set; }
    public int SpikeFilterOverlap { get; set; }

    public bool EnableSpikeFilter { get; set; }
    public bool EnableTxCurrentFilter { get; set; }
    public bool EnableDbDtFilter { get; set; }

    public override string ToString()
        => $"TxCurrent:[{TxCurrentMin},{TxCurrentMax}] dB/dt:[{DbDtMin},{DbDtMax}] Spike(thr={SpikeFilterThreshold},win={SpikeFilterWindowSize},ovr={SpikeFilterOverlap}) Enabled(Tx={EnableTxCurrentFilter},dBdt={EnableDbDtFilter},Spike={EnableSpikeFilter})";
}

/// <summary>
/// Holds one count for each filter and totals before and after filtering; the counts are plain
/// settable values and are never checked against each other.
/// </summary>
public class RawStackFilterSummary
{
    public int TotalRawStacks { get; set; }
    public int FilteredByTxCurrent { get; set; }
    public int FilteredByDbDt { get; set; }
    public int FilteredBySpike { get; set; }
    public int RemainingInUse { get; set; }

    public override string ToString()
        => $"Total={TotalRawStacks} Tx={FilteredByTxCurrent} dBdt={FilteredByDbDt} Spike={FilteredBySpike} Remaining={RemainingInUse}";
}
