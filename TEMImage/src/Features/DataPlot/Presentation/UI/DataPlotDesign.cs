/*
 * Sets up the axes, styling and margins of an OxyPlot PlotModel for a data plot panel, keeping
 * existing axes and replacing one only when its kind must change. ApplyAxesAndLayout handles the
 * left Y axis first, which is linear or base-10 logarithmic and labeled only at powers of ten. It
 * then handles the bottom X axis, which is linear distance or a DateTimeAxis for GPS time, hides
 * or restores the X axis look, applies theme styling and sets the plot margins. ShouldHideXAxisFor
 * gives the rule for which source hides the X axis. The class holds no state, so the shared
 * Default instance can serve every panel.
 */
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Linq;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Lang;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot;
using Avalonia;
namespace TEMImage.Features.DataPlot.Presentation.UI;
using Axis = OxyPlot.Axes.Axis;
using LinearAxis = OxyPlot.Axes.LinearAxis;

public sealed class DataPlotDesign
{
    public static readonly DataPlotDesign Default = new();
    /// <summary>
    /// True only for RawStack; every other source keeps a visible X axis.
    /// </summary>
    public bool ShouldHideXAxisFor(SourceType src) => src == SourceType.RawStack;

    /// <summary>
    /// Rebuild an axis only when its effective mode really changes:
    ///  • Y: LIN ⇄ LOG
    ///  • X: distance ⇄ GPS time
    /// Otherwise the existing axes are kept.
    /// </summary>
    public void ApplyAxesAndLayout(
        PlotModel model,
        XAxisMode xMode,
        bool useLog,
        bool hideXAxis)
    {
        // ---------------- Y-AXIS ----------------
        model.Padding = new OxyThickness(0);
        model.PlotAreaBorderThickness = new OxyThickness(1);

        // The Y axis is the first axis at the Left position. If there is none, currY is null and a
        // new axis is built below.
        var currY = model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
        bool isLogY = currY is LogarithmicAxis;
        // These flags are true only when the scale actually switches. For example, useLog=true
        // with a LogarithmicAxis already present gives false and false, so the axis and its zoom
        // stay as they are.
        var wantLogY = useLog && !isLogY;
        var wantLinY = !useLog && isLogY;

        // The visible range is read before the old axis is removed, so the replacement axis can
        // start with the same span.
        double minY = currY?.ActualMinimum ?? double.NaN;
        double maxY = currY?.ActualMaximum ?? double.NaN;

        if ((wantLogY || wantLinY) && currY != null)
            model.Axes.Remove(currY);

        if ((wantLogY || wantLinY) || currY == null)
        {
            Axis newY;
            if (!useLog)
            {
                var lin = new LinearAxis();
                lin.Position = AxisPosition.Left;
                lin.FontSize = 12;

                lin.LabelFormatter = v =>
                {
                    if (!double.IsFinite(v))
                        return "";

                    // Values within 1e-12 of zero print as 0, which also keeps Log10 away from
                    // zero below.
                    if (Math.Abs(v) < 1e-12)
                        return "0";

                    double av = Math.Abs(v);
                    // A value gets a label only when it is a power of ten. For v=100: exp=2,
                    // target 100, ratio 1, label 1e2. For v=50: log10 is about 1.70, exp=2, target
                    // 100, ratio 0.5, so the label is empty.
                    int exp = (int)Math.Round(Math.Log10(av));

                    double target = Math.Pow(10, exp);

                    // mostra solo se siamo molto vicini
                    if (Math.Abs(av / target - 1) > 1e-8)
                        return "";

                    string sign = v < 0 ? "-" : "";
                    return $"{sign}1e{exp}";
                };

                newY = lin;
            }
            else
            {
                var log = new CustomLogarithmicAxis(1);
                log.Position = AxisPosition.Left;
                log.Base = 10;
                log.FontSize = 12;
                log.MajorStep = 1;
                // Minor ticks without minor gridlines
                log.MinorTickSize = 6;
                log.MinorGridlineStyle = LineStyle.None;
                log.LabelFormatter = FormatLogTick;
                newY = log;
            }
            currY = newY;
            model.Axes.Add(currY);

            if (double.IsFinite(minY) && double.IsFinite(maxY) && maxY > minY)
            {
                // A logarithmic axis cannot show zero or negative values. A linear range such as
                // -5..20 is therefore not carried over, and the new log axis keeps its own range.
                if (!useLog || (minY > 0 && maxY > 0))
                    currY.Zoom(minY, maxY);
            }
        }
        // Zoom and pan are switched on again on every call, for reused axes as well as new ones.
        currY.IsZoomEnabled = currY.IsPanEnabled = true;

        // ---------------- X-AXIS ----------------
        var currX = model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        // The X axis is the first Bottom axis. Whether it is a DateTimeAxis decides if the
        // requested mode counts as a change.
        bool isTime = currX is DateTimeAxis;
        var wantTime = xMode == XAxisMode.GpsTimestamp;
        var wantLin = !wantTime;
        var xModeChanged = (wantTime && !isTime) || (wantLin && isTime);

        double minX = currX?.ActualMinimum ?? double.NaN;
        double maxX = currX?.ActualMaximum ?? double.NaN;

        // preserva vincoli zoom/pan
        double absMin = currX?.AbsoluteMinimum ?? double.NaN;
        double absMax = currX?.AbsoluteMaximum ?? double.NaN;
        double minRange = currX?.MinimumRange ?? double.NaN;

        bool hasRestrictions = !xModeChanged && currX != null;

        if (xModeChanged && currX != null)
            model.Axes.Remove(currX);

        if (xModeChanged || currX == null)
        {
            Axis newX;
            if (wantLin)
            {
                var axis = new LinearAxis();
                axis.Position = AxisPosition.Bottom;
                axis.Title = Resources.DataPlot_DistanceAxis;
                newX = axis;
            }
            else
            {
                var axis = new DateTimeAxis();

                axis.Position = AxisPosition.Bottom;
                axis.Title = Resources.DataPlot_TimeAxis;
                // Tick labels show the clock time only; the date is not printed.
                axis.StringFormat = "HH:mm:ss";
                newX = axis;
            }

            currX = newX;
            model.Axes.Add(currX);
            if (hasRestrictions)
            {
                if (double.IsFinite(absMin))
                    currX.AbsoluteMinimum = absMin;
                if (double.IsFinite(absMax))
                    currX.AbsoluteMaximum = absMax;
                if (double.IsFinite(minRange))
                    currX.MinimumRange = minRange;

                if (double.IsFinite(minX) && double.IsFinite(maxX) && maxX > minX)
                    currX.Zoom(minX, maxX);
            }
        }

        currX.IsZoomEnabled = currX.IsPanEnabled = true;

        // ---------------- X-AXIS HIDE (RawStack) ----------------
        if (hideXAxis)
        {
            // Make the X axis invisible (no tick marks, no axis line, no grid, no title)
            currX.MajorGridlineStyle = LineStyle.None;
            currX.MinorGridlineStyle = LineStyle.None;
            currX.MajorTickSize = 0;
            currX.MinorTickSize = 0;
            currX.AxislineStyle = LineStyle.None;

            currX.LabelFormatter = null;
            currX.Title = null;
        }
        else
        {
            // Restore the visible X axis styling in case the reused axis was hidden before
            var visibleX = new LinearAxis();
            // A fresh LinearAxis is used only as a source of OxyPlot's default styles. They are
            // copied onto the X axis whatever its kind, which undoes an earlier hide on a reused
            // axis.
            currX.MajorGridlineStyle = visibleX.MajorGridlineStyle;
            currX.MinorGridlineStyle = visibleX.MinorGridlineStyle;
            currX.MajorTickSize = visibleX.MajorTickSize;
            currX.MinorTickSize = visibleX.MinorTickSize;
            currX.AxislineStyle = visibleX.AxislineStyle;
            // The title is set again because hiding sets it to null; wantLin picks the distance
            // title or the time title.
            currX.Title = wantLin ? Resources.DataPlot_DistanceAxis : Resources.DataPlot_TimeAxis;
        }
        // ---------------- THEME STYLING ----------------
        var app = Avalonia.Application.Current;
        // Theme styling is skipped when no Avalonia Application is running.
        if (app is not null)
            PlotThemeStyling.Apply(model, app);
        // Fixed plot margins; a hidden X axis gets a small bottom margin
        model.PlotMargins = new OxyThickness(65, double.NaN, 37, hideXAxis ? HiddenAxisBottomMargin(model) : double.NaN);
    }

    /// <summary>
    /// Bottom margin used when the X axis is hidden, scaled by font size: a DefaultFontSize of 12
    /// gives 8.4. The left and right margins are fixed at 65 and 37, and sides set to NaN are left
    /// for OxyPlot to size itself.
    /// </summary>
    private static double HiddenAxisBottomMargin(PlotModel model)
        => model.DefaultFontSize * 0.7d;

    /// <summary>
    /// Labels log-axis ticks only at powers of ten, allowing a difference of 1e-9 in log10. For
    /// example, v=1000 gives 1e3, v=2000 (log10 about 3.30) gives an empty label, and zero or
    /// negative values give no label.
    /// </summary>
    private static string FormatLogTick(double v)
    {
        if (!double.IsFinite(v) || v <= 0)
            return string.Empty;

        double log10v = Math.Log10(v);
        if (Math.Abs(log10v - Math.Round(log10v)) > 1e-9)
            return string.Empty;

        int exp = (int)Math.Round(log10v);
        return $"1e{exp}";
    }
}
