using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// Map colour, size and symbol of one project. The station, off-line raw and highlight markers are
/// optional: null falls back to their defaults.
/// </summary>
[Table]
public class ProjectMapCustomizationTable
{
    /// <summary>
    /// The project id is both the key and the foreign key, so a project has at most one row.
    /// Deleting the project deletes the row.
    /// </summary>
    [Column( PrimaryKey = true,
             ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ProjectId { get; set; }

    public bool IsChecked { get; set; }

    /// <summary>
    /// Colours are stored as packed ARGB values in a single int.
    /// </summary>
    public int PrimaryColorArgb { get; set; }

    public int SymbolType { get; set; }

    public double Size { get; set; }

    /// <summary>
    /// Colour, size and symbol of each optional marker are nullable separately, so each one falls
    /// back on its own.
    /// </summary>
    [Column( NotNull = false )]
    public int? StationColorArgb { get; set; }

    [Column( NotNull = false )]
    public double? StationSize { get; set; }

    [Column( NotNull = false )]
    public int? StationSymbolType { get; set; }

    [Column( NotNull = false )]
    public int? RawOffLineColorArgb { get; set; }

    [Column( NotNull = false )]
    public double? RawOffLineSize { get; set; }

    [Column( NotNull = false )]
    public int? RawOffLineSymbolType { get; set; }

    [Column( NotNull = false )]
    public int? HighlightColorArgb { get; set; }

    [Column( NotNull = false )]
    public double? HighlightSize { get; set; }

    [Column( NotNull = false )]
    public int? HighlightSymbolType { get; set; }
}
