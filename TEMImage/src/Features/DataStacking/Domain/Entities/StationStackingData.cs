/*
 * Init-only carrier for one station's stacking result. It holds identifiers, moment and channel,
 * geographic and UTM position, and profile coordinates. It also holds the Average and Std lists
 * with the gates and raw data ids behind them.
 */
namespace TEMImage.Features.DataStacking.Domain.Entities;

using TEMImage.Shared.Types;

public class StationStackingData
{
    public long ProjectId { get; init; }
    public long? LineId { get; init; }
    public long FileId { get; init; }
    public int StationNumber { get; init; }
    public int LineNumber { get; init; }
    public MomentType TransmitterMoment { get; init; }
    public ChannelType ReceiverChannel { get; init; }
    public double TxCurrent { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double Altitude { get; init; }
    public double UtmX { get; init; }
    public double UtmY { get; init; }
    public double UtmZ { get; init; }
    public int EPSG { get; init; }
    /// <summary>
    /// Nullable, unlike GlobalProfileCoordinate, so a station can lack a coordinate along its line.
    /// </summary>
    public double? LineProfileCoordinate { get; init; }
    public double GlobalProfileCoordinate { get; init; }
    public int TotalRawMeasurements { get; init; }
    /// <summary>
    /// Every object initializer must set the four required lists, or construction will not compile.
    /// </summary>
    public required List<int> UsedGates { get; init; }
    public required List<float> Average { get; init; }
    public required List<float> Std { get; init; }
    public required List<long> RawDataIds { get; init; }
    public List<FilteringReason>? FilterReasons { get; init; }
    public DateTime StationDatetime { get; init; }
    public double? RxTxDistance { get; init; }
}
