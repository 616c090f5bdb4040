/*
 * Converts the shared GridLength into Avalonia's GridLength, keeping Value for Star and Pixel
 * units.
 */
using Avalonia.Controls;
using CommonGridLength = VirtualGrid.Common.GridLength;

namespace VirtualGrid.Avalonia.TreeDataGridSupport;

public static class GridLengthExtensions
{
    public static GridLength ToAvaloniaGridLength(this CommonGridLength gridLength)
    {
        // Example: Star with Value 2 becomes a 2* length, while Auto and any unrecognised unit
        // discard Value and give Auto.
        return gridLength.GridUnitType switch
        {
            Common.GridUnitType.Auto => GridLength.Auto,
            Common.GridUnitType.Star => new GridLength(gridLength.Value, GridUnitType.Star),
            Common.GridUnitType.Pixel => new GridLength(gridLength.Value, GridUnitType.Pixel),
            _ => GridLength.Auto
        };
    }
}
