using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// One inverted 1D model at a station of an inversion run. Elevation reads the digital elevation
/// where one was fetched, else UtmZ.
/// </summary>
[Table]
public class StationModelTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long ModelId { get; set; }

    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long ProjectId { get; set; }

    /// <summary>
    /// InversionId references InversionRunId. Deleting the run deletes its models.
    /// </summary>
    [Column( ForeignKeyTable = typeof( InversionRunTable ),
             ForeignKeyColumn = "InversionRunId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long InversionId { get; set; }

    /// <summary>
    /// Indexed, but not a foreign key. It is null when the station has no line.
    /// </summary>
    [Column( NotNull = false, Indexed = true )]
    public long? LineId { get; set; }

    public int StationNumber { get; set; }

    public int LineNumber { get; set; }

    [Column( NotNull = false )]
    public double? LineProfileCoordinate { get; set; }

    public double GlobalProfileCoordinate { get; set; }

    public double UtmX { get; set; }

    public double UtmY { get; set; }

    public double UtmZ { get; set; }

    [Column( NotNull = false )]
    public double? DigitalElevation { get; set; }

    /// <summary>
    /// Computed rather than stored directly: DigitalElevation when it is not null, else UtmZ. For
    /// example, null and 42.0 give 42.0, while 38.5 and 42.0 give 38.5.
    /// </summary>
    [Coalesce( Column1 = "DigitalElevation", Column2 = "UtmZ" )]
    public double Elevation { get; set; }

    /// <summary>
    /// Ids of the stations used for this model.
    /// </summary>
    public List<long> UsedStations { get; set; } = [];

    public List<double> Resistivities { get; set; } = [];

    public List<double> Thicknesses { get; set; } = [];

    /// <summary>
    /// The only nullable list in this table.
    /// </summary>
    [Column( NotNull = false )]
    public List<double>? Depths { get; set; }

    public double DOI { get; set; }

    public double DataFit { get; set; }

    public string ModelData { get; set; } = string.Empty;

    public DateTime Time { get; set; }
}
