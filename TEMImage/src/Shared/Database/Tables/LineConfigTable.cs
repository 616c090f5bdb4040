using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// Named saved setup for a project.
/// </summary>
[Table( Unique = new[] { "ProjectId", "Name" } )]
public class LineConfigTable
{
    // The ProjectId and Name pair is unique, so configuration names can repeat across projects but
    // not within one.
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long ConfigId { get; set; }

    /// <summary>Project this configuration belongs to.</summary>
    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ProjectId { get; set; }

    public required string Name { get; set; }

    public LineConfigKind Kind { get; set; }

    public DateTime CreatedAt { get; set; }

    // The schema does not enforce a single active configuration per project.
    public bool IsActive { get; set; }

    /// <summary>Display order in the configuration list.</summary>
    public int SortOrder { get; set; }
}
