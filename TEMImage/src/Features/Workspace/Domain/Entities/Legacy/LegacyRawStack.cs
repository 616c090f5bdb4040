/*
 * Declares an immutable positional record for one raw data row, holding station position,
 * timestamp, channel, current, per-gate voltage series with in-use flags, and coil and survey
 * geometry.
 */
namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Record equality compares the list properties by reference, so two instances whose gate and
/// voltage lists hold equal contents in separate list objects are not equal.
/// </summary>
public sealed record LegacyRawStack(
    long RawDataId,
    int LineNumber,
    string StationId,
    double UtmX,
    double UtmY,
    double? UtmZ,
    double? Latitude,
    double? Longitude,
    double? Elevation,
    DateTime Timestamp,
    string Channel,
    double Current,
    IReadOnlyList<int> GateIndex,
    IReadOnlyList<double> VoltageValues,
    IReadOnlyList<double> VoltageValuesStd,
    IReadOnlyList<int> InUseFlags,
    double RxTxDistance,
    double RxTxDistanceBField,
    double RxCoilHeight,
    double TxCoilHeight,
    double Speed,
    double TxTemp,
    double? AuxGpsLatitude,
    double? AuxGpsLongitude,
    double? AuxGpsElevation,
    double ProfileDistance,
    double TotalSurveyDistance);
