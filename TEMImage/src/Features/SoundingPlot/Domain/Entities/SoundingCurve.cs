/*
 * Immutable holder for one sounding curve: per-gate times, DbDt values and optional Std, tagged
 * with source, moment, station key and label, plus optional filtering reasons and TxCurrent.
 */
using System.Collections.Generic;
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed class SoundingCurve
{
    /// <summary>
    /// Stores the lists by reference without copying them or checking that GateTimes, DbDt and Std
    /// have matching lengths; filtered and txCurrent default to null.
    /// </summary>
    public SoundingCurve(
        long curveId,
        SourceType source,
        string label,
        IReadOnlyList<double> gateTimes,
        IReadOnlyList<double> dbDt,
        IReadOnlyList<double?> std,
        MomentType moment,
        string stationKey,
        IReadOnlyList<FilteringReason>? filtered = null,
        double? txCurrent = null)
    {
        CurveId = curveId;
        Source = source;
        Label = label;
        GateTimes = gateTimes;
        DbDt = dbDt;
        Std = std;
        Moment = moment;
        StationKey = stationKey;
        Filtered = filtered;
        TxCurrent = txCurrent;
    }

    public long CurveId { get; }
    public SourceType Source { get; }
    public string Label { get; }
    public IReadOnlyList<double> GateTimes { get; }
    public IReadOnlyList<double> DbDt { get; }
    public IReadOnlyList<double?> Std { get; }
    public MomentType Moment { get; }
    public string StationKey { get; }
    public IReadOnlyList<FilteringReason>? Filtered { get; }
    public double? TxCurrent { get; }
}
