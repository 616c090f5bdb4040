/*
 * Immutable record of one station's averaged data: position, time, Lm and Hm voltage values with
 * standard deviations and in-use flags, and distances; nothing here checks that the lists match in
 * length.
 */
namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record LegacyStationStack(
    long AveragedDataId,
    int LineNumber,
    string StationId,
    double UtmX,
    double UtmY,
    double? UtmZ,
    double? Latitude,
    double? Longitude,
    double? Elevation,
    DateTime Timestamp,
    IReadOnlyList<double> LmVoltageValues,
    IReadOnlyList<double> HmVoltageValues,
    IReadOnlyList<double> LmVoltageValuesStd,
    IReadOnlyList<double> HmVoltageValuesStd,
    IReadOnlyList<int> LmInUseFlags,
    IReadOnlyList<int> HmInUseFlags,
    double RxTxDistance,
    double ProfileDistance,
    double TotalSurveyDistance);
