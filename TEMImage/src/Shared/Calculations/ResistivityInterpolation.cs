using System;
using System.Collections.Generic;
using System.Linq;

namespace TEMImage.Shared.Calculations;

/// <summary>
/// Interpolation for resistivity models.
/// Resistivity varies by orders of magnitude, thus it is better to interpolate in log10 space.
/// </summary>
public static class ResistivityInterpolation
{
    /// <summary>
    /// Samples must be sorted by ascending xpos. Outside the range the nearest end value is
    /// returned, with no extrapolation. An empty array throws.
    /// </summary>
    public static double LinearInterpolate((double xpos, double ypos)[] raw, double x)
    {
        var nGates = raw.Length;
        if (nGates == 0) throw new ArgumentException("No raw points provided", nameof(raw));

        if (x <= raw[0].xpos) return raw[0].ypos;
        if (x >= raw[nGates - 1].xpos) return raw[nGates - 1].ypos;

        /* binary search to find the two consecutive samples that bracket x (so no need to track the previous
         * left index). */
        int left = 0, right = nGates - 1;
        // Keeps raw[left].xpos <= x < raw[right].xpos, so the loop ends with the two neighbouring
        // samples around x.
        while (right - left > 1)
        {
            var mid = (left + right) / 2;
            if (raw[mid].xpos == x) return raw[mid].ypos;
            if (raw[mid].xpos > x) right = mid;
            else left = mid;
        }

        if (raw[left].xpos == x) return raw[left].ypos;
        if (raw[right].xpos == x) return raw[right].ypos;

        /* Interpolate between left and right sample */
        var x1 = raw[left].xpos; var y1 = raw[left].ypos;
        var x2 = raw[right].xpos; var y2 = raw[right].ypos;
        // Example: x = 2 between (1, 10) and (3, 20) gives t = 0.5 and a result of 15.
        var t = (x - x1) / (x2 - x1);
        return y1 + (y2 - y1) * t;
    }
    /// <summary>
    /// Returns the resistivity at the given horizontal distance and depth by interpolating
    /// between the two adjacent models. Uses piecewise constant interpolation.
    /// </summary>
    public static double InterpolateResistivity2D<T>(
        List<T> models,
        double x,
        double depth,
        Func<T, double> getDistance,
        Func<T, double[]> getResistivity,
        Func<T, double[]> getThickness)
    {
        // Models must be sorted by distance. At an exact match, left and right are the same model.
        // A value of x outside the model range yields NaN.
        var left = models.LastOrDefault(m => getDistance(m) <= x);
        var right = models.FirstOrDefault(m => getDistance(m) >= x);

        // Only a reference-type T can make these null. For a value type, LastOrDefault returns
        // default(T), so this check never fires.
        if (left == null || right == null)
            return double.NaN;

        if (ReferenceEquals(left, right))
            return InterpolateVerticalDiscrete(
                getResistivity(left), getThickness(left), depth);

        var left_val = InterpolateVerticalDiscrete(
            getResistivity(left), getThickness(left), depth);
        var right_val = InterpolateVerticalDiscrete(
            getResistivity(right), getThickness(right), depth);

        if (double.IsNaN(left_val) || double.IsNaN(right_val))
            return double.NaN;

        // Two models at the same distance would give a division by zero, so the left value is used
        // instead.
        var denominator = getDistance(right) - getDistance(left);
        if (denominator == 0)
            return left_val;

        // Blends in log10 space. Values are clamped to 1e-6 so zero or negative resistivity cannot
        // produce -infinity or NaN. Example: 10 and 1000 at t = 0.5 give 100.
        var t = (x - getDistance(left)) / denominator;
        var log_interpolated =
            (1 - t) * Math.Log10(Math.Max(left_val, 1e-6)) +
            t * Math.Log10(Math.Max(right_val, 1e-6));

        return Math.Pow(10, log_interpolated);
    }

    /// <summary>
    /// Same thing as before but uses <see cref="InterpolateVerticalSmooth"/> for the vertical interpolation
    /// </summary>
    public static double InterpolateResistivity2DSmooth<T>(
        List<T> models,
        double x,
        double depth,
        Func<T, double> getDistance,
        Func<T, double[]> getResistivity,
        Func<T, double[]> getThickness)
    {
        // Same bracketing and the same NaN rules as InterpolateResistivity2D, with only the
        // vertical method changed.
        var left = models.LastOrDefault(m => getDistance(m) <= x);
        var right = models.FirstOrDefault(m => getDistance(m) >= x);

        if (left == null || right == null)
            return double.NaN;

        if (ReferenceEquals(left, right))
            return InterpolateVerticalSmooth(
                getResistivity(left), getThickness(left), depth);

        var left_val = InterpolateVerticalSmooth(
            getResistivity(left), getThickness(left), depth);
        var right_val = InterpolateVerticalSmooth(
            getResistivity(right), getThickness(right), depth);

        if (double.IsNaN(left_val) || double.IsNaN(right_val))
            return double.NaN;

        var denominator = getDistance(right) - getDistance(left);
        if (denominator == 0)
            return left_val;

        var t = (x - getDistance(left)) / denominator;
        var log_interpolated =
            (1 - t) * Math.Log10(Math.Max(left_val, 1e-6)) +
            t * Math.Log10(Math.Max(right_val, 1e-6));

        return Math.Pow(10, log_interpolated);
    }
    /// <summary>
    /// Finds the correct layer for the given depth, and uses no interpolation.
    /// </summary>
    public static double InterpolateVerticalDiscrete(double[] resistivity, double[] thickness, double depth)
    {
        // if arrays are empty, we cannot interpolate
        if (resistivity.Length == 0 || thickness.Length == 0)
            return double.NaN;

        // calculate layer boundaries
        var depths = new double[thickness.Length + 1];
        // Cumulative boundaries. Thicknesses 5 and 10 give depths 0, 5 and 15, and anything at or
        // below 15 falls in the last resistivity layer.
        depths[0] = 0;
        for (var i = 0; i < thickness.Length; i++)
            depths[i + 1] = depths[i] + thickness[i];

        // out of bounds - return the edge layer
        if (depth <= depths[0])
            return resistivity[0];

        if (depth >= depths[^1])
            return resistivity[^1];

        // find the layer
        for (var i = 0; i < thickness.Length; i++)
        {
            // Layer intervals are half-open, so a depth exactly on a boundary belongs to the
            // deeper layer.
            if (depth >= depths[i] && depth < depths[i + 1])
                return resistivity[i];
        }

        return resistivity[^1];
    }
    /// <summary>
    /// Blends log10 resistivity linearly from the top of layer i to the top of layer i+1. Example:
    /// thicknesses 10 and 20 with resistivities 10 and 100 give 10^1.5 at depth 5.
    /// </summary>
    public static double InterpolateVerticalSmooth(double[] resistivity, double[] thickness, double depth)
    {
        // if arrays are empty, we cannot interpolate
        if (resistivity.Length == 0 || thickness.Length == 0)
            return double.NaN;

        // calculate layer boundaries
        var depths = new double[thickness.Length + 1];
        depths[0] = 0;
        for (var i = 0; i < thickness.Length; i++)
            depths[i + 1] = depths[i] + thickness[i];

        // out of bounds - return the edge layer
        if (depth <= depths[0])
            return resistivity[0];

        if (depth >= depths[^1])
            return resistivity[^1];

        // interpolate
        for (var i = 0; i < thickness.Length; i++)
        {
            if (!(depth >= depths[i]) || !(depth <= depths[i + 1])) continue;

            // Guards against a resistivity array that is no longer than the thickness array.
            if (i + 1 >= resistivity.Length) return resistivity[i];

            var rho1 = resistivity[i];
            var rho2 = resistivity[i + 1];

            var z1 = depths[i];
            var z2 = depths[i + 1];
            var t  = (depth - z1) / (z2 - z1);

            var logRho1 = Math.Log10(Math.Max(rho1, 1e-6));
            var logRho2 = Math.Log10(Math.Max(rho2, 1e-6));
            var logRho  = (1 - t) * logRho1 + t * logRho2;

            return Math.Pow(10, logRho);
        }

        return resistivity[^1];
    }

    /// <summary>
    /// Computes a smoothstep ranging from 0 to 1
    /// </summary>
    public static double SmoothStep(double x)
    {
        // Clamped to [0, 1]. Within that range it is 3x² - 2x³, with zero slope at both ends.
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        return x * x * (3 - 2 * x);
    }
}
