/*
 * Row type for a numbered line of a project. The table keeps LineNumber unique within each
 * project. The line may link to a configuration line, and deleting either the project or that
 * configuration line cascades to this row.
 */
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Database.Tables;

[Table( Unique = new[] { "ProjectId", "LineNumber" } )]
public class LineTable
{
    // ProjectId is not nullable, unlike ConfigLineId, so every row needs a project while the
    // configuration link stays optional.
    [Column( ForeignKeyTable = typeof( ProjectsTable ),
        ForeignKeyColumn = "ProjectId",
        ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ProjectId { get; set; }

    /// <summary>
    /// The configuration line this line is linked to, if any.
    /// </summary>
    [Column( ForeignKeyTable = typeof( ConfigLineTable ),
             ForeignKeyColumn = "ConfigLineId",
             NotNull = false,
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long? ConfigLineId { get; set; }

    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long LineId { get; set; }

    public DateTime LineStartTime { get; set; }

    public DateTime LineEndTime { get; set; }

    public int LineNumber { get; set; }

    public int SortOrder { get; set; }

    public LineOrigin Origin { get; set; }
}
