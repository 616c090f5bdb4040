/*
 * Builds a colour palette over a value range for a chosen colour map, optionally flipped, with 256
 * colours unless the caller states otherwise.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IColorPalettePort
{
    IReadOnlyList<ValueObjects.RgbaColor> GetPalette(double min, double max, TEMImage.Shared.Types.ColorMapKind colorMapKind, bool isFlipped, int colorCount = 256);
}
