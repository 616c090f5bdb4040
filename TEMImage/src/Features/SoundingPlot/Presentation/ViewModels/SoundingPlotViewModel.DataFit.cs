/*
 * Manages the sounding plot's manual axis limits and overlays precomputed data fits on the plot.
 * Axis limits live in two places: in-memory fields that the dialogs edit, and a per-project record
 * kept by _plotBounds. Every prompt or reset rewrites or clears that record, caches it in
 * _persistedOverrides, and posts the axis changes to the UI thread. A data-fit request gets a
 * token from the incremented _selectionGeneration, and the request is dropped whenever a newer one
 * has advanced that counter. A surviving request either renders the fits over the loaded input
 * data directly, or selects stations and reruns PlotAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Plot;
using DataFitCurve = TEMImage.Features.SoundingPlot.Domain.Entities.DataFitCurve;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels
{
    public partial class SoundingPlotViewModel : ObservableObject, ISoundingPlotHostViewModel, IDisposable, ISoundingDecayPlotLoader, ISoundingDecayPlot
    {
        /// <param name="preserveView">True to reproject while keeping the current
        /// pan/zoom limits — the refresh that follows a user data change.</param>
        private async Task PlotAsyncWithErrorHandlingAsync(bool preserveView = false)
        {
            // Exceptions from PlotAsync stop here. They are logged and shown through
            // ManualFilterStatusMessage, so callers never observe the failure.
            try
            {
                await PlotAsync(preserveView);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to refresh the sounding plot for project {ProjectId}", ProjectId);
                ManualFilterStatusMessage = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resources.SoundingPlot_RefreshFailedFormat,
                    exception.Message);
            }
        }

        /// <summary>
        /// Any one of the three axis groups having an override counts as custom bounds; a null
        /// record gives false.
        /// </summary>
        private static bool ComputeHasCustomBounds(SoundingAxisOverrides? o) =>
            o is not null && (o.HasSoundingX || o.HasSoundingDbDtY || o.HasSoundingRhoaY);

        /// <summary>
        /// Hydrates the persisted manual axis-limit overrides for the current project.
        /// </summary>
        private async Task LoadPersistedOverridesAsync()
        {
            // A negative ProjectId returns early, leaving _persistedOverrides and HasCustomBounds
            // as they were.
            if (ProjectId < 0)
            {
                return;
            }

            try
            {
                SoundingAxisOverrides? overrides = await _plotBounds.TryGetOverridesAsync(ProjectId);
                _persistedOverrides = overrides;
            }
            catch (Exception exception)
            {
                // On a storage failure the cached record becomes null, so HasCustomBounds drops to
                // false and calculated bounds apply.
                _logger.LogWarning(exception, "Failed to load the axis bound overrides for project {ProjectId}; using calculated bounds", ProjectId);
                _persistedOverrides = null;
            }

            HasCustomBounds = ComputeHasCustomBounds(_persistedOverrides);
        }

        private async Task PromptCustomXAxisLimitsAsync()
        {
            if (ProjectId < 0)
            {
                return;
            }

            // When no calculated bounds exist, an all-null bounds record still gives
            // GetXAxisBounds something to read.
            SoundingPlotBounds calculated = await EnsureCalculatedBoundsAsync(forceRefresh: false)
                ?? new SoundingPlotBounds(null, null, null, null, null, null, null, null, null, null);
            // The stored record is re-read here instead of trusting _persistedOverrides, so the
            // dialog and the merge below see current storage.
            SoundingAxisOverrides? overrides = await _plotBounds.TryGetOverridesAsync(ProjectId);

            (double xMin, double xMax) = GetXAxisBounds(calculated);
            (double? newMin, double? newMax) = await _dialogService.PromptMinMaxAsync(
                "Gate Time (X) Axis Limits",
                "Minimum gate time (s)",
                "Maximum gate time (s)",
                overrides?.SoundingXMin ?? _customXMin ?? xMin,
                overrides?.SoundingXMax ?? _customXMax ?? xMax,
                allowedMin: 1e-30,
                allowedMax: 1e30,
                hintText: "Supports expressions like 1e-6 or 10*e^-14",
                minWatermark: "e.g. 1e-6",
                maxWatermark: "e.g. 1e-2");
            // Either value being null means the dialog was cancelled; the fields and storage are
            // left untouched.
            if (newMin is null || newMax is null)
            {
                return;
            }

            // The dialog's initial values fall back from stored override to in-memory limit to
            // calculated bound. For example, no stored min and _customXMin 1e-5 shows 1e-5.
            _customXMin = newMin;
            _customXMax = newMax;

            // Persist the X-axis limits, keeping the stored Y-axis limits or,
            // where none are stored, the in-memory ones.
            double? yDbDtMin = _customDbDtYMin;
            double? yDbDtMax = _customDbDtYMax;
            double? yRhoaMin = _customRhoaYMin;
            double? yRhoaMax = _customRhoaYMax;
            SoundingAxisOverrides merged = new(
                _customXMin,
                _customXMax,
                overrides?.SoundingDbDtYMin ?? yDbDtMin,
                overrides?.SoundingDbDtYMax ?? yDbDtMax,
                overrides?.SoundingRhoaYMin ?? yRhoaMin,
                overrides?.SoundingRhoaYMax ?? yRhoaMax,
                DateTime.UtcNow);
            // The merged record is persisted, then cached so that HasCustomBounds reflects the new
            // record without another read.
            await _plotBounds.SetOverridesAsync(ProjectId, merged);
            _persistedOverrides = merged;
            HasCustomBounds = ComputeHasCustomBounds(_persistedOverrides);

            // The axes change later on the UI thread, after this method returns. The current
            // custom Y limits are reapplied together with the new X pair.
            _dispatcher.Post(() =>
            {
                (double? yMin, double? yMax) = GetCustomYAxisBounds();
                ApplyAxisLimits(_customXMin, _customXMax, yMin, yMax);
                PlotModel?.InvalidatePlot(true);
            });
        }

        private async Task PromptCustomYAxisLimitsAsync()
        {
            if (ProjectId < 0)
            {
                return;
            }

            // RhoA uses its fixed default range as the calculated fallback; dB/dt uses the active
            // data plot's Y bounds.
            SoundingAxisOverrides? overrides = await _plotBounds.TryGetOverridesAsync(ProjectId);
            (double? calculatedMin, double? calculatedMax) = ShowRhoA
                ? ((double?)RhoaDefaultYMin, (double?)RhoaDefaultYMax)
                : GetActiveDataPlotYAxisBounds();

            string title = ShowRhoA
                ? Resources.SoundingPlot_RhoAAxisLimits
                : Resources.SoundingPlot_DbdtAxisLimits;
            (double? newMin, double? newMax) = await _dialogService.PromptMinMaxAsync(
                title,
                Resources.SoundingPlot_Minimum,
                Resources.SoundingPlot_Maximum,
                ShowRhoA
                    ? overrides?.SoundingRhoaYMin ?? _customRhoaYMin ?? calculatedMin
                    : overrides?.SoundingDbDtYMin ?? _customDbDtYMin ?? calculatedMin,
                ShowRhoA
                    ? overrides?.SoundingRhoaYMax ?? _customRhoaYMax ?? calculatedMax
                    : overrides?.SoundingDbDtYMax ?? _customDbDtYMax ?? calculatedMax,
                allowedMin: 1e-30,
                allowedMax: 1e30,
                hintText: Resources.SoundingPlot_ExpressionHint);
            if (newMin is null || newMax is null)
            {
                return;
            }

            // Only the limit pair of the quantity currently shown is replaced; the other
            // quantity's in-memory pair is kept.
            if (ShowRhoA)
            {
                _customRhoaYMin = newMin;
                _customRhoaYMax = newMax;
            }
            else
            {
                _customDbDtYMin = newMin;
                _customDbDtYMax = newMax;
            }

            // For X and for the quantity not being edited, the stored value wins over memory; the
            // edited quantity always takes the new in-memory pair. For example, with ShowRhoA, a
            // stored DbDtYMin of 1e-9 survives even if _customDbDtYMin is null.
            double? xMin = overrides?.SoundingXMin ?? _customXMin;
            double? xMax = overrides?.SoundingXMax ?? _customXMax;
            double? yDbDtMin = ShowRhoA
                ? overrides?.SoundingDbDtYMin ?? _customDbDtYMin
                : _customDbDtYMin;
            double? yDbDtMax = ShowRhoA
                ? overrides?.SoundingDbDtYMax ?? _customDbDtYMax
                : _customDbDtYMax;
            double? yRhoaMin = ShowRhoA
                ? _customRhoaYMin
                : overrides?.SoundingRhoaYMin ?? _customRhoaYMin;
            double? yRhoaMax = ShowRhoA
                ? _customRhoaYMax
                : overrides?.SoundingRhoaYMax ?? _customRhoaYMax;
            SoundingAxisOverrides merged = new(
                xMin,
                xMax,
                yDbDtMin,
                yDbDtMax,
                yRhoaMin,
                yRhoaMax,
                DateTime.UtcNow);
            await _plotBounds.SetOverridesAsync(ProjectId, merged);
            _persistedOverrides = merged;
            HasCustomBounds = ComputeHasCustomBounds(_persistedOverrides);

            _dispatcher.Post(() =>
            {
                // Applies the in-memory X limits with the edited Y pair of whichever quantity is
                // displayed.
                ApplyAxisLimits(_customXMin, _customXMax, ShowRhoA ? _customRhoaYMin : _customDbDtYMin,
                    ShowRhoA ? _customRhoaYMax : _customDbDtYMax);
                PlotModel?.InvalidatePlot(true);
            });
        }

        private async Task ResetToCalculatedBoundsAsync()
        {
            if (ProjectId < 0)
            {
                return;
            }

            // Clearing all six in-memory limits first makes every dialog fallback drop through to
            // calculated bounds.
            _customXMin = _customXMax = _customDbDtYMin = _customDbDtYMax = _customRhoaYMin = _customRhoaYMax = null;
            await _plotBounds.ClearOverridesAsync(ProjectId);
            // The record is read back after clearing, so HasCustomBounds reflects whatever storage
            // now returns.
            _persistedOverrides = await _plotBounds.TryGetOverridesAsync(ProjectId);
            HasCustomBounds = ComputeHasCustomBounds(_persistedOverrides);

            // forceRefresh recomputes the bounds instead of reusing any cached calculation.
            SoundingPlotBounds calculated = await EnsureCalculatedBoundsAsync(forceRefresh: true)
                ?? new SoundingPlotBounds(null, null, null, null, null, null, null, null, null, null);
            // Marshal the axis updates back onto the UI thread.
            _dispatcher.Post(() =>
            {
                (double xMin, double xMax) = GetXAxisBounds(calculated);
                (double? yMin, double? yMax) = ShowRhoA
                    ? ((double?)RhoaDefaultYMin, (double?)RhoaDefaultYMax)
                    : GetActiveDataPlotYAxisBounds();

                // Resetting the axes first discards the user's pan and zoom, so the calculated
                // limits apply from a clean state.
                PlotModel?.ResetAllAxes();
                ApplyAxisLimits(xMin, xMax, yMin, yMax);
                PlotModel?.InvalidatePlot(true);
            });
        }

        /// <summary>
        /// True while a data fit is overlaid on the plot.
        /// </summary>
        public bool IsShowingDataFit => _showingDataFit;

        /// <summary>True only for data fits drawn on station data.</summary>
        public bool IsDataFitOnStationData => _showingDataFit && _dataFitStationIds.Count > 0;

        /// <summary>
        /// An input-moment legend entry shows when its moment is toggled on and either the fit is
        /// not on station data or the input overlay is enabled.
        /// </summary>
        public bool IsLowMomentInputLegendVisible => ShowLow && (!IsDataFitOnStationData || ShowInputDataOverlay);

        public bool IsHighMomentInputLegendVisible => ShowHigh && (!IsDataFitOnStationData || ShowInputDataOverlay);

        public bool IsInputDataLegendVisible => IsLowMomentInputLegendVisible || IsHighMomentInputLegendVisible;

        /// <summary>
        /// Legend fills for the data-fit moment markers; transparent while the fit
        /// is drawn on station data.
        /// </summary>
        public IBrush DataFitLowMomentLegendFill => IsDataFitOnStationData ? Brushes.Transparent : DataFitLowMomentBrush;

        public IBrush DataFitHighMomentLegendFill => IsDataFitOnStationData ? Brushes.Transparent : DataFitHighMomentBrush;

        public bool IsRhoAToggleEnabled { get; } = true;

        /// <summary>
        /// Returning on an unchanged value avoids raising the whole notification set again.
        /// </summary>
        private void SetShowingDataFit(bool value)
        {
            if (_showingDataFit == value)
            {
                return;
            }

            _showingDataFit = value;
            OnPropertyChanged(nameof(IsRhoAToggleEnabled));
            NotifyDataFitSourceChanged();
        }

        private void SetDataFitStationIds(IReadOnlyList<long> stationIds)
        {
            // The list is replaced, not copied; IsDataFitOnStationData depends on its count, hence
            // the notifications.
            _dataFitStationIds = stationIds;
            NotifyDataFitSourceChanged();
        }

        private void NotifyDataFitSourceChanged()
        {
            // This is the single place raising changes for every property derived from
            // _showingDataFit or _dataFitStationIds. A new derived property has to be added here.
            OnPropertyChanged(nameof(IsDataFitOnStationData));
            OnPropertyChanged(nameof(ShouldShowDataFitLegend));
            OnPropertyChanged(nameof(IsLowMomentInputLegendVisible));
            OnPropertyChanged(nameof(IsHighMomentInputLegendVisible));
            OnPropertyChanged(nameof(IsInputDataLegendVisible));
            OnPropertyChanged(nameof(DataFitLowMomentLegendFill));
            OnPropertyChanged(nameof(DataFitHighMomentLegendFill));
            NotifyDbDtUnitChanged();
        }

        /// <summary>
        /// Displays a precomputed data fit against this panel's currently loaded
        /// TEM input data without changing the station selection or re-running
        /// the plot pipeline.
        /// </summary>
        public Task ShowDataFitAsync(int projectId, long modelId, IReadOnlyList<DataFitCurve> curves, double dataFit)
        {
            // A single fit is wrapped as a one-element ModelDataFit list and goes through the
            // multi-fit path.
            return ShowDataFitsAsync(projectId, new[] { new ModelDataFit(modelId, dataFit, curves) });
        }

        /// <summary>
        /// Displays one or more precomputed data fits against this panel's currently
        /// loaded TEM input data — the same superimposition <see cref="ShowDataFitAsync"/>
        /// performs, generalized to several fits: one forward-response family and a
        /// measured-points series per moment per fit.
        /// </summary>
        public Task ShowDataFitsAsync(int projectId, IReadOnlyList<ModelDataFit> dataFits)
        {
            // An empty station list selects the input-data path in ShowRequestedDataFitsAsync.
            return ShowDataFitsAsync(projectId, dataFits, Array.Empty<long>());
        }

        public Task ShowDataFitsAsync(
            int projectId,
            IReadOnlyList<ModelDataFit> dataFits,
            IReadOnlyList<long> stationIds)
        {
            // Each call takes a fresh request token, which invalidates any earlier request still
            // running.
            return ShowDataFitsAsync(projectId, dataFits, stationIds, BeginDataFitRequest());
        }

        public int BeginDataFitRequest()
        {
            // The incremented generation is the request token. Any later BeginDataFitRequest or
            // PlotSelectionAsync makes it stale, and recording it as pending marks a request in
            // flight.
            int selection = Interlocked.Increment(ref _selectionGeneration);
            Volatile.Write(ref _pendingDataFitRequest, selection);
            return selection;
        }

        public bool IsDataFitPending
        {
            get
            {
                // Pending means a request is recorded and is still the latest generation. For
                // example, Begin returns 5, then PlotSelectionAsync raises the generation to 6:
                // this reads false although the field still holds 5.
                int pending = Volatile.Read(ref _pendingDataFitRequest);
                return pending != 0 && pending == Volatile.Read(ref _selectionGeneration);
            }
        }

        public async Task ShowDataFitsAsync(
            int projectId,
            IReadOnlyList<ModelDataFit> dataFits,
            IReadOnlyList<long> stationIds,
            int selection)
        {
            try
            {
                await ShowRequestedDataFitsAsync(projectId, dataFits, stationIds, selection);
            }
            finally
            {
                // The pending mark is cleared only if it still equals this token, so an older
                // request finishing does not erase a newer request's mark.
                Interlocked.CompareExchange(ref _pendingDataFitRequest, 0, selection);
            }
        }

        private async Task ShowRequestedDataFitsAsync(
            int projectId,
            IReadOnlyList<ModelDataFit> dataFits,
            IReadOnlyList<long> stationIds,
            int selection)
        {
            // A stale token returns before any loading or project change happens.
            if (selection != Volatile.Read(ref _selectionGeneration))
            {
                return;
            }

            // Adopt the fit's project before its bounds are loaded and it is plotted.
            if (projectId > 0 && projectId != ProjectId)
            {
                ProjectId = projectId;
            }

            // Bounds are computed only when missing. ConfigureAwait(false) lets the continuation
            // leave the UI thread, which is why the plot changes below go through the dispatcher.
            if (_calculatedBounds is null)
            {
                await EnsureCalculatedBoundsAsync(forceRefresh: false).ConfigureAwait(false);
            }

            if (stationIds.Count == 0)
            {
                // Tx currents load off the UI thread before the render is dispatched.
                IReadOnlyDictionary<MomentType, double> inputDataTxCurrents = await LoadInputDataTxCurrentsAsync(projectId).ConfigureAwait(false);

                await _dispatcher.InvokeAsync(() =>
                {
                    // The token is checked again on the UI thread, because a newer request may
                    // have started during the awaits.
                    if (selection != Volatile.Read(ref _selectionGeneration))
                    {
                        return;
                    }

                    // The plot generation is advanced before the overlay replaces the plot
                    // contents.
                    Interlocked.Increment(ref _plotGeneration);
                    _inputDataTxCurrents = inputDataTxCurrents;
                    SetDataFitStationIds(Array.Empty<long>());
                    RenderDataFits(dataFits);
                });
                return;
            }

            // The lambda returns PlotAsync's task, so this await lasts until the station plot
            // finishes.
            await _dispatcher.InvokeAsync(() =>
            {
                if (selection != Volatile.Read(ref _selectionGeneration))
                {
                    return Task.CompletedTask;
                }

                SelectStationDataFit(dataFits, stationIds);
                return PlotAsync(preserveView: false);
            });
        }

        /// <summary>
        /// Stores the fits and switches the source to station stacks, writing ids comma-joined, for
        /// example [12, 15] becomes "12,15". Raw data ids are cleared.
        /// </summary>
        private void SelectStationDataFit(IReadOnlyList<ModelDataFit> dataFits, IReadOnlyList<long> stationIds)
        {
            _lastDataFits = dataFits;
            SetDataFitStationIds(stationIds);
            SelectionSource = SourceType.StationStack;
            RawDataIdsText = string.Empty;
            StationIdsText = string.Join(",", stationIds);
        }

        private Task PlotSelectionAsync()
        {
            // Advancing the generation makes any in-flight data-fit request stale before the
            // regular selection is plotted.
            Interlocked.Increment(ref _selectionGeneration);
            SetDataFitStationIds(Array.Empty<long>());
            return PlotAsync(preserveView: false);
        }

        /// <summary>
        /// Clears a station-data fit after its selection failed, leaving the panel
        /// on its input-data plot rather than the stale station dB/dt plot.
        /// </summary>
        private void FallBackToInputData(
            IReadOnlyList<ModelDataFit> dataFits,
            IReadOnlyDictionary<MomentType, double> inputDataTxCurrents)
        {
            // Clearing the station text and the station id list moves the panel back to the
            // input-data overlay.
            StationIdsText = string.Empty;
            _inputDataTxCurrents = inputDataTxCurrents;
            SetDataFitStationIds(Array.Empty<long>());
            RenderDataFits(dataFits);
        }

        private void RenderDataFits(IReadOnlyList<ModelDataFit> dataFits)
        {
            // The theme brush resources are only safe to touch on the UI thread
            // with a running application, so fail up front.
            Avalonia.Application app = Avalonia.Application.Current
                ?? throw new InvalidOperationException("Application.Current is null; cannot render data fit.");

            // An empty list turns the data-fit flag off but still prepares and redraws the plot.
            _lastDataFits = dataFits;
            SetShowingDataFit(dataFits.Count > 0);

            ResolveThemeResources();
            PreparePlotForRender(app);

            // Each moment's current is stored as a pair of the same value, for example Low 2.5
            // becomes (2.5, 2.5).
            _plottedTxCurrents = _inputDataTxCurrents.ToDictionary(
                static entry => entry.Key,
                static entry => (entry.Value, entry.Value));

            // Per-moment Tx currents apply only while dB/dt is denormalized.
            Func<DataFitCurve, double?>? txCurrents = IsDbDtDenormalized
                ? MomentTxCurrentOf(_inputDataTxCurrents)
                : null;

            DataFitColors colors = ApplyDataFitColors(app);
            double thickness = DataFitLineStrokeThickness;

            // Forward responses are added first, so the measured series added afterwards draw on
            // top of them.
            foreach (LineSeries forwardSeries in BuildForwardResponseSeries(
                dataFits,
                colors.Forward,
                txCurrents))
            {
                PlotModel!.Series.Add(forwardSeries);
            }

            // The group index increases once per curve across all fits, so each error/point pair
            // shares a unique group. Two fits with two curves each give 0, 1, 2, 3.
            long seriesGroupBase = 0;
            foreach (ModelDataFit modelFit in dataFits)
            {
                foreach (DataFitCurve fitCurve in modelFit.Curves)
                {
                    // Low-moment points are drawn as circles, high-moment points
                    // as diamonds; ShowLow/ShowHigh hide the matching series.
                    bool isLowMoment = fitCurve.Moment == MomentType.Low;
                    bool momentVisible = isLowMoment ? ShowLow : ShowHigh;

                    OxyColor pointColor = isLowMoment ? colors.Low : colors.High;

                    // The error series is built even when hidden; its visibility combines the
                    // error-bar toggle with the moment toggle.
                    CappedErrorBarLineSeries errorSeries = new()
                    {
                        Title = null,
                        MarkerType = MarkerType.None,
                        Color = pointColor,
                        StrokeThickness = thickness,
                        IsVisible = ShowErrorBars && momentVisible,
                        Tag = new SoundingLineSeriesTag(
                            seriesGroupBase,
                            SourceType.StationStack,
                            fitCurve.Moment,
                            SoundingLineSeriesKind.ErrorPositive)
                    };
                    ScatterSeries dataPointSeries = new()
                    {
                        Title = isLowMoment ? Resources.SoundingPlot_LowMoment : Resources.SoundingPlot_HighMoment,
                        MarkerType = isLowMoment ? MarkerType.Circle : MarkerType.Diamond,
                        MarkerFill = pointColor,
                        MarkerStroke = OxyColors.Transparent,
                        MarkerSize = DataFitMarkerSize,
                        IsVisible = ShowDataPoints && momentVisible,
                        Tag = new SoundingScatterSeriesTag(
                            seriesGroupBase,
                            SourceType.StationStack,
                            fitCurve.Moment,
                            string.Empty,
                            SoundingScatterSeriesKind.Positive)
                    };
                    BuildMeasuredPoints(fitCurve, dataPointSeries, errorSeries, txCurrents);

                    // Series left empty after BuildMeasuredPoints are neither added to the plot
                    // nor registered.
                    if (errorSeries.Points.Count > 0)
                    {
                        PlotModel!.Series.Add(errorSeries);
                        RegisterLineSeries([errorSeries]);
                    }

                    if (dataPointSeries.Points.Count > 0)
                    {
                        PlotModel!.Series.Add(dataPointSeries);
                        RegisterScatterSeries([dataPointSeries]);
                    }

                    seriesGroupBase += 1;
                }
            }

            // Overlay text is produced only for exactly one fit; otherwise it is null.
            ModelFitOverlayText = FormatModelFitOverlayText(dataFits);
            PlotModel!.Subtitle = null;

            // The axes fit the curves of every fit together, not just the first one.
            List<DataFitCurve> allDataFitCurves = dataFits.SelectMany(static modelFit => modelFit.Curves).ToList();
            ApplyDataFitAxisLimits(allDataFitCurves);
            ApplyNavigationBounds();
            PlotModel!.InvalidatePlot(true);
            // Notified again after rendering, since the brushes and the showing flag changed
            // during the render.
            NotifyDataFitSourceChanged();
        }

        /// <summary>
        /// Reads the three theme colors, rebuilds the legend brushes from them and notifies. The
        /// legend fills are notified too because they return these brushes.
        /// </summary>
        private DataFitColors ApplyDataFitColors(Avalonia.Application app)
        {
            OxyColor low = PlotThemeColors.GetColor(app, "Plot.DataFit.LowMoment");
            OxyColor high = PlotThemeColors.GetColor(app, "Plot.DataFit.HighMoment");
            OxyColor forward = PlotThemeColors.GetColor(app, "Material.onSurface");
            DataFitLowMomentBrush = new SolidColorBrush(ToAvaloniaColor(low));
            DataFitHighMomentBrush = new SolidColorBrush(ToAvaloniaColor(high));
            DataFitForwardResponseBrush = new SolidColorBrush(ToAvaloniaColor(forward));
            OnPropertyChanged(nameof(DataFitLowMomentBrush));
            OnPropertyChanged(nameof(DataFitHighMomentBrush));
            OnPropertyChanged(nameof(DataFitForwardResponseBrush));
            OnPropertyChanged(nameof(DataFitLowMomentLegendFill));
            OnPropertyChanged(nameof(DataFitHighMomentLegendFill));
            return new DataFitColors(low, high, forward);
        }

        /// <summary>
        /// Data-fit lines are twice the station-stack connector width, for example 1.5 becomes 3.
        /// </summary>
        private double DataFitLineStrokeThickness => _stationStackConnectorStrokeThickness * 2;

        /// <summary>
        /// Markers are never smaller than 2.5, even if the station-stack scatter size is.
        /// </summary>
        private double DataFitMarkerSize => Math.Max(2.5, _stationStackScatterSize);

        /// <summary>
        /// Empty curves or a NaN DataFit show the no-fit text; otherwise DataFit is formatted in
        /// the current culture.
        /// </summary>
        private static string? FormatModelFitOverlayText(IReadOnlyList<ModelDataFit> dataFits)
        {
            if (dataFits.Count != 1)
            {
                return null;
            }

            return dataFits[0].Curves.Count == 0 || double.IsNaN(dataFits[0].DataFit)
                ? Resources.SoundingPlot_NoModelFit
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resources.SoundingPlot_ModelFitSubtitle,
                    dataFits[0].DataFit);
        }
    }
}
