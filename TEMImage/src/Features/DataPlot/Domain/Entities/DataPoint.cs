using System;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Entities;

/// <summary>
/// Represents a single TEM data point with database metadata.
/// </summary>
public class DataPoint
{
    // Parametrized dbdt-call auto generated properties which are immutable after creation.
    public double dbdt { get; init; }
    public double? Std { get; init; }
    public bool IsFiltered { get; init; }
    public string FilterReason { get; init; }
    public FilteringReason FilterReasonFlags { get; init; }
    public MomentType Moment { get; init; }
    public double Distance { get; init; }
    public DateTimeOffset GpsTimestamp { get; init; }
    public int? StationIndex { get; init; }
    public long DatabaseId { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? UtmX { get; init; }
    public double? UtmY { get; init; }
    public int? StationNumber { get; init; }
    public long? LineId { get; init; }
    public long? ProjectId { get; init; }

    public DataPoint(
        long databaseId,
        double dbdt,
        double distance,
        DateTimeOffset gpsTimestamp,
        int? stationIndex = null,
        bool isFiltered = false,
        string filterReason = null,
        FilteringReason filterReasonFlags = FilteringReason.None,
        double? std = null,
        MomentType moment = MomentType.Low,
        double? latitude = null,
        double? longitude = null,
        int? stationNumber = null,
        long? lineId = null,
        long? projectId = null,
        double? utmX = null,
        double? utmY = null)
    {
        // Every init property is set here; objects built with the constructor keep their values
        // unless an object initializer sets them afterwards.
        this.dbdt = dbdt;
        this.Distance = distance;
        this.GpsTimestamp = gpsTimestamp;
        this.StationIndex = stationIndex;
        this.DatabaseId = databaseId;
        this.IsFiltered = isFiltered;
        this.FilterReason = filterReason;
        this.FilterReasonFlags = filterReasonFlags;
        this.Std = std;
        this.Moment = moment;
        this.Latitude = latitude;
        this.Longitude = longitude;
        this.UtmX = utmX;
        this.UtmY = utmY;
        this.StationNumber = stationNumber;
        this.LineId = lineId;
        this.ProjectId = projectId;
    }

    /// <summary>
    /// Returns the X value for this datapoint as a double for plotting, based on the requested axis mode.
    /// </summary>
    public double GetXAsDouble(XAxisMode mode)
    {
        // Unknown modes fall back to distance, so a new axis mode plots by profile coordinate
        // until handled.
        return mode switch
        {
            XAxisMode.ProfileCoordinate => this.Distance,
            XAxisMode.GpsTimestamp => this.GpsTimestamp.ToUnixTimeMilliseconds() / 1000.0, // seconds
            XAxisMode.StationIndex => this.StationIndex ?? 0,
            _ => this.Distance
        };
    }

    /// <summary>
    /// Returns a human-readable label for the X value of this datapoint, based on the requested axis mode.
    /// </summary>
    public string GetXLabel(XAxisMode mode, string timeFormat = "HH:mm:ss.fff", System.IFormatProvider numberFormat = null)
    {
        // Labels mirror GetXAsDouble, including the distance fallback and station 0 for a missing
        // index.
        return mode switch
        {
            XAxisMode.ProfileCoordinate => this.Distance.ToString("0.###", numberFormat ?? System.Globalization.CultureInfo.InvariantCulture),
            XAxisMode.GpsTimestamp => this.GpsTimestamp.UtcDateTime.ToString(timeFormat ?? "HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
            XAxisMode.StationIndex => this.StationIndex.GetValueOrDefault().ToString(numberFormat ?? System.Globalization.CultureInfo.InvariantCulture),
            _ => this.Distance.ToString("0.###", numberFormat ?? System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Returns the station index for this data point if available, otherwise null.
    /// </summary>
    public int? GetStationIndexOrNull() => this.StationIndex;

    public override string ToString()
    {
        // Uses the current culture for number and date separators, unlike GetXLabel.
        return $"Distance: {this.Distance:0.###}m, GPS: {this.GpsTimestamp:yyyy-MM-dd HH:mm:ss.fff}, dbdt={this.dbdt:E3}";
    }
}
