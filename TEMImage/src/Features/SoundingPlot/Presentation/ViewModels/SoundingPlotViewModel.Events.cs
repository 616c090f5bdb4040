/*
 * Handles the sounding plot's lifecycle and its reactions to outside events. The constructor
 * stores dependencies, builds the commands, sets up axes and subscribes to theme changes and five
 * event types, and Dispose removes those subscriptions. Filtering, sign-flip, data plot bound and
 * data plot context events are checked against the current project and shown station or raw data
 * ids before they replot, move the y axis or clear the plot. Every replot goes through
 * RequestReplot, which cancels any pending request and posts a render to the dispatcher after a 25
 * ms debounce. Interaction mode takes heavy series out of the plot and puts them back when it
 * ends.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.DataPlot;
using TEMImage.Shared.Events.Events.SoundingPlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Settings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels
{
    /// <summary> Backing for the sounding plot view with filtering, fits, and error bars. </summary>
    public partial class SoundingPlotViewModel : ObservableObject, 
        ISoundingPlotHostViewModel,
        IDisposable,
        ISoundingDecayPlotLoader,
        ISoundingDecayPlot
    {
        private readonly HashSet<Guid> _localStdOperations = new HashSet<Guid>();
        private readonly object _localStdOperationsLock = new object();
        /// <summary>
        /// Guards the swap of _replotCts in RequestReplot so that concurrent callers cannot both
        /// cancel, dispose and replace the same source.
        /// </summary>
        private readonly object _replotLock = new object();
        /// <summary>
        /// An initial and maximum count of one lets only one holder in at a time; it is disposed in
        /// Dispose.
        /// </summary>
        private readonly SemaphoreSlim _manualFilterPersistGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Point, error bar and overlay series are tracked in their own lists so visibility can be
        /// set per kind, and so interaction mode can remove them from the plot and find them again.
        /// </summary>
        private readonly List<ScatterSeries> _pointSeries = new();
        private readonly List<LineSeries> _errorBarSeries = new();
        private readonly List<ScatterSeries> _inputDataOverlaySeries = new();
        /// <summary>
        /// Scatter series keyed by station, source, moment and kind; it is cleared together with
        /// the plot series when the data plot context changes, so no key points at a removed
        /// series.
        /// </summary>
        private readonly Dictionary<(long StationId, SourceType Source, MomentType Moment, SoundingScatterSeriesKind Kind), ScatterSeries> _scatterSeriesByKey = new();
        /// <summary>
        /// Maps one gate of one station, source and moment to its series and point; cleared
        /// together with the other lookups on a context change.
        /// </summary>
        private readonly Dictionary<(long StationId, SourceType Source, MomentType Moment, int GateId), (ScatterSeries Series, ScatterPoint Point)> _scatterPointsByKey = new();
        private readonly List<SoundingPointMetadata> _selectedPoints = new();
        private readonly List<Series> _interactionSuspendedSeries = new();
        private double _selectionMarkerSize = 5.4;
        private double _selectionBorderThickness = 2.0;
        private double _selectionGradientSizeOffset = 1.6;
        [ObservableProperty]
        private string _stationIdsText = string.Empty;
        [ObservableProperty]
        private string _rawDataIdsText = string.Empty;
        /// <summary>
        /// Besides its own change notification, toggling the low moment re-raises the legend
        /// visibility properties listed above.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasVisibleDataFitLegend))]
        [NotifyPropertyChangedFor(nameof(ShouldShowDataFitLegend))]
        [NotifyPropertyChangedFor(nameof(IsLowMomentInputLegendVisible))]
        [NotifyPropertyChangedFor(nameof(IsInputDataLegendVisible))]
        private bool _showLow = true;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasVisibleDataFitLegend))]
        [NotifyPropertyChangedFor(nameof(ShouldShowDataFitLegend))]
        [NotifyPropertyChangedFor(nameof(IsHighMomentInputLegendVisible))]
        [NotifyPropertyChangedFor(nameof(IsInputDataLegendVisible))]
        private bool _showHigh = true;
        [ObservableProperty]
        private bool _showDataPoints = true;
        [ObservableProperty]
        private bool _showErrorBars = true;
        [ObservableProperty]
        private PlotModel _plotModel = new();
        public IBrush DataFitLowMomentBrush { get; private set; } = Brushes.Transparent;
        public IBrush DataFitHighMomentBrush { get; private set; } = Brushes.Transparent;
        public IBrush DataFitForwardResponseBrush { get; private set; } = Brushes.Transparent;
        /// <summary>
        /// Y bounds reported by the data plot in its own units, keyed by project, source and
        /// moment. HandleDataPlotYAxisBoundsChanged fills it, GetActiveDataPlotYAxisBounds reads
        /// it, and a context change clears it.
        /// </summary>
        private readonly Dictionary<(int ProjectId, SourceType Source, MomentType Moment), (double YMin, double YMax)> _activeDataPlotYAxisBounds = new();
        /// <summary>
        /// The last merged live bounds per source in plotted units, kept only while dB/dt is not
        /// denormalized; used as a fallback when no live bounds for the current project can be
        /// merged.
        /// </summary>
        private readonly Dictionary<SourceType, (double YMin, double YMax)> _resolvedDataPlotYAxisBounds = new();
        /// <summary>
        /// -1 until the first context event arrives, so that event always counts as a change.
        /// </summary>
        private int _activeDataPlotContextProjectId = -1;
        private int _projectId = -1;
        private IReadOnlyList<long> _dataFitStationIds = Array.Empty<long>();
        private IReadOnlyDictionary<MomentType, (double Low, double Error)> _plottedTxCurrents =
            new Dictionary<MomentType, (double Low, double Error)>();
        private IReadOnlyDictionary<MomentType, double> _inputDataTxCurrents =
            new Dictionary<MomentType, double>();
        private readonly object _boundsUpdateLock = new object();
        public SoundingPlotViewModel(
            IShowSoundingPlotUseCase soundingPlotUseCase,
            ISetSoundingPointFilteringUseCase setManualFilterUseCase,
            IAddSoundingPointStdUseCase addStdUseCase,
            IResetSoundingPointStdUseCase resetStdUseCase,
            IEventSystem eventSystem,
            IDialogService dialogService,
            ISoundingPlotBoundsPort plotBounds,
            ISettingReader<KeyboardShortcutSettings> shortcutSettings,
            IDispatcher dispatcher,
            ILogger<SoundingPlotViewModel> logger)
        {
            _dispatcher = dispatcher;
            _logger = logger;
            _soundingPlotUseCase = soundingPlotUseCase;
            _setManualFilterUseCase = setManualFilterUseCase;
            _addStdUseCase = addStdUseCase;
            _resetStdUseCase = resetStdUseCase;
            _events = eventSystem;
            _dialogService = dialogService;
            _plotBounds = plotBounds;
            _shortcutSettings = shortcutSettings;
            PlotCommand = new AsyncRelayCommand(PlotSelectionAsync);
            ToggleSourceCommand = new AsyncRelayCommand(ToggleSourceAsync);
            // Disable and enable share ApplyManualFilterAsync and differ only in the flag and in
            // their can-execute predicates.
            DisableSelectedCommand = new AsyncRelayCommand(
                () => ApplyManualFilterAsync(disable: true),
                CanDisableSelected);
            EnableSelectedCommand = new AsyncRelayCommand(
                () => ApplyManualFilterAsync(disable: false),
                CanEnableSelected);
            AddStdCommand = new AsyncRelayCommand<double?>(AddStdToSelectionAsync, _ => CanMutateStdSelection());
            ResetStdCommand = new AsyncRelayCommand(ResetStdOnSelectionAsync, CanMutateStdSelection);
            CustomXAxisLimitsCommand = new AsyncRelayCommand(PromptCustomXAxisLimitsAsync);
            // Custom y limits can be prompted only while dB/dt is not denormalized.
            CustomYAxisLimitsCommand = new AsyncRelayCommand(PromptCustomYAxisLimitsAsync, () => !IsDbDtDenormalized);
            // Enabled only while custom bounds are set.
            ResetToCalculatedBoundsCommand = new AsyncRelayCommand(ResetToCalculatedBoundsAsync, () => HasCustomBounds);
            ResetViewCommand = new RelayCommand(ResetView);
            TogglePointsErrorBarsCommand = new RelayCommand(TogglePointsErrorBars);
            // Clear current theme variant ref
            _resolvedThemeVariant = null;
            // Application.Current can be null; the theme subscription is then skipped, and Dispose
            // checks the same condition before unsubscribing.
            if (Application.Current is { } app)
            {
                app.ActualThemeVariantChanged += OnThemeVariantChanged;
            }

            ConfigureAxes();
            UpdateSelectionCommandStates();
            // Each subscription is keyed by this instance, and Dispose removes all five by type.
            _events.Subscribe<SoundingPointFilteringChangedEvent>(this,
                HandleFilteringChangedFromOtherView);
            _events.Subscribe<SoundingPointStdChangedEvent>(this,
                HandleStdChangedFromOtherView);
            _events.Subscribe<DataPlotSignFlippedEvent>(this,
                HandleSignFlippedFromDataPlot);
            _events.Subscribe<DataPlotYAxisBoundsChangedEvent>(this, HandleDataPlotYAxisBoundsChanged);
            _events.Subscribe<DataPlotContextChangedEvent>(this, HandleDataPlotContextChanged);
        }

        public void Dispose()
        {
            if (Application.Current is { } app)
            {
                app.ActualThemeVariantChanged -= OnThemeVariantChanged;
            }
            _events.Unsubscribe<SoundingPointFilteringChangedEvent>(this);
            _events.Unsubscribe<SoundingPointStdChangedEvent>(this);
            _events.Unsubscribe<DataPlotSignFlippedEvent>(this);
            _events.Unsubscribe<DataPlotYAxisBoundsChangedEvent>(this);
            _events.Unsubscribe<DataPlotContextChangedEvent>(this);
            // Cancelling before disposing ends a pending debounce delay with
            // OperationCanceledException, so no render is posted after disposal.
            _replotCts?.Cancel();
            _replotCts?.Dispose();
            _replotCts = null;
            _manualFilterPersistGate.Dispose();
        }

        /// <summary>
        /// While a data fit that is not on station data is shown and fits are cached, the fits are
        /// re-rendered directly after the plot generation counter is incremented. Otherwise a full
        /// replot runs that keeps the current view.
        /// </summary>
        private void OnThemeVariantChanged(object? sender, EventArgs e)
        {
            if (IsShowingDataFit && !IsDataFitOnStationData && _lastDataFits is { } fits)
            {
                Interlocked.Increment(ref _plotGeneration);
                RenderDataFits(fits);
                return;
            }

            RequestReplot(preserveView: true, caller: nameof(OnThemeVariantChanged));
        }


        /// <summary>
        /// The event is ignored when only project bounds are used, and invalid bounds are dropped:
        /// a non-positive project id, non-finite values or YMax &lt;= YMin. For example, project 3
        /// with (1e-9, 1e-5) is stored under (3, source, moment). The axis is moved only for the
        /// current project, in dB/dt mode, without a full custom y override, and for the selected
        /// source.
        /// </summary>
        private void HandleDataPlotYAxisBoundsChanged(
            object? sender,
            DataPlotYAxisBoundsChangedEvent e)
        {
            if (UseProjectYAxisBoundsOnly) return;
            if (e.ProjectId <= 0 || !double.IsFinite(e.YMin) || !double.IsFinite(e.YMax) || e.YMax <= e.YMin)
                return;

            // Stored before the relevance checks, so bounds for another project or source are
            // already in place when that project or source becomes current.
            _activeDataPlotYAxisBounds[(e.ProjectId, e.Source, e.Moment)] = (e.YMin, e.YMax);
            if (e.ProjectId != ProjectId || ShowRhoA || HasActiveCustomYOverride() || e.Source != SelectionSource)
                return;

            (double? yMin, double? yMax) = GetActiveDataPlotYAxisBounds();
            if (!yMin.HasValue || !yMax.HasValue)
                return;

            // The axis change and redraw run through the dispatcher, not on the thread that raised
            // the event. InvalidatePlot(false) redraws without refreshing series data, because
            // only the axis changed.
            _dispatcher.Post(() =>
            {
                ApplyAxisLimits(null, null, yMin, yMax);
                PlotModel.InvalidatePlot(false);
            });
        }
        
        /// <summary>
        /// The new context is always recorded, but bounds are cleared and the plot is reset only
        /// when the project or section differs. A repeated event with the same values does nothing
        /// more.
        /// </summary>
        private void HandleDataPlotContextChanged(object? sender, DataPlotContextChangedEvent e)
        {
            bool changed = e.ProjectUid != _activeDataPlotContextProjectId
                || e.SelectedSection != _activeDataPlotContextSection;
            _activeDataPlotContextProjectId = e.ProjectUid;
            _activeDataPlotContextSection = e.SelectedSection;
            
            if (!changed) return;

            // Both bound caches belong to the previous context, so they are emptied before the
            // plot is cleared.
            _activeDataPlotYAxisBounds.Clear();
            _resolvedDataPlotYAxisBounds.Clear();

            _dispatcher.Post(ClearPlotForDataPlotContextChange);
        }
        
        /// <summary>
        /// The generation counters are incremented and the pending replot and bounds-update tokens
        /// are cancelled before any state is cleared. Otherwise a pending debounce could post a
        /// render of the old context after the clear.
        /// </summary>
        private void ClearPlotForDataPlotContextChange()
        {
            Interlocked.Increment(ref _plotGeneration);
            Interlocked.Increment(ref _selectionGeneration);
            _replotCts?.Cancel();
            _boundsUpdateCts?.Cancel();

            StationIdsText = string.Empty;
            RawDataIdsText = string.Empty;
            _lastDataFits = null;
            SetDataFitStationIds(Array.Empty<long>());
            SetShowingDataFit(false);
            ModelFitOverlayText = null;

            // Every tracking collection is emptied along with the plot series. Clearing
            // _interactionSuspendedSeries here keeps RestoreSuspendedSeries from re-adding series
            // of the old context.
            PlotModel.Series.Clear();
            _pointSeries.Clear();
            _errorBarSeries.Clear();
            _inputDataOverlaySeries.Clear();
            _scatterSeriesByKey.Clear();
            _scatterPointsByKey.Clear();
            _interactionSuspendedSeries.Clear();
            // The redraw below invalidates the plot once for the cleared series and selection.
            ClearSelectionInternal(suppressPlotInvalidation: true);

            PlotModel.Subtitle = null;
            PlotModel.InvalidatePlot(updateData: true);
            // Raised by hand because the PlotModel instance itself is unchanged, so bindings would
            // not otherwise be told.
            OnPropertyChanged(nameof(PlotModel));
        }
        
        /// <summary>
        /// True only when both custom y bounds are set; a single custom bound does not count as an
        /// override.
        /// </summary>
        private bool HasActiveCustomYOverride()
        {
            (double? min, double? max) = GetCustomYAxisBounds();
            return min.HasValue && max.HasValue;
        }

        /// <summary>
        /// Tries live data plot bounds for the current project and source first, then the cached
        /// resolved bounds, then the calculated bounds. Each moment is converted to plotted units
        /// and merged: if Low converts to (2e-8, 5e-6) and High to (1e-7, 3e-5), the result is
        /// (2e-8, 3e-5).
        /// </summary>
        private (double? YMin, double? YMax) GetActiveDataPlotYAxisBounds()
        {
            if (UseProjectYAxisBoundsOnly)
                return GetCalculatedDbDtYAxisBounds();

            double? min = null;
            double? max = null;

            void Include(MomentType moment)
            {
                if (!_activeDataPlotYAxisBounds.TryGetValue(
                    (ProjectId, SelectionSource, moment),
                    out var bounds))
                    return;

                // A moment with a non-positive minimum, an inverted range or non-finite values is
                // skipped, so it does not spoil what the other moment contributes.
                if (bounds.YMin <= 0
                    || bounds.YMax <= bounds.YMin
                    || !double.IsFinite(bounds.YMin)
                    || !double.IsFinite(bounds.YMax))
                    return;

                (double PlottedMin, double PlottedMax)? plotted =
                    ToPlottedDbDtUnit(moment, bounds.YMin, bounds.YMax);

                // When the conversion yields no value, this moment contributes nothing.
                if (!plotted.HasValue)
                    return;

                double plottedMin = plotted.Value.PlottedMin;
                double plottedMax = plotted.Value.PlottedMax;

                min = min.HasValue ? Math.Min(min.Value, plottedMin) : plottedMin;
                max = max.HasValue ? Math.Max(max.Value, plottedMax) : plottedMax;
            }

            Include(MomentType.Low);
            Include(MomentType.High);

            if (min.HasValue && max.HasValue && max.Value > min.Value)
            {
                var liveBounds = (min.Value, max.Value);

                // Cached only when not denormalized, which matches the fallback below: it also
                // reads the cache only when not denormalized.
                if (!IsDbDtDenormalized)
                    _resolvedDataPlotYAxisBounds[SelectionSource] = liveBounds;

                return (liveBounds.Item1, liveBounds.Item2);
            }

            if (!IsDbDtDenormalized
                && _resolvedDataPlotYAxisBounds.TryGetValue(SelectionSource, out var resolved))
            {
                return (resolved.YMin, resolved.YMax);
            }

            // Last resort; it gives (null, null) when no calculated bounds exist.
            return GetCalculatedDbDtYAxisBounds();
        }

        /// <summary>
        /// Reads _calculatedBounds once into a local and merges the absolute dB/dt ranges of both
        /// moments in plotted units. Include always sets min and max together, so the result is
        /// either both null or both set. A moment with a missing, non-positive or inverted range is
        /// skipped.
        /// </summary>
        private (double? YMin, double? YMax) GetCalculatedDbDtYAxisBounds()
        {
            SoundingPlotBounds? bounds = _calculatedBounds;

            if (bounds is null)
                return (null, null);

            double? min = null;
            double? max = null;

            void Include(MomentType moment, double? rawMin, double? rawMax)
            {
                if (!rawMin.HasValue || rawMin.Value <= 0)
                    return;

                if (!rawMax.HasValue || rawMax.Value <= 0)
                    return;

                if (rawMax.Value <= rawMin.Value)
                    return;

                (double PlottedMin, double PlottedMax)? plotted =
                    ToPlottedDbDtUnit(moment, rawMin.Value, rawMax.Value);

                if (!plotted.HasValue)
                    return;

                min = min.HasValue
                    ? Math.Min(min.Value, plotted.Value.PlottedMin)
                    : plotted.Value.PlottedMin;

                max = max.HasValue
                    ? Math.Max(max.Value, plotted.Value.PlottedMax)
                    : plotted.Value.PlottedMax;
            }

            Include(
                MomentType.Low,
                bounds.LowMinAbsDbDt,
                bounds.LowMaxAbsDbDt);

            Include(
                MomentType.High,
                bounds.HighMinAbsDbDt,
                bounds.HighMaxAbsDbDt);

            return (min, max);
        }


        private void HandleFilteringChangedFromOtherView(
      object? sender,
      SoundingPointFilteringChangedEvent e)
        {
            // Events raised by this view model type are ignored, since it has already updated its
            // own plot.
            if (string.Equals(e.SourceType, GetType().FullName, StringComparison.Ordinal))
            {
                return;
            }

            // Read with Volatile so that a count changed on another thread is seen. While local
            // filter persists are pending, outside events are ignored.
            if (Volatile.Read(ref _pendingManualFilterPersists) > 0)
            {
                return;
            }

            if (ProjectId <= 0 || e.ProjectId != ProjectId)
            {
                return;
            }

            List<long> currentStationIds = ParseStationIds();
            List<long> currentRawDataIds = ParseRawDataIds();

            if (currentStationIds.Count == 0 && currentRawDataIds.Count == 0)
            {
                return;
            }

            // An event with no station and no raw data ids applies to the whole project and always
            // replots. Otherwise it must share at least one id with the plot. For example, shown
            // stations {5, 7} with event stations {7} replot, but event stations {9} alone do not.
            bool eventHasStationFilter = e.StationIds.Count > 0;
            bool eventHasRawDataFilter = e.RawDataIds.Count > 0;

            bool stationMatches =
                eventHasStationFilter &&
                currentStationIds.Any(id => e.StationIds.Contains(id));

            bool rawDataMatches =
                eventHasRawDataFilter &&
                currentRawDataIds.Any(id => e.RawDataIds.Contains(id));

            if ((eventHasStationFilter || eventHasRawDataFilter) &&
                !stationMatches &&
                !rawDataMatches)
            {
                return;
            }

            // preserveView true keeps the user's zoom and pan.
            RequestReplot(true, nameof(HandleFilteringChangedFromOtherView));
        }


        /// <summary>
        /// Only station ids are compared; an empty event station list counts as all stations. The
        /// replot does not keep the view.
        /// </summary>
        private void HandleSignFlippedFromDataPlot(
            object? sender,
            DataPlotSignFlippedEvent e)
        {
            if (ProjectId <= 0 || e.ProjectId != ProjectId)
            {
                return;
            }

            List<long> currentStationIds = ParseStationIds();
            if (currentStationIds.Count == 0)
            {
                return;
            }

            if (e.StationIds.Count > 0 &&
                !currentStationIds.Any(id => e.StationIds.Contains(id)))
            {
                return;
            }

            RequestReplot(false, nameof(HandleSignFlippedFromDataPlot));
        }

        public void SetInteractionMode(bool active)
        {
            // The early return matters because a second activation would clear
            // _interactionSuspendedSeries and lose the series removed the first time.
            if (_isInteractionModeActive == active)
                return;

            _isInteractionModeActive = active;

            if (active)
            {
                ClearSelection();
                SuspendHeavySeriesForInteraction();
            }
            else
            {
                RestoreSuspendedSeries();
            }

            // The fast path redraws without refreshing data and never schedules a replot.
            ApplyMomentVisibilityToExistingPlot(fastInvalidate: true);
        }

        /// <summary>
        /// Removes point, error bar and overlay series, recording only those actually removed so
        /// RestoreSuspendedSeries re-adds exactly them. Visible connector lines, meaning tagged
        /// line series that are not error bars, caps or reference lines, are then thinned when they
        /// exceed InteractionMaxVisibleConnectors.
        /// </summary>
        private void SuspendHeavySeriesForInteraction()
        {
            _interactionSuspendedSeries.Clear();

            foreach (var s in _pointSeries)
            {
                if (PlotModel.Series.Remove(s))
                    _interactionSuspendedSeries.Add(s);
            }

            foreach (var s in _errorBarSeries)
            {
                if (PlotModel.Series.Remove(s))
                    _interactionSuspendedSeries.Add(s);
            }

            foreach (var s in _inputDataOverlaySeries)
            {
                if (PlotModel.Series.Remove(s))
                    _interactionSuspendedSeries.Add(s);
            }

            // Candidates are collected first because PlotModel.Series cannot be changed while it
            // is being enumerated.
            var connectorSeries = new List<LineSeries>();

            foreach (var series in PlotModel.Series)
            {
                if (series is not LineSeries lineSeries)
                    continue;

                if (lineSeries.Tag is not SoundingLineSeriesTag tagged)
                    continue;

                if (tagged.Kind is SoundingLineSeriesKind.ErrorBar
                    or SoundingLineSeriesKind.ErrorCap
                    or SoundingLineSeriesKind.ReferenceLine)
                    continue;

                if (!lineSeries.IsVisible)
                    continue;

                connectorSeries.Add(lineSeries);
            }

            if (connectorSeries.Count > InteractionMaxVisibleConnectors)
            {
                // The step is at least 2, so at least half the connectors go once the limit is
                // passed. For example, 150 connectors against a limit of 100 give 150 / 100 = 1,
                // raised to 2, which keeps indices 0, 2, 4 and so on, 75 lines in all.
                int step = Math.Max(2, connectorSeries.Count / InteractionMaxVisibleConnectors);

                for (int i = 0; i < connectorSeries.Count; i++)
                {
                    if (i % step == 0)
                        continue;

                    if (PlotModel.Series.Remove(connectorSeries[i]))
                        _interactionSuspendedSeries.Add(connectorSeries[i]);
                }
            }
        }

        /// <summary>
        /// The Contains check prevents adding a series twice if it is already back in the plot.
        /// Restored series are appended at the end of the series list.
        /// </summary>
        private void RestoreSuspendedSeries()
        {
            foreach (var s in _interactionSuspendedSeries)
            {
                if (!PlotModel.Series.Contains(s))
                    PlotModel.Series.Add(s);
            }

            _interactionSuspendedSeries.Clear();
        }

        /// <summary>
        /// Point and error bar series are hidden during interaction and otherwise follow their
        /// toggle and moment flag. Untagged point series ignore the moment flag. Connector lines
        /// follow only the moment flag and stay visible during interaction. An empty plot triggers
        /// a full replot unless the fast path is requested.
        /// </summary>
        private void ApplyMomentVisibilityToExistingPlot(bool fastInvalidate = false)
        {
            foreach (var series in _pointSeries)
            {
                if (series.Tag is SoundingScatterSeriesTag tagged)
                {
                    bool visibleMoment = tagged.Moment == MomentType.Low ? ShowLow : ShowHigh;

                    series.IsVisible =
                        !_isInteractionModeActive &&
                        ShowDataPoints &&
                        visibleMoment;
                }
                else
                {
                    series.IsVisible = !_isInteractionModeActive && ShowDataPoints;
                }
            }

            foreach (var series in _errorBarSeries)
            {
                if (series.Tag is not SoundingLineSeriesTag tagged)
                    continue;

                bool visibleMoment = tagged.Moment == MomentType.Low ? ShowLow : ShowHigh;

                series.IsVisible =
                    !_isInteractionModeActive &&
                    ShowErrorBars &&
                    visibleMoment;
            }

            foreach (var series in _inputDataOverlaySeries)
            {
                series.IsVisible = !_isInteractionModeActive && ShowDataPoints;
            }

            if (PlotModel.Series.Count == 0)
            {
                if (!fastInvalidate)
                    RequestReplot(preserveView: false);
                return;
            }

            // A second pass over every plotted series covers tagged series that are not in the
            // tracking lists.
            foreach (var series in PlotModel.Series)
            {
                if (series is ScatterSeries scatterSeries &&
                    scatterSeries.Tag is SoundingScatterSeriesTag scatterTag)
                {
                    bool visibleMoment = scatterTag.Moment == MomentType.Low ? ShowLow : ShowHigh;
                    scatterSeries.IsVisible =
                        !_isInteractionModeActive &&
                        ShowDataPoints &&
                        visibleMoment;
                    continue;
                }

                if (series is LineSeries lineSeries &&
                    lineSeries.Tag is SoundingLineSeriesTag tagged)
                {
                    bool visibleMoment = tagged.Moment == MomentType.Low ? ShowLow : ShowHigh;

                    bool errorBarSeries =
                        tagged.Kind == SoundingLineSeriesKind.ErrorBar ||
                        tagged.Kind == SoundingLineSeriesKind.ErrorCap ||
                        tagged.Kind == SoundingLineSeriesKind.ReferenceLine;

                    // Caps and reference lines follow ShowErrorBars just like the error bars.
                    lineSeries.IsVisible = errorBarSeries
                        ? !_isInteractionModeActive && ShowErrorBars && visibleMoment
                        : visibleMoment;
                }
            }

            PlotModel.InvalidatePlot(updateData: !fastInvalidate);
        }

        /// <summary>
        /// Cancels and disposes the previous token source under the lock and starts a new debounce
        /// without awaiting it. Calls that come within 25 ms of each other collapse into the last
        /// one: three calls 10 ms apart cancel the first two, and only the third posts a render,
        /// with its own preserveView.
        /// </summary>
        private void RequestReplot(bool preserveView = false,
               [CallerMemberName] string? caller = null)
        {
            CancellationToken token;

            lock (_replotLock)
            {
                _replotCts?.Cancel();
                _replotCts?.Dispose();
                _replotCts = new CancellationTokenSource();
                token = _replotCts.Token;
            }

            _ = DebouncedReplotAsync(token, preserveView);
        }



        private void TogglePointsErrorBars()
        {
            ShowErrorBars = !ShowErrorBars;
        }
        /// <summary>
        /// ConfigureAwait(false) may resume off the UI thread, which is why the render is posted
        /// through the dispatcher. The check after the delay catches a cancellation that lands
        /// after the delay completes. Once the render is posted, cancelling no longer stops it.
        /// </summary>
        private async Task DebouncedReplotAsync(CancellationToken token, bool preserveView)
        {
            try
            {
                await Task.Delay(25, token).ConfigureAwait(false);

                if (token.IsCancellationRequested)
                    return;

                _dispatcher.Post(() =>
                {
                    _ = PlotAsyncWithErrorHandlingAsync(preserveView);
                });
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

}
