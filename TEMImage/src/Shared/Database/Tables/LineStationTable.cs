using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// One row per (configuration line, station) membership pair, ordered through
/// <c>OrderIndex</c>. <see cref="StationId"/> is indexed for lookups of the
/// configuration lines that contain a station.
/// </summary>
[Table( Unique = new[] { "ConfigLineId", "StationId" } )]
public class LineStationTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long MembershipId { get; set; }

    // Deleting a configuration line, a station or a project removes the membership rows. The
    // ConfigLineId and StationId pair is unique, so a station appears at most once per line.
    [Column( ForeignKeyTable = typeof( ConfigLineTable ),
             ForeignKeyColumn = "ConfigLineId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ConfigLineId { get; set; }

    [Column( ForeignKeyTable = typeof( StationStackTable ),
             ForeignKeyColumn = "StationId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long StationId { get; set; }

    // ProjectId is indexed for project-wide lookups and deletes.
    [Column( ForeignKeyTable = typeof( ProjectsTable ),
             ForeignKeyColumn = "ProjectId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long ProjectId { get; set; }

    // Both fields are nullable, so a membership may lack a profile position or a display number.
    [Column( NotNull = false )]
    public double? LineProfileCoordinate { get; set; }

    [Column( NotNull = false )]
    public int? DisplayStationNumber { get; set; }

    // OrderIndex sets the station order within the line. The schema does not enforce uniqueness
    // for it.
    public int OrderIndex { get; set; }
}
