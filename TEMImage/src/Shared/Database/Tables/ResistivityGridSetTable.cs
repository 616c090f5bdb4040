using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// A saved set of mean-resistivity grids of an inversion run; the grids are kept as one payload.
/// </summary>
[Table( Name = DatabaseConstants.ResistivityGridSetTable )]
public class ResistivityGridSetTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long Id { get; set; }

    [Column( ForeignKeyTable = typeof( InversionRunTable ),
             ForeignKeyColumn = "InversionRunId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long InversionRunId { get; set; }

    public string Name { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public byte[] Payload { get; set; } = [];

    public int SortOrder { get; set; }
}
