/*
 * Turns fitted-model curves into plot series and handles manual point filtering for the sounding
 * decay plot. Measured and forward dB/dt values pass through one conversion step that yields
 * apparent resistivity or absolute dB/dt, optionally scaled by a transmitter current looked up per
 * curve. The lookup comes from a per-station or per-moment current dictionary. The same conversion
 * feeds the axis-limit and unit-label logic. Manual filtering first updates the drawn points on
 * the dispatcher, then queues a database write behind a shared gate. A counter and a failure flag
 * decide when to leave the busy state and when to revert the plot to the stored state.
 */
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Events.Events.SoundingPlot;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.UI.Plot;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

public partial class SoundingPlotViewModel : ObservableObject, ISoundingPlotHostViewModel, IDisposable, ISoundingDecayPlotLoader, ISoundingDecayPlot
{
    /// <summary>
    /// Builds one solid line per shown curve of every fit, skipping curves with no plottable
    /// points, so the list can hold fewer series than there are curves.
    /// </summary>
    private List<LineSeries> BuildForwardResponseSeries(
        IReadOnlyList<ModelDataFit> dataFits,
        OxyColor forwardColor,
        Func<DataFitCurve, double?>? txCurrentOf)
    {
        List<LineSeries> dataFitLineSeries = new();

        foreach (ModelDataFit modelFit in dataFits)
        foreach (DataFitCurve curve in modelFit.Curves)
        {
            // Low-moment curves follow ShowLow; every other moment follows ShowHigh.
            if (curve.Moment == MomentType.Low ? !ShowLow : !ShowHigh)
                continue;

            List<DataPoint> pts = new();
            CollectForwardPoints(curve, pts, txCurrentOf);

            if (pts.Count == 0)
                continue;

            LineSeries series = new()
            {
                Title = null,
                MarkerType = MarkerType.None,
                LineStyle = LineStyle.Solid,
                Color = forwardColor,
                StrokeThickness = DataFitLineStrokeThickness,
                Tag = null,
            };

            // Points are ordered by time so the line is drawn left to right even when a curve's
            // times are not ascending.
            foreach (DataPoint point in pts.OrderBy(p => p.X))
                series.Points.Add(point);

            dataFitLineSeries.Add(series);
        }

        return dataFitLineSeries;
    }

    /// <summary>
    /// Builds hollow markers for the measured dB/dt of each shown curve: circles for the low
    /// moment, diamonds for the others. Points keep their input order because a scatter series
    /// draws no connecting line.
    /// </summary>
    private List<ScatterSeries> BuildInputDataOverlaySeries(
        IReadOnlyList<ModelDataFit> dataFits,
        OxyColor lowColor,
        OxyColor highColor,
        Func<DataFitCurve, double?>? txCurrentOf)
    {
        List<ScatterSeries> overlaySeries = new();

        foreach (ModelDataFit modelFit in dataFits)
        foreach (DataFitCurve curve in modelFit.Curves)
        {
            bool isLow = curve.Moment == MomentType.Low;
            if (isLow ? !ShowLow : !ShowHigh)
                continue;

            List<DataPoint> pts = new();
            CollectPositivePoints(curve, curve.MeasuredDbdt, pts, txCurrentOf);

            if (pts.Count == 0)
                continue;

            ScatterSeries overlaySeriesForCurve = new()
            {
                Title = null,
                MarkerType = isLow ? MarkerType.Circle : MarkerType.Diamond,
                MarkerFill = OxyColors.Transparent,
                MarkerStroke = isLow ? lowColor : highColor,
                MarkerStrokeThickness = DataFitLineStrokeThickness,
                MarkerSize = DataFitMarkerSize * 1.6,
                IsVisible = !_isInteractionModeActive && ShowDataPoints,
                Tag = null
            };

            foreach (DataPoint point in pts)
            {
                overlaySeriesForCurve.Points.Add(new ScatterPoint(point.X, point.Y));
            }

            overlaySeries.Add(overlaySeriesForCurve);
        }

        return overlaySeries;
    }

    /// <summary>
    /// Copies all four channels, alpha included, into the Avalonia color.
    /// </summary>
    private static Avalonia.Media.Color ToAvaloniaColor(OxyColor color)
        => Avalonia.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

    /// <summary>
    /// Custom X limits are used only when both are set; otherwise the project bounds are derived
    /// from _calculatedBounds. In apparent-resistivity mode each Y bound falls back to its own
    /// default separately, so a custom yMin of 1 with no yMax gives (1, RhoaDefaultYMax). For
    /// dB/dt, custom Y bounds are used only as a pair; otherwise the computed data bounds apply.
    /// </summary>
    private void ApplyDataFitAxisLimits(IReadOnlyList<DataFitCurve> curves)
    {
        double? xMin = _customXMin.HasValue && _customXMax.HasValue ? _customXMin : null;
        double? xMax = _customXMin.HasValue && _customXMax.HasValue ? _customXMax : null;
        if (xMin == null || xMax == null)
        {
            var xBounds = GetActiveProjectXAxisBounds(_calculatedBounds);
            xMin = xBounds.XMin;
            xMax = xBounds.XMax;
        }

        var custom = GetCustomYAxisBounds();
        double? yMin;
        double? yMax;
        if (ShowRhoA)
        {
            yMin = custom.yMin ?? RhoaDefaultYMin;
            yMax = custom.yMax ?? RhoaDefaultYMax;
        }
        else if (custom.yMin.HasValue && custom.yMax.HasValue)
        {
            yMin = custom.yMin;
            yMax = custom.yMax;
        }
        else
        {
            var yBounds = GetActiveDataPlotYAxisBounds();
            yMin = yBounds.YMin;
            yMax = yBounds.YMax;
        }

        ApplyAxisLimits(xMin, xMax, yMin, yMax);
    }

    /// <summary>
    /// Denormalizing is impossible in resistivity mode. A fit shown on input data also needs at
    /// least one loaded transmitter current.
    /// </summary>
    public bool CanShowDenormalizedDbDt => !ShowRhoA && (!IsDataFitOnInputData || _inputDataTxCurrents.Count > 0);
    public bool IsDbDtDenormalized => ShowDenormalizedDbDt && CanShowDenormalizedDbDt;
    /// <summary>
    /// The label follows IsDbDtDenormalized, so it changes whenever either of that property's
    /// inputs changes.
    /// </summary>
    public string DbDtUnit => IsDbDtDenormalized ? "V/m" : "V/Am";

    /// <summary>
    /// Station fits are redrawn through the normal replot path. Input-data fits are redrawn from
    /// the cached _lastDataFits, and nothing happens when no fit is cached.
    /// </summary>
    private void RerenderDataFit()
    {
        if (IsDataFitOnStationData)
        {
            RequestReplot(false);
            return;
        }

        if (_lastDataFits is not null)
            RenderDataFits(_lastDataFits);
    }

    private void CollectForwardPoints(DataFitCurve curve, List<DataPoint> points, Func<DataFitCurve, double?>? txCurrentOf)
        => CollectPositivePoints(curve, curve.ForwardDbdt, points, txCurrentOf);

    /// <summary>
    /// Returns the values to plot for one curve. In resistivity mode the values come from
    /// ResistivityMath. Otherwise each value is the absolute dB/dt multiplied by a factor. With no
    /// lookup the factor is 1. With a lookup that has no current for the curve, the result is
    /// empty, so the curve draws nothing rather than appearing in the wrong unit. Example: dbdt
    /// [-2e-6, 3e-6] with a current of 5 gives [1e-5, 1.5e-5].
    /// </summary>
    private IReadOnlyList<double> DataFitDisplayY(
        DataFitCurve curve,
        IReadOnlyList<double> dbdt,
        Func<DataFitCurve, double?>? txCurrentOf)
    {
        if (ShowRhoA)
            return ResistivityMath.ToApparentResistivity(curve.Times, dbdt, curve.Moment);

        double factor = 1.0;
        if (txCurrentOf != null)
        {
            if (txCurrentOf(curve) is not { } amperes)
                return Array.Empty<double>();
            factor = amperes;
        }

        double[] denormalized = new double[dbdt.Count];
        for (int i = 0; i < dbdt.Count; i++)
            denormalized[i] = Math.Abs(dbdt[i]) * factor;
        return denormalized;
    }

    /// <summary>
    /// Pairs times with display values up to the shorter of the two lists, so an empty display list
    /// adds no points.
    /// </summary>
    private void CollectPositivePoints(
        DataFitCurve curve,
        IReadOnlyList<double> dbdt,
        List<DataPoint> points,
        Func<DataFitCurve, double?>? txCurrentOf)
    {
        IReadOnlyList<double> displayY = DataFitDisplayY(curve, dbdt, txCurrentOf);
        int count = Math.Min(curve.Times.Count, displayY.Count);
        for (int i = 0; i < count; i++)
        {
            double time = curve.Times[i];
            double value = displayY[i];
            // A pair is dropped when either value is zero, negative, NaN or infinite.
            if (time <= 0.0 || value <= 0.0 || !double.IsFinite(time) || !double.IsFinite(value))
                continue;

            points.Add(new DataPoint(time, value));
        }
    }

    /// <summary>
    /// Uses the same point filter as CollectPositivePoints. An error bar is added only when Std has
    /// an entry at this index and that entry is non-zero; missing entries count as zero and give a
    /// bare dot.
    /// </summary>
    private void BuildMeasuredPoints(DataFitCurve curve, ScatterSeries dots, LineSeries errorBars, Func<DataFitCurve, double?>? txCurrentOf)
    {
        IReadOnlyList<double> displayY = DataFitDisplayY(curve, curve.MeasuredDbdt, txCurrentOf);
        int count = Math.Min(curve.Times.Count, displayY.Count);
        for (int i = 0; i < count; i++)
        {
            double time = curve.Times[i];
            double value = displayY[i];
            if (time <= 0.0 || value <= 0.0 || !double.IsFinite(time) || !double.IsFinite(value))
                continue;

            dots.Points.Add(new ScatterPoint(time, value));

            double absDbDt = i < curve.Std.Count ? Math.Abs(curve.Std[i]) : 0.0;
            if (absDbDt <= 0.0)
                continue;

            // In resistivity mode the standard deviation is scaled by two thirds before the bar
            // bounds are computed around the displayed value.
            double absError = ShowRhoA ? absDbDt * 0.6666666666666666 : absDbDt;
            (double low, double high) = RelativeErrorBarBounds.Calculate(value, absError, true);
            AppendErrorBar(errorBars, time, low, high);
        }
    }

    /// <summary>
    /// A fit counts as shown on input data when it is visible and no station ids are attached to
    /// it.
    /// </summary>
    private bool IsDataFitOnInputData => _showingDataFit && _dataFitStationIds.Count == 0;

    /// <summary>
    /// A non-positive project id, a null result or a thrown exception all give an empty dictionary,
    /// and the failure is logged as a warning. The blocking use-case call runs on the thread pool.
    /// Because of ConfigureAwait(false), the caller may resume off the UI thread.
    /// </summary>
    private async Task<IReadOnlyDictionary<MomentType, double>> LoadInputDataTxCurrentsAsync(int projectId)
    {
        if (projectId <= 0)
            return new Dictionary<MomentType, double>();

        try
        {
            IReadOnlyDictionary<MomentType, double>? currents = await Task.Run(() => _soundingPlotUseCase.GetTargetCurrents(projectId))
                .ConfigureAwait(false);
            return currents ?? new Dictionary<MomentType, double>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read the target currents of project {ProjectId}; its model input data stays in V/Am⁴", projectId);
            return new Dictionary<MomentType, double>();
        }
    }

    /// <summary>
    /// Returns null when the curve has no station id or the station has no stored current, which
    /// makes DataFitDisplayY hide that curve.
    /// </summary>
    private static Func<DataFitCurve, double?> StationTxCurrentOf(IReadOnlyDictionary<long, double> stationTxCurrents)
        => curve => curve.StationId is { } stationId && stationTxCurrents.TryGetValue(stationId, out double current)
            ? current
            : null;

    /// <summary>
    /// Looks up the current by the curve's moment, so every curve of one moment is scaled alike.
    /// </summary>
    private static Func<DataFitCurve, double?> MomentTxCurrentOf(IReadOnlyDictionary<MomentType, double> momentTxCurrents)
        => curve => momentTxCurrents.TryGetValue(curve.Moment, out double current) ? current : null;

    /// <summary>
    /// These three properties are computed and have no backing fields, so they must be raised by
    /// hand whenever their inputs change. The custom Y-limits command is refreshed at the same
    /// time.
    /// </summary>
    private void NotifyDbDtUnitChanged()
    {
        OnPropertyChanged(nameof(CanShowDenormalizedDbDt));
        OnPropertyChanged(nameof(IsDbDtDenormalized));
        OnPropertyChanged(nameof(DbDtUnit));
        (CustomYAxisLimitsCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Accepts only a finite current above zero; null, zero, negative, NaN and infinite values all
    /// give null.
    /// </summary>
    private static double? VoltsPerM4Factor(double? txCurrent)
        => txCurrent is { } current && double.IsFinite(current) && current > 0.0 ? current : null;

    /// <summary>
    /// Records the smallest and largest valid current for each moment. For example, High currents
    /// of 6 and then 4 give (4, 6). A moment whose curves all lack a valid current gets no entry.
    /// </summary>
    private static Dictionary<MomentType, (double Min, double Max)> CollectTxCurrentRanges(IEnumerable<SoundingCurve> curves)
    {
        Dictionary<MomentType, (double Min, double Max)> ranges = new();

        foreach (SoundingCurve curve in curves)
        {
            if (VoltsPerM4Factor(curve.TxCurrent) is not { } current)
                continue;

            ranges[curve.Moment] = ranges.TryGetValue(curve.Moment, out var range)
                ? (Math.Min(range.Min, current), Math.Max(range.Max, current))
                : (current, current);
        }

        return ranges;
    }

    /// <summary>
    /// Only station-stack curves are kept, keyed by CurveId. A repeated id keeps the last valid
    /// current seen.
    /// </summary>
    private static Dictionary<long, double> CollectStationTxCurrents(IEnumerable<SoundingCurve> curves)
    {
        Dictionary<long, double> stationTxCurrents = new();

        foreach (SoundingCurve curve in curves)
        {
            if (curve.Source != SourceType.StationStack)
                continue;

            if (VoltsPerM4Factor(curve.TxCurrent) is { } current)
                stationTxCurrents[curve.CurveId] = current;
        }

        return stationTxCurrents;
    }

    /// <summary>
    /// Converts a normalized range into plotted units. The min is multiplied by the moment's
    /// smallest current and the max by its largest, so the range covers every curve: (1e-7, 1e-3)
    /// with currents (4, 6) gives (4e-7, 6e-3). Returns null when no current is known for the
    /// moment.
    /// </summary>
    private (double Min, double Max)? ToPlottedDbDtUnit(MomentType moment, double min, double max)
    {
        if (!IsDbDtDenormalized)
            return (min, max);

        if (!_plottedTxCurrents.TryGetValue(moment, out var range))
            return null;

        return (min * range.Item1, max * range.Item2);
    }

    private (double? yMin, double? yMax) GetCustomYAxisBounds()
    {
        if (ShowRhoA)
            return (_customRhoaYMin, _customRhoaYMax);

        // In denormalized mode no custom bounds are returned, so callers fall back to computed
        // bounds.
        if (!IsDbDtDenormalized)
            return (_customDbDtYMin, _customDbDtYMax);

        return (null, null);
    }

    public OxyPlot.PlotModel DecayPlotModel => PlotModel;

    /// <summary>
    /// Shows both moments, switches to station stacks with de-duplicated ids, clears raw ids, then
    /// runs the plot command.
    /// </summary>
    public async Task ShowStationsAsync(int projectId, IReadOnlyList<long> stationStackIds, CancellationToken ct = default)
    {
        ShowLow = true;
        ShowHigh = true;
        ProjectId = projectId;
        SelectionSource = SourceType.StationStack;
        StationIdsText = string.Join(",", stationStackIds.Distinct());
        RawDataIdsText = string.Empty;
        await ExecutePlotAsync();
    }

    /// <summary>
    /// Any fit's station ids are cleared first. Switching from raw to station needs no lookup.
    /// Switching to raw requires a non-negative project id, at least one parsed station id and at
    /// least one raw id from the use case; otherwise the source stays unchanged.
    /// </summary>
    private async Task ToggleSourceAsync()
    {
        SetDataFitStationIds(Array.Empty<long>());
        if (SelectionSource == SourceType.RawStack)
        {
            SelectionSource = SourceType.StationStack;
            RequestReplot();
            return;
        }
        if (ProjectId < 0)
        {
            return;
        }
        List<long> stationIds = ParseStationIds();
        if (stationIds.Count == 0)
        {
            return;
        }
        IReadOnlyList<long> rawIds = await _soundingPlotUseCase.GetRawDataIdsForStationsAsync(ProjectId, stationIds);
        if (rawIds.Count == 0)
        {
            return;
        }
        RawDataIdsText = string.Join(",", rawIds.Distinct());
        SelectionSource = SourceType.RawStack;
        RequestReplot();
    }

    public void Clear()
    {
        StationIdsText = string.Empty;
        RawDataIdsText = string.Empty;
        // The plot runs without being awaited, so Clear returns before the plot finishes.
        _ = ExecutePlotAsync();
    }

    /// <summary>
    /// Awaits the async plot command when PlotCommand is set.
    /// </summary>
    private Task ExecutePlotAsync()
    {
        if (PlotCommand is { } command)
            return command.ExecuteAsync(null);

        ((System.Windows.Input.ICommand)PlotCommand).Execute(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Updates the drawn points at once and queues the database write without awaiting it.
    /// </summary>
    private async Task ApplyManualFilterAsync(bool disable)
    {
        if (!HasSelection || ProjectId <= 0)
            return;

        // Targets are copied into an array before the dispatcher clears the selection, so the
        // posted work and the write both see the same gates.
        SoundingPointFilterTarget[] targets = _selectedPoints
            .Select(p => new SoundingPointFilterTarget(p.CurveId, p.Source, p.Moment, p.GateIndex))
            .ToArray();

        if (targets.Length == 0)
            return;

        _dispatcher.Post(() =>
        {
            // The axis view is pinned first so the rebuild below does not rescale the plot while
            // the user is looking at it.
            PinCurrentAxisView();
            ApplyManualFilteringToExistingPlotPoints(targets, disable);
            RebuildLineAndErrorSeriesForTargets(targets);
            ClearSelectionInternal(true);
            PlotModel.InvalidatePlot(true);
        });

        _ = QueuePersistManualFilteringAsync(ProjectId, targets, disable);
    }

    /// <summary>
    /// Serializes manual-filter writes and reports them through start, changed and failed events
    /// sharing one operation id.
    /// </summary>
    private async Task QueuePersistManualFilteringAsync(
        int projectId,
        SoundingPointFilterTarget[] targets,
        bool disable)
    {
        int pending = Interlocked.Increment(ref _pendingManualFilterPersists);
        // The count captured here is posted, not re-read from the field, so each update reflects
        // the moment it was made.
        _dispatcher.Post(() => IsSelectionMutationInProgress = pending > 0);

        Guid operationId = Guid.NewGuid();
        // The impacted ids are split by source and de-duplicated, so each station or raw record
        // appears once per event.
        long[] impactedStations = targets.Where(t => t.Source == SourceType.StationStack)
            .Select(t => t.CurveId).Distinct().ToArray();
        long[] impactedRawDataIds = targets.Where(t => t.Source == SourceType.RawStack)
            .Select(t => t.CurveId).Distinct().ToArray();
        MomentType[] impactedMoments = targets.Select(t => t.Moment).Distinct().ToArray();
        _events.Raise(new SoundingPointFilteringStartedEvent(
            operationId, projectId, impactedStations, impactedRawDataIds, impactedMoments));

        try
        {
            // Manual toggles are applied in UI arrival order: a later click must not be overtaken
            // by an earlier click's slower database write.
            await _manualFilterPersistGate.WaitAsync();
            try
            {
                await _setManualFilterUseCase.ApplyAsync(projectId, targets, disable);
                _dispatcher.Post(() => ManualFilterStatusMessage = null);
                _events.Raise(new SoundingPointFilteringChangedEvent(
                    projectId, impactedStations, impactedRawDataIds, impactedMoments, disable, operationId));
            }
            finally
            {
                _manualFilterPersistGate.Release();
                // Replots after both success and failure so the view is reloaded from stored
                // state.
                _dispatcher.Post(() => RequestReplot(true));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual {Action} of {TargetCount} sounding plot gates failed for project {ProjectId}; reverting to the stored state",
                disable ? "disable" : "enable", targets.Length, projectId);
            // The flag is only set here. The revert happens once, in the finally block, after the
            // last pending write ends, so several failures produce a single revert.
            Interlocked.Exchange(ref _manualFilterPersistFailureRequested, 1);
            _manualFilterPersistFailureMessage = string.IsNullOrWhiteSpace(ex.Message)
                ? "Unable to update point filtering in the database. Reverting to the stored state."
                : $"Unable to update point filtering in the database ({ex.Message}). Reverting to the stored state.";
            _events.Raise(new SoundingPointFilteringFailedEvent(operationId, projectId));
        }
        finally
        {
            pending = Interlocked.Decrement(ref _pendingManualFilterPersists);
            _dispatcher.Post(() => IsSelectionMutationInProgress = pending > 0);
            // The exchange resets the flag atomically, so only one finishing write can trigger the
            // revert.
            if (pending == 0 && Interlocked.Exchange(ref _manualFilterPersistFailureRequested, 0) == 1)
            {
                _dispatcher.Post(() =>
                {
                    ManualFilterStatusMessage = null;
                    ClearSelectionInternal(true);
                    RequestReplot(true);
                });
            }
        }
    }

    // Manual gating changes only the deliberate ManualDisable/ManualEnable bits, so outlier and
    // negative-value reasons remain intact and the two kinds of removal restore independently.
    private static FilteringReason ApplyManualEnableDisable(FilteringReason current, bool disable)
    {
        if (disable)
        {
            // The enable and disable bits never both remain set. For example, Outlier|ManualEnable
            // with disable gives Outlier|ManualDisable.
            return (current & ~FilteringReason.ManualEnable) | FilteringReason.ManualDisable;
        }

        // Enabling clears ManualDisable and sets ManualEnable; all other bits are kept.
        return (current & ~FilteringReason.ManualDisable) | FilteringReason.ManualEnable;
    }
}
