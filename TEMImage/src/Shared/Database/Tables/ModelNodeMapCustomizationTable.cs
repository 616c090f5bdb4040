/*
 * Row type whose primary key is also a cascading foreign key to InversionRunTable. Each run
 * therefore has at most one row here, and deleting the run deletes it.
 */
using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// Persistent visualization settings for one inversion run's model map.
/// </summary>
public class ModelNodeMapCustomizationTable
{
    [Column( PrimaryKey = true,
             ForeignKeyTable = typeof( InversionRunTable ),
             ForeignKeyColumn = "InversionRunId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long InversionRunId { get; set; }

    public bool IsChecked { get; set; }

    public int PrimaryColorArgb { get; set; }

    public double Size { get; set; }

    public int SymbolType { get; set; }
}
