/*
 * Row type for one basemap entry, with an auto-increment Id and a unique Name. Opacity starts at
 * 1.0, and both strings start empty.
 */
using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

[Table]
public class BasemapOrderTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long Id { get; set; }

    [Column( Unique = true )]
    public string Name { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool IsChecked { get; set; }

    public double Opacity { get; set; } = 1.0;

    public string UrlTemplate { get; set; } = string.Empty;
}
