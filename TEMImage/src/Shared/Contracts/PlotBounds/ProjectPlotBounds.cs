/*
 * Immutable record of nullable min/max pairs for low and high time, low and high absolute dB/dt,
 * Rhoa, and optional combined voltage and time, stamped with a UTC calculation time; each Has
 * property checks one pair.
 */
using System;

namespace TEMImage.Shared.Contracts.PlotBounds;

/// <summary>
/// The last four bounds default to null, so callers can omit them; their Has checks then return
/// false.
/// </summary>
public sealed record ProjectPlotBounds(
    double? LowMinTime,
    double? LowMaxTime,
    double? HighMinTime,
    double? HighMaxTime,
    double? LowMinAbsDbDt,
    double? LowMaxAbsDbDt,
    double? HighMinAbsDbDt,
    double? HighMaxAbsDbDt,
    double? RhoaMin,
    double? RhoaMax,
    DateTime CalculatedAtUtc,
    double? VoltageMin = null,
    double? VoltageMax = null,
    double? TimeMin = null,
    double? TimeMax = null)
{
    /// <summary>
    /// Both ends must be set and max strictly greater: min 0.001 and max 0.001 give false, as does
    /// a NaN end.
    /// </summary>
    public bool HasLowTime => LowMinTime.HasValue && LowMaxTime.HasValue && LowMaxTime.Value > LowMinTime.Value;
    public bool HasHighTime => HighMinTime.HasValue && HighMaxTime.HasValue && HighMaxTime.Value > HighMinTime.Value;
    public bool HasLowDbDt => LowMinAbsDbDt.HasValue && LowMaxAbsDbDt.HasValue && LowMaxAbsDbDt.Value > LowMinAbsDbDt.Value;
    public bool HasHighDbDt => HighMinAbsDbDt.HasValue && HighMaxAbsDbDt.HasValue && HighMaxAbsDbDt.Value > HighMinAbsDbDt.Value;
    public bool HasCombinedVoltage => VoltageMin.HasValue && VoltageMax.HasValue && VoltageMax.Value > VoltageMin.Value;
    public bool HasCombinedTime => TimeMin.HasValue && TimeMax.HasValue && TimeMax.Value > TimeMin.Value;
    public bool HasRhoa => RhoaMin.HasValue && RhoaMax.HasValue && RhoaMax.Value > RhoaMin.Value;
}
