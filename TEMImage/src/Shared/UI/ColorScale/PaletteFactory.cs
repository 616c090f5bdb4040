using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.UI.ColorScale;

/// <summary>
/// The colour maps offered for resistivity: each is interpolated from its anchor colours into as
/// many steps as asked, low values first.
/// </summary>
public static class PaletteFactory
{
    private static readonly Dictionary<ColorMapKind, string[]> Anchors = new()
    {
        [ColorMapKind.Jet] = ["#00007F", "#0000FF", "#007FFF", "#00FFFF", "#7FFF7F", "#FFFF00", "#FF7F00", "#FF0000", "#7F0000"],
        [ColorMapKind.Rainbow] = ["#8000FF", "#0000FF", "#00FFFF", "#00FF00", "#FFFF00", "#FF8000", "#FF0000"],
        [ColorMapKind.Turbo] = ["#30123B", "#4662D7", "#36AAF9", "#1AE4B6", "#72FE5E", "#C8EF34", "#FABA39", "#F66B19", "#CA2A04", "#7A0403"],
        [ColorMapKind.Viridis] = ["#440154", "#482878", "#3E4A89", "#31688E", "#26828E", "#1F9E89", "#35B779", "#6DCD59", "#B4DE2C", "#FDE725"],
        [ColorMapKind.GistNcar] = ["#000080", "#0060FF", "#00D0FF", "#00FF80", "#40C000", "#FFFF00", "#FF8000", "#FF0000", "#FF00FF", "#FFFFFF"],
        [ColorMapKind.CertR1] = ["#0034F8", "#2A6CE3", "#3AA3A8", "#4FC46B", "#9CD23A", "#E2C92D", "#F59A1C", "#EA5B17", "#D11F12"],
    };

    /// <summary>
    /// The palette of <paramref name="colorMapKind"/> in <paramref name="n"/> steps, reversed when
    /// flipped. The range does not change the colours; it is the range the palette is drawn over.
    /// </summary>
    public static OxyPalette CreatePalette(double min, double max, ColorMapKind colorMapKind, bool isFlipped, int n = 256)
    {
        var colors = AnchorColors(colorMapKind);
        if (isFlipped)
        {
            colors = colors.Reverse().ToArray();
        }

        return OxyPalette.Interpolate(Math.Max(2, n), colors);
    }

    /// <summary>
    /// The palette a map layer is drawn with: the smooth 256-step palette, or with
    /// <paramref name="discreteBands"/> one colour for each of <see cref="DiscreteBandCount"/> bands.
    /// </summary>
    public static OxyPalette CreateDisplayPalette(double min, double max, ColorMapKind colorMapKind, bool isFlipped, bool discreteBands) =>
        CreatePalette(min, max, colorMapKind, isFlipped, discreteBands ? DiscreteBandCount : 256);

    /// <summary>Number of colour bands of a discrete display palette.</summary>
    public const int DiscreteBandCount = 12;

    /// <summary>A few colours of the map, evenly spaced, as "#RRGGBB" for menu swatches.</summary>
    public static IReadOnlyList<string> GetSwatchHexColors(ColorMapKind colorMapKind, int count = 6)
    {
        var palette = OxyPalette.Interpolate(Math.Max(2, count), AnchorColors(colorMapKind));
        return palette.Colors.Select(c => $"#{c.R:X2}{c.G:X2}{c.B:X2}").ToList();
    }

    private static OxyColor[] AnchorColors(ColorMapKind colorMapKind) =>
        (Anchors.TryGetValue(colorMapKind, out var hex) ? hex : Anchors[ColorMapKind.Jet]).Select(OxyColor.Parse).ToArray();
}
