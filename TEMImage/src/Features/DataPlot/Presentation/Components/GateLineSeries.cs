/*
 * Renders an OxyPlot line series for only the points that fall inside the visible X range plus a
 * margin, then can draw markers and per-point error ranges. Render finds that index window with
 * two binary searches over Points, so Points must be sorted by X in ascending order. Error ranges
 * come from ErrorValues, matched to Points by index. They are drawn as vertical bars with caps, as
 * a box per point, or as an upper and a lower outline. A simplify mode draws the line alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace TEMImage.Features.DataPlot.Presentation.Components;

/// <summary>
/// Line series that draws optional per-point error values as bars, corridor outlines or bounded markers,
/// clipped to the visible X range.
/// </summary>
public class GateLineSeries : LineSeries
{
    /// <summary>
    /// Indexed the same as Points. Points past the end of this list, and null or non-positive
    /// entries, get no error drawn.
    /// </summary>
    public IList<double?> ErrorValues { get; } = new List<double?>();
    public bool ShowErrorBars { get; set; }
    public bool ShowDataPoints { get; set; } = true;
    /// <summary>
    /// Total cap width in screen units. Each cap reaches half of this to either side of the point's
    /// X.
    /// </summary>
    public double ErrorCapWidth { get; set; } = 6;
    public bool ShowErrorCaps { get; set; } = true;
    /// <summary>
    /// Null means errors are drawn in the series' ActualColor.
    /// </summary>
    public OxyColor? ErrorColor { get; set; }
    public ErrorRenderMode ErrorMode { get; set; } = ErrorRenderMode.CorridorOutline;
    /// <summary>
    /// When false, or when the X axis range is NaN or empty, every point is rendered.
    /// </summary>
    public bool ClipToViewport { get; set; } = true;
    /// <summary>Fraction of current X-span added around visible range when clipping (keeps caps on edge).</summary>
    public double ViewportMarginFraction { get; set; } = 0.04;
    public bool SuppressErrorRendering { get; set; }
    public bool SuppressMarkerRendering { get; set; }
    /// <summary>
    /// Draws the line only, without markers and error rendering.
    /// </summary>
    public bool SuppressDataPointRendering { get; set; }

    /// <summary>
    /// Transient: draws the line only, skipping markers and error rendering.
    /// </summary>
    public bool InteractionSimplifyActive { get; set; }

    public enum ErrorRenderMode
    {
        /// <summary>
        /// One vertical segment per point, from Y minus error to Y plus error. Large windows use
        /// only every n-th point.
        /// </summary>
        Bars,
        /// <summary>
        /// Draw two polylines (upper and lower bound) to transform ErrorBars into Corridors.
        /// </summary>
        CorridorOutline,
        /// <summary>
        /// Small closed boxes at each point spanning the error range.
        /// Falls back to CorridorOutline if too many points</summary>
        BoundedMarkers
    }

    /// <summary>
    /// Draws in this order: the line, then markers, then errors in the chosen mode. Each later
    /// stage can be switched off by its flags.
    /// </summary>
    public override void Render(IRenderContext rc)
    {
        // Both axes are needed to turn data values into screen points.
        if (Points.Count == 0 || XAxis == null || YAxis == null)
        {
            return;
        }


        // Error strokes are a quarter thicker than the line, with a floor of 1. For example,
        // thickness 2 gives 2.5.
        double outlineThickness = Math.Max(1.0, StrokeThickness * 1.25);

        // --- Fast path: suppress-all mode (line only) ---
        if (SuppressDataPointRendering || InteractionSimplifyActive)
        {
            int start0 = 0;
            int end0 = Points.Count - 1;

            if (ClipToViewport
                && !double.IsNaN(XAxis.ActualMinimum)
                && !double.IsNaN(XAxis.ActualMaximum)
                && XAxis.ActualMaximum > XAxis.ActualMinimum)
            {
                double span = (XAxis.ActualMaximum - XAxis.ActualMinimum)
                              * ViewportMarginFraction;
                double xmin = XAxis.ActualMinimum - span;
                double xmax = XAxis.ActualMaximum + span;
                // LowerBound gives the first index with X at or above xmin. Stepping back one
                // keeps the segment that enters the window from outside.
                start0 = LowerBound(xmin);
                if (start0 > 0)
                {
                    start0 -= 1;
                }
                // UpperBound gives the last index with X at or below xmax. Stepping forward one
                // keeps the segment that leaves the window, so the line reaches the plot edge.
                end0 = UpperBound(xmax);
                if (end0 < Points.Count - 1)
                {
                    end0 += 1;
                }

                if (start0 < 0)
                {
                    start0 = 0;
                }
                if (end0 >= Points.Count)
                {
                    end0 = Points.Count - 1;
                }
                // An inverted window draws nothing.
                if (end0 < start0)
                {
                    return;
                }
            }

            var lineOnlyPts = new List<ScreenPoint>(end0 - start0 + 1);
            for (int point0 = start0; point0 <= end0; point0++)
            {
                DataPoint pt = Points[point0];
                lineOnlyPts.Add(new ScreenPoint(XAxis.Transform(pt.X), YAxis.Transform(pt.Y)));
            }

            // A polyline needs at least two points.
            if (lineOnlyPts.Count >= 2)
            {
                if (LineStyle == LineStyle.Solid)
                {
                    rc.DrawLine(lineOnlyPts, ActualColor, StrokeThickness, EdgeRenderingMode.Automatic);
                }
                else
                {
                    // Non-solid styles are drawn with the dash pattern for that style.
                    double[] dash = LineStyleHelper.GetDashArray(LineStyle);
                    rc.DrawLine(lineOnlyPts, ActualColor, StrokeThickness, EdgeRenderingMode.Automatic, dash);
                }
            }

            return;
        }

        // The full render path uses the same clipping as the fast path above.
        int startIndex = 0;
        int endIndex = Points.Count - 1;

        if (ClipToViewport
            && !double.IsNaN(XAxis.ActualMinimum)
            && !double.IsNaN(XAxis.ActualMaximum)
            && XAxis.ActualMaximum > XAxis.ActualMinimum)
        {
            double marginFrac = ViewportMarginFraction;
            double xSpan = (XAxis.ActualMaximum - XAxis.ActualMinimum) * marginFrac;
            double xmin = XAxis.ActualMinimum - xSpan;
            double xmax = XAxis.ActualMaximum + xSpan;
            startIndex = LowerBound(xmin);
            if (startIndex > 0)
            {
                startIndex -= 1;
            }
            endIndex = UpperBound(xmax);
            if (endIndex < Points.Count - 1)
            {
                endIndex += 1;
            }

            if (startIndex < 0)
            {
                startIndex = 0;
            }
            if (endIndex >= Points.Count)
            {
                endIndex = Points.Count - 1;
            }
            if (endIndex < startIndex)
            {
                return;
            }
        }

        // These screen points are reused for the markers, so markers are also limited to the
        // window.
        var points = new List<ScreenPoint>(endIndex - startIndex + 1);
        for (int point = startIndex; point <= endIndex; point++)
        {
            DataPoint pt = Points[point];
            points.Add(new ScreenPoint(XAxis.Transform(pt.X), YAxis.Transform(pt.Y)));
        }

        if (points.Count >= 2)
        {
            if (LineStyle == LineStyle.Solid)
            {
                rc.DrawLine(points, ActualColor, StrokeThickness, EdgeRenderingMode.Automatic);
            }
            else
            {
                double[] dash = LineStyleHelper.GetDashArray(LineStyle);
                rc.DrawLine(points, ActualColor, StrokeThickness, EdgeRenderingMode.Automatic, dash);
            }
        }

        if (!SuppressMarkerRendering
            && MarkerType != MarkerType.None
            && ShowDataPoints)
        {
            rc.DrawMarkers(points, MarkerType, MarkerOutline, new[] { MarkerSize }, ActualMarkerFill,
                MarkerStroke, MarkerStrokeThickness, EdgeRenderingMode.Automatic);
        }

        // Errors need ShowErrorBars and at least one error value, and must not be suppressed.
        if (SuppressErrorRendering || !ShowErrorBars || ErrorValues.Count == 0)
        {
            return;
        }

        OxyColor errorColor = ErrorColor ?? ActualColor;
        // An invisible error colour would draw nothing, so all error work is skipped.
        if (errorColor.IsInvisible())
        {
            return;
        }

        if (ErrorMode == ErrorRenderMode.Bars)
        {
            var errorLines = new List<ScreenPoint>(ErrorValues.Count * 2);
            var capLines = ShowErrorCaps ? new List<ScreenPoint>(ErrorValues.Count * 4) : null;
            double halfCap = ErrorCapWidth * 0.5;

            // A stride thins the bars on large windows. For example, 5000 points gives stride 2,
            // 20000 gives 8, and 50000 gives 16, so one bar is drawn for each n points.
            int spanLen = endIndex - startIndex + 1;
            int errorStride = 1;
            if (spanLen > 2000)
            {
                errorStride = 2;
            }
            if (spanLen > 6000)
            {
                errorStride = 4;
            }
            if (spanLen > 15000)
            {
                errorStride = 8;
            }
            if (spanLen > 40000)
            {
                errorStride = 16;
            }

            for (int pointIndex = startIndex; pointIndex <= endIndex; pointIndex += errorStride)
            {
                // ErrorValues may be shorter than Points. Errors stop at its end.
                if (pointIndex >= ErrorValues.Count)
                {
                    break;
                }

                double? err = ErrorValues[pointIndex];
                if (err == null || err <= 0)
                {
                    continue;
                }

                DataPoint value = Points[pointIndex];
                double upper = value.Y + err.Value;
                double lower = value.Y - err.Value;

                // Huge values can overflow to infinity when the error is added, so those points
                // are skipped.
                if (double.IsNaN(upper) || double.IsNaN(lower) || double.IsInfinity(upper) || double.IsInfinity(lower))
                {
                    continue;
                }

                if (YAxis is LogarithmicAxis && (upper <= 0 || lower <= 0))
                {
                    continue; // Cannot draw log-scale error bars for non-positive values
                }

                double xScreen = XAxis.Transform(value.X);

                var upperPt = new ScreenPoint(xScreen, YAxis.Transform(upper));
                var lowerPt = new ScreenPoint(xScreen, YAxis.Transform(lower));

                errorLines.Add(upperPt);
                errorLines.Add(lowerPt);

                if (ShowErrorCaps && capLines != null)
                {
                    // Four points make two horizontal segments, one across the top of the bar and
                    // one across the bottom.
                    capLines.Add(new ScreenPoint(upperPt.X - halfCap, upperPt.Y));
                    capLines.Add(new ScreenPoint(upperPt.X + halfCap, upperPt.Y));
                    capLines.Add(new ScreenPoint(lowerPt.X - halfCap, lowerPt.Y));
                    capLines.Add(new ScreenPoint(lowerPt.X + halfCap, lowerPt.Y));
                }
            }

            if (errorLines.Count > 0)
            {
                // DrawLineSegments reads the list as pairs, so each upper and lower pair becomes
                // one vertical bar.
                rc.DrawLineSegments(errorLines, errorColor, outlineThickness, EdgeRenderingMode.Automatic);
            }

            if (ShowErrorCaps && capLines?.Count > 0)
            {
                rc.DrawLineSegments(capLines, errorColor, outlineThickness, EdgeRenderingMode.Automatic);
            }

            return;
        }

        if (ErrorMode == ErrorRenderMode.BoundedMarkers)
        {
            int visibleBm = endIndex - startIndex + 1;
            // The box half-width is 0.6 of MarkerSize, or 1.5 when MarkerSize is zero or below.
            // For example, MarkerSize 5 gives 3 units on each side.
            double bhw = (MarkerSize > 0 ? MarkerSize : 2.5) * 0.6;
            // This colour is passed as the polygon fill, so boxes are filled with the error colour
            // at alpha 120 and outlined in the full error colour.
            OxyColor markerStroke = OxyColor.FromArgb(120, errorColor.R, errorColor.G, errorColor.B);
            OxyColor capColor = errorColor;

            // Above 60000 visible points the mode is changed to CorridorOutline and control falls
            // through to the corridor code below. The change is stored in ErrorMode, so later
            // renders also use corridors.
            if (visibleBm > 60000)
            {
                ErrorMode = ErrorRenderMode.CorridorOutline;
            }
            else
            {
                for (int point = startIndex; point <= endIndex; point++)
                {
                    if (point >= ErrorValues.Count)
                    {
                        break;
                    }

                    double? err = ErrorValues[point];
                    if (err == null || err <= 0)
                    {
                        continue;
                    }

                    DataPoint value = Points[point];
                    double top = value.Y + err.Value;
                    double bottom = value.Y - err.Value;
                    if (double.IsNaN(top) || double.IsNaN(bottom) || double.IsInfinity(top) || double.IsInfinity(bottom))
                    {
                        continue;
                    }

                    if (YAxis is LogarithmicAxis && (top <= 0 || bottom <= 0))
                    {
                        continue;
                    }

                    double cx = XAxis.Transform(value.X);
                    double ytop = YAxis.Transform(top);
                    double ybot = YAxis.Transform(bottom);

                    var p0 = new ScreenPoint(cx - bhw, ytop);
                    var p1 = new ScreenPoint(cx + bhw, ytop);
                    var p2 = new ScreenPoint(cx + bhw, ybot);
                    var p3 = new ScreenPoint(cx - bhw, ybot);
                    // Repeating p0 closes the box outline.
                    var box = new List<ScreenPoint>(5)
                    {
                        p0, p1, p2, p3, p0
                    };
                    rc.DrawPolygon(box, markerStroke, capColor, Math.Max(0.5, StrokeThickness * 0.6),
                        EdgeRenderingMode.Automatic);
                }

                return;
            }
        }

        // Corridor mode draws one polyline through all upper bounds and one through all lower
        // bounds. Skipped points leave no gap, because the line joins the neighbouring kept
        // points.
        var upperLine = new List<ScreenPoint>(endIndex - startIndex + 1);
        var lowerLine = new List<ScreenPoint>(endIndex - startIndex + 1);

        for (int pointIndex = startIndex; pointIndex <= endIndex; pointIndex++)
        {
            if (pointIndex >= ErrorValues.Count)
            {
                break;
            }

            double? error = ErrorValues[pointIndex];
            if (error == null || error <= 0)
            {
                continue;
            }

            DataPoint value = Points[pointIndex];
            double upper = value.Y + error.Value;
            double lower = value.Y - error.Value;
            if (double.IsNaN(upper) || double.IsNaN(lower) || double.IsInfinity(upper) || double.IsInfinity(lower))
            {
                continue;
            }

            if (YAxis is LogarithmicAxis && (upper <= 0 || lower <= 0))
            {
                continue; // Cannot draw log-scale error bars for non-positive values
            }

            double x = XAxis.Transform(value.X);
            upperLine.Add(new ScreenPoint(x, YAxis.Transform(upper)));
            lowerLine.Add(new ScreenPoint(x, YAxis.Transform(lower)));
        }

        // Both lists grow together, so checking the upper list also covers the lower one.
        if (upperLine.Count < 2)
        {
            return;
        }

        // Corridor strokes are at least 0.75 thick.
        double lineThickness = Math.Max(0.75, outlineThickness);
        rc.DrawLine(upperLine, errorColor, lineThickness, EdgeRenderingMode.Automatic);
        rc.DrawLine(lowerLine, errorColor, lineThickness, EdgeRenderingMode.Automatic);

        if (upperLine.Count > 0)
        {
            // Two short segments join upper to lower at the first and last kept points, closing
            // the ends of the corridor.
            var cornerCaps = new List<ScreenPoint>(4)
            {
                upperLine[0], lowerLine[0], upperLine[^1], lowerLine[^1]
            };
            rc.DrawLineSegments(cornerCaps, errorColor, Math.Max(0.5, StrokeThickness * 0.6), EdgeRenderingMode.Automatic);
        }
    }

    /// <summary>
    /// Binary search for the first index whose X is at least x, or Count if there is none. For X =
    /// 1, 3, 5 and x = 4 it returns 2.
    /// </summary>
    private int LowerBound(double x)
    {
        int left = 0;
        int right = Points.Count;
        while (left < right)
        {
            int mid = (left + right) >> 1;
            if (Points[mid].X < x)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        return left;
    }

    /// <summary>
    /// Binary search for the last index whose X is at most x, or -1 if there is none. For X = 1, 3,
    /// 5 and x = 4 it returns 1.
    /// </summary>
    private int UpperBound(double x)
    {
        int left = 0;
        int right = Points.Count;
        while (left < right)
        {
            int mid = (left + right) >> 1;
            if (Points[mid].X <= x)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        // The loop stops at the first X greater than x, so the index one before it is the result.
        return left - 1;
    }
}
