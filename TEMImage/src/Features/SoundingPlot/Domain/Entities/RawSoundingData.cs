/*
 * Holds one raw sounding for a single moment: float dB/dt values and standard deviations per gate,
 * with an optional station link, per-gate filtering flags, physical station key and transmitter
 * current. ExecuteRawAsync widens the values to double and builds a label and key from RawDataId
 * when the optional fields are absent.
 */
using System;
using System.Collections.Generic;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed class RawSoundingData
{
    public RawSoundingData(long rawDataId, long? stationId, DateTime gpsTime, Shared.Types.MomentType moment, IReadOnlyList<float> dbDt, IReadOnlyList<float> std, IReadOnlyList<Shared.Types.FilteringReason>? filtered = null, string? physicalStationKey = null, double? txCurrent = null)
    {
        RawDataId = rawDataId;
        StationId = stationId;
        GpsTime = gpsTime;
        Moment = moment;
        DbDt = dbDt;
        Std = std;
        Filtered = filtered;
        PhysicalStationKey = physicalStationKey;
        TxCurrent = txCurrent;
    }

    public long RawDataId { get; }
    public long? StationId { get; }
    public DateTime GpsTime { get; }
    public Shared.Types.MomentType Moment { get; }
    public IReadOnlyList<float> DbDt { get; }
    public IReadOnlyList<float> Std { get; }
    /// <summary>
    /// May be null; ExecuteRawAsync passes it on to the curve as is.
    /// </summary>
    public IReadOnlyList<Shared.Types.FilteringReason>? Filtered { get; }
    public string? PhysicalStationKey { get; }
    public double? TxCurrent { get; }
}
