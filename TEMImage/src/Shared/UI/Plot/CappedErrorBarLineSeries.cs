using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Series;

namespace TEMImage.Shared.UI.Plot;

/// <summary>
/// A <see cref="LineSeries"/> that additionally draws a short horizontal cap, sized in <b>screen</b>
/// pixels, at both ends of every run of defined points (runs are separated by undefined points),
/// all in one <see cref="IRenderContext.DrawLineSegments"/> call.
/// </summary>
public class CappedErrorBarLineSeries : LineSeries
{
    /// <summary>Half-width, in <b>screen</b> pixels, of each cap.</summary>
    public double CapHalfWidthScreen { get; set; } = 3;

    public override void Render(IRenderContext rc)
    {
        base.Render(rc); // main stroke first; the caps are drawn on top of it

        // Fewer than two points cannot form a run worth capping; the axis checks protect the
        // Transform calls in AddCap.
        if (CapHalfWidthScreen <= 0 || Points.Count < 2 || XAxis == null || YAxis == null)
            return;

        var caps = new List<ScreenPoint>();
        int? gapStart = null;
        // Iterating one past the end acts as a sentinel, closing a run that finishes on the last
        // point.
        for (int i = 0; i <= Points.Count; i++)
        {
            bool defined = i < Points.Count && Points[i].IsDefined();
            if (defined)
            {
                gapStart ??= i; // first defined point of a new run
            }
            else if (gapStart.HasValue)
            {
                // `i` is the first undefined point after the run (or Points.Count if the series
                // ends with a defined point), so `i - 1` is the run's last point.
                AddCap(caps, Points[gapStart.Value]);
                // A single-point run gets only one cap, so its cap is not drawn twice.
                if (i - 1 > gapStart.Value)
                    AddCap(caps, Points[i - 1]);
                gapStart = null;
            }
        }

        if (caps.Count == 0)
            return;

        // Caps are clipped to the plot area like the main line, so caps near the edge do not spill
        // over the axes.
        using var resetClip = rc.AutoResetClip(this.GetClippingRect());
        rc.DrawLineSegments(caps, ActualColor, StrokeThickness, EdgeRenderingMode, null, LineJoin);
    }

    private void AddCap(List<ScreenPoint> caps, DataPoint p)
    {
        double x = XAxis.Transform(p.X), y = YAxis.Transform(p.Y);
        // Non-finite screen coordinates, such as a zero or negative value on a log axis, are
        // skipped instead of drawing a broken segment.
        if (!double.IsFinite(x) || !double.IsFinite(y))
            return;
        caps.Add(new ScreenPoint(x - CapHalfWidthScreen, y));
        caps.Add(new ScreenPoint(x + CapHalfWidthScreen, y));
    }
}
