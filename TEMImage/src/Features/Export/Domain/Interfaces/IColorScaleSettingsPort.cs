/*
 * Holds read-only colour scale settings: the value range, the flip state and the selected colour
 * map, which are the same inputs the palette port takes.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IColorScaleSettingsPort
{
    double    ColorScaleMin     { get; }
    double    ColorScaleMax     { get; }
    bool      IsColorMapFlipped { get; }
    TEMImage.Shared.Types.ColorMapKind SelectedColorMap { get; }
}
