/*
 * Computes error bar endpoints from a value and its relative deviation: symmetric on linear axes,
 * multiplicative on logarithmic axes.
 */
using System;

namespace TEMImage.Shared.UI.Plot;

public static class RelativeErrorBarBounds
{
    public static (double Low, double High) Calculate(double value, double relativeStd, bool logarithmic)
    {
        double std = Math.Abs(relativeStd);

        if (logarithmic)
        {
            // Example: value 100 with std 0.25 gives 80 to 125.
            double factor = 1.0 + std;

            return (value / factor, value * factor);
        }

        double stdAbs = std * Math.Abs(value);

        return (value - stdAbs, value + stdAbs);
    }
}
