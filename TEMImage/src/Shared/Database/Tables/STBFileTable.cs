using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// One imported instrument file with its contents. A file is known by its hash within a project;
/// the position, line, station and notes come from the station file when one was imported.
/// </summary>
[Table( Name = DatabaseConstants.StbFileTable, Unique = new[] { "ProjectId", "FileHash" } )]
public class STBFileTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long FileId { get; set; }

    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long ProjectId { get; set; }

    public string FileName { get; set; } = string.Empty;

    public DateTime ImportedAt { get; set; }

    public string FileHash { get; set; } = string.Empty;

    public byte[] FileContents { get; set; } = [];

    [Column( NotNull = false )]
    public double? Heading { get; set; }

    [Column( NotNull = false )]
    public double? Latitude { get; set; }

    [Column( NotNull = false )]
    public double? Longitude { get; set; }

    [Column( NotNull = false )]
    public int? LineNumber { get; set; }

    [Column( NotNull = false )]
    public int? StationNumber { get; set; }

    [Column( NotNull = false )]
    public string? ProjectName { get; set; }

    [Column( NotNull = false )]
    public string? Notes { get; set; }
}
