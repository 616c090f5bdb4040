/*
 * Maps axis ranges in world units to and from fractions of a full world span, and derives zoom
 * scale and anchor from two successive views; ToFractions and ApplyFractions invert each other for
 * one world span.
 */
namespace TEMImage.Shared.Contracts.Plotting;

/// <summary>Shared axis-view mapping for wheel and gesture controls.</summary>
public static class AxisViewMath
{
    private const double Eps = 1e-12;

    /// <summary>
    /// Example: world 0..100 with view 20..60 gives (0.2, 0.6); ends outside the world clamp to 0
    /// or 1, and reversed results are swapped.
    /// </summary>
    public static (double View0, double View1) ToFractions(
        double min,
        double max,
        double worldMin,
        double worldMax)
    {
        double span = Math.Max(Eps, worldMax - worldMin);
        double a = Math.Clamp((min - worldMin) / span, 0, 1);
        double b = Math.Clamp((max - worldMin) / span, 0, 1);
        return b < a ? (b, a) : (a, b);
    }

    /// <summary>
    /// Inverse direction: view 20..60 at fractions 0.2..0.6 gives world 0..100.
    /// </summary>
    public static (double WorldMin, double WorldMax) WorldFromIntent(
        double min,
        double max,
        double v0,
        double v1)
    {
        double visible = Math.Max(Eps, max - min);
        double fraction = Math.Max(Eps, v1 - v0);
        var worldSpan = visible / fraction;
        double worldMin = min - v0 * worldSpan;
        return (worldMin, worldMin + worldSpan);
    }

    public static (double Min, double Max) ApplyFractions(
        double worldMin,
        double worldMax,
        double v0,
        double v1)
    {
        double span = Math.Max(Eps, worldMax - worldMin);
        return (worldMin + v0 * span, worldMin + v1 * span);
    }

    public static (double? Scale, double? Position) Gesture(
        double lastMin,
        double lastMax,
        double min,
        double max)
    {
        double last = lastMax - lastMin;
        double span = max - min;
        // The negated comparisons also reject NaN spans.
        if (!(last > 0) || !(span > 0)) return (null, null);
        double scale = last / span;
        // Position is the fraction of the old view that the zoom leaves fixed: 0..100 to 25..75
        // gives scale 2 and position 0.5; near scale 1 it uses the new center.
        double position = Math.Abs(scale - 1) > 1e-9
            ? (min - lastMin) * scale / ((scale - 1) * last)
            : (0.5 * (min + max) - lastMin) / last;
        return (scale, Math.Clamp(position, 0, 1));
    }
}
