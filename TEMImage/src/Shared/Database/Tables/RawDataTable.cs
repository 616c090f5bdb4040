using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// One raw sounding (a datastack) with its gates, position and filter flags, stored as "Data".
/// LineId is the line the sounding was imported on, if any.
/// </summary>
[Table( Name = "Data" )]
public class RawDataTable
{
    /// <summary>
    /// The table is stored under the name "Data", not the class name.
    /// </summary>
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long RawDataId { get; set; }

    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long ProjectId { get; set; }

    [Column( ForeignKeyTable = typeof( STBFileTable ),
             ForeignKeyColumn = "FileId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long FileId { get; set; }

    /// <summary>
    /// LineId is indexed but declares no foreign key, so it is neither checked nor cascaded.
    /// </summary>
    [Column( NotNull = false, Indexed = true )]
    public long? LineId { get; set; }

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

    [Column( NotNull = false )]
    public double? LineProfileCoordinate { get; set; }

    public double GlobalProfileCoordinate { get; set; }

    [Column( NotNull = false )]
    public double? RxTxDistance { get; set; }

    /// <summary>
    /// Auxiliary device readings, keyed by name.
    /// </summary>
    public Dictionary<string, double> AuxiliaryDevice1Data { get; set; } = [];

    public Dictionary<string, double> AuxiliaryDevice2Data { get; set; } = [];

    /// <summary>
    /// dBdt and Std hold gate values as floats. Filtered lists the filtering reasons.
    /// </summary>
    public List<float> dBdt { get; set; } = [];

    public List<float> Std { get; set; } = [];

    public List<FilteringReason> Filtered { get; set; } = [];
}
