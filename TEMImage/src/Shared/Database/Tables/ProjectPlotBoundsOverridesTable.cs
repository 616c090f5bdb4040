using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// Plot ranges the user set for one project; null keeps the calculated range.
/// </summary>
[Table]
public class ProjectPlotBoundsOverridesTable
{
    /// <summary>
    /// Keyed by project, so there is at most one row per project, and it is deleted along with the
    /// project.
    /// </summary>
    [Column( PrimaryKey = true,
             ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ProjectId { get; set; }

    /// <summary>
    /// Min and max are nullable independently, so only one end of a range may be overridden.
    /// </summary>
    [Column( NotNull = false )] public double? SoundingXMin { get; set; }
    [Column( NotNull = false )] public double? SoundingXMax { get; set; }
    [Column( NotNull = false )] public double? SoundingDbDtYMin { get; set; }
    [Column( NotNull = false )] public double? SoundingDbDtYMax { get; set; }
    [Column( NotNull = false )] public double? SoundingRhoaYMin { get; set; }
    [Column( NotNull = false )] public double? SoundingRhoaYMax { get; set; }
    [Column( NotNull = false )] public double? DataPlotLowYMin { get; set; }
    [Column( NotNull = false )] public double? DataPlotLowYMax { get; set; }
    [Column( NotNull = false )] public double? DataPlotHighYMin { get; set; }
    [Column( NotNull = false )] public double? DataPlotHighYMax { get; set; }

    /// <summary>
    /// Records when the overrides were last written.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }
}
