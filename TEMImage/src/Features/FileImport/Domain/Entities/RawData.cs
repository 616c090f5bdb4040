/*
 * Mutable per-sample record combining transmitter and receiver state, GPS and UTM position,
 * profile coordinates, project, line and file ids, auxiliary readings and three required lists of
 * decay readings, deviations and filter reasons.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Value object containing per-sample raw measurement data
/// (dBdt readings, standard deviations, GPS coordinates, etc.).
/// </summary>
public class RawData
{
    public MomentType TransmitterMoment { get; set; }
    public bool TransmitterOn { get; set; }
    public ChannelType ReceiverChannel { get; set; }
    public double TxCurrent { get; set; }
    public int Temperature { get; set; }
    public DateTime GpsTime { get; set; }
    public double GpsLatitude { get; set; }
    public double GpsLongitude { get; set; }
    public double GpsAltitude { get; set; }
    public double GpsSpeed { get; set; }
    public double UtmX { get; set; }
    public double UtmY { get; set; }
    public double UtmZ { get; set; }
    public DateTime UtmTime { get; set; }

    /// <summary>
    /// The line coordinate is nullable, while the global coordinate falls back to 0 when never
    /// assigned.
    /// </summary>
    public double? LineProfileCoordinate { get; set; }
    public double GlobalProfileCoordinate { get; set; }

    public long ProjectId { get; set; }
    public long? LineId { get; set; }

    public int? StationNumber { get; set; }
    public int? LineNumber { get; set; }

    public long FileId { get; set; }
    /// <summary>
    /// null! only silences nullable warnings; the property holds null until something assigns it.
    /// </summary>
    public Gps AuxiliaryGps { get; set; } = null!;

    /// <summary>
    /// Both dictionaries must be supplied by the initializer, though either may be empty.
    /// </summary>
    public required Dictionary<string, double> AuxiliaryDevice1Data { get; set; }
    public required Dictionary<string, double> AuxiliaryDevice2Data { get; set; }

    public double? RxTxDistance { get; set; }

    /// <summary>
    /// dBdt, Std and FilterReasons are supplied as separate lists, so their lengths are whatever
    /// the initializer provides.
    /// </summary>
    public required List<float> dBdt { get; set; }
    public required List<float> Std { get; set; }
    public required List<FilteringReason> FilterReasons { get; set; }
}
