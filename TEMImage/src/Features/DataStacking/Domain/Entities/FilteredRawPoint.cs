/*
 * Immutable value for one raw measurement tied to a raw stack and project, carrying channel,
 * moment, geographic and UTM position, profile coordinates, timestamp, transmitter current and the
 * reasons it was filtered.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataStacking.Domain.Entities;

/// <summary>
/// Record equality compares the List and Dictionary members by reference, so separately built
/// points with equal contents are unequal.
/// </summary>
public sealed record FilteredRawPoint(
    ChannelType Channel,
    MomentType Moment,
    long? LineId,
    long RawStackId,
    long ProjectId,
    List<float> DBdt,
    List<float> Std,
    double Latitude,
    double Longitude,
    double Elevation,
    double UtmX,
    double UtmY,
    double UtmZ,
    double? RxTxDistance,
    Dictionary<string, double> AuxDevice1Values,
    Dictionary<string, double> AuxDevice2Values,
    double? LineProfileCoordinate,
    double GlobalProfileCoordinate,
    DateTime Timestamp,
    double TxCurrent,
    List<FilteringReason> Filtered,
    double? AuxValue
);
