/*
 * Row type for one inversion run of a project, with a unique name. Its foreign key cascades, so
 * deleting the project deletes its runs. Input, output and log are stored as byte arrays, and
 * input and name must be set when the object is created.
 */
using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

public class InversionRunTable
{
    [Column( ForeignKeyTable = typeof( ProjectsTable ),
        ForeignKeyColumn = "ProjectId",
        ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ProjectId { get; set; }

    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long InversionRunId { get; set; }

    public DateTime InversionRunCreateAt { get; set; }

    /// <summary>
    /// Nullable, so a run can be stored before it has a finish time.
    /// </summary>
    [Column( NotNull = false )]
    public DateTime? InversionRunFinishedAt { get; set; }

    [Column( Unique = true )]
    public required string InversionRunName { get; set; }

    public required byte[] InversionInput { get; set; }

    public byte[] InversionOutput { get; set; }

    public byte[] InversionLog { get; set; }

    public int SortOrder { get; set; }
}
