using System;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Calculations;

/// <summary>
/// Round-trip helpers for the resistivity/conductivity display toggle.
///
/// The underlying model is always resistivity (Ωm).  Conductivity (mS/m) is a
/// display alternative: values are passed through 1000 / value on the way out and
/// converted back on the way in.
///
/// Ranges are stored as resistivity; the Conductivity-mode display range is the
/// endpoint-swapped reciprocal.
/// </summary>
public static class ModelUnitConversion {
    /// <summary>Ωm ↔ mS/m multiplier: conductivity [mS/m] = 1000 / resistivity [Ωm].</summary>
    public const double ConductivityFactor = 1000.0;
    /// <summary>
    /// This is log10(1000); Log10ToDisplay relies on it to turn x into 3 - x.
    /// </summary>
    public const double Log10ConductivityFactor = 3.0;

    /// <summary>
    /// Resistivity ↔ conductivity: 1000 / value.
    /// NaN or non-positive -> NaN.
    /// +Infinity -> 0.
    /// </summary>
    public static double Reciprocal(double value) {
        // Non-positive input has no physical reciprocal, so it becomes NaN instead of a negative
        // value or infinity.
        if (double.IsNaN(value) || value <= 0.0)
            return double.NaN;
        if (double.IsPositiveInfinity(value))
            return 0.0;

        // Example: 50 Ωm gives 20 mS/m. The same formula serves both directions, because it is its
        // own inverse.
        return ConductivityFactor / value;
    }

    public static double ToDisplay(double resistivity, ModelUnit unit)
        => unit != ModelUnit.Conductivity ? resistivity : Reciprocal(resistivity);

    public static double FromDisplay(double value, ModelUnit unit)
        => unit != ModelUnit.Conductivity ? value : Reciprocal(value);

    /// <summary>
    /// Converts a RESISTIVITY [Min, Max] pair into DISPLAY units, swapping the
    /// endpoints for Conductivity mode.
    /// </summary>
    public static (double displayMin, double displayMax) ToDisplayRange(
        double resistivityMin,
        double resistivityMax,
        ModelUnit unit) =>
        unit != ModelUnit.Conductivity
            ? (resistivityMin, resistivityMax)
            : (Reciprocal(resistivityMax), Reciprocal(resistivityMin));

    /// <summary>
    /// Inverse of <see cref="ToDisplayRange"/>: takes DISPLAY Min/Max and returns the
    /// underlying RESISTIVITY [Min, Max] pair.  Endpoint-swaps for Conductivity mode.
    /// </summary>
    public static (double resistivityMin, double resistivityMax) FromDisplayRange(
        double displayMin,
        double displayMax,
        ModelUnit unit) =>
        unit != ModelUnit.Conductivity
            ? (displayMin, displayMax)
            : (Reciprocal(displayMax), Reciprocal(displayMin));

    /// <summary>
    /// <see cref="ToDisplayRange"/> plus <see cref="RoundToSignificantDigits"/> applied to each
    /// converted endpoint in Conductivity mode.  Other units are passed through unrounded.
    /// </summary>
    public static (double displayMin, double displayMax) ToDisplayRangeRounded(
        double resistivityMin,
        double resistivityMax,
        ModelUnit unit,
        int significantDigits = 10) {
        // In conductivity mode the endpoints swap. Example: resistivity [10, 1000] shows as [1,
        // 100].
        var (displayMin, displayMax) = ToDisplayRange(resistivityMin, resistivityMax, unit);
        return unit != ModelUnit.Conductivity
            ? (displayMin, displayMax)
            : (RoundToSignificantDigits(displayMin, significantDigits),
               RoundToSignificantDigits(displayMax, significantDigits));
    }

    /// <summary>
    /// Conductivity-mode inverse of <see cref="ToDisplayRange"/> that keeps the previous
    /// resistivity endpoint whenever the matching display endpoint still equals its
    /// previous seed value.  Falls back to <see cref="FromDisplayRange"/> if the result
    /// is not ordered.  For other units this forwards to <see cref="FromDisplayRange"/>.
    /// </summary>
    public static (double resistivityMin, double resistivityMax) FromDisplayRangeKeepingSeed(
        double displayMin,
        double displayMax,
        ModelUnit unit,
        double? seedMin,
        double? seedMax,
        double? resistivityMin,
        double? resistivityMax) {
        // Example: display [1, 100] in conductivity mode gives resistivity [10, 1000].
        var (resistMin, resistMax) = FromDisplayRange(displayMin, displayMax, unit);
        if (unit != ModelUnit.Conductivity)
            return (resistMin, resistMax);

        // Display Max unchanged: keep the previous resistivity Min.
        double effectiveResistMin = resistivityMin is { } prevMin
                                    && seedMax is { } prevSeedMax
                                    && IsSameValue(displayMax, prevSeedMax)
            ? prevMin
            : resistMin;

        // Display Min unchanged: keep the previous resistivity Max.
        double effectiveResistMax = resistivityMax is { } prevMax
                                    && seedMin is { } prevSeedMin
                                    && IsSameValue(displayMin, prevSeedMin)
            ? prevMax
            : resistMax;

        // Final guard: if the recovery produced an unordered pair, fall
        // back to the plain round-trip.
        return effectiveResistMin < effectiveResistMax
            ? (effectiveResistMin, effectiveResistMax)
            : (resistMin, resistMax);
    }

    /// <summary>
    /// Converts a LOG10-RESISTIVITY magnitude into the corresponding LOG10-DISPLAY magnitude.
    /// In Conductivity mode the reciprocal of 10^x becomes 10^(3-x), so the log of the
    /// converted value is simply 3 - x; otherwise it is a passthrough.
    /// </summary>
    public static double Log10ToDisplay(double log10Resistivity, ModelUnit unit)
        => unit != ModelUnit.Conductivity ? log10Resistivity : Log10ConductivityFactor - log10Resistivity;

    /// <summary>
    /// Rounds a value to the given number of significant digits.  Zero and
    /// non-finite values are passed through verbatim.
    /// </summary>
    public static double RoundToSignificantDigits(double value, int significantDigits = 10) {
        // Zero and non-finite values are returned as-is, because the log would be infinite or
        // undefined.
        if (value == 0.0 || !double.IsFinite(value))
            return value;

        // Number of decimal places to keep. Example: 12345.678 with 3 digits gives 3 - 1 - 4 = -2,
        // so it is rounded to 12300.
        int magnitude = significantDigits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value)));
        if (magnitude < 0)
        {
            // A negative count means rounding to a power of ten above one, which Math.Round cannot
            // do directly.
            double smallScale = Math.Pow(10.0, -magnitude);
            return Math.Round(value / smallScale) * smallScale;
        }

        // Math.Round accepts at most 15 decimals.
        if (magnitude <= 15)
            return Math.Round(value, magnitude);

        // Very small values need more than 15 decimals, so they are scaled by hand. If the scale
        // overflows, the value is kept unrounded.
        double scale = Math.Pow(10.0, magnitude);
        if (!double.IsFinite(scale))
            return value;
        return Math.Round(value * scale) / scale;
    }

    private static bool IsSameValue(double a, double b) {
        // Equals also treats NaN as equal to NaN, so a NaN seed still counts as unchanged.
        if (a.Equals(b))
            return true;
        if (!double.IsFinite(a) || !double.IsFinite(b))
            return false;
        // The relative tolerance of 1e-9 absorbs reciprocal and rounding noise at any magnitude.
        return Math.Abs(a - b) <= 1e-9 * Math.Max(Math.Abs(a), Math.Abs(b));
    }
}
