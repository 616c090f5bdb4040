/*
 * Defines immutable records for plot-saving axis settings: four optional bounds, and an X-axis
 * title with an optional double-to-string label formatter.
 */
using Avalonia.Controls;
using Avalonia.Media;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using SkiaSharp;
using System;
using static System.Net.Mime.MediaTypeNames;

namespace TEMImage.Shared.Utilities.SavePlot
{
    /// <summary>
    /// Each bound is nullable, so any of the four can be left without a value.
    /// </summary>
    public sealed record SavePlotAxisLimits(double? XMinimum, double? XMaximum, double? YMinimum, double? YMaximum);
    public sealed record SavePlotXAxisOptions(string Title, Func<double, string> LabelFormatter = null);
}
