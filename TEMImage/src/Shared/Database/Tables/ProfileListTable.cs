using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// A saved profile line of an inversion run, known by its unique name, with its GPS points.
/// </summary>
[Table( Name = DatabaseConstants.ProfileListTable )]
public class ProfileListTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long Id { get; set; }

    [Column( ForeignKeyTable = typeof( InversionRunTable ),
             ForeignKeyColumn = "InversionRunId",
             ForeignKeyOnDelete = ForeignKeyActions.Cascade )]
    public long InversionRunId { get; set; }

    [Column( Unique = true )]
    public string ProfileName { get; set; } = string.Empty;

    public int NModels { get; set; }

    public int NLayers { get; set; }

    public string ProfileData { get; set; } = string.Empty;

    public List<ProfileGpsPointData> GpsPoints { get; set; } = [];

    public int SortOrder { get; set; }

    [Column( NotNull = false )]
    public int? LineColorArgb { get; set; }
}
