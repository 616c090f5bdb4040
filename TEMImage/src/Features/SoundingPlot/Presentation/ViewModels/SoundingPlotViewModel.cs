/*
 * Backs an interactive sounding decay plot built on OxyPlot: it holds plot colours, axis bounds,
 * overlay toggles and the commands a view binds to, and this part handles adding to and resetting
 * the standard deviation (STD) of selected station-stack points. An STD change first updates the
 * drawn plot through the dispatcher, then queues a background save that waits on a shared gate so
 * saves run one at a time. A counter of pending saves, a failure flag and a set of locally started
 * operation ids are shared between the save path and the handler for change events. After each
 * save a full replot reloads the stored state, and change events raised by other views trigger a
 * replot only when they touch this view's project and stations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Events.Events.SoundingPlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Constants;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels
{
    public partial class SoundingPlotViewModel :
        ObservableObject,
        ISoundingPlotHostViewModel,
        ISoundingDecayPlotLoader,
        ISoundingDecayPlot,
        IDisposable
    {
        private readonly IShowSoundingPlotUseCase _soundingPlotUseCase;
        private readonly ISetSoundingPointFilteringUseCase _setManualFilterUseCase;
        private readonly IAddSoundingPointStdUseCase _addStdUseCase;
        private readonly IResetSoundingPointStdUseCase _resetStdUseCase;
        private readonly IEventSystem _events;
        private readonly IDialogService _dialogService;
        private readonly ISoundingPlotBoundsPort _plotBounds;
        private readonly ISettingReader<KeyboardShortcutSettings> _shortcutSettings;
        private readonly IDispatcher _dispatcher;
        private readonly ILogger<SoundingPlotViewModel> _logger;
        private bool _suppressAutoReplot;
        private int _plotGeneration;
        private int _selectionGeneration;
        private CancellationTokenSource? _replotCts;
        /// <summary>
        /// Count of STD saves queued or running; changed only through Interlocked, and read by the
        /// event handler to hold off replots while this view is mid-save.
        /// </summary>
        private int _pendingManualFilterPersists;
        /// <summary>
        /// Int flag (0 or 1) so Interlocked.Exchange can set and consume it atomically; it records
        /// that any save failed since the pending count last reached zero.
        /// </summary>
        private int _manualFilterPersistFailureRequested;
        /// <summary>
        /// Failure text built from the failing save's subject and exception message.
        /// </summary>
        private string? _manualFilterPersistFailureMessage;
        private OxyColor _positiveColor;
        private OxyColor _negativeColor;
        private OxyColor _filteredColor;

        private double _rawStackConnectorStrokeThickness;
        private double _stationStackConnectorStrokeThickness;
        private double _errorStrokeThickness;
        private double _rawStackScatterSize;
        private double _stationStackScatterSize;
        private ThemeVariant _resolvedThemeVariant = ThemeVariant.Dark;
        private bool _selectionHasFilteredPoints;
        private bool _selectionHasUnfilteredPoints;
        private bool _isInteractionModeActive;
        private ScatterSeries? _selectionInnerSeries;
        private ScatterSeries? _selectionOuterSeries;
        private ScatterSeries? _selectionDisabledOuterSeries;
        private OxyColor _selectionFillColor = OxyColors.DimGray;
        private OxyColor _selectionStrokeColor = OxyColors.Gainsboro;
        /// <summary>
        /// Alpha 168 of 255 leaves the gold selection ring partly see-through over the points
        /// beneath it.
        /// </summary>
        private OxyColor _selectionGradientOuterColor = OxyColor.FromAColor(168, OxyColors.Gold);
        private OxyColor _selectionGradientOuterDisabledColor = OxyColor.FromAColor(168, OxyColors.DimGray);
        private OxyColor _selectionGradientInnerColor = OxyColor.FromAColor(188, OxyColors.Gold);

        [ObservableProperty]
        private SourceType _selectionSource = SourceType.RawStack;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowDbDtUnitLabel))]
        private bool _showRhoA;

        private const string DefaultMoment = "Low";

        [ObservableProperty]
        private string _selectedMoment = DefaultMoment;

        [ObservableProperty]
        private bool _isSelectionMutationInProgress;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasModelFitOverlayText))]
        private string? _modelFitOverlayText;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasManualFilterStatusMessage))]
        private string? _manualFilterStatusMessage;

        // Persisted per-project axes, in the project plot's linear axis coordinates.
        private double? _customXMin;
        private double? _customXMax;
        private double? _customDbDtYMin;
        private double? _customDbDtYMax;
        private double? _customRhoaYMin;
        private double? _customRhoaYMax;
        /// <summary>
        /// Starts with no overrides; replaced when the per-project overrides load after a ProjectId
        /// change.
        /// </summary>
        private SoundingAxisOverrides _persistedOverrides = SoundingAxisOverrides.None;
        private SoundingPlotBounds? _calculatedBounds;
        private (double XMin, double XMax)? _resolvedProjectXAxisBounds;
        private PlotSection _activeDataPlotContextSection;
        private bool _hasCustomBounds;
        private const int InteractionMaxVisibleConnectors = 90;

        // True only while drawing overlaid model-fit curves (toggled on and data
        // fits are available), so the legend reflects what's actually rendered.
        private bool _showingDataFit;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsLowMomentInputLegendVisible))]
        [NotifyPropertyChangedFor(nameof(IsHighMomentInputLegendVisible))]
        [NotifyPropertyChangedFor(nameof(IsInputDataLegendVisible))]
        private bool _showInputDataOverlay;

        // Model fits of the loaded soundings.
        private IReadOnlyList<ModelDataFit>? _lastDataFits;
        private int _pendingDataFitRequest;

        [ObservableProperty]
        private bool _showDenormalizedDbDt;

        private const double SoundingDefaultXMin = 0.000001;
        private const double SoundingFallbackXMax = 0.01;

        private CancellationTokenSource? _boundsUpdateCts;
        private const double RhoaDefaultYMin = 1.0;
        private const double RhoaDefaultYMax = 1000.0;

        public IAsyncRelayCommand PlotCommand { get; }
        public IAsyncRelayCommand ToggleSourceCommand { get; }
        public IAsyncRelayCommand DisableSelectedCommand { get; }
        public IAsyncRelayCommand EnableSelectedCommand { get; }
        public IAsyncRelayCommand AddStdCommand { get; }
        public IAsyncRelayCommand ResetStdCommand { get; }
        public IAsyncRelayCommand CustomXAxisLimitsCommand { get; }
        public IAsyncRelayCommand CustomYAxisLimitsCommand { get; }
        public IAsyncRelayCommand ResetToCalculatedBoundsCommand { get; }
        public System.Windows.Input.ICommand ResetViewCommand { get; }
        public System.Windows.Input.ICommand TogglePointsErrorBarsCommand { get; }
        public KeyboardShortcutSettings KeyboardShortcuts => _shortcutSettings.Value;
        public bool UseProjectYAxisBoundsOnly { get; set; }
        public bool HasModelFitOverlayText => !string.IsNullOrWhiteSpace(ModelFitOverlayText);

        /// <summary>True when at least one moment section (low or high) is visible.</summary>
        public bool HasVisibleDataFitLegend => ShowLow || ShowHigh;

        /// <summary>Fit legend entries are shown only while the overlay is on,
        /// a fit is rendered for the active section, it has curves, and at least
        /// one fit moment is visible; clearing any of those hides the entries.</summary>
        public bool ShouldShowDataFitLegend =>
            _showingDataFit
            && HasVisibleDataFitLegend
            && _lastDataFits is { } fits
            && fits.Any(fit => fit.Curves.Count > 0);

        public bool HasManualFilterStatusMessage => !string.IsNullOrWhiteSpace(ManualFilterStatusMessage);

        /// <summary>
        /// STD can be changed only on station-stack points, so a selection made up only of
        /// raw-stack points disables the STD commands even when other mutations are allowed.
        /// </summary>
        private bool CanMutateStdSelection() =>
            CanMutateSelection()
            && _selectedPoints.Any(point => point.Source == SourceType.StationStack);
        public bool HasCustomBounds
        {
            get => _hasCustomBounds;
            private set
            {
                // SetProperty returns false when the value is unchanged, so the reset command is
                // re-queried only on a real change; the `as` cast leaves it alone if the command
                // is some other type.
                if (!SetProperty(ref _hasCustomBounds, value))
                {
                    return;
                }

                (ResetToCalculatedBoundsCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            }
        }

        public bool ShowDbDtUnitLabel => !ShowRhoA;

        public bool HasSelection => _selectedPoints.Count > 0;

        public int ProjectId
        {
            get => _projectId;
            set
            {
                // Setting the same id again does nothing, which keeps cached bounds and loaded
                // overrides intact.
                if (_projectId == value)
                {
                    return;
                }

                _projectId = value;
                // Cached calculated and resolved bounds belong to the old project, so they are
                // dropped here and rebuilt for the new one.
                _calculatedBounds = null;
                _resolvedProjectXAxisBounds = null;
                _resolvedDataPlotYAxisBounds.Clear();
                UpdateSelectionCommandStates();

                // Not awaited: the setter returns before the overrides have loaded.
                LoadPersistedOverridesAsync();
            }
        }

        /// <summary>
        /// Runs synchronously up to the queued save, so the command finishes before the database
        /// write does; the drawn points change at once and the replot after the save shows the
        /// stored result.
        /// </summary>
        private async Task AddStdToSelectionAsync(double? stdFraction)
        {
            // Null, NaN, infinite, zero or negative fractions are ignored; for example 0.05 goes
            // through while 0 or -0.1 returns with no change.
            if (!stdFraction.HasValue || !double.IsFinite(stdFraction.Value) || stdFraction.Value <= 0)
            {
                return;
            }

            if (!HasSelection || ProjectId <= 0)
            {
                return;
            }

            // Only station-stack points take an STD, and Distinct drops repeats under the target
            // type's equality; the target's StationId comes from the point's CurveId.
            SoundingStdTarget[] targets = _selectedPoints
                .Where(p => p.Source == SourceType.StationStack)
                .Select(p => new SoundingStdTarget(p.CurveId, p.Moment, p.GateIndex))
                .Distinct()
                .ToArray();
            if (targets.Length == 0)
            {
                return;
            }

            // Queued on the UI thread: the current axes are pinned first so redrawing the changed
            // points does not rescale the view, then the selection is cleared and the plot redrawn
            // with its data updated.
            _dispatcher.Post(() =>
            {
                PinCurrentAxisView();
                ApplyStdToExistingPlotPoints(targets, stdFraction.Value);
                ClearSelectionInternal(true);
                PlotModel.InvalidatePlot(true);
            });

            // Stations and moments are de-duplicated so the change event lists each once; for
            // example three gates on station 12, low moment, give stations [12] and moments [Low].
            long[] impactedStations = targets.Select(t => t.StationId).Distinct().ToArray();
            MomentType[] impactedMoments = targets.Select(t => t.Moment).Distinct().ToArray();
            // ProjectId is captured once here, so the save uses this project even when it runs
            // after any queued saves ahead of it.
            int projectId = ProjectId;
            // The task is discarded on purpose; errors are handled inside the queue method, and
            // Task.Run moves the use case off the calling thread.
            _ = QueuePersistStdMutationAsync(projectId, impactedStations, impactedMoments,
                () => Task.Run(() => _addStdUseCase.ApplyAsync(projectId, targets, stdFraction.Value)),
                "Unable to update point STD in the database");
        }

        private async Task ResetStdOnSelectionAsync()
        {
            if (!HasSelection || ProjectId <= 0)
            {
                return;
            }

            // Raw-stack points are dropped, as in the add path; if none remain the reset is
            // skipped.
            SoundingPointMetadata[] selectedStationPoints = _selectedPoints
                .Where(p => p.Source == SourceType.StationStack)
                .ToArray();

            long[] stationIds = selectedStationPoints.Select(p => p.CurveId).Distinct().ToArray();
            if (stationIds.Length == 0)
            {
                return;
            }

            MomentType[] impactedMoments = selectedStationPoints.Select(p => p.Moment).Distinct().ToArray();

            // Nothing is changed locally here, so the plot is redrawn without a data update; the
            // reset values show up only after the save's replot reloads the plot.
            _dispatcher.Post(() =>
            {
                PinCurrentAxisView();
                ClearSelectionInternal(true);
                PlotModel.InvalidatePlot(false);
            });

            int projectId = ProjectId;
            // The reset use case receives whole stations, so every point of those stations is
            // reset, not only the selected gates.
            _ = QueuePersistStdMutationAsync(projectId, stationIds, impactedMoments,
                () => Task.Run(() => _resetStdUseCase.ApplyAsync(projectId, stationIds)),
                "Unable to reset point STD in the database");
        }

        /// <summary>
        /// Updates the STD carried in each plotted point's Tag and then rebuilds the lines and
        /// error bars that depend on it; targets with no plotted point are skipped.
        /// </summary>
        private void ApplyStdToExistingPlotPoints(IReadOnlyList<SoundingStdTarget> targets, double stdFraction)
        {
            foreach (SoundingStdTarget target in targets)
            {
                if (_scatterPointsByKey.TryGetValue(
                        (target.StationId, SourceType.StationStack, target.Moment, target.GateIndex),
                        out var plotEntry))
                {
                    if (plotEntry.Item2.Tag is SoundingPointMetadata metadata)
                    {
                        // The `with` copy replaces the Tag rather than editing the metadata in
                        // place; a point with no STD yet is combined starting from 0.0.
                        plotEntry.Item2.Tag = metadata with
                        {
                            Std = RelativeStdMath.Combine(metadata.Std ?? 0.0, stdFraction)
                        };
                    }
                }
            }

            // Rebuilds once per distinct curve rather than once per point; two gates of the same
            // station and moment lead to a single rebuild.
            foreach (CurveKey curveKey in targets
                         .Select(t => new CurveKey(t.StationId, SourceType.StationStack, t.Moment))
                         .Distinct()
                         .ToArray())
            {
                RebuildLineAndErrorSeriesForCurve(curveKey);
            }
        }

        private async Task QueuePersistStdMutationAsync(
            int projectId,
            long[] impactedStations,
            MomentType[] impactedMoments,
            Func<Task> persist,
            string failureSubject)
        {
            // The pending count rises before the save waits on the gate, so the busy flag and the
            // event handler's check already see this operation while it is queued.
            int pendingOperationCount = Interlocked.Increment(ref _pendingManualFilterPersists);
            _dispatcher.Post(() => IsSelectionMutationInProgress = pendingOperationCount > 0);
            // The operation id goes with the change event; adding it to the local set before
            // saving lets this view recognise and skip its own event.
            Guid operationId = Guid.NewGuid();
            lock (_localStdOperationsLock)
            {
                _localStdOperations.Add(operationId);
            }

            try
            {
                // The gate lets one save run at a time, so queued STD changes reach the database
                // in the order they wait on it.
                await _manualFilterPersistGate.WaitAsync();
                try
                {
                    await persist();
                    // A successful save clears any earlier failure message before other views are
                    // told about the change.
                    _dispatcher.Post(() => ManualFilterStatusMessage = null);
                    _events.Raise(new SoundingPointStdChangedEvent(
                        projectId, impactedStations, impactedMoments, operationId));
                }
                finally
                {
                    _manualFilterPersistGate.Release();
                    // Runs after every save, whether it worked or not, so the plot is reloaded
                    // from stored data with its axes recomputed.
                    _dispatcher.Post(() => RequestReplot(preserveView: false));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to persist the STD change on {StationCount} stations of project {ProjectId}; reverting to the stored state",
                    impactedStations.Length,
                    projectId);
                // A failure only raises the flag; recovery is left to the moment the last pending
                // save ends, so a run of queued saves triggers it once.
                Interlocked.Exchange(ref _manualFilterPersistFailureRequested, 1);
                _manualFilterPersistFailureMessage = string.IsNullOrWhiteSpace(ex.Message)
                    ? $"{failureSubject}. Reverting to the stored state."
                    : $"{failureSubject} ({ex.Message}). Reverting to the stored state.";
            }
            finally
            {
                lock (_localStdOperationsLock)
                {
                    _localStdOperations.Remove(operationId);
                }

                pendingOperationCount = Interlocked.Decrement(ref _pendingManualFilterPersists);
                _dispatcher.Post(() => IsSelectionMutationInProgress = pendingOperationCount > 0);

                // Recovery runs only when no save is left pending, and the Exchange both reads and
                // resets the flag. Example: saves A and B are queued and A fails; A finishing
                // leaves count 1, so nothing happens yet; B finishing brings the count to 0, reads
                // 1 from the flag, clears the selection and replots once.
                if (pendingOperationCount == 0 && Interlocked.Exchange(ref _manualFilterPersistFailureRequested, 0) == 1)
                {
                    _dispatcher.Post(() =>
                    {
                        ManualFilterStatusMessage = null;
                        ClearSelectionInternal();
                        RequestReplot(preserveView: false);
                    });
                }
            }
        }

        /// <summary>
        /// Reacts to STD change events from any source and replots only when the change can affect
        /// what this view shows; the checks below run from cheapest to the one that parses station
        /// ids.
        /// </summary>
        private void HandleStdChangedFromOtherView(object? sender, SoundingPointStdChangedEvent e)
        {
            bool isOwnOperation;
            lock (_localStdOperationsLock)
            {
                isOwnOperation = _localStdOperations.Contains(e.OperationId);
            }

            // Own saves already schedule their replot, so handling the event here would replot
            // twice.
            if (isOwnOperation)
            {
                return;
            }

            // While this view has any save pending, outside events are dropped; the replot that
            // follows each save reloads everything anyway.
            if (Volatile.Read(ref _pendingManualFilterPersists) > 0)
            {
                // This view is mid-mutation: its own replot will reload the plot
                // once the persist completes, so it must not yank its axes now.
                return;
            }

            // No project loaded, or a different project, means the change cannot affect this plot.
            if (ProjectId <= 0 || e.ProjectId != ProjectId)
            {
                return;
            }

            System.Collections.Generic.List<long> stationIds = ParseStationIds();
            // No station ids parsed means this view has no stations loaded, so there is nothing to
            // refresh.
            if (stationIds.Count == 0)
            {
                return;
            }

            // An empty station list in the event counts as affecting every station. Example: with
            // stations {5, 7} loaded, an event for {7, 9} replots, one for {9} is ignored, and one
            // for {} replots.
            if (e.StationIds.Count > 0 && !stationIds.Any(id => e.StationIds.Contains(id)))
            {
                return; // Not this view's project/station context.
            }

            RequestReplot(preserveView: false);
        }
    }
}
