/*
 * Three unit kinds numbered 0 to 2; default(GridUnitType) is Auto.
 */
namespace VirtualGrid.Common;

public enum GridUnitType
{
    Auto = 0,
    Pixel = 1,
    Star = 2
}
