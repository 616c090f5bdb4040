/*
 * Turns one sounding curve into OxyPlot series and attaches selection metadata to every plotted
 * point. BuildCurveSeries computes a positive display value for each gate, drops invalid gates and
 * widens the caller's shared Y range. It then sorts the points by gate time and makes three passes
 * over them: connector segments bucketed by sign and filter state, relative error bars, and
 * scatter markers tagged through CreatePointMetadata. All results go into caller-owned lists and
 * ref counters, so the caller controls how they build up across curves. ComputeDecadeTicks lists
 * the powers of ten inside a Y range.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Plot;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

public partial class SoundingPlotViewModel
{
    #region Plot Rendering

    /// <summary>Connector segments whose ends lie closer than this on the time axis share a vertex.</summary>
    private const double GeometricConnectorEpsilon = 1e-12;

    /// <summary>
    /// Build plot series for RAW/STACK curves.
    /// </summary>
    private void BuildCurveSeries(
        SoundingCurve curve,
        List<LineSeries> builtLineSeries,
        List<Series> builtOtherSeries,
        List<ScatterSeries> scatterSeriesSink,
        ref int totalPoints, ref int validPoints,
        ref double globalYMin, ref double globalYMax,
        bool denormalize,
        bool drawConnectors)
    {
        // When false, VoltsPerM4Factor not available. Normalization should always be
        // available in this context, so treat absence as a data anomaly and skip the curve.
        var factor = denormalize ? VoltsPerM4Factor(curve.TxCurrent) : 1.0;
        // A null factor ends the method before any counter, range or output list is touched. With
        // denormalize off the factor is 1.0, so values are plotted as |dB/dt| unchanged.
        if (factor is not double ampereFactor) { return; }

        // Low-moment curves follow ShowLow and every other moment follows ShowHigh. This flag
        // gates every connector, error-bar and scatter series built below.
        var visible = curve.Moment == MomentType.LowMoment ? ShowLow : ShowHigh;
        // RawStack curves use the raw-stack thickness and every other source uses the
        // station-stack one; the error-bar series below reuse the same value.
        var connectorStrokeThickness = GetConnectorStrokeThickness(curve.Source);

        // Three connector LineSeries — added to builtLineSeries ONLY if at least
        // one segment lands in the appropriate bucket.
        var lineSeriesPositive = new LineSeries
        {
            Title = curve.Label + (curve.Moment == MomentType.LowMoment ? " (L)" : " (H)"),
            MarkerType = MarkerType.None,
            Color = _positiveColor,
            StrokeThickness = connectorStrokeThickness,
            LineStyle = LineStyle.Solid,
            Tag = new SoundingLineSeriesTag(curve.CurveId, curve.Source, curve.Moment,
                SoundingLineSeriesKind.ConnectPositive)
        };
        // Only the positive connector carries a title, so the connectors give each curve at most
        // one titled series.
        var lineSeriesNegative = new LineSeries
        {
            Title = null,
            MarkerType = MarkerType.None,
            Color = _negativeColor,
            StrokeThickness = connectorStrokeThickness,
            LineStyle = LineStyle.Solid,
            Tag = new SoundingLineSeriesTag(curve.CurveId, curve.Source, curve.Moment,
                SoundingLineSeriesKind.ConnectNegative)
        };
        var lineSeriesFiltered = new LineSeries
        {
            Title = null,
            MarkerType = MarkerType.None,
            Color = _filteredColor,
            StrokeThickness = connectorStrokeThickness,
            LineStyle = LineStyle.Dot,
            Tag = new SoundingLineSeriesTag(curve.CurveId, curve.Source, curve.Moment,
                SoundingLineSeriesKind.ConnectFiltered)
        };
        lineSeriesPositive.IsVisible = visible;
        lineSeriesNegative.IsVisible = visible;
        lineSeriesFiltered.IsVisible = visible;

        // Gates beyond the shorter of the two lists are ignored and are not counted in
        // totalPoints.
        var gateCount = Math.Min(curve.GateTimes.Count, curve.DbDt.Count);
        // Idx keeps the original gate index after sorting, so metadata and filter lookups still
        // address the source lists.
        var allPoints = new List<(int Idx, double Gate, double Yp, double DbDt, double? Std, bool IsFiltered, int Sign)>(gateCount);

        var filteredList = curve.Filtered;

        // Prepare Rho-a values if requested
        IReadOnlyList<double>? rhoAValues = null;
        if (ShowRhoA)
        {
            // When the conversion returns fewer values than there are gates, the remaining gates
            // fall back to the scaled |dB/dt| value below.
            rhoAValues = ResistivityMath.ToApparentResistivity(curve.GateTimes, curve.DbDt, curve.Moment);
        }

        for (int i = 0; i < gateCount; ++i)
        {
            var gate = curve.GateTimes[i];
            var dbdt = curve.DbDt[i];
            // Zero and NaN dB/dt count as positive, because only strictly negative values give -1.
            // Example: dB/dt = -3e-8 with factor 1 gives yp = 3e-8 and sign -1, so the magnitude
            // is plotted and the polarity only chooses the colour bucket.
            var sign = dbdt < 0 ? -1 : +1;

            // Choose Y axis value: Either Denormalized dB/dt or Converted Rho-a
            double yp = (ShowRhoA && rhoAValues != null && i < rhoAValues.Count)
                ? rhoAValues[i]
                : System.Math.Abs(dbdt) * ampereFactor;

            // Counts every examined gate, including the ones rejected next, while validPoints
            // counts only the accepted ones.
            totalPoints++;

            // Non-positive or non-finite gate times and display values are dropped. Such gates get
            // no marker, error bar or connector, and their valid neighbours are joined directly.
            if (gate <= 0 || double.IsNaN(gate) || double.IsInfinity(gate) ||
                double.IsNaN(yp) || double.IsInfinity(yp) || yp <= 0)
            {
                continue;
            }

            validPoints++;

            // A missing Std entry becomes null, which later suppresses the error bar for that
            // gate.
            var stdVal = i < curve.Std.Count ? curve.Std[i] : null;
            // A point counts as filtered when its entry in Filtered reports not enabled; a null or
            // shorter list leaves the point unfiltered.
            var isFiltered = filteredList != null && i < filteredList.Count
                && !filteredList[i].IsEnabled();
            allPoints.Add((i, gate, yp, dbdt, stdVal, isFiltered, sign));
            if (yp > 0 && double.IsFinite(yp))
            {
                // The shared range is only widened, never reset, so it accumulates across every
                // call that passes the same variables.
                globalYMin = Math.Min(globalYMin, yp);
                globalYMax = Math.Max(globalYMax, yp);
            }
        }

        // Sorting by gate time makes connectors run left to right whatever order the gates arrive
        // in. An empty result means no valid gate, and the curve adds nothing to any list.
        var sorted = allPoints.OrderBy(p => p.Gate).ToList();
        if (sorted.Count == 0) { return; }

        // Track which buckets received at least one segment during the walk.
        // Otherwise empty series would still render as a legend entry and a
        // no-op LineSeries.
        var hasPositive = false;
        var hasNegative = false;
        var hasFiltered = false;

        LineSeries? lineSeriesLowerErrorPositive = null;
        LineSeries? lineSeriesLowerErrorNegative = null;
        LineSeries? lineSeriesLowerErrorFiltered = null;

        double? posPrev = null, negPrev = null, filtPrev = null;

        // Appends segment a→b to a bucket, with prev holding the X of that bucket's last vertex.
        // If a starts where the previous segment ended (within GeometricConnectorEpsilon), only b
        // is added so the stroke continues; otherwise a NaN point breaks the line before a.
        // Example: positive segments 1→2, 2→3 and then 5→6 give the points 1, 2, 3, NaN, 5, 6.
        void appendSeg(LineSeries ls, ref double? prev,
                       DataPoint a, DataPoint b)
        {
            if (prev == null)
            {
                ls.Points.Add(a);
            }
            else if (Math.Abs(prev.Value - a.X) > GeometricConnectorEpsilon)
            {
                // Real gap between previous B and this A — close out the line.
                ls.Points.Add(new DataPoint(double.NaN, double.NaN));
                ls.Points.Add(a);
            }
            ls.Points.Add(b);
            prev = b.X;
        }

        // Each adjacent pair of sorted points gives one connector, so a single valid point
        // produces no connector at all.
        for (int idx = 0; idx < sorted.Count - 1; idx++)
        {
            var p1 = sorted[idx];
            var p2 = sorted[idx + 1];

            var p1Ds = p1.IsFiltered;
            var p2Ds = p2.IsFiltered;

            // Filtered state takes priority over sign: a pair with any filtered end is drawn only
            // in the filtered style, even across a sign change.
            if (p1Ds || p2Ds)
            {
                // Any-filtered: the connector uses the filtered color.
                appendSeg(lineSeriesFiltered, ref filtPrev,
                          new DataPoint(p1.Gate, p1.Yp), new DataPoint(p2.Gate, p2.Yp));
                hasFiltered = true;
            }
            else if (p1.Sign == p2.Sign)
            {
                if (p1.Sign >= 0)
                {
                    appendSeg(lineSeriesPositive, ref posPrev,
                              new DataPoint(p1.Gate, p1.Yp), new DataPoint(p2.Gate, p2.Yp));
                    hasPositive = true;
                }
                else
                {
                    appendSeg(lineSeriesNegative, ref negPrev,
                              new DataPoint(p1.Gate, p1.Yp), new DataPoint(p2.Gate, p2.Yp));
                    hasNegative = true;
                }
            }
            else
            {
                // Sign crossing — split the segment at the geometric midpoint.
                var gMid  = Math.Sqrt(p1.Gate  * p2.Gate);
                // The geometric mean is the midpoint in log space. Example: gates 1e-5 and 1e-3
                // with values 4 and 1 give a split vertex at (1e-4, 2).
                var yMid= Math.Sqrt(p1.Yp * p2.Yp);
                var from = new DataPoint(p1.Gate, p1.Yp);
                var mid = new DataPoint(gMid, yMid);
                var to   = new DataPoint(p2.Gate,   p2.Yp);

                // Each half goes to the bucket of the end it touches, so the colour changes at the
                // split vertex. Because the split ends on that shared vertex, a following
                // same-sign segment continues without a break.
                if (p1.Sign >= 0)
                {
                    appendSeg(lineSeriesPositive, ref posPrev, from, mid);
                    hasPositive = true;
                }
                else
                {
                    appendSeg(lineSeriesNegative, ref negPrev, from, mid);
                    hasNegative = true;
                }
                if (p2.Sign >= 0)
                {
                    appendSeg(lineSeriesPositive, ref posPrev, mid, to);
                    hasPositive = true;
                }
                else
                {
                    appendSeg(lineSeriesNegative, ref negPrev, mid, to);
                    hasNegative = true;
                }
            }
        }

        // The error series are always created, but each is added to the output only if at least
        // one bar was appended to it.
        lineSeriesLowerErrorPositive = new CappedErrorBarLineSeries()
        {
            Title = null,
            Color = _positiveColor,
            MarkerType = MarkerType.None,
            StrokeThickness = connectorStrokeThickness,
            Tag = new SoundingLineSeriesTag(curve.CurveId, curve.Source, curve.Moment,
                SoundingLineSeriesKind.ErrorPositive)
        };
        lineSeriesLowerErrorNegative = new CappedErrorBarLineSeries()
        {
            Title = null,
            Color = _negativeColor,
            MarkerType = MarkerType.None,
            StrokeThickness = connectorStrokeThickness,
            Tag = new SoundingLineSeriesTag(curve.CurveId, curve.Source, curve.Moment,
                SoundingLineSeriesKind.ErrorNegative)
        };
        lineSeriesLowerErrorFiltered = new CappedErrorBarLineSeries()
        {
            Title = null,
            Color = _filteredColor,
            MarkerType = MarkerType.None,
            StrokeThickness = connectorStrokeThickness,
            Tag = new SoundingLineSeriesTag(curve.CurveId, curve.Source, curve.Moment,
                SoundingLineSeriesKind.ErrorFiltered)
        };
        lineSeriesLowerErrorPositive.IsVisible = ShowErrorBars & visible;
        lineSeriesLowerErrorNegative.IsVisible = ShowErrorBars & visible;
        lineSeriesLowerErrorFiltered.IsVisible = ShowErrorBars & visible;
        
        // Add error bars
        foreach (var p in sorted)
        {
            // A null, zero or negative Std skips the bar, so the Abs below only ever sees positive
            // values.
            if (p.Std == null || p.Std <= 0) continue;

            var yMid = p.Yp;
            var val = Math.Abs(p.Std.Value);
            // In Rho-a units the relative error is scaled by two thirds.
            var stdVal = ShowRhoA
                ? val * (2.0 / 3.0)
                : val;

            // The bounds come from the displayed value and the relative error, so the bars follow
            // whichever quantity is on the Y axis.
            var (lower, upper) = RelativeErrorBarBounds.Calculate(yMid, stdVal, true);

            // Bars are bucketed the same way as markers: filtered first, then by sign.
            AppendErrorBar(
                p.IsFiltered ? lineSeriesLowerErrorFiltered :
                p.Sign >= 0  ? lineSeriesLowerErrorPositive : lineSeriesLowerErrorNegative,
                p.Gate, lower, upper);
        }

        // Marker size, like connector thickness, depends only on whether the source is RawStack.
        var markerSize = GetScatterMarkerSize(curve.Source);

        // One scatter series per bucket: positive, negative and filtered.
        ScatterSeries scatterSeriesPositive = new ScatterSeries
        {
            Title = null,
            MarkerType = MarkerType.Circle,
            MarkerFill = _positiveColor,
            MarkerStroke = OxyColors.Transparent,
            MarkerSize = markerSize,
        };
        ScatterSeries scatterSeriesNegative = new ScatterSeries
        {
            Title = null,
            MarkerType = MarkerType.Circle,
            MarkerFill = _negativeColor,
            MarkerStroke = OxyColors.Transparent,
            MarkerSize = markerSize,
        };
        ScatterSeries scatterSeriesFiltered = new ScatterSeries
        {
            Title = null,
            MarkerType = MarkerType.Circle,
            MarkerFill = _filteredColor,
            MarkerStroke = OxyColors.Transparent,
            MarkerSize = markerSize,
        };
        // Marker visibility combines ShowDataPoints with the moment flag, in the same way the
        // error bars combine ShowErrorBars with it.
        scatterSeriesPositive.IsVisible = ShowDataPoints & visible;
        scatterSeriesNegative.IsVisible = ShowDataPoints & visible;
        scatterSeriesFiltered.IsVisible = ShowDataPoints & visible;
        scatterSeriesPositive.Tag = new SoundingScatterSeriesTag(curve.CurveId, curve.Source, curve.Moment, curve.Label,
            SoundingScatterSeriesKind.Positive);
        scatterSeriesNegative.Tag = new SoundingScatterSeriesTag(curve.CurveId, curve.Source, curve.Moment, curve.Label,
            SoundingScatterSeriesKind.Negative);
        scatterSeriesFiltered.Tag = new SoundingScatterSeriesTag(curve.CurveId, curve.Source, curve.Moment, curve.Label,
            SoundingScatterSeriesKind.Filtered);

        // Every accepted point gets exactly one marker, in the same bucket its error bar used. The
        // marker's Tag carries the metadata that rectangle selection reads back.
        foreach (var p in sorted)
        {
            var target = p.IsFiltered ? scatterSeriesFiltered :
                         p.Sign >= 0  ? scatterSeriesPositive : scatterSeriesNegative;
            var md = CreatePointMetadata(curve, p, filteredList);
            var pt = new ScatterPoint(p.Gate, p.Yp)
            {
                Tag = md
            };
            target.Points.Add(pt);
        }

        // With connectors off, the line series are still computed but then discarded; error bars
        // and markers are emitted either way.
        if (drawConnectors)
        {
            if (hasPositive) builtLineSeries.Add(lineSeriesPositive);
            if (hasNegative) builtLineSeries.Add(lineSeriesNegative);
            if (hasFiltered)  builtLineSeries.Add(lineSeriesFiltered);
        }
        // Error-bar series are added to builtLineSeries alongside the connectors whenever they
        // hold points.
        if (lineSeriesLowerErrorPositive != null && lineSeriesLowerErrorPositive.Points.Count > 0) builtLineSeries.Add(lineSeriesLowerErrorPositive);
        if (lineSeriesLowerErrorNegative != null && lineSeriesLowerErrorNegative.Points.Count > 0) builtLineSeries.Add(lineSeriesLowerErrorNegative);
        if (lineSeriesLowerErrorFiltered != null && lineSeriesLowerErrorFiltered.Points.Count > 0) builtLineSeries.Add(lineSeriesLowerErrorFiltered);

        // Each scatter series goes to both builtOtherSeries and scatterSeriesSink, which keeps the
        // two lists in step.
        if (scatterSeriesPositive.Points.Count > 0)
        {
            builtOtherSeries.Add(scatterSeriesPositive);
            scatterSeriesSink.Add(scatterSeriesPositive);
        }
        if (scatterSeriesNegative.Points.Count > 0)
        {
            builtOtherSeries.Add(scatterSeriesNegative);
            scatterSeriesSink.Add(scatterSeriesNegative);
        }
        // The filtered scatter series is added even when it has no points, unlike the positive and
        // negative ones.
        builtOtherSeries.Add(scatterSeriesFiltered);
        scatterSeriesSink.Add(scatterSeriesFiltered);
    }

    /// <summary>
    /// Builds the Tag for one marker. The filter reason is looked up by Idx, not by sorted
    /// position, and a null or short list yields FilteringReason.None.
    /// </summary>
    private static SoundingPointMetadata CreatePointMetadata(SoundingCurve curve, (int Idx, double Gate, double Yp, double DbDt, double? Std, bool IsFiltered, int Sign) point, IReadOnlyList<FilteringReason>? filteredList)
    {
        var filter = FilteringReason.None;
        if (filteredList != null && point.Idx < filteredList.Count)
        {
            filter = filteredList[point.Idx];
        }

        // Both the plotted value and the signed, unscaled dB/dt are kept, so a selection can
        // report either one.
        return new SoundingPointMetadata(
            CurveId: curve.CurveId,
            Source: curve.Source,
            Moment: curve.Moment,
            GateIndex: point.Idx,
            X: point.Gate,
            Y: point.Yp, // Displayed value
            RawValue: point.DbDt, // Raw dB/dt
            Std: point.Std,
            FilterReason: filter);
    }
    #endregion

    #region Decade Ticks
    /// <summary>
    /// Returns each power of ten that lies inside [yMin, yMax].
    /// </summary>
    private static List<double> ComputeDecadeTicks(double yMin, double yMax)
    {
        var ticks = new List<double>();
        // An empty, inverted, non-positive or non-finite range gives an empty list instead of
        // reaching Log10.
        if (!(yMax > yMin) || yMin <= 0 || !double.IsFinite(yMin) || !double.IsFinite(yMax))
        {
            return ticks;
        }
        // Example: yMin 3e-9 and yMax 2e-6 give decades -8 to -6, so the ticks are 1e-8, 1e-7 and
        // 1e-6. A range from 2 to 8 contains no power of ten, so lowDecade 1 exceeds highDecade 0
        // and the list stays empty.
        var lowDecade = (int)System.Math.Ceiling(System.Math.Log10(yMin));
        var highDecade = (int)System.Math.Floor(System.Math.Log10(yMax));
        for (int d = lowDecade; d <= highDecade; d++)
        {
            ticks.Add(System.Math.Pow(10, d));
        }
        return ticks;
    }
    #endregion
}
