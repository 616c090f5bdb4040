using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// Per-line metadata of a line configuration, including the optional line geometry.
/// </summary>
[Table( Unique = new[] { "ConfigId", "LineNumber" } )]
public class ConfigLineTable
{
    // The ConfigId and LineNumber pair is unique, so a line number appears once per configuration.
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long ConfigLineId { get; set; }

    /// <summary>Configuration this line belongs to.</summary>
    [Column( ForeignKeyTable = typeof( LineConfigTable ),
             ForeignKeyColumn = "ConfigId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ConfigId { get; set; }

    // The project key is stored alongside ConfigId. Rows are removed when either the project or
    // the configuration is deleted.
    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ProjectId { get; set; }

    public int LineNumber { get; set; }

    public DateTime LineStartTime { get; set; }

    public DateTime LineEndTime { get; set; }

    public int SortOrder { get; set; }

    /// <summary>How this line came into being.</summary>
    public LineOrigin Origin { get; set; }

    // The column is nullable, so a line may have no stored geometry.
    [Column( NotNull = false )]
    public string? GeometryJson { get; set; }
}
