using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// One stacked station: the averaged gates of the raw soundings in UsedRawIds, per moment and
/// channel. Elevation reads the digital elevation where one was fetched, else the GPS altitude.
/// </summary>
[Table]
public class StationStackTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long StationId { get; set; }

    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long ProjectId { get; set; }

    /// <summary>
    /// Deleting the source file deletes its stacks.
    /// </summary>
    [Column( ForeignKeyTable = typeof( STBFileTable ),
             ForeignKeyColumn = "FileId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long FileId { get; set; }

    /// <summary>
    /// Indexed, but declares no foreign key.
    /// </summary>
    [Column( NotNull = false, Indexed = true )]
    public long? LineId { get; set; }

    public int StationNumber { get; set; }

    public int LineNumber { get; set; }

    public MomentType TransmitterMoment { get; set; }

    public bool TransmitterOn { get; set; }

    public ChannelType ReceiverChannel { get; set; }

    public double TxCurrent { get; set; }

    public DateTime Time { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public double Altitude { get; set; }

    [Column( NotNull = false )]
    public double? DigitalElevation { get; set; }

    /// <summary>
    /// Falls back to Altitude here, not UtmZ as in StationModelTable. For example, DigitalElevation
    /// null and Altitude 120.0 give 120.0.
    /// </summary>
    [Coalesce( Column1 = "DigitalElevation", Column2 = "Altitude" )]
    public double Elevation { get; set; }

    public double UtmX { get; set; }

    public double UtmY { get; set; }

    public double UtmZ { get; set; }

    [Column( NotNull = false )]
    public double? RxTxDistance { get; set; }

    [Column( NotNull = false )]
    public double? LineProfileCoordinate { get; set; }

    public double GlobalProfileCoordinate { get; set; }

    public List<float> dBdt { get; set; } = [];

    public List<float> Std { get; set; } = [];

    /// <summary>
    /// UsedPoints holds point indexes and UsedRawIds holds RawDataId values of the soundings
    /// averaged into this stack.
    /// </summary>
    public List<int> UsedPoints { get; set; } = [];

    public List<long> UsedRawIds { get; set; } = [];

    public List<FilteringReason> Filtered { get; set; } = [];
}
