using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

/// <summary>
/// One row per measurement project. Names are unique; EPSG stays 0 until the import resolves
/// the project's coordinate system, and ProcessingSettings holds the project's settings as JSON.
/// </summary>
[Table( Name = DatabaseConstants.ProjectTable )]
public class ProjectsTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long ProjectId { get; set; }

    [Column( Unique = true )]
    public string Name { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }

    public bool IsChecked { get; set; }

    public int EPSG { get; set; }

    [Column( NotNull = false )]
    public string? ProcessingSettings { get; set; }

    public int SortOrder { get; set; }
}
