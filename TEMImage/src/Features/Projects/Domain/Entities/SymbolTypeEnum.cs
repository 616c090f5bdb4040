/*
 * Symbol shapes whose explicit values 0 to 3 keep the numeric codes fixed.
 */
namespace TEMImage.Features.Projects.Domain.Entities;

public enum SymbolTypeEnum
{
    Ellipse = 0,
    Rectangle = 1,
    Triangle = 2,
    Image = 3 // Not DB codified
}
