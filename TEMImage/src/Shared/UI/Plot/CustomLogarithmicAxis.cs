/*
 * Supplies tick positions for a logarithmic axis: major ticks at each integer power of ten inside
 * the resolved bounds, labels on every Nth major, and minor ticks at 2 to 9 times each major that
 * fall inside the bounds. The actual range is used first and the configured Minimum/Maximum
 * second; if neither is finite, positive and increasing, all three lists are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot.Axes;

namespace TEMImage.Shared.UI.Plot;

/// <summary>
/// <see cref="LogarithmicAxis"/> that emits decade ticks across the axis' current bounds with
/// optional stride-N labeling, plus minor ticks at 2..9 × each decade present in range.
/// </summary>
internal sealed class CustomLogarithmicAxis : LogarithmicAxis
{
    private readonly int _labelStep;

    public CustomLogarithmicAxis(int labelStep = 1)
    {
        // Values below 1 are raised to 1, so a zero or negative stride labels every decade instead
        // of failing in the modulo.
        _labelStep = Math.Max(1, labelStep);
        MajorStep = 1;
    }

    public override void GetTickValues(
        out IList<double> majorLabelValues,
        out IList<double> majorTickValues,
        out IList<double> minorTickValues)
    {
        (double min, double max) = ResolveBounds();
        if (!IsValidPositiveRange(min, max))
        {
            majorLabelValues = Array.Empty<double>();
            majorTickValues = Array.Empty<double>();
            minorTickValues = Array.Empty<double>();
            return;
        }

        List<double> decades = GenerateDecades(min, max).ToList();
        majorTickValues = decades;

        // With stride 3, decades 1, 10, 100 and 1000 are labelled at 1 and 1000 only.
        majorLabelValues = _labelStep == 1
            ? decades
            : decades.Where((_, i) => i % _labelStep == 0).ToList();

        minorTickValues = GenerateMinorTicks(min, max, decades);
    }

    private (double Min, double Max) ResolveBounds()
    {
        if (IsValidPositiveRange(ActualMinimum, ActualMaximum))
            return (ActualMinimum, ActualMaximum);

        if (IsValidPositiveRange(Minimum, Maximum))
            return (Minimum, Maximum);

        return (double.NaN, double.NaN);
    }

    private static bool IsValidPositiveRange(double min, double max)
        => double.IsFinite(min)
           && double.IsFinite(max)
           && min > 0
           && max > 0
           && max > min;

    private static IEnumerable<double> GenerateDecades(double min, double max)
    {
        // Ceiling and floor keep only the powers inside the range: for 3..5000, log10 gives 0.48
        // and 3.70, so the majors are 10, 100 and 1000. A range inside one decade, such as 2..8,
        // gives no majors and therefore no minors.
        int startPower = (int)Math.Ceiling(Math.Log10(min));
        int endPower = (int)Math.Floor(Math.Log10(max));
        for (int power = startPower; power <= endPower; power++)
            yield return Math.Pow(10, power);
    }

    private static IList<double> GenerateMinorTicks(
        double min,
        double max,
        IReadOnlyList<double> majorDecades)
    {
        if (majorDecades.Count == 0)
            return Array.Empty<double>();

        var ticks = new List<double>(majorDecades.Count * 8);

        // Minors are generated only above the first major, so in 3..5000 the values 3 to 9 get no
        // ticks, and the last decade's 2000 to 9000 is cut at 5000.
        for (int decadeIndex = 0; decadeIndex < majorDecades.Count; decadeIndex++)
        {
            double start = majorDecades[decadeIndex];
            double end = decadeIndex + 1 < majorDecades.Count
                ? majorDecades[decadeIndex + 1]
                : start * 10;

            for (int sub = 2; sub <= 9; sub++)
            {
                double value = start * sub;
                if (value >= end)
                    break;
                if (value >= min && value <= max)
                    ticks.Add(value);
            }
        }

        return ticks;
    }
}
