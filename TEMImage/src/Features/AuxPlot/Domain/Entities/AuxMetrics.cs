using System;
using System.Collections.Generic;

namespace TEMImage.Features.AuxPlot.Domain.Entities;

/// <summary>Container for all auxiliary metric series of a project.</summary>
public sealed class AuxMetrics
{
    /// <summary>TX current low moment (Amperes).</summary>
    public required IReadOnlyList<DataPoint1D> TxCurrentLowMoment { get; init; }

    /// <summary>TX current high moment (Amperes).</summary>
    public required IReadOnlyList<DataPoint1D> TxCurrentHighMoment { get; init; }

    /// <summary>RxTx distance projected onto file-row index axis (null when DistanceRxTx column is absent).</summary>
    public required IReadOnlyList<DataPoint1D> RxTxDistance { get; init; }

    /// <summary>RxTx distance projected onto B-Field record index axis (null when DistanceRxTx column is absent).</summary>
    public required IReadOnlyList<DataPoint1D> RxTxDistanceBField { get; init; }

    /// <summary>Water depth projected onto file-row index axis (null when Depth column is absent).</summary>
    public required IReadOnlyList<DataPoint1D> WaterDepth { get; init; }

    /// <summary>Sensor temperature projected onto B-Field record index axis (null for newer dataset versions).</summary>
    public required IReadOnlyList<DataPoint1D> SensorTemperature { get; init; }

    /// <summary>GPS speed (km/h) at sondenmessung positions.</summary>
    public required IReadOnlyList<DataPoint1D> GpsSpeed { get; init; }

    /// <summary>GPS elevation (m) at sondenmessung positions.</summary>
    public required IReadOnlyList<DataPoint1D> GpsElevation { get; init; }

    /// <summary>True when RxTx distance data is available (DistanceRxTx column present with non-null values).</summary>
    public bool RxTxDistanceAvailable { get; init; }

    /// <summary>True when water depth data is available (Depth column present with non-null values).</summary>
    public bool WaterDepthAvailable { get; init; }
}

/// <summary>A single 1D data point for aux plots.</summary>
/// <param name="X">Axis value: mIndex-range distance in meters, or B-Field record index.</param>
/// <param name="Y">Metric value.</param>
/// <param name="GpsTimestamp">Optional per-point GPS timestamp, UTC (null if no matching GPS data).</param>
public readonly record struct DataPoint1D(double X, double Y, DateTimeOffset? GpsTimestamp);
