/*
 * Per-station measurement record resembling RawData, but with integer moment and channel codes, a
 * UTM zone and hemisphere flag, and non-nullable profile coordinates.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Entities;

public class StationData
{
    /// <summary>
    /// Moment and channel are plain ints here, not the enum types RawData uses for the same fields.
    /// </summary>
    public int TransmitterMoment { get; set; }
    public bool TransmitterOn { get; set; }
    public int ReceiverChannel { get; set; }
    public double TxCurrent { get; set; }
    public DateTime GpsTime { get; set; }
    public double GpsLatitude { get; set; }
    public double GpsLongitude { get; set; }
    public double GpsAltitude { get; set; }
    public double GpsSpeed { get; set; }
    public double UtmX { get; set; }
    public double UtmY { get; set; }
    public double UtmZ { get; set; }
    /// <summary>
    /// UtmZone and IsNorthHemisphere together name the UTM grid in which UtmX and UtmY are
    /// expressed.
    /// </summary>
    public int UtmZone { get; set; }
    public bool IsNorthHemisphere { get; set; }

    /// <summary>
    /// Both profile coordinates read 0 when unset, unlike RawData's nullable line coordinate.
    /// </summary>
    public double LineProfileCoordinate { get; set; }
    public double GlobalProfileCoordinate { get; set; }

    public long ProjectId { get; set; }
    public long? LineId { get; set; }
    public long FileId { get; set; }

    public required List<float> dBdt { get; set; }
    public required List<float> Std { get; set; }
    public required List<FilteringReason> FilterReasons { get; set; }
}
