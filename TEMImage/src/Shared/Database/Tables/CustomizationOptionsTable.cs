/*
 * Row type for symbol styling options: two integer colors, a size and an integer symbol type,
 * keyed by an auto-increment OptionId.
 */
using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

public class CustomizationOptionsTable
{
    [Column( PrimaryKey = true, AutoIncrement = true )]
    public long OptionId { get; set; }

    public int PrimaryColor { get; set; }

    public int SecondaryColor { get; set; }

    public double Size { get; set; }

    public int SymbolType { get; set; }
}
