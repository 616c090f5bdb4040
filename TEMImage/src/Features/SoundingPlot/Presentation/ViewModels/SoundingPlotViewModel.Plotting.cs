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
        // has bumped it by the time they reach the UI thread. The render steps share their state
        // through one render object.
        var render = new RenderPass
        {
            viewModel = this,
            preserveView = preserveView,
            generation = Interlocked.Increment(ref _plotGeneration),
        };
        OperationTiming loadTiming = PlotLoadMetric.Start();
        render.app = Avalonia.Application.Current
            ?? throw new InvalidOperationException("Application.Current is null; cannot resolve theme resources.");
        // Resolve UI-thread-bound plot colours on the UI thread only when the theme variant has
        // changed since the palette was last resolved.
        if (_resolvedThemeVariant != render.app.ActualThemeVariant)
        {
            await _dispatcher.InvokeAsync(ResolveThemeResources);
        }

        List<long> stationIds = ParseStationIds();
        List<long> rawDataIds = ParseRawDataIds();

        // Snapshot the station data fits so the render steps see a stable value.
        render.stationDataFits = _dataFitStationIds.Count > 0 ? _lastDataFits : null;
        render.denormalize = ShowDenormalizedDbDt && !ShowRhoA;

        // Checked after the ID parsing and theme resolution, so those still run for a negative
        // project ID, but nothing is fetched or cleared.
        if (ProjectId < 0) return;

        IReadOnlyList<SoundingCurve> fetched;

        // The raw-stack path is taken only when item IDs were entered; with raw-stack selected but
        // no item IDs, the station path runs instead.
        if (SelectionSource == SourceType.RawStack && rawDataIds.Count > 0)
        {
            fetched = await Task.Run(() => _soundingPlotUseCase.ExecuteRawAsync(ProjectId, rawDataIds)).ConfigureAwait(false);
        }
        else if (stationIds.Count == 0)
        {
            // With no stations, the plot is cleared to its empty state rather than left showing
            // the previous curves.
            await _dispatcher.InvokeAsync(() =>
            {
                PreparePlotForRender(render.app);
                PlotModel.InvalidatePlot(true);
            });
            return;
        }
        else
        {
            fetched = await Task.Run(() => _soundingPlotUseCase.ExecuteAsync(ProjectId, stationIds)).ConfigureAwait(false);
        }
        render.curves = fetched.ToList();

        // For predicted-data tabs, if no curve rows arrived, fall back to plotting the locally
        // available input data so the preview still opens.
        if (render.stationDataFits != null && render.curves.Count == 0)
        {
            var fallback = new InputDataFallback
            {
                render = render,
                inputDataTxCurrents = await LoadInputDataTxCurrentsAsync(ProjectId).ConfigureAwait(false),
            };
            await _dispatcher.InvokeAsync(fallback.FallBackIfCurrent);
            return;
        }

        // A failure in either the bounds or the override lookup falls back to the last cached
        // bounds with no overrides, so plotting continues.
        try
        {
            render.calculatedBounds = await EnsureCalculatedBoundsAsync().ConfigureAwait(false);
            render.overrides = await _plotBounds.TryGetOverridesAsync(ProjectId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to look up the axis bound overrides for project {ProjectId}; plotting with the fallback bounds", ProjectId);
            render.calculatedBounds = _calculatedBounds;
            render.overrides = null;
        }

        // Build every series on the thread pool. Curve series building is pure CPU and must not
        // run on the UI thread.
        render.builtCurveSets = await Task.Run(render.BuildCurveSeriesSets).ConfigureAwait(false);
        render.txCurrentRanges = CollectTxCurrentRanges(render.curves);
        render.stationTxCurrentOf = render.denormalize
            ? StationTxCurrentOf(CollectStationTxCurrents(render.curves))
            : null;

        // Publish the built series + axis state to the UI thread. PlotModel property sets stay on
        // the UI thread so the OxyPlot invalidation flow runs there.
        await _dispatcher.InvokeAsync(() =>
        {
            render.PrepareAxisLimits();
            render.AddSeriesToPlot();
            render.ApplyAxesAndRefresh();
        });

        // Checked again after the UI publish so a superseded call does not log its timing.
        if (render.generation != Volatile.Read(ref _plotGeneration))
        {
            return;
        }

        loadTiming.Log(_logger, render.curves.Count);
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
        ClearSelectionInternal(suppressPlotInvalidation: true);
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
            ? (RhoaDefaultYMin, RhoaDefaultYMax)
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
            resetYMin = yMin ?? RhoaDefaultYMin;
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
        // The 1e3 factor is passed to PadLogAxisToData as-is for both axes.
        PadLogAxisToData(xAxis, xMin, xMax, 1e3);

        (double? yMin, double? yMax) = GetNavigationYAxisBounds();
        PadLogAxisToData(yAxis, yMin, yMax, 1e3);
    }

    private (double? YMin, double? YMax) GetNavigationYAxisBounds()
    {
        if (HasActiveCustomYOverride())
        {
            return GetCustomYAxisBounds();
        }
        if (ShowRhoA)
        {
            return (RhoaDefaultYMin, RhoaDefaultYMax);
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
        ApplyStoredAxisRange(bottom, xMin, xMax, requirePositive: true);
        ApplyStoredAxisRange(left, yMin, yMax, requirePositive: true);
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
