/*
 * Keeps the sounding plot's OxyPlot series and axes in step with the data and with the user's
 * manual point filtering. Manual enable or disable rewrites each target point's metadata in place
 * and moves the point to the scatter series for its new kind (filtered, negative or positive),
 * creating that series on demand. The connector lines and error bars for a curve are rebuilt
 * separately, from the metadata of every scatter point of that curve. The scatter-series and point
 * lookup dictionaries, _pointSeries and the selection list are the shared state these steps keep
 * consistent. Axis bounds are debounced: each request cancels the pending one, waits 25 ms,
 * resolves bounds and overrides off the UI thread, then applies them through the dispatcher.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.Types;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.ViewModels;
using TEMImage.Shared.UI.Plot;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TEMImage.Lang;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

public partial class SoundingPlotViewModel : ObservableObject, ISoundingPlotHostViewModel, IDisposable, ISoundingDecayPlotLoader, ISoundingDecayPlot
{
    /// <summary>
    /// A target that has no entry in _scatterPointsByKey, or whose point carries no
    /// SoundingPointMetadata, is skipped on the plot, but its selection copy is still updated
    /// because the selection pass matches by key alone.
    /// </summary>
    private void ApplyManualFilteringToExistingPlotPoints(IReadOnlyList<SoundingPointFilterTarget> targets, bool disable)
    {
        if (targets.Count == 0)
        {
            return;
        }

        // Duplicate targets collapse into one key here, so the selection loop below checks each
        // key once.
        var targetKeys = targets
            .Select(t => (t.CurveId, t.Source, t.Moment, t.GateIndex))
            .ToHashSet();

        foreach (var target in targets)
        {
            if (!_scatterPointsByKey.TryGetValue((target.CurveId, target.Source, target.Moment, target.GateIndex), out var entry))
            {
                continue;
            }
            if (entry.Point.Tag is not SoundingPointMetadata existingMetadata)
            {
                continue;
            }
            // The metadata is a record, so `with` builds a new instance and the point's Tag must
            // be reassigned for the change to take effect.
            var updatedMetadata = existingMetadata with
            {
                FilterReason = ApplyManualEnableDisable(existingMetadata.FilterReason, disable)
            };
            entry.Point.Tag = updatedMetadata;

            // Filtering takes priority over sign, and a RawValue of exactly 0 counts as positive.
            var targetKind = updatedMetadata.IsFiltered
                ? SoundingScatterSeriesKind.Filtered
                : updatedMetadata.RawValue < 0 ? SoundingScatterSeriesKind.Negative : SoundingScatterSeriesKind.Positive;
            if (!_scatterSeriesByKey.TryGetValue((updatedMetadata.CurveId, updatedMetadata.Source, updatedMetadata.Moment, targetKind), out var targetSeries))
            {
                // The new series borrows the label from the point's current series tag, or an
                // empty string if that series is untagged.
                var fallbackLabel = entry.Series.Tag is SoundingScatterSeriesTag seriesTag ? seriesTag.Label : string.Empty;
                targetSeries = EnsureScatterSeries(updatedMetadata.CurveId, updatedMetadata.Source, updatedMetadata.Moment, targetKind, fallbackLabel);
            }

            // A point moves only when its kind actually changed. The dictionary entry is rewritten
            // so that later lookups find the new series. Only FilterReason differs from the old
            // metadata, so the key is the same one looked up above.
            if (!ReferenceEquals(targetSeries, entry.Series))
            {
                entry.Series.Points.Remove(entry.Point);
                targetSeries.Points.Add(entry.Point);
                _scatterPointsByKey[(updatedMetadata.CurveId, updatedMetadata.Source, updatedMetadata.Moment, updatedMetadata.GateIndex)] = (targetSeries, entry.Point);
            }
        }

        // The selection holds its own metadata copies, so they are patched too; otherwise the
        // selection flags would disagree with the plot.
        for (var i = 0; i < _selectedPoints.Count; i++)
        {
            var point = _selectedPoints[i];
            if (targetKeys.Contains((point.CurveId, point.Source, point.Moment, point.GateIndex)))
            {
                _selectedPoints[i] = point with { FilterReason = ApplyManualEnableDisable(point.FilterReason, disable) };
            }
        }

        // Both flags are recomputed over the whole selection. An empty selection leaves both
        // false.
        _selectionHasFilteredPoints = _selectedPoints.Any(p => p.IsFiltered);
        _selectionHasUnfilteredPoints = _selectedPoints.Any(p => !p.IsFiltered);
        UpdateSelectionCommandStates();
    }
    /// <summary>
    /// Returns the cached series for the key if there is one. Otherwise it creates the series and
    /// registers it in PlotModel, _pointSeries and the dictionary, so that later calls and the
    /// curve rebuild both find it. Any kind other than Positive or Negative gets the filtered
    /// color.
    /// </summary>
    private ScatterSeries EnsureScatterSeries(long curveId, SourceType source, MomentType moment, SoundingScatterSeriesKind kind, string label)
    {
        if (_scatterSeriesByKey.TryGetValue((curveId, source, moment, kind), out var existingSeries))
        {
            return existingSeries;
        }

        var strokeColor = kind switch
        {
            SoundingScatterSeriesKind.Positive => _positiveColor,
            SoundingScatterSeriesKind.Negative => _negativeColor,
            _ => _filteredColor
        };

        var series = new ScatterSeries
        {
            Title = null,
            MarkerType = MarkerType.Circle,
            MarkerFill = strokeColor,
            MarkerStroke = OxyColors.Transparent,
            MarkerSize = GetScatterMarkerSize(source),
            Tag = new SoundingScatterSeriesTag(curveId, source, moment, label, kind)
        };

        // A new series starts hidden if data points are off or its moment toggle is off; any
        // moment other than LowMoment follows ShowHigh.
        var momentVisible = moment == MomentType.LowMoment ? ShowLow : ShowHigh;
        series.IsVisible = ShowDataPoints && momentVisible;
        PlotModel.Series.Add(series);
        _pointSeries.Add(series);
        _scatterSeriesByKey[(curveId, source, moment, kind)] = series;
        return series;
    }
    private void RebuildLineAndErrorSeriesForTargets(IReadOnlyList<SoundingPointFilterTarget> targets)
    {
        if (targets.Count == 0)
        {
            return;
        }

        // Distinct relies on CurveKey equality, so a curve with many targeted gates is rebuilt
        // only once.
        var curveKeys = targets
            .Select(t => new CurveKey(t.CurveId, t.Source, t.Moment))
            .Distinct()
            .ToArray();

        foreach (var curveKey in curveKeys)
        {
            RebuildLineAndErrorSeriesForCurve(curveKey);
        }
    }

    private void RebuildLineAndErrorSeriesForCurve(CurveKey key)
    {
        var orderedPoints = new List<(double X, double Y, double RawValue, double? Std, bool IsFiltered, int Sign)>(128);
        string? label = null;
        // A curve's points can sit in up to three scatter series (positive, negative, filtered),
        // so every series is scanned. The label comes from the first matching tagged series in
        // _pointSeries order.
        foreach (var scatter in _pointSeries)
        {
            if (scatter.Tag is SoundingScatterSeriesTag tag &&
                tag.CurveId == key.CurveId &&
                tag.Source == key.Source &&
                tag.Moment == key.Moment &&
                label is null)
            {
                label = tag.Label;
            }

            foreach (var point in scatter.Points)
            {
                if (point.Tag is not SoundingPointMetadata meta ||
                    meta.CurveId != key.CurveId ||
                    meta.Source != key.Source ||
                    meta.Moment != key.Moment)
                {
                    continue;
                }

                // A zero raw value is given sign +1, consistent with the positive scatter kind.
                var sign = meta.RawValue < 0 ? -1 : 1;
                orderedPoints.Add((meta.X, meta.Y, meta.RawValue, meta.Std, meta.IsFiltered, sign));
            }
        }

        // Nothing to draw for this curve: the old line series are left in place, because removal
        // happens only after this check.
        if (orderedPoints.Count == 0)
        {
            return;
        }

        // Iterates backwards so RemoveAt does not shift indices that have not been visited yet;
        // every LineSeries tagged with this curve's key is removed.
        for (var index = PlotModel.Series.Count - 1; index >= 0; index--)
        {
            if (PlotModel.Series[index] is LineSeries lineSeries
                && lineSeries.Tag is SoundingLineSeriesTag seriesTag
                && seriesTag.CurveId == key.CurveId
                && seriesTag.Source == key.Source
                && seriesTag.Moment == key.Moment)
            {
                PlotModel.Series.RemoveAt(index);
            }
        }

        // Points are sorted by X (time) so that neighbouring entries form the connector segments.
        var ordered = orderedPoints
            .OrderBy(p => p.X)
            .ToList();
        if (ordered.Count == 0)
        {
            return;
        }

        var lineThickness = GetConnectorStrokeThickness(key.Source);

        // Only the positive connector carries a legend title, suffixed " (L)" or " (H)" by moment,
        // so each curve appears once in the legend.
        var positiveLine = new LineSeries
        {
            Title = label is null
                ? null
                : label + (key.Moment == MomentType.LowMoment ? " (L)" : " (H)"),
            MarkerType = MarkerType.None,
            Color = _positiveColor,
            StrokeThickness = lineThickness,
            LineStyle = LineStyle.Solid,
            Tag = new SoundingLineSeriesTag(key.CurveId, key.Source, key.Moment, SoundingLineSeriesKind.ConnectPositive)
        };
        var negativeLine = new LineSeries
        {
            Title = null,
            MarkerType = MarkerType.None,
            Color = _negativeColor,
            StrokeThickness = lineThickness,
            LineStyle = LineStyle.Solid,
            Tag = new SoundingLineSeriesTag(key.CurveId, key.Source, key.Moment, SoundingLineSeriesKind.ConnectNegative)
        };
        var filteredLine = new LineSeries
        {
            Title = null,
            MarkerType = MarkerType.None,
            Color = _filteredColor,
            StrokeThickness = lineThickness,
            LineStyle = LineStyle.Dot,
            Tag = new SoundingLineSeriesTag(key.CurveId, key.Source, key.Moment, SoundingLineSeriesKind.ConnectFiltered)
        };

        var hasPositiveLine = false;
        var hasNegativeLine = false;
        var hasFilteredLine = false;
        double? previousPositive = null;
        double? previousNegative = null;
        double? previousFiltered = null;

        // Each pair of neighbours forms one segment. A segment touching a filtered point goes to
        // the dotted filtered line regardless of sign. Same-sign pairs go to that sign's line, and
        // a sign change splits the segment between the two lines.
        for (var index = 0; index < ordered.Count - 1; index++)
        {
            var cur = ordered[index];
            var next = ordered[index + 1];
            var involvesFiltered = cur.IsFiltered || next.IsFiltered;
            var current = new DataPoint(cur.X, cur.Y);
            var nextPoint = new DataPoint(next.X, next.Y);

            if (involvesFiltered)
            {
                // Each line has its own previous-value variable passed by ref, so the three lines
                // are built independently of each other.
                ExpandPointedDashEndpoints(filteredLine, ref previousFiltered, current, nextPoint);
                hasFilteredLine = true;
                continue;
            }

            if (cur.Sign == next.Sign)
            {
                if (cur.Sign >= 0)
                {
                    ExpandPointedDashEndpoints(positiveLine, ref previousPositive, current, nextPoint);
                    hasPositiveLine = true;
                }
                else
                {
                    ExpandPointedDashEndpoints(negativeLine, ref previousNegative, current, nextPoint);
                    hasNegativeLine = true;
                }
                continue;
            }

            // The split point is the geometric mean, which is the visual midpoint on log axes. For
            // example, X values 1e-4 and 1e-2 give 1e-3, and Y values 4 and 9 give 6.
            var geometricMiddleX = Math.Sqrt(cur.X * next.X);
            var geometricMiddleY = Math.Sqrt(cur.Y * next.Y);
            var middle = new DataPoint(geometricMiddleX, geometricMiddleY);
            if (cur.Sign >= 0)
            {
                ExpandPointedDashEndpoints(positiveLine, ref previousPositive, current, middle);
                hasPositiveLine = true;
            }
            else
            {
                ExpandPointedDashEndpoints(negativeLine, ref previousNegative, current, middle);
                hasNegativeLine = true;
            }

            if (next.Sign >= 0)
            {
                ExpandPointedDashEndpoints(positiveLine, ref previousPositive, middle, nextPoint);
                hasPositiveLine = true;
            }
            else
            {
                ExpandPointedDashEndpoints(negativeLine, ref previousNegative, middle, nextPoint);
                hasNegativeLine = true;
            }
        }

        var positiveError = new CappedErrorBarLineSeries
        {
            Title = null,
            Color = _positiveColor,
            MarkerType = MarkerType.None,
            StrokeThickness = lineThickness,
            Tag = new SoundingLineSeriesTag(key.CurveId, key.Source, key.Moment, SoundingLineSeriesKind.ErrorPositive)
        };
        var negativeError = new CappedErrorBarLineSeries
        {
            Title = null,
            Color = _negativeColor,
            MarkerType = MarkerType.None,
            StrokeThickness = lineThickness,
            Tag = new SoundingLineSeriesTag(key.CurveId, key.Source, key.Moment, SoundingLineSeriesKind.ErrorNegative)
        };
        var filteredError = new CappedErrorBarLineSeries
        {
            Title = null,
            Color = _filteredColor,
            MarkerType = MarkerType.None,
            StrokeThickness = lineThickness,
            Tag = new SoundingLineSeriesTag(key.CurveId, key.Source, key.Moment, SoundingLineSeriesKind.ErrorFiltered)
        };

        // Points with no standard deviation, or one that is zero or negative, get no error bar.
        foreach (var point in ordered)
        {
            if (point.Std is null || point.Std <= 0)
            {
                continue;
            }

            var yCentral = point.Y;
            double error = Math.Abs(point.Std.Value);
            // In rho-a mode the error is scaled by 2/3; a std of 0.3 becomes 0.2 before the bounds
            // are computed.
            double adjustedError = ShowRhoA
                ? error * (2.0 / 3.0)
                : error;

            bool useRelativeLogBar = true;
            var (bottomError, topError) = RelativeErrorBarBounds.Calculate(yCentral, adjustedError, useRelativeLogBar);

            // Error bars take the same positive, negative or filtered color split as the points,
            // with filtered winning over sign.
            CappedErrorBarLineSeries targetSeries = point.IsFiltered
                ? filteredError
                : point.Sign >= 0
                    ? positiveError
                    : negativeError;
            // Each bar is two points at the same X. An undefined point separates it from the
            // previous bar so the line series does not join them; bars B1 and B2 give [b1, t1,
            // Undefined, b2, t2].
            if (targetSeries.Points.Count > 0 && targetSeries.Points[^1].IsDefined())
            {
                targetSeries.Points.Add(DataPoint.Undefined);
            }

            targetSeries.Points.Add(new DataPoint(point.X, bottomError));
            targetSeries.Points.Add(new DataPoint(point.X, topError));
        }

        // New series go just before the first sounding scatter series, so lines and bars draw
        // beneath the markers; with no such series they are appended at the end.
        var insertIndex = PlotModel.Series.Count;
        for (var index = 0; index < PlotModel.Series.Count; index++)
        {
            if (PlotModel.Series[index] is ScatterSeries &&
                PlotModel.Series[index].Tag is SoundingScatterSeriesTag)
            {
                insertIndex = index;
                break;
            }
        }

        // When IsDataFitOnStationData is set the connectors are left out, but error bars are still
        // added. Empty series are never inserted.
        if (!IsDataFitOnStationData)
        {
            if (hasPositiveLine)
            {
                PlotModel.Series.Insert(insertIndex++, positiveLine);
            }
            if (hasNegativeLine)
            {
                PlotModel.Series.Insert(insertIndex++, negativeLine);
            }
            if (hasFilteredLine)
            {
                PlotModel.Series.Insert(insertIndex++, filteredLine);
            }
        }
        if (positiveError.Points.Count > 0)
        {
            PlotModel.Series.Insert(insertIndex++, positiveError);
        }
        if (negativeError.Points.Count > 0)
        {
            PlotModel.Series.Insert(insertIndex++, negativeError);
        }
        if (filteredError.Points.Count > 0)
        {
            PlotModel.Series.Insert(insertIndex++, filteredError);
        }
    }
    /// <summary>
    /// Appends one vertical bar from yLow to yHigh, using the same undefined-point separator as the
    /// inline error-bar code above.
    /// </summary>
    private static void AppendErrorBar(LineSeries series, double x, double yLow, double yHigh)
    {
        if (series.Points.Count > 0 && series.Points[^1].IsDefined())
        {
            series.Points.Add(DataPoint.Undefined);
        }

        series.Points.Add(new DataPoint(x, yLow));
        series.Points.Add(new DataPoint(x, yHigh));
    }
    private void ConfigureAxes()
    {
        // Both axes are base-10 log axes with MajorStep 1.0, so major ticks and grid lines fall
        // once per decade. Only exact powers of ten get labels, via FormatLogTick. The Y title is
        // empty unless rho-a is shown.
        PlotModel.Axes.Clear();

        var xAxis = new CustomLogarithmicAxis(1)
        {
            Position = AxisPosition.Bottom,
            Title = Resources.SoundingPlot_TimeAxis,
            Base = 10,
            MinorGridlineStyle = LineStyle.None,
            MajorGridlineStyle = LineStyle.Solid,
            TickStyle = TickStyle.Outside,
            MajorStep = 1.0,
            LabelFormatter = v => FormatLogTick(v)
        };
        PlotModel.Axes.Add(xAxis);

        PlotModel.Padding = new OxyThickness(8, 0, 8, 0);

        var yAxis = new CustomLogarithmicAxis(1)
        {
            Position = AxisPosition.Left,
            Title = ShowRhoA ? Resources.SoundingPlot_RhoAAxis : string.Empty,
            Base = 10,
            MinorGridlineStyle = LineStyle.None,
            MajorGridlineStyle = LineStyle.Solid,
            TickStyle = TickStyle.Outside,
            UseSuperExponentialFormat = true,
            MajorStep = 1.0,
            LabelFormatter = FormatLogTick,
        };
        PlotModel.Axes.Add(yAxis);
    }

    private void RequestBoundsUpdate()
    {
        // With no series there is nothing to bound, so no update is scheduled.
        if (PlotModel.Series.Count == 0)
        {
            return;
        }

        CancellationToken token;
        // The lock serialises swapping the token source. Each call cancels the pending wait, so
        // only the last request made within 25 ms reaches UpdateAxisBoundsAsync.
        lock (_boundsUpdateLock)
        {
            _boundsUpdateCts?.Cancel();
            _boundsUpdateCts?.Dispose();
            _boundsUpdateCts = new CancellationTokenSource();
            token = _boundsUpdateCts.Token;
        }

        // Fire-and-forget: the caller does not wait, and cancellation is absorbed inside the
        // debounced method.
        _ = DebouncedBoundsUpdateAsync(token);
    }

    private async Task DebouncedBoundsUpdateAsync(CancellationToken token)
    {
        try
        {
            // A cancelled delay throws OperationCanceledException, which is caught below. The
            // explicit check covers a cancellation that arrives just as the delay completes.
            await Task.Delay(25, token).ConfigureAwait(false);
            if (token.IsCancellationRequested)
            {
                return;
            }
            await UpdateAxisBoundsAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // swallow
        }
    }

    private async Task UpdateAxisBoundsAsync()
    {
        // A negative ProjectId means there is no project to look bounds up for, so the axes are
        // left unchanged.
        if (ProjectId < 0)
        {
            return;
        }

        SoundingPlotBounds? calculatedBounds = null;
        SoundingAxisOverrides? overrides = null;
        try
        {
            // After ConfigureAwait(false) this code may run on a thread-pool thread. All plot and
            // field changes are therefore made inside the dispatcher post.
            var bounds = await EnsureCalculatedBoundsAsync(forceRefresh: false).ConfigureAwait(false);
            calculatedBounds = bounds;
            var lookedUpOverrides = await _plotBounds.TryGetOverridesAsync(ProjectId).ConfigureAwait(false);
            overrides = lookedUpOverrides;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to look up the axis bound overrides for project {ProjectId}; keeping the calculated bounds", ProjectId);
            // On failure the previously cached calculated bounds are used and no overrides are
            // applied, so whatever custom bounds are already stored stay in effect.
            calculatedBounds = _calculatedBounds;
            overrides = null;
        }

        _dispatcher.Post(() =>
        {
            if (PlotModel.Axes.Count == 0)
            {
                return;
            }

            // Apply the looked-up overrides before laying out the axes, so the overridden bounds win.
            if (overrides is not null)
            {
                // When overrides were found, all six custom bound fields are replaced from them,
                // not just the ones that changed.
                _customXMin = overrides.SoundingXMin;
                _customXMax = overrides.SoundingXMax;
                _customDbDtYMin = overrides.SoundingDbDtYMin;
                _customDbDtYMax = overrides.SoundingDbDtYMax;
                _customRhoaYMin = overrides.SoundingRhoaYMin;
                _customRhoaYMax = overrides.SoundingRhoaYMax;
            }

            var (defaultXMin, defaultXMax) = GetActiveProjectXAxisBounds(calculatedBounds);
            double? defaultMinX = defaultXMin;
            double? defaultMaxX = defaultXMax;
            // Custom X bounds are used only as a pair; if either one is missing, both fall back to
            // the project's default X range.
            double? minX = _customXMin.HasValue && _customXMax.HasValue ? _customXMin : defaultMinX;
            double? maxX = _customXMin.HasValue && _customXMax.HasValue ? _customXMax : defaultMaxX;

            var (customMinY, customMaxY) = GetCustomYAxisBounds();
            double? minY;
            double? maxY;
            // Y bounds are chosen in this order: a complete custom pair, then the fixed rho-a
            // defaults in rho-a mode, then bounds derived from the active data.
            if (customMinY.HasValue && customMaxY.HasValue)
            {
                minY = customMinY;
                maxY = customMaxY;
            }
            else if (ShowRhoA)
            {
                minY = RhoaDefaultYMin;
                maxY = RhoaDefaultYMax;
            }
            else
            {
                (minY, maxY) = GetActiveDataPlotYAxisBounds();
            }

            // Resetting clears any zoom or pan first. Limits are then applied only if at least one
            // axis has both bounds, and the plot is always redrawn with data refresh.
            PlotModel.ResetAllAxes();

            if ((minX.HasValue && maxX.HasValue) || (minY.HasValue && maxY.HasValue))
            {
                ApplyAxisLimits(minX, maxX, minY, maxY);
            }

            PlotModel.InvalidatePlot(updateData: true);
        });
    }
    private static string FormatLogTick(double v)
    {
        // Non-positive, NaN and infinite values have no log label and return an empty string.
        if (v <= 0 || double.IsNaN(v) || double.IsInfinity(v))
        {
            return "";
        }

        var exp = Math.Log10(v);
        // Labels appear only where log10 is an integer within 1e-9. For example, 0.001 gives
        // exponent -3 and the label "1e-3", while 0.002 gives an empty label.
        if (Math.Abs(exp - Math.Round(exp)) > 1e-9)
        {
            return "";
        }

        var e = (int)Math.Round(exp);
        return $"1e{e}";
    }
}
