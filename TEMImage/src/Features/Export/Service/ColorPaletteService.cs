/*
 * Builds a color palette through PaletteFactory and converts it into a list of RgbaColor values
 * for export code.
 */
using System.Collections.Generic;
using System.Linq;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Features.Export.Domain.ValueObjects;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Export.Service;

public class ColorPaletteService : IColorPalettePort
{
    public IReadOnlyList<RgbaColor> GetPalette(double min, double max, ColorMapKind colorMapKind, bool isFlipped, int colorCount)
    {
        var oxyPalette = PaletteFactory.CreatePalette(min, max, colorMapKind, isFlipped, colorCount);
        // Each color's R, G, B and A channels are copied in palette order.
        return oxyPalette.Colors.Select(c => new RgbaColor(c.R, c.G, c.B, c.A)).ToList();
    }
}
