using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Presentation;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.UI.Plot;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

/// <summary>
/// View-model for the sounding (Tx/Rx decay curve) plot editor.
/// </summary>
public partial class SoundingPlotViewModel : ObservableObject, ISoundingPlotHostViewModel, IDisposable, ISoundingDecayPlotLoader, ISoundingDecayPlot
{
    #region Plotting

    /// <summary>
    /// Fetches the individual sounding curves and rebuilds the Tx/Rx decay plot.
    /// </summary>
    private async System.Threading.Tasks.Task PlotAsync(bool preserveView = false)
    {
        // Each call takes a fresh generation number; results are published only if no later call
        // has bumped it by the time they reach the UI thread.
        int generation = Interlocked.Increment(ref _plotGeneration);
        OperationTiming loadTiming = PlotLoadMetric.Start();
        Avalonia.Application app = Avalonia.Application.Current
            ?? throw new InvalidOperationException("Application.Current is null; cannot resolve theme resources.");
        // Resolve UI-thread-bound plot colours on the UI thread only when the theme variant has
        // changed since the palette was last resolved.
        if (_resolvedThemeVariant != app.ActualThemeVariant)
        {
            await _dispatcher.InvokeAsync(ResolveThemeResources);
        }

        List<long> stationIds = ParseStationIds();
        List<long> rawDataIds = ParseRawDataIds();

        // Snapshot the station data fits so the lambdas below see a stable value.
        IReadOnlyList<ModelDataFit>? stationDataFits = _dataFitStationIds.Count > 0 ? _lastDataFits : null;
        bool denormalize = ShowDenormalizedDbDt && !ShowRhoA;

        // Checked after the ID parsing and theme resolution, so those still run for a negative
        // project ID, but nothing is fetched or cleared.
        if (ProjectId < 0) return;

        List<SoundingCurve> curves;

        // The raw-stack path is taken only when item IDs were entered; with raw-stack selected but
        // no item IDs, the station path runs instead.
        if (SelectionSource == SourceType.RawStack && rawDataIds.Count > 0)
        {
            // Raw stack is keyed by DAQ item, not station: the stationIds filter has no meaning here,
            // so the dedupe-per-station-by-recency logic must be bypassed. Issue one fetch per caller-
            // supplied item instead.
            IReadOnlyList<SoundingCurve> fetched = await Task.Run(async () =>
            {
                // Background raw-stack requests can still fan out across items on the Avalonia thread pool after this Task.Run returns.
                RuntimeSafetyDiagnostics.RecordThreadPoolPromotion(
                    "SoundingPlot.PlotAsync.RawStackFetch",
                    "Background raw-stack sounding query can fan out across items on the Avalonia thread pool after this task is scheduled.");
                return await _dataSource.GetSoundingCurvesByRawDataIdsAsync(ProjectId, rawDataIds)
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
            curves = fetched.ToList();
        }
        else
        {
            // With no stations, the plot is cleared to its empty state rather than left showing
            // the previous curves.
            if (stationIds.Count == 0)
            {
                await _dispatcher.InvokeAsync(() => ApplyEmptyPlotState(plotHasData: false));
                return;
            }

            IReadOnlyList<SoundingCurve> fetched = await Task.Run(async () =>
            {
                // Background sounding-curve queries can still fan out to I/O work after the task starts, so keep this explicit.
                RuntimeSafetyDiagnostics.RecordThreadPoolPromotion(
                    "SoundingPlot.PlotAsync.CurveFetch",
                    "Background sounding-curve query can fan out to I/O work on the Avalonia thread pool after this task is scheduled.");
                return await _dataSource.GetSoundingCurvesAsync(ProjectId, stationIds)
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
            curves = fetched.ToList();
        }

        // For predicted-data tabs, if no Curve rows arrived, fall back to plotting the locally
        // available input data so the preview still opens.
        if (stationDataFits != null && curves.Count == 0)
        {
            IReadOnlyDictionary<MomentType, double> inputDataTxCurrents =
                await LoadInputDataTxCurrentsAsync(ProjectId).ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() => PlotInputDataInsteadAsync(inputDataTxCurrents));
            return;
        }

        SoundingPlotBounds? calculatedBounds = null;
        SoundingAxisOverrides? overrides = null;

        // A failure in either the bounds or the override lookup falls back to the last cached
        // bounds with no overrides, so plotting continues.
        try
        {
            calculatedBounds = await EnsureCalculatedBoundsAsync().ConfigureAwait(false);
            overrides = await _plotBounds.TryGetOverridesAsync(ProjectId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to look up the axis bound overrides for project {ProjectId}; plotting with the fallback bounds", ProjectId);
            calculatedBounds = _calculatedBounds;
            overrides = null;
        }

        // Build every series on the thread pool. Curve series building is pure CPU
        // (Math.Sqrt / Math.Log per sample over thousands of gates) and must not run on the UI
        // thread.
        List<BuiltCurveSeriesSet> builtCurveSets = await Task.Run(() =>
        {
            var sets = new List<BuiltCurveSeriesSet>(curves.Count);
            foreach (SoundingCurve curve in curves)
            {
                // Negative-polarity raw-stack curves are left out of the plot; they are still
                // counted in the Tx current ranges collected below.
                bool skip = curve.Source == SourceType.RawStack &&
                    curve.DataPolarity == TEMImage.Shared.Types.DataPolarity.Negative;
                if (skip) continue;

                BuiltCurveSeriesSet set = BuildCurveSeries(curve, kind: SoundingResultSeriesKind.Observed);
                sets.Add(set);
            }
            // Log a single roll-up line for the worker-thread series build instead of one line
            // per curve so the hot path stays quiet.
            int totalCurveSets = sets.Count;
            // Summed from the built sets after skipped curves are removed, so the totals can be
            // lower than the number of curves fetched.
            int totalTime = sets.Sum(s => s.TotalPoints);
            int validTime = sets.Sum(s => s.ValidPoints);
            int emptyCurveSets = sets.Count(s => s.IsEmpty);
            // Resolved through the app host because this runs on a worker thread inside Task.Run,
            // apart from the view-model's own logger.
            ILogger pipelineLogger = Program.AppHost.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger(LogCategory.Core.CreatePipelineCategory(
                    nameof(SoundingPlotViewModel),
                    nameof(PlotAsync)));
            AppLoggerEvents.LogPlotPhase(
                pipelineLogger,
                $"[PlotAsync-BUILD] curves={totalCurveSets} validPoints={validTime} totalPoints={totalTime} emptyCurves={emptyCurveSets}");
            return sets;
        }).ConfigureAwait(false);

        // Computed off the UI thread from all fetched curves, before the dispatcher publish that
        // uses them.
        IReadOnlyList<(double TxMoment, double TxArea, double TxCurrent)> txCurrentRanges =
            CollectTxCurrentRanges(curves);
        Func<MomentType, double?>? stationTxCurrentOf = denormalize
            ? StationTxCurrentOf(CollectStationTxCurrents(curves))
            : null;

        (double? XMin, double? XMax, double? YMin, double? YMax) axisLimits = default;
        DataFitColors dataFitColors = default;

        // Publish the built series + axis state to the UI thread. PlotModel property sets stay on
        // the UI thread so the OxyPlot invalidation flow runs there.
        await _dispatcher.InvokeAsync(() =>
        {
            // A newer PlotAsync call has started since this one began; dropping the stale result
            // keeps an older fetch from overwriting the newer plot.
            if (generation != Volatile.Read(ref _plotGeneration))
            {
                return;
            }
            PreparePlotForRender(app);
            // Reset here so a stale station list from an earlier render cannot trigger the
            // input-data fallback on the next call.
            _dataFitStationIds = new List<long>();
            _plottedTxCurrents = new Dictionary<MomentType, (double Current, double Area)>();
            foreach (BuiltCurveSeriesSet set in builtCurveSets)
            {
                RegisterLineSeries(set.ErrorBarSeries);
                RegisterScatterSeries(set.PointSeries);
                RegisterLineSeries(set.ResidualSeries);

                var lineSeries = new List<LineSeries>(set.BucketSeries);
                lineSeries.Add(set.HullSeries);

                // Error bars are added to the plot after the buckets and hull, so they draw on top
                // of those.
                lineSeries.AddRange(set.ErrorBarSeries);

                foreach (OxyPlot.Series.LineSeries series in set.BucketSeries)
                {
                    // Bucket and hull lines go on the log Y axis; error-bar, point and residual
                    // series keep their own axis keys.
                    series.YAxisKey = _logYAxis.Key;
                }

                set.HullSeries.YAxisKey = _logYAxis.Key;

                PlotModel.Series.AddRange(lineSeries.Cast<Series>());
                PlotModel.Series.AddRange(set.PointSeries.Cast<Series>());
                PlotModel.Series.AddRange(set.ResidualSeries.Cast<Series>());
                _pointSeries.AddRange(set.PointSeries);
            }

            // Snapshot taken before the input-data overlay is added, so overlay series are not in
            // this list.
            _interactionSuspendedSeries.AddRange(PlotModel.Series);
            // The input-data overlay is added only in denormalized dB/dt mode and only when no
            // axis overrides are stored.
            if (denormalize && overrides == null && stationTxCurrentOf != null)
            {
                (_, _dataFitStationIds) = AddInputDataOverlayTo(
                    PlotModel, ProjectId, stationDataFits, stationTxCurrentOf, txCurrentRanges,
                    ShowLow, ShowHigh);
            }

            // A preserved view pins the current visible ranges, so the redraw keeps the user's
            // zoom and pan.
            if (preserveView)
            {
                PinCurrentAxisView();
                PlotModel.InvalidatePlot(true);
            }
            else if (calculatedBounds != null)
            {
                ApplyCalculatedBounds(calculatedBounds);
            }
            else
            {
                PlotModel.ResetAllAxes();
                PlotModel.InvalidatePlot(true);
            }
        });

        // Checked again after the UI publish so a superseded call does not log its timing or queue
        // the follow-up work.
        if (generation != Volatile.Read(ref _plotGeneration))
        {
            return;
        }

        loadTiming.Log(_logger, curves.Count);

        // Follow-up work after the first render and the per-half Tx current header suffix
        // run on later dispatcher ticks.
        _dispatcher.Post(AfterInitialRenderSettled);
        _dispatcher.Post(PopulateTxCurrentHeadersAfterInitialLayout);
    }

    #endregion

    #region Axis Helpers

    private static bool TryReadVisibleAxisRange(
        Axis? axis,
        out double min,
        out double max)
    {
        min = double.NaN;
        max = double.NaN;
        if (axis == null)
        {
            return false;
        }
        min = axis.ActualMinimum;
        max = axis.ActualMaximum;
        // Requires min > 0 because the range is meant for logarithmic axes; a zero or negative
        // range reads as unusable.
        return double.IsFinite(min) && double.IsFinite(max) && min > 0.0 && max > min;
    }

    /// <summary>
    /// Prepares the plot model for the active theme before the async redraw publishes the new series.
    /// </summary>
    private void PreparePlotForRender(Avalonia.Application app)
    {
        ClearCurves();
        ConfigureAxes();
        PlotThemeStyling.Apply(PlotModel, app);
    }

    /// <summary>
    /// Clears all curve series and the associated lookup state.
    /// </summary>
    private void ClearCurves()
    {
        // Drop any sticky subtitle left over from a prior render.
        PlotModel.Subtitle = null;
        // Clear the overlay text too, so a tab opened without a reference shows nothing rather than a stale line.
        ModelFitOverlayText = null;
        PlotModel.Series.Clear();
        _pointSeries.Clear();
        _errorBarSeries.Clear();
        _inputDataOverlaySeries.Clear();
        _scatterSeriesByKey.Clear();
        _scatterPointsByKey.Clear();
        _interactionSuspendedSeries.Clear();
        _plottedTxCurrents = new Dictionary<MomentType, (double Current, double Area)>();
        ClearSelectionInternal(preserveAnnotation: true);
    }

    private void RegisterLineSeries(IEnumerable<LineSeries> lineSeries)
    {
        foreach (LineSeries series in lineSeries)
        {
            // Only uncertainty bounds and error-bar lines are tracked; other line kinds are
            // skipped.
            if (series.Tag is SoundingLineSeriesTag tag &&
                tag.Kind is SoundingLineSeriesKind.UncertaintyUpper or
                    SoundingLineSeriesKind.UncertaintyLower or
                    SoundingLineSeriesKind.ErrorBar)
            {
                _errorBarSeries.Add(series);
            }
        }
    }

    private void RegisterScatterSeries(IEnumerable<ScatterSeries> scatterSeries)
    {
        foreach (ScatterSeries series in scatterSeries)
        {
            _pointSeries.Add(series);

            if (series.Tag is SoundingScatterSeriesTag seriesTag)
            {
                // Later series with the same curve, source, moment and kind replace earlier
                // entries in the lookup.
                _scatterSeriesByKey[(
                    seriesTag.CurveId,
                    seriesTag.Source,
                    seriesTag.Moment,
                    seriesTag.Kind)] = series;
            }

            foreach (ScatterPoint point in series.Points)
            {
                if (point.Tag is not SoundingPointMetadata pointTag)
                {
                    continue;
                }

                // Points without SoundingPointMetadata tags cannot be looked up by gate and are
                // skipped.
                _scatterPointsByKey[(
                    pointTag.CurveId,
                    pointTag.Source,
                    pointTag.Moment,
                    pointTag.GateIndex)] = (series, point);
            }
        }
    }

    /// <summary>
    /// Applies a project-local X range plus the shared Y range.
    /// </summary>
    private void ApplyCalculatedBounds(SoundingPlotBounds bounds)
    {
        _calculatedBounds = bounds;
        (double? XMin, double? XMax) projectXAxis = GetXAxisBounds(bounds);
        (double? YMin, double? YMax) dataY = ShowRhoA
            ? (1.0, RhoaDefaultYMax)
            : GetActiveDataPlotYAxisBounds();
        ApplyAxisLimits(projectXAxis.XMin, projectXAxis.XMax, dataY.YMin, dataY.YMax);
    }

    /// <summary>
    /// Resets the axes to their calculated default bounds (restoring after zoom/pan/custom range).
    /// </summary>
    private void ResetView()
    {
        (double defaultXMin, double defaultXMax) = GetActiveProjectXAxisBounds(_calculatedBounds);
        // User-entered X limits win over the calculated defaults; each end falls back on its own.
        double xMin = _customXMin ?? defaultXMin;
        double xMax = _customXMax ?? defaultXMax;

        (double? yMin, double? yMax) = GetCustomYAxisBounds();
        double? resetYMin;
        double? resetYMax;
        if (ShowRhoA)
        {
            resetYMin = yMin ?? 1.0;
            resetYMax = yMax ?? RhoaDefaultYMax;
        }
        else
        {
            (double? dataYMin, double? dataYMax) = GetActiveDataPlotYAxisBounds();
            resetYMin = yMin ?? dataYMin;
            resetYMax = yMax ?? dataYMax;
        }

        // Resets zoom before applying limits so an earlier pan or zoom does not survive the reset.
        PlotModel.ResetAllAxes();
        ApplyAxisLimits(xMin, xMax, resetYMin, resetYMax);
        PlotModel.InvalidatePlot(true);
    }

    /// <summary>
    /// Resolves the project-specific X bounds.
    /// </summary>
    private (double XMin, double XMax) GetXAxisBounds(SoundingPlotBounds bounds)
    {
        // Derive X from the latest positive curve time, keeping the 10^-6 s floor
        // and snapping the maximum up to a decade edge.
        double? dataXMax = null;

        void Include(double? x)
        {
            // Zero, negative and missing times are ignored; they cannot be shown on a log time
            // axis.
            if (!x.HasValue || x.Value <= 0.0)
            {
                return;
            }
            if (!dataXMax.HasValue || x.Value > dataXMax.Value)
            {
                dataXMax = x.Value;
            }
        }

        Include(bounds.LowMaxTime);
        Include(bounds.HighMaxTime);

        (double xMin, double xMax) = ResolveDefaultXAxisBounds(dataXMax);
        // Cached so later resets without bounds reuse the last project X range.
        _resolvedProjectXAxisBounds = (xMin, xMax);
        return (xMin, xMax);
    }

    private (double XMin, double XMax) GetActiveProjectXAxisBounds(SoundingPlotBounds? bounds)
    {
        if (bounds == null)
        {
            return _resolvedProjectXAxisBounds ?? ResolveDefaultXAxisBounds(null);
        }
        return GetXAxisBounds(bounds);
    }

    /// <summary>
    /// Converts every axis' current visible span into an explicit zoom range.
    /// </summary>
    private void PinCurrentAxisView()
    {
        foreach (Axis axis in PlotModel.Axes)
        {
            double min = axis.ActualMinimum;
            double max = axis.ActualMaximum;
            // Axes whose range is not yet valid are left unpinned rather than zoomed to NaN.
            if (!double.IsNaN(min) && !double.IsNaN(max) && max > min)
            {
                axis.Zoom(min, max);
            }
        }
    }

    private void ApplyNavigationBounds()
    {
        Axis? xAxis = PlotModel.Axes.FirstOrDefault(a =>
            a.Position == AxisPosition.Bottom);
        Axis? yAxis = PlotModel.Axes.FirstOrDefault(a =>
            a.Position == AxisPosition.Left);

        (double minY, double) xBounds = GetActiveProjectXAxisBounds(_calculatedBounds);
        double xMin = xBounds.minY;
        double xMax = xBounds.Item2;
        // The 1e3 factor is passed to ApplyNavigationAxisBounds as-is for both axes.
        ApplyNavigationAxisBounds(xAxis, xMin, xMax, 1e3);

        (double? yMin, double? yMax) = GetNavigationYAxisBounds();
        ApplyNavigationAxisBounds(yAxis, yMin, yMax, 1e3);
    }

    private (double? YMin, double? YMax) GetNavigationYAxisBounds()
    {
        if (HasActiveCustomYOverride())
        {
            return GetCustomYAxisBounds();
        }
        if (ShowRhoA)
        {
            return (1.0, RhoaDefaultYMax);
        }
        return GetActiveDataPlotYAxisBounds();
    }

    /// <summary>
    /// Applies the resolved X and Y axis limits directly to the plot axes.
    /// </summary>
    private void ApplyAxisLimits(double? xMin, double? xMax, double? yMin, double? yMax)
    {
        Axis? bottom = PlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        Axis? left = PlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
        ApplyAxisLimit(bottom, xMin, xMax, allowCustom: true);
        ApplyAxisLimit(left, yMin, yMax, allowCustom: true);
    }

    #endregion

    #region Bounds Helpers

    /// <summary>
    /// Best-effort load of the persisted bounds. Plotting still works from raw data when that fails.
    /// With <paramref name="forceRefresh"/> the bounds are recomputed from the current data;
    /// otherwise the persisted calculation is reused when available.
    /// </summary>
    private async Task<SoundingPlotBounds?> EnsureCalculatedBoundsAsync(bool forceRefresh = false)
    {
        if (ProjectId < 0)
        {
            return null;
        }
        // A cached result is returned without a reload unless a refresh is forced.
        if (!forceRefresh && _calculatedBounds != null)
        {
            return _calculatedBounds;
        }
        try
        {
            _calculatedBounds = forceRefresh
                ? await _plotBounds.RecalculateAsync(ProjectId).ConfigureAwait(false)
                : await _plotBounds.GetOrCalculateAsync(ProjectId).ConfigureAwait(false);
        }
        catch (Exception ex) when (!forceRefresh)
        {
            _logger.LogWarning(ex,
                "Failed to load the calculated plot bounds for project {ProjectId}; the axes fall back to the plotted data",
                ProjectId);
            return _calculatedBounds;
        }
        return _calculatedBounds;
    }

    /// <summary>
    /// Largest positive curve time in the bounds. Null when no usable time exists.
    /// </summary>
    private static double? ExtractSoundingTimeMax(SoundingPlotBounds? bounds)
    {
        if (bounds == null)
        {
            return null;
        }
        double? timeMax = null;
        if (bounds.LowMaxTime.HasValue && bounds.LowMaxTime.Value > 0.0)
        {
            timeMax = bounds.LowMaxTime.Value;
        }
        if (bounds.HighMaxTime.HasValue && bounds.HighMaxTime.Value > 0.0)
        {
            timeMax = timeMax.HasValue
                ? Math.Max(timeMax.Value, bounds.HighMaxTime.Value)
                : bounds.HighMaxTime.Value;
        }

        return timeMax;
    }

    /// <summary>
    /// Applies the 1 µs floor and snaps the maximum up to a decade edge.
    /// </summary>
    private static (double Min, double Max) ResolveDefaultXAxisBounds(double? rawMax)
    {
        double max = SnapUpToDecade(rawMax ?? SoundingFallbackXMax);
        // Guards against a snapped maximum at or below the minimum, which would leave an empty X
        // range.
        if (max <= SoundingDefaultXMin)
        {
            max = SoundingFallbackXMax;
        }
        return (SoundingDefaultXMin, max);
    }

    /// <summary>
    /// Smallest power of 10 greater than or equal to <paramref name="value"/>; a non-positive value
    /// snaps to <see cref="SoundingFallbackXMax"/>.
    /// </summary>
    private static double SnapUpToDecade(double value)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            return SoundingFallbackXMax;
        }
        // Worked example: 3.2e-3 s gives log10 of about -2.49, ceiling -2, so the maximum becomes
        // 1e-2 s; an exact power such as 1e-3 stays as it is.
        return Math.Pow(10.0, Math.Ceiling(Math.Log10(value)));
    }

    /// <summary>
    /// Parses the comma-separated station ids entered by the user.
    /// </summary>
    private List<long> ParseStationIds() =>
        StationIdsText
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long id) ? (long?)id : null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

    /// <summary>
    /// Parses the comma-separated DAQ item ids entered by the caller for the raw-stack source path.
    /// </summary>
    private List<long> ParseRawDataIds() =>
        RawDataIdsText
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long id) ? (long?)id : null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

    /// <summary>
    /// Applies a moment-visibility change and replots only when the effective state changes.
    /// </summary>
    public async Task ApplyMomentVisibilityAsync(bool showLow, bool showHigh)
    {
        // Compared before the assignments, because setting the properties changes what ShowLow and
        // ShowHigh read.
        bool changed = showLow != ShowLow || showHigh != ShowHigh;

        // Suppressing the auto replot keeps the two property sets from starting two PlotAsync
        // calls; at most one explicit replot follows.
        _suppressAutoReplot = true;
        try
        {
            ShowLow = showLow;
            ShowHigh = showHigh;
        }
        finally
        {
            _suppressAutoReplot = false;
        }

        if (changed)
        {
            await PlotAsync();
        }
    }
    #endregion
}
