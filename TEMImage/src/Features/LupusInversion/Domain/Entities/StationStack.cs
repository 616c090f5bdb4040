using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// A stack of measured TEM data at one station (sounding location).
///
/// Holds the time samples, receiver channel, and location information
/// for a single soundings. Passed to the stacking and inversion pipeline.
/// </summary>
public class StationStack
{
    /// <summary>
    /// The unique database identifier for the station.
    /// </summary>
    public long StationId { get; set; }

    /// <summary>
    /// Identifiers of the source file, station and line this stack was built from.
    /// </summary>
    public long FileId { get; set; }
    public int StationNumber { get; set; }
    public int LineNumber { get; set; }
    /// <summary>
    /// A line ID is only set for stacks tied to a survey line.
    /// </summary>
    public long? LineId { get; set; } // null for rotated-data stacks
    
    public MomentType TransmitterMoment { get; set; }
    public ChannelType ReceiverChannel { get; set; }

    public DateTime Time { set; get; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Elevation { get; set; }
    public double UtmX { get; set; }
    public double UtmY { get; set; }
    public double UtmZ { get; set; }
    /// <summary>
    /// Null means the receiver to transmitter distance is unknown, which is different from a
    /// distance of zero.
    /// </summary>
    public double? RxTxDistance { set; get; } = null; // could be null if unknown
    public int EPSG { get; set; }
    public double? LineProfileCoordinate { get; set; }
    public double GlobalProfileCoordinate { get; set; }
    

    /// <summary>
    /// The stacked dB/dt data at the station.
    /// </summary>
    public required List<float> dBdt { get; set; }

    /// <summary>
    /// The standard deviation of the stacked data at the station.
    /// </summary>
    public required List<float> Std { get; set; }

    /// <summary>
    /// Per-stack bookkeeping of which samples were kept and why others were dropped during
    /// filtering.
    /// </summary>
    public required List<int> UsedPoints { get; set; }
    /// <summary>
    /// Each entry is a condition that was not met, which caused data to be filtered out.
    /// </summary>
    public required List<FilteringReason> Filtered { set; get; } // Contains conditions which were not meat and data were filtered out because of this reason
    
}
