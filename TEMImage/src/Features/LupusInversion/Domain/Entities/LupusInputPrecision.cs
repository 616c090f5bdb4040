/*
 * Prepares numbers for the Lupus input: strips float noise when widening to double, and rounds
 * start resistivity and loop corners to fixed significant digits.
 */
using System.Globalization;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public static class LupusInputPrecision
{
    public const int StartResistivitySignificantDigits = 3;
    public const int LoopCornerSignificantDigits = 6;

    public static double AsFloat(float value)
    {
        // Round-trip text parsed as double turns 0.1f into 0.1, not 0.100000001490116; NaN and
        // infinities pass through unchanged.
        return float.IsFinite(value)
            ? double.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
            : value;
    }

    public static double AsFloat(double value)
    {
        var floatValue = (float)value;
        // Only values exact as float are cleaned; 0.5 is, while the double 0.1 differs from
        // (float)0.1 and is returned unchanged.
        return floatValue == value ? AsFloat(floatValue) : value;
    }

    public static double StartResistivity(double medianApparentResistivity)
    {
        return ModelUnitConversion.RoundToSignificantDigits(medianApparentResistivity, StartResistivitySignificantDigits);
    }

    public static double LoopCorner(double coordinate)
    {
        return ModelUnitConversion.RoundToSignificantDigits(coordinate, LoopCornerSignificantDigits);
    }
}
