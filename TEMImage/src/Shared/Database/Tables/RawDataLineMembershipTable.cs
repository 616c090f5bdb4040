using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// One row per (configuration line, raw sounding) pair, ordered along the line by OrderIndex.
/// </summary>
[Table( Unique = new[] { "ConfigLineId", "RawDataId" } )]
public class RawDataLineMembershipTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long MembershipId { get; set; }

    // The (ConfigLineId, RawDataId) pair is unique. A sounding can sit on several lines, but only
    // once on each. The row is removed when either the line or the sounding is deleted.
    [Column( ForeignKeyTable = typeof( ConfigLineTable ),
             ForeignKeyColumn = "ConfigLineId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long ConfigLineId { get; set; }

    // Indexed so that all lines of one sounding can be found.
    [Column( ForeignKeyTable = typeof( RawDataTable ),
             ForeignKeyColumn = "RawDataId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade,
             Indexed = true )]
    public long RawDataId { get; set; }

    // The profile coordinate along this line, kept per membership and separate from the sounding's
    // own LineProfileCoordinate.
    public double LineProfileCoordinate { get; set; }

    public int OrderIndex { get; set; }
}
