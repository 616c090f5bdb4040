using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// Cached data ranges of one project, used to scale its plots; null where the project has no data
/// for a range.
/// </summary>
[Table]
public class ProjectPlotBoundsTable
{
    /// <summary>
    /// One cached row per project, removed with the project.
    /// </summary>
    [Column( PrimaryKey = true,
             ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ProjectId { get; set; }

    /// <summary>
    /// Time and |dB/dt| ranges are kept separately for the low and high moments. The dB/dt bounds
    /// are absolute values.
    /// </summary>
    [Column( NotNull = false )] public double? LowMinTime { get; set; }
    [Column( NotNull = false )] public double? LowMaxTime { get; set; }
    [Column( NotNull = false )] public double? HighMinTime { get; set; }
    [Column( NotNull = false )] public double? HighMaxTime { get; set; }
    [Column( NotNull = false )] public double? LowMinAbsDbDt { get; set; }
    [Column( NotNull = false )] public double? LowMaxAbsDbDt { get; set; }
    [Column( NotNull = false )] public double? HighMinAbsDbDt { get; set; }
    [Column( NotNull = false )] public double? HighMaxAbsDbDt { get; set; }
    [Column( NotNull = false )] public double? RhoaMin { get; set; }
    [Column( NotNull = false )] public double? RhoaMax { get; set; }
    [Column( NotNull = false )] public double? VoltageMin { get; set; }
    [Column( NotNull = false )] public double? VoltageMax { get; set; }
    [Column( NotNull = false )] public double? TimeMin { get; set; }
    [Column( NotNull = false )] public double? TimeMax { get; set; }

    /// <summary>
    /// Records when the cached ranges were computed.
    /// </summary>
    public DateTime CalculatedAtUtc { get; set; }
}
