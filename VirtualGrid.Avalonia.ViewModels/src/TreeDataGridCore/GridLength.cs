namespace TreeDataGridCore;

/// <summary>
/// The unit of a <see cref="GridLength"/>; the values match Avalonia's and VirtualGrid's own.
/// </summary>
public enum GridUnitType
{
    Auto = 0,
    Pixel = 1,
    Star = 2,
}

/// <summary>
/// A column width without any UI type, as the column models keep it.
/// </summary>
public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
{
    public static GridLength Auto => new(1, GridUnitType.Auto);
}
