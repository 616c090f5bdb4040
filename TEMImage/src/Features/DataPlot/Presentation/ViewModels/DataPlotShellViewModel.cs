/*
 * Coordinates the data plot tab. It builds the data view model that loads gates, two pane
 * displays, the display host that holds point selections, and the toolbar, then wires their events
 * together. Data.DataChanged is the hub: each reload pushes gates into the host, reapplies each
 * pane's source and moment, sets empty-state messages and publishes Y-axis bounds. Point
 * selections feed the sounding plot and the manual filter and sign-flip commands; these write
 * through use cases and then reload with _dataChangeReloadDepth raised. Event-bus handlers react
 * to project selection, section navigation and filtering started, changed or failed events, and
 * Dispose detaches these subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Types;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.DataPlot.Presentation.Views;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Events.Events.DataPlot;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.Selection;
using TEMImage.Shared.Events.Events.SoundingPlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Sections;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

namespace TEMImage.Features.DataPlot.Presentation.ViewModels;

/// <summary>
/// DataPlot tab shell/orchestration layer.
/// Cursor sync and live GPS tracking live in DataPlotShellViewModel.Cursor.cs.
/// </summary>
public sealed partial class DataPlotShellViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IGetLineUidByNumberUseCase _getLineUid;
    private readonly IOpenSoundingPlotForStationsUseCase _openSoundingPlotForStationsUseCase;
    private readonly ITryUpdateSoundingPlotSelectionUseCase _tryUpdateSoundingPlotSelectionUseCase;
    private readonly ISetDataPlotPointFilteringUseCase _setManualFilterUseCase;
    private readonly IFlipSignUseCase _flipSignUseCase;
    private readonly IDataPlotRunInversion _runInversion;
    private readonly ISubscribeToDataStackChangesUseCase _subscribeToStackChangesUseCase;
    private readonly IDataPlotActiveProject _activeProject;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly IMessageDialog _messageDialog;
    private readonly IEventSystem _events;
    private readonly ICursorSyncGroup _cursorGroup;
    /// <summary>
    /// Kept in a field so Dispose can pass the same delegate instance to
    /// ClearActiveSectionProvider.
    /// </summary>
    private readonly Func<PlotSection> _activeSectionProvider;
    private IDisposable? _cursorSubscription;
    /// <summary>
    /// Source of the latest selection; raw wins whenever any raw point is selected.
    /// </summary>
    private SourceType _currentSoundingSelectionSource;
    /// <summary>
    /// What was last sent to the sounding plot, so a later empty selection can clear exactly those
    /// ids.
    /// </summary>
    private ShownSoundingSelection? _shownSoundingSelection;
    /// <summary>
    /// True only while DisplayHost.EndDataChange runs, so selection changes caused by a reload skip
    /// bound publishing and sounding sync.
    /// </summary>
    private bool _selectionChangedByDataChange;
    /// <summary>
    /// Nesting count of ReloadAfterDataChangeAsync; while it is above zero, Y-axis bound events
    /// from the panes and from DataChanged are suppressed.
    /// </summary>
    private int _dataChangeReloadDepth;
    private IDisposable? _stackChangeSubscription;
    /// <summary>
    /// Set during manual filter and sign-flip writes; it disables those commands and makes
    /// stack-change notifications skip their reload.
    /// </summary>
    private bool _isManualFilterMutationInProgress;
    /// <summary>
    /// Replaced and the old one cancelled for each filtering-changed event, so bursts collapse into
    /// one reload.
    /// </summary>
    private CancellationTokenSource? _soundingFilteringReloadCts;
    /// <summary>
    /// Operation id of the filtering run being waited on; only a matching id may reset
    /// IncomingChanges.
    /// </summary>
    private Guid _pendingFilteringOperationId;
    private CancellationTokenSource? _incomingChangesTimeoutCts;
    private bool _incomingChanges;
    /// <summary>
    /// While a filtering run is announced, stack-change notifications do not reload; the
    /// filtering-changed handler reloads instead.
    /// </summary>
    private volatile bool _soundingFilterReloadExpected;
    /// <summary>
    /// True during RefreshSectionsAfterLineChangeAsync; stack changes arriving then are deferred
    /// through the next flag.
    /// </summary>
    private volatile bool _lineSectionRefreshInFlight;
    private volatile bool _stackReloadPendingAfterLineRefresh;
    private DataSelectionMode _selectionMode;
    /// <summary>
    /// Whether the auxiliary plot is visible; it decides whether the bottom pane draws its own X
    /// axis.
    /// </summary>
    private bool _auxPlotVisible;

    /// <summary>
    /// Shell-Komponenten
    /// </summary>
    public DataPlotViewModel Data { get; }
    public DataPlotDisplayViewModel TopDisplay { get; }
    public DataPlotDisplayViewModel BottomDisplay { get; }
    public DataPlotDisplayHostViewModel DisplayHost { get; }
    public DataPlotToolBarViewModel Toolbar { get; }

    /// <summary>
    /// Available projects — delegate to Toolbar (bound by DataPlotView).
    /// </summary>
    public ObservableCollection<ProjectListItem> AvailableProjects => Toolbar.AvailableProjects;

    /// <summary>
    /// Currently selected project — delegate to Toolbar (bound by DataPlotView).
    /// </summary>
    public ProjectListItem SelectedProject
    {
        get => Toolbar.SelectedProject;
        set => Toolbar.SelectedProject = value;
    }

    public bool HasMultipleProjects => AvailableProjects.Count > 1;

    /// <summary>
    /// Pane title: raw or station, and low or high moment, filled into the localized format.
    /// </summary>
    public string TopPlot => string.Format(
        Lang.Resources.DataPlot_TopBottomFormat,
        TopSource == SourceType.RawStack ? Lang.Resources.DataPlot_Raw : Lang.Resources.DataPlot_Station,
        TopMoment == MomentType.Low ? Lang.Resources.DataPlot_LM : Lang.Resources.DataPlot_HM);

    public string BottomPlot => string.Format(
        Lang.Resources.DataPlot_TopBottomFormat,
        BottomSource == SourceType.RawStack ? Lang.Resources.DataPlot_Raw : Lang.Resources.DataPlot_Station,
        BottomMoment == MomentType.Low ? Lang.Resources.DataPlot_LM : Lang.Resources.DataPlot_HM);

    public string MomentDisplayText =>
        SelectedMoment == MomentType.Low
            ? Lang.Resources.DataPlot_LowMoment
            : Lang.Resources.DataPlot_HighMoment;

    /// <summary>
    /// Source and Moment pro Pane 
    /// </summary>
    public SourceType TopSource { get; private set; }
    public SourceType BottomSource { get; private set; }
    public MomentType TopMoment { get; private set; }
    /// <summary>
    /// The bottom pane's moment starts at High; the other three start at their enum defaults.
    /// </summary>
    public MomentType BottomMoment { get; private set; } = MomentType.High;
    /// <summary>
    /// The same id is used to subscribe to the cursor group and in every intent this shell sets.
    /// </summary>
    private readonly Guid _cursorSourceId = Guid.NewGuid();
    /// <summary>
    /// Selected station ids and distinct raw record ids, rebuilt in HandleSelectedStationsChanged.
    /// </summary>
    private readonly List<long> _currentSoundingStationIds = new();
    private readonly List<long> _currentSoundingRawIds = new();
    // Written and read through Volatile from different threads.
    private Task _lineSectionRefreshTask = Task.CompletedTask;
    private XAxisMode _xAxisMode = XAxisMode.ProfileCoordinate;
    /// <summary>
    /// If no matching changed or failed event arrives within 30 s, IncomingChanges is reset anyway.
    /// </summary>
    private static readonly TimeSpan IncomingChangesTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Cycle order used by NextAxisMode.
    /// </summary>
    private static readonly XAxisMode[] AxisModes =
    [
        XAxisMode.ProfileCoordinate,
        XAxisMode.StationIndex,
        XAxisMode.GpsTimestamp
    ];

    private bool _useLogScale = true;

    /// <summary>
    /// Calculated Y bounds per source and moment, reused while the gate list is the same instance;
    /// a new list reference triggers recalculation.
    /// </summary>
    private readonly Dictionary<(SourceType, MomentType), (IReadOnlyList<Gate> Gates, bool HasBounds, double Min, double Max)> _yAxisBoundsCache = new();

    /// <summary>
    /// Selected X-axis mode.
    /// Synchronizes state across both top and bottom plot displays.
    /// </summary>
    public XAxisMode XAxisMode
    {
        get => _xAxisMode;
        set
        {
            if (_xAxisMode == value)
            {
                return;
            }

            _xAxisMode = value;

            OnPropertyChanged(nameof(XAxisMode));

            TopDisplay.XAxisMode = value;
            BottomDisplay.XAxisMode = value;
            DisplayHost.SelectedXAxisMode = value;

            // Marker lookups depend on the axis, so pending and shown marker positions are
            // invalidated before the X axes resync.
            InvalidateLiveGpsTracking();

            DisplayHost.SyncXAxisNow(true);
        }
    }

    /// <summary>
    /// Toggles between logarithmic and linear Y-axis representation.
    /// Passes updated scaling properties down to top and bottom panes.
    /// </summary>
    public bool UseLogScale
    {
        get => _useLogScale;
        set
        {
            if (_useLogScale == value)
            {
                return;
            }

            _useLogScale = value;

            OnPropertyChanged(nameof(UseLogScale));

            TopDisplay.UseLogScale = value;
            BottomDisplay.UseLogScale = value;

            // Both panes are rebuilt because the Y scale affects the whole plot.
            TopDisplay.Rebuild();
            BottomDisplay.Rebuild();
        }
    }

    /// <summary>
    /// Globally selected Moment Type shared by all plot panes.
    /// Clears existing data point selections and triggers moment change events on modification.
    /// </summary>
    public MomentType SelectedMoment
    {
        get => Data.SelectedMoment;
        set
        {
            if (Data.SelectedMoment == value)
            {
                return;
            }

            // Selections are cleared before the moment changes.
            ClearPlotSelections();
            Data.SelectedMoment = value;
            TopDisplay.Moment = value;
            BottomDisplay.Moment = value;
            DisplayHost.SelectedMoment = value;

            OnPropertyChanged(nameof(SelectedMoment));
            OnPropertyChanged(nameof(TopPlot));
            OnPropertyChanged(nameof(BottomPlot));
            OnPropertyChanged(nameof(MomentDisplayText));

            // Other features learn the new project, section and moment together.
            _events.Raise(
                new DataPlotContextChangedEvent(Data.ProjectUid, Data.SelectedSection, value));

            // Fire-and-forget: the sync catches and logs its own errors.
            _ = SyncSoundingPlotSelectionAsync();
        }
    }

    /// <summary>
    /// Returns true when any sounding (station or raw gate) is currently selected in the plots.
    /// </summary>
    public bool HasSoundingSelection => _currentSoundingStationIds.Count > 0 || _currentSoundingRawIds.Count > 0;

    /// <summary>
    /// Whether the current point selection belongs to the manually filterable
    /// raw pane.
    /// </summary>
    public bool HasRawPlotSelection => DisplayHost.HasSelection(SourceType.RawStack);

    /// <summary>
    /// Whether points are selected from the derived station display.
    /// </summary>
    public bool HasStationPlotSelection => DisplayHost.HasSelection(SourceType.StationStack);

    public bool HasNextPage => Data.HasNextPage;
    public bool HasPreviousPage => Data.HasPreviousPage;
    public string PageInfoText => Data.PageInfoText;

    public ICommand NextLineCommand { get; }
    public ICommand PrevLineCommand { get; }

    /// <summary>
    /// Cycles through available X-axis modes (profile coordinate → station index → GPS timestamp).
    /// </summary>
    public ICommand ToggleXAxisModeCommand { get; }

    /// <summary>
    /// Opens the sounding plot for the current selection.
    /// </summary>
    public IAsyncRelayCommand OpenSoundingPlotCommand { get; }

    /// <summary>
    /// Marks the selected gates manually invalid.
    /// </summary>
    public IAsyncRelayCommand DisableSelectedCommand { get; }

    /// <summary>
    /// Clears manual-invalid intent.
    /// </summary>
    public IAsyncRelayCommand EnableSelectedCommand { get; }

    /// <summary>
    /// Flips the sign (dB/dt orientation) of the currently selected plot
    /// gates and persists it. Plot-wide — not moment-specific.
    /// </summary>
    public IAsyncRelayCommand FlipSignCommand { get; }

    /// <summary>
    /// Opens the external lupus tool's inversion window for the selected
    /// project. Disabled while no project is selected.
    /// </summary>
    public IAsyncRelayCommand RunInversionCommand { get; }

    /// <summary>
    /// CanExecute notifications run on the UI thread.
    /// </summary>
    private void RaiseNavCanExec()
        => RunOnUiThread(() =>
        {
            (NextLineCommand as RelayCommand)?.NotifyCanExecuteChanged();
            (PrevLineCommand as RelayCommand)?.NotifyCanExecuteChanged();
        });

    public bool IncomingChanges
    {
        get => _incomingChanges;
        private set
        {
            if (_incomingChanges == value)
            {
                return;
            }

            _incomingChanges = value;
            OnPropertyChanged(nameof(IncomingChanges));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// PropertyChanged runs directly when already on the UI thread and is otherwise posted, so it
    /// can arrive after the caller continues.
    /// </summary>
    private void OnPropertyChanged(string n)
        => RunOnUiThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)));

    /// <summary>
    /// Builds the child view models, wires their events, subscribes to the event bus, the cursor
    /// group and stack changes, and optionally starts loading initialProjectId.
    /// </summary>
    public DataPlotShellViewModel(
        IShowStationStackDataUseCase showStation,
        IShowRawStackDataUseCase showRaw,
        IGetProjectSectionsUseCase getSections,
        IEventSystem events,
        IGetLineUidByNumberUseCase getLineUid,
        IOpenSoundingPlotForStationsUseCase openSoundingPlotForStationsUseCase,
        ITryUpdateSoundingPlotSelectionUseCase tryUpdateSoundingPlotSelectionUseCase,
        ISetDataPlotPointFilteringUseCase setDataPlotPointFilteringUseCase,
        IFlipSignUseCase flipSignUseCase,
        ISubscribeToDataStackChangesUseCase subscribeToDataStackChangesUseCase,
        IDialogService dialogService,
        IManageDataPlotYAxisBoundsUseCase manageDataPlotYAxisBoundsUseCase,
        IDataPlotProjectListService projectListService,
        IMessageDialog messageDialog,
        ILoggerFactory loggerFactory,
        IDataPlotActiveProject activeProject,
        IAxisSyncGroup axisGroup,
        ICursorSyncGroup cursorGroup,
        IDispatcher dispatcher,
        ILastViewedLineMemory lineMemory,
        IDataPlotRunInversion runInversion,
        ISettingReader<PlotSectioningSettings>? sectioningSettings = null,
        int? initialProjectId = null)
    {
        _runInversion = runInversion;
        _getLineUid = getLineUid;
        _openSoundingPlotForStationsUseCase = openSoundingPlotForStationsUseCase;
        _tryUpdateSoundingPlotSelectionUseCase = tryUpdateSoundingPlotSelectionUseCase;
        _setManualFilterUseCase = setDataPlotPointFilteringUseCase;
        _flipSignUseCase = flipSignUseCase;
        _subscribeToStackChangesUseCase = subscribeToDataStackChangesUseCase;
        _activeProject = activeProject;
        _messageDialog = messageDialog;
        _loggerFactory = loggerFactory;
        _dispatcher = dispatcher;
        _logger = loggerFactory.CreateLogger<DataPlotShellViewModel>();
        Data = new DataPlotViewModel(
            showStation,
            showRaw,
            getSections,
            _loggerFactory.CreateLogger<DataPlotViewModel>(),
            dispatcher,
            activeProject,
            lineMemory,
            sectioningSettings);

        // The first argument gives each pane its initial display source.
        TopDisplay = new DataPlotDisplayViewModel(
            SourceType.RawStack,
            dispatcher,
            _loggerFactory.CreateLogger<DataPlotDisplayViewModel>(),
            dialogService,
            manageDataPlotYAxisBoundsUseCase);
        BottomDisplay = new DataPlotDisplayViewModel(
            SourceType.StationStack,
            dispatcher,
            _loggerFactory.CreateLogger<DataPlotDisplayViewModel>(),
            dialogService,
            manageDataPlotYAxisBoundsUseCase);
        // The host wraps both panes and joins the shared axis sync group.
        DisplayHost = new DataPlotDisplayHostViewModel(
            TopDisplay,
            BottomDisplay,
            events,
            dispatcher,
            loggerFactory.CreateLogger<DataPlotDisplayHostViewModel>(),
            axisGroup);
        // Selection changes in the host drive sounding sync, bound publishing and command states.
        DisplayHost.SelectedStationsChanged += HandleSelectedStationsChanged;
        Toolbar = new DataPlotToolBarViewModel(
            Data,
            events,
            dispatcher,
            activeProject,
            projectListService,
            _loggerFactory.CreateLogger<DataPlotToolBarViewModel>());

        // Relay Toolbar property changes to Shell so bindings to
        // SelectedProject / AvailableProjects see updates.
        Toolbar.PropertyChanged += OnToolbarPropertyChanged;
        // HasMultipleProjects is computed, so it is raised whenever the project collection
        // changes.
        AvailableProjects.CollectionChanged += OnAvailableProjectsCollectionChanged;

        OpenSoundingPlotCommand = new AsyncRelayCommand(OpenSoundingPlotAsync);
        // Enable and disable share one write path and differ only in the flag.
        DisableSelectedCommand = new AsyncRelayCommand(
            () => ApplyManualFilterAsync(true),
            CanDisableSelected);
        EnableSelectedCommand = new AsyncRelayCommand(
            () => ApplyManualFilterAsync(false),
            CanEnableSelected);
        FlipSignCommand = new AsyncRelayCommand(FlipSignAsync, CanFlipSign);
        RunInversionCommand = new AsyncRelayCommand(RunInversionAsync, CanRunInversion);

        // Pane requests are routed through the shell so both panes, the host and the shell's own
        // state change together.
        TopDisplay.SwitchSourceRequested += (_, next) => OnSwitchRequestedForPane(true, next);
        TopDisplay.SwitchMomentRequested += (_, next) => OnSwitchMomentForPane(true, next);
        TopDisplay.TogglePointsErrorBarsRequested += (_, _) => TogglePointsErrorBars(TopDisplay);
        TopDisplay.SetSelectionModeRequested += (_, mode) => SelectionMode = mode;
        TopDisplay.SetSharedXAxisModeRequested += (_, mode) => Toolbar.SelectSharedXAxisMode(mode);
        // Bounds reported by a pane are published unless a reload started by this shell is
        // running.
        TopDisplay.YAxisBoundsChanged += (_, bounds) => PublishYAxisBoundsUnlessReloadingForDataChange(TopDisplay, bounds);
        BottomDisplay.SwitchSourceRequested += (_, next) => OnSwitchRequestedForPane(false, next);
        BottomDisplay.SwitchMomentRequested += (_, next) => OnSwitchMomentForPane(false, next);
        BottomDisplay.TogglePointsErrorBarsRequested += (_, _) => TogglePointsErrorBars(BottomDisplay);
        BottomDisplay.SetSelectionModeRequested += (_, mode) => SelectionMode = mode;
        BottomDisplay.SetSharedXAxisModeRequested += (_, mode) => Toolbar.SelectSharedXAxisMode(mode);
        BottomDisplay.YAxisBoundsChanged += (_, bounds) => PublishYAxisBoundsUnlessReloadingForDataChange(BottomDisplay, bounds);

        // Defaults are reasserted and pushed to the children here, because the property setters
        // return early when the value does not change.
        _xAxisMode = XAxisMode.ProfileCoordinate;
        _useLogScale = true;

        TopDisplay.XAxisMode = _xAxisMode;
        BottomDisplay.XAxisMode = _xAxisMode;
        TopDisplay.UseLogScale = _useLogScale;
        BottomDisplay.UseLogScale = _useLogScale;
        DisplayHost.SelectedXAxisMode = _xAxisMode;
        DisplayHost.SelectedMoment = Data.SelectedMoment;
        TopDisplay.HideXAxis = true;
        TopDisplay.ShowXAxisTitle = false;

        Toolbar.XAxisMode = _xAxisMode;
        Toolbar.UseLogScale = _useLogScale;

        // Both panes share the same command instances, so one CanExecute refresh reaches both.
        TopDisplay.DisableSelectedCommand = DisableSelectedCommand;
        TopDisplay.EnableSelectedCommand = EnableSelectedCommand;
        TopDisplay.FlipSignCommand = FlipSignCommand;

        BottomDisplay.DisableSelectedCommand = DisableSelectedCommand;
        BottomDisplay.EnableSelectedCommand = EnableSelectedCommand;
        BottomDisplay.FlipSignCommand = FlipSignCommand;

        _events = events ?? throw new ArgumentNullException(nameof(events));
        // The timer must exist before any cursor callback can queue a marker update.
        InitializeLiveGpsTracking();

        _events.Subscribe<ProjectSelectionChangedEvent>(
            this,
            OnProjectSelectionChanged);

        _events.Subscribe<NavigateToSectionRequestEvent>(
            this,
            OnNavigateToSectionRequest);
        _events.Subscribe<SelectFirstSectionRequestEvent>(
            this,
            OnSelectFirstSectionRequest);

        _events.Subscribe<SoundingPointFilteringChangedEvent>(
            this,
            HandleSoundingFilteringChanged);
        _events.Subscribe<SoundingPointFilteringStartedEvent>(
            this,
            HandleSoundingFilteringStarted);
        _events.Subscribe<SoundingPointFilteringFailedEvent>(
            this,
            HandleSoundingFilteringFailed);

        _cursorGroup = cursorGroup ?? throw new ArgumentNullException(nameof(cursorGroup));
        // Incoming group states are handled by OnCursorChangedFromOtherPlots.
        _cursorSubscription = _cursorGroup.Subscribe(_cursorSourceId, OnCursorChangedFromOtherPlots);
        _activeSectionProvider = () => Data.SelectedSection;
        // Lets the cursor group ask which section this shell has selected.
        _cursorGroup.SetActiveSectionProvider(_activeSectionProvider);

        // Stack changes from storage arrive in OnDataStackChanged; the returned subscription is
        // disposed in Dispose.
        _stackChangeSubscription = _subscribeToStackChangesUseCase.Execute(OnDataStackChanged);

        if (initialProjectId != null)
        {
            // Not awaited, so the constructor returns before the project has loaded.
            Data.SetProjectAsync(initialProjectId.Value);
        }

        Data.DataChanged += (_, _) =>
        {
            // Marker coordinates refer to the old data, so they are dropped first; the replay at
            // the end queues them again.
            InvalidateLiveGpsTracking();

            // BeginDataChange and EndDataChange bracket the host update for this reload.
            DisplayHost.BeginDataChange();

            // Re-sync both displays' ProjectId with the freshly loaded data.
            DisplayHost.SetLoadIdentity(Data.ProjectUid, Data.SelectedSection);
            TopDisplay.ProjectId = Data.ProjectUid;
            BottomDisplay.ProjectId = Data.ProjectUid;

            TopDisplay.Moment = Data.SelectedMoment;
            BottomDisplay.Moment = Data.SelectedMoment;
            DisplayHost.SelectedMoment = Data.SelectedMoment;

            // The host receives every gate of both moments for each source; each pane then picks
            // one moment in ApplyPaneConfig.
            var rawPair = Enumerable.Concat(
                (Data.RawGatesLow ?? Array.Empty<Gate>()),
                (Data.RawGatesHigh ?? Array.Empty<Gate>())).ToList();
            var stationPair = Enumerable.Concat(
                (Data.StationGatesLow ?? Array.Empty<Gate>()),
                (Data.StationGatesHigh ?? Array.Empty<Gate>())).ToList();

            DisplayHost.SetData(rawPair, stationPair);

            ApplyPaneConfig();

            bool noData = rawPair.Count == 0 && stationPair.Count == 0;
            // A message is set only when a section is selected and both sources are empty: with
            // raw data enabled it is the segment or line message, otherwise the station-only
            // message.
            var emptyMessage = Data.SelectedSection is not null && noData
                ? Data.IsRawDataEnabled
                    ? (Data.SelectedSection.IsSection ? Lang.Resources.Plot_NoDataForSegment : Lang.Resources.Plot_NoDataForLine)
                    : Lang.Resources.Plot_NoStationDataRawOff
                : null;
            TopDisplay.EmptyMessage = emptyMessage;
            BottomDisplay.EmptyMessage = emptyMessage;

            // Marks selection changes raised inside EndDataChange as data-driven; the finally
            // block resets the flag even if EndDataChange throws.
            _selectionChangedByDataChange = true;
            try
            {
                DisplayHost.EndDataChange();
            }
            finally
            {
                _selectionChangedByDataChange = false;
            }

            // Bounds are published only for reloads not started by ReloadAfterDataChangeAsync.
            if (_dataChangeReloadDepth == 0)
            {
                PublishCurrentLineYAxisBounds();
            }

            OnPropertyChanged(nameof(PageInfoText));
            OnPropertyChanged(nameof(TopPlot));
            OnPropertyChanged(nameof(BottomPlot));
            ReplayLiveGpsForCurrentCursorIfNeeded();
        };

        Data.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName == nameof(DataPlotViewModel.SelectedSection))
            {
                ClearPlotSelections();
            }

            // Raise SectionSelectedEvent when a new section or line is selected.
            if (e.PropertyName == nameof(DataPlotViewModel.SelectedSection))
            {
                var selectedSection = Data.SelectedSection;
                // Sections, and lines with a known LineId, are announced directly.
                if (selectedSection is not null && (selectedSection.IsSection || selectedSection.LineId is not null))
                {
                    _events.Raise(
                        new SectionSelectedEvent(selectedSection));
                }
                else if (selectedSection is not null)
                {
                    // LineId is missing: resolve it via LineNumber before
                    // announcing the line.
                    try
                    {
                        // LineId is null on this branch, so the uid always comes from the lookup
                        // by project and line number.
                        long? resolvedUid = selectedSection.LineId
                            ?? await _getLineUid.Execute(Data.ProjectUid, selectedSection.LineNumber);
                        // The announced section copies the selected one's line number, range and
                        // config id together with the resolved uid.
                        _events.Raise(new SectionSelectedEvent(
                            new PlotSection(
                                selectedSection.LineNumber,
                                resolvedUid,
                                null,
                                false,
                                selectedSection.From,
                                selectedSection.To,
                                selectedSection.ConfigLineId)));
                    }
                    catch (Exception resolveEx)
                    {
                        _logger.LogError(resolveEx,
                            "Failed to announce line {LineNumber} of project {ProjectId} as the selected section",
                            selectedSection.LineNumber,
                            Data.ProjectUid);
                    }
                }
            }

            // Navigation and page state are re-raised and the line commands re-evaluated.
            if (e.PropertyName is nameof(DataPlotViewModel.SelectedSection) or nameof(DataPlotViewModel.HasNextPage) or nameof(DataPlotViewModel.HasPreviousPage) or nameof(DataPlotViewModel.PageInfoText))
            {
                OnPropertyChanged(nameof(HasNextPage));
                OnPropertyChanged(nameof(HasPreviousPage));
                OnPropertyChanged(nameof(PageInfoText));
                OnPropertyChanged(nameof(SelectedMoment));
                RaiseNavCanExec();
            }

            if (e.PropertyName is nameof(DataPlotViewModel.SelectedSection) or nameof(DataPlotViewModel.ProjectUid))
            {
                _events.Raise(
                    new DataPlotContextChangedEvent(
                        Data.ProjectUid,
                        Data.SelectedSection,
                        SelectedMoment));
            }

            // Project-dependent commands are refreshed on the UI thread.
            if (e.PropertyName == nameof(DataPlotViewModel.ProjectUid))
            {
                RunOnUiThread(() =>
                {
                    (OpenSoundingPlotCommand as IRelayCommand)?.NotifyCanExecuteChanged();
                    RefreshManualFilterCommandStates();
                });
            }
        };

        Toolbar.SettingsChanged += (_, _) =>
        {
            // Propagate the Toolbar's X-axis/log-scale state to Shell and displays.
            XAxisMode = Toolbar.XAxisMode;
            // Log scale goes straight to the panes, without the shell's UseLogScale property and
            // its rebuild.
            TopDisplay.UseLogScale = Toolbar.UseLogScale;
            BottomDisplay.UseLogScale = Toolbar.UseLogScale;
            DisplayHost.SyncXAxisNow(true);
        };

        _events.Subscribe<AuxPlotVisibilityChangedEvent>(
            this,
            (_, e) => SetAuxPlotVisible(e.IsVisible));
        NextLineCommand = new RelayCommand(
            () => Data.NextLine(),
            () => Data.CanNextLine());

        PrevLineCommand = new RelayCommand(
            () => Data.PrevLine(),
            () => Data.CanPrevLine());

        ToggleXAxisModeCommand = new RelayCommand(() =>
        {
            // Cycles ProfileCoordinate, StationIndex, GpsTimestamp and back.
            XAxisMode = NextAxisMode(XAxisMode);
        });
    }

    public DataSelectionMode SelectionMode
    {
        get => _selectionMode;
        set
        {
            if (_selectionMode == value)
            {
                return;
            }

            _selectionMode = value;
            // Both panes always share one selection mode.
            TopDisplay.SelectionMode = value;
            BottomDisplay.SelectionMode = value;
            OnPropertyChanged(nameof(SelectionMode));
        }
    }

    public bool SelectStationsInRegion(
        DataPlotDisplayViewModel source,
        Rect selection,
        bool additive = false)
    {
        // Rectangles less than one unit wide or high are rejected and return false.
        if (selection.Width < 1d || selection.Height < 1d)
        {
            return false;
        }

        return DisplayHost.SelectPointsInScreenRect(source, selection, additive);
    }

    public bool SelectStationsInInterval(
        DataPlotDisplayViewModel source,
        double minX,
        double maxX,
        bool additive = false)
    {
        // Rejects NaN, infinite, empty or reversed ranges; for example minX=5 and maxX=5 returns
        // false.
        if (!double.IsFinite(minX) || !double.IsFinite(maxX) || maxX <= minX)
        {
            return false;
        }

        return DisplayHost.SelectPointsInXRange(source, minX, maxX, additive);
    }

    private void ApplyPaneConfig()
    {
        // Raw data is loaded only while at least one pane shows raw stacks.
        Data.IsRawDataEnabled =
            TopSource == SourceType.RawStack ||
            BottomSource == SourceType.RawStack;

        TopDisplay.DisplaySource = TopSource;
        TopDisplay.Moment = TopMoment;
        // The gate list is picked by source, then moment; for example station with High gives
        // StationGatesHigh.
        var topGates = TopSource == SourceType.RawStack
            ? (TopMoment == MomentType.Low ? Data.RawGatesLow : Data.RawGatesHigh)
            : (TopMoment == MomentType.Low ? Data.StationGatesLow : Data.StationGatesHigh);
        TopDisplay.SetGates(topGates, true);

        BottomDisplay.DisplaySource = BottomSource;
        BottomDisplay.Moment = BottomMoment;
        var bottomGates = BottomSource == SourceType.RawStack
            ? (BottomMoment == MomentType.Low ? Data.RawGatesLow : Data.RawGatesHigh)
            : (BottomMoment == MomentType.Low ? Data.StationGatesLow : Data.StationGatesHigh);
        BottomDisplay.SetGates(bottomGates, true);

        // Only the bottom pane can draw an X axis, and only while the auxiliary plot is hidden.
        TopDisplay.HideXAxis = true;
        BottomDisplay.HideXAxis = _auxPlotVisible;
        BottomDisplay.ShowXAxisTitle = !_auxPlotVisible;

        TopDisplay.Rebuild();
        BottomDisplay.Rebuild();

        OnPropertyChanged(nameof(TopPlot));
        OnPropertyChanged(nameof(BottomPlot));
    }

    private void TogglePointsErrorBars(DataPlotDisplayViewModel display)
    {
        // Error bars and data points are mutually exclusive, so exactly one of them is shown.
        var showErrorBars = !display.ShowErrorBars;
        display.ShowErrorBars = showErrorBars;
        display.ShowDataPoints = !showErrorBars;
    }

    private void PublishYAxisBoundsUnlessReloadingForDataChange(
        DataPlotDisplayViewModel display,
        (double Min, double Max) bounds)
    {
        if (_dataChangeReloadDepth > 0)
        {
            return;
        }

        PublishYAxisBounds(display, bounds);
    }

    /// <summary>
    /// Publishes a display's Y bounds for its own source and its displayed moment.
    /// </summary>
    private void PublishYAxisBounds(DataPlotDisplayViewModel display, (double Min, double Max) bounds)
    {
        // Nothing is published without a project (uid 0 or less) or for non-finite or empty ranges
        // such as (1e-3, 1e-3).
        if (Data.ProjectUid <= 0
            || !double.IsFinite(bounds.Min)
            || !double.IsFinite(bounds.Max)
            || bounds.Max <= bounds.Min)
        {
            return;
        }

        _events.Raise(new DataPlotYAxisBoundsChangedEvent(
            Data.ProjectUid,
            display.DisplaySource,
            display.Moment,
            bounds.Min,
            bounds.Max));
    }

    /// <summary>
    /// Publishes the already-known display bounds or calculates them from the
    /// current line's gates, for both displays and every undisplayed
    /// source/moment pair.
    /// </summary>
    private void PublishCurrentLineYAxisBounds()
    {
        PublishDisplayedYAxisBounds(TopDisplay);
        PublishDisplayedYAxisBounds(BottomDisplay);
        // Listeners end up with bounds for all four source and moment pairs, not only the
        // displayed ones.
        PublishUndisplayedMomentYAxisBounds();
    }

    private void PublishDisplayedYAxisBounds(DataPlotDisplayViewModel display)
    {
        // A pane's last known bounds take precedence over bounds calculated from gates.
        if (display.LastYAxisBounds is { } bounds)
        {
            PublishYAxisBounds(display, bounds);
            return;
        }

        PublishCalculatedYAxisBounds(
            display.DisplaySource,
            display.Moment,
            GetGatesFor(display.DisplaySource, display.Moment));
    }

    private void PublishUndisplayedMomentYAxisBounds()
    {
        PublishUndisplayedMomentYAxisBounds(
            SourceType.RawStack,
            MomentType.Low,
            Data.RawGatesLow);
        PublishUndisplayedMomentYAxisBounds(
            SourceType.RawStack,
            MomentType.High,
            Data.RawGatesHigh);
        PublishUndisplayedMomentYAxisBounds(
            SourceType.StationStack,
            MomentType.Low,
            Data.StationGatesLow);
        PublishUndisplayedMomentYAxisBounds(
            SourceType.StationStack,
            MomentType.High,
            Data.StationGatesHigh);
    }

    private void PublishUndisplayedMomentYAxisBounds(
        SourceType source,
        MomentType moment,
        IReadOnlyList<Gate> gates)
    {
        // Pairs shown in a pane are handled by PublishDisplayedYAxisBounds instead.
        if (Data.ProjectUid <= 0 || IsDisplayed(source, moment))
        {
            return;
        }

        PublishCalculatedYAxisBounds(source, moment, gates);
    }

    private void PublishCalculatedYAxisBounds(
        SourceType source,
        MomentType moment,
        IReadOnlyList<Gate> gates)
    {
        if (Data.ProjectUid <= 0)
        {
            return;
        }

        var key = (source, moment);
        // Recalculates when no entry exists or the gate list reference changed; the same list
        // reuses the cached result, including a cached "no bounds".
        if (!_yAxisBoundsCache.TryGetValue(key, out var cached) || !ReferenceEquals(cached.Gates, gates))
        {
            cached.HasBounds = TryCalculateCurrentLineYAxisBounds(gates, moment, out cached.Min, out cached.Max);
            cached.Gates = gates;
            _yAxisBoundsCache[key] = cached;
        }

        if (!cached.HasBounds)
        {
            return;
        }

        _events.Raise(new DataPlotYAxisBoundsChangedEvent(
            Data.ProjectUid,
            source,
            moment,
            cached.Min,
            cached.Max));
    }

    private bool IsDisplayed(SourceType source, MomentType moment)
    {
        return (TopDisplay.DisplaySource == source && TopDisplay.Moment == moment)
            || (BottomDisplay.DisplaySource == source && BottomDisplay.Moment == moment);
    }

    private IReadOnlyList<Gate> GetGatesFor(SourceType source, MomentType moment)
    {
        if (source == SourceType.RawStack)
        {
            return moment == MomentType.Low ? Data.RawGatesLow : Data.RawGatesHigh;
        }

        return moment == MomentType.Low ? Data.StationGatesLow : Data.StationGatesHigh;
    }

    /// <summary>
    /// Y bounds are the lowest-to-highest |dbdt| of the given gates for the
    /// moment, snapped outward to whole decades.
    /// </summary>
    private static bool TryCalculateCurrentLineYAxisBounds(
        IReadOnlyList<Gate> gates,
        MomentType moment,
        out double min,
        out double max)
    {
        // Infinities let any finite magnitude replace them; if none does, the check below returns
        // false.
        min = double.PositiveInfinity;
        max = double.NegativeInfinity;

        if (gates is null)
        {
            return false;
        }

        foreach (var gate in gates)
        {
            foreach (var point in gate.DataPoints)
            {
                // Only points of the requested moment with a finite dbdt count.
                if (point.Moment != moment || !double.IsFinite(point.dbdt))
                {
                    continue;
                }

                var magnitude = Math.Abs(point.dbdt);
                // Zero magnitudes are skipped so that the lower bound stays positive.
                if (magnitude > 0d && double.IsFinite(magnitude))
                {
                    min = Math.Min(min, magnitude);
                    max = Math.Max(max, magnitude);
                }
            }
        }

        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= 0d)
        {
            return false;
        }

        // Snaps outward to decades and keeps min at least 1e-30 so it stays positive.
        min = Math.Max(AxisBoundSnapping.SnapDownToDecade(min), 1e-30);
        max = AxisBoundSnapping.SnapUpToDecade(max, true);
        if (!double.IsFinite(max) || !(max > min))
        {
            // If snapping gives a non-finite max or one not above min, max becomes one decade
            // above min, for example min 1e-6 gives max 1e-5.
            max = min * 10d;
        }

        return double.IsFinite(min) && double.IsFinite(max) && min > 0d && max > min;
    }

    public void SetAuxPlotVisible(bool visible)
    {
        // Stored so ApplyPaneConfig reapplies the same axis layout on later reloads.
        _auxPlotVisible = visible;
        TopDisplay.HideXAxis = true;
        TopDisplay.ShowXAxisTitle = false;
        BottomDisplay.HideXAxis = visible;
        BottomDisplay.ShowXAxisTitle = !visible;
        TopDisplay.Rebuild();
        BottomDisplay.Rebuild();
    }

    private void OnSwitchRequestedForPane(bool isTop, SourceType next)
    {
        if (isTop)
        {
            if (TopSource == next)
            {
                return;
            }

            TopSource = next;
        }
        else
        {
            if (BottomSource == next)
            {
                return;
            }

            BottomSource = next;
        }

        // Selections refer to the old source's points, so they are cleared before the panes load
        // new gates.
        ClearPlotSelections();
        ApplyPaneConfig();
        DisplayHost.SyncXAxisNow(true);
    }

    public Task SetProjectAsync(int projectUid)
    {
        // Selections are cleared before the load starts so they cannot refer to the previous
        // project.
        ClearPlotSelections();
        return Data.SetProjectAsync(projectUid);
    }

    private void HandleSelectedStationsChanged(object? sender, EventArgs e)
    {
        _currentSoundingStationIds.Clear();
        _currentSoundingRawIds.Clear();
        // Station ids come from the host; raw ids are gathered, without duplicates, from the
        // selected raw points.
        _currentSoundingStationIds.AddRange(DisplayHost.SelectedStationIds);

        var rawIds = DisplayHost.SelectedStationPoints
            .Where(sel => sel.Source == SourceType.RawStack)
            .Select(sel => sel.DataId)
            .Distinct()
            .ToArray();

        // Any raw point makes the selection raw, with the station ids kept alongside as related
        // ids.
        if (rawIds.Length != 0)
        {
            _currentSoundingSelectionSource = SourceType.RawStack;
            _currentSoundingRawIds.AddRange(rawIds);
        }
        else
        {
            _currentSoundingSelectionSource = SourceType.StationStack;
        }

        OnPropertyChanged(nameof(HasSoundingSelection));
        OnPropertyChanged(nameof(HasRawPlotSelection));
        OnPropertyChanged(nameof(HasStationPlotSelection));
        RunOnUiThread(() =>
        {
            (OpenSoundingPlotCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            RefreshManualFilterCommandStates();
        });

        // Data-driven selection changes stop here: no bound publishing and no sounding sync.
        if (_selectionChangedByDataChange)
        {
            return;
        }

        PublishCurrentLineYAxisBounds();
        // Posted at background priority so the sounding sync runs after the current UI work.
        _dispatcher.Post(() => { _ = SyncSoundingPlotSelectionAsync(); }, DispatcherPriority.Background);
    }

    private async Task OpenSoundingPlotAsync()
    {
        try
        {
            // The raw path also passes the selected station ids as related ids.
            if (_currentSoundingSelectionSource == SourceType.RawStack && _currentSoundingRawIds.Count > 0)
            {
                var rawIds = _currentSoundingRawIds.Distinct().ToArray();
                var relatedStationIds = _currentSoundingStationIds.Distinct().ToArray();
                await _openSoundingPlotForStationsUseCase.ExecuteRawAsync(
                    Data.ProjectUid,
                    rawIds,
                    relatedStationIds,
                    SelectedMoment,
                    CancellationToken.None);
                // Remembered so that a later empty selection can clear exactly these ids.
                _shownSoundingSelection = new ShownSoundingSelection(Data.ProjectUid, relatedStationIds, rawIds);
                PublishCurrentLineYAxisBounds();
                return;
            }

            var stationIds = _currentSoundingStationIds.Distinct().ToArray();
            await _openSoundingPlotForStationsUseCase.ExecuteAsync(
                Data.ProjectUid,
                stationIds,
                SelectedMoment,
                CancellationToken.None);
            // An empty station list leaves nothing to clear later.
            _shownSoundingSelection = stationIds.Length != 0
                ? new ShownSoundingSelection(Data.ProjectUid, stationIds, Array.Empty<long>())
                : null;
            PublishCurrentLineYAxisBounds();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open the sounding plot for project {ProjectUid}", Data.ProjectUid);
            await _messageDialog.ShowAsync(
                Lang.Resources.Dialog_ErrorTitle,
                Lang.Resources.DataPlot_OpenSoundingPlotFailed,
                Lang.Resources.Button_OK);
        }
    }

    private void HandleSoundingFilteringChanged(object? sender, SoundingPointFilteringChangedEvent e)
    {
        // Events whose SourceType equals this class's full name are ignored.
        if (string.Equals(e.SourceType, GetType().FullName, StringComparison.Ordinal))
        {
            return;
        }

        if (Data.ProjectUid <= 0 || e.ProjectId != Data.ProjectUid)
        {
            return;
        }

        // An empty Moments list counts as affecting every moment.
        if (e.Moments.Count > 0 && !e.Moments.Contains(Data.SelectedMoment))
        {
            return;
        }

        _ = CoalescedReloadAfterSoundingFilteringChangedAsync(e.OperationId);
    }

    private void HandleSoundingFilteringStarted(object? sender, SoundingPointFilteringStartedEvent e)
    {
        if (Data.ProjectUid <= 0 || e.ProjectId != Data.ProjectUid)
        {
            return;
        }

        if (e.Moments.Count > 0 && !e.Moments.Contains(Data.SelectedMoment))
        {
            return;
        }

        // The pending state changes on the UI thread, the same thread that ClearIncomingChanges
        // uses.
        RunOnUiThread(() =>
        {
            _pendingFilteringOperationId = e.OperationId;
            _soundingFilterReloadExpected = true;
            IncomingChanges = true;
            StartIncomingChangesTimeout(e.OperationId);
        });
    }

    private void HandleSoundingFilteringFailed(object? sender, SoundingPointFilteringFailedEvent e)
    {
        ClearIncomingChanges(e.OperationId);
    }

    private async Task CoalescedReloadAfterSoundingFilteringChangedAsync(Guid operationId)
    {
        // Swaps in a new token source and cancels the old one, so of several events within 75 ms
        // only the last reloads; for example events at 0 and 40 ms reload once, at about 115 ms.
        Interlocked.Exchange(ref _soundingFilteringReloadCts, new CancellationTokenSource())?.Cancel();
        var cts = _soundingFilteringReloadCts;
        try
        {
            await Task.Delay(75, cts!.Token);
            await ReloadAfterDataChangeAsync();
            // Reset only after the reload, so the incoming-changes indicator stays up until fresh
            // data is shown.
            ClearIncomingChanges(operationId);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failed reload still ends the pending state.
            _logger.LogWarning(ex, "Failed to reload data after sounding filtering change");
            ClearIncomingChanges(operationId);
        }
    }

    private void StartIncomingChangesTimeout(Guid operationId)
    {
        // The previous timeout is cancelled and disposed so that only one timeout runs.
        var previous = Interlocked.Exchange(ref _incomingChangesTimeoutCts, new CancellationTokenSource());
        previous?.Cancel();
        previous?.Dispose();

        var cts = _incomingChangesTimeoutCts;
        // Runs off the UI thread; ClearIncomingChanges marshals back to it.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(IncomingChangesTimeout, cts!.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            ClearIncomingChanges(operationId);
        });
    }

    private void ClearIncomingChanges(Guid operationId)
    {
        RunOnUiThread(() =>
        {
            // Ids from older runs are ignored, so a late timeout cannot reset a newer run.
            if (_pendingFilteringOperationId != operationId)
            {
                return;
            }

            _pendingFilteringOperationId = Guid.Empty;
            _soundingFilterReloadExpected = false;
            IncomingChanges = false;
            _incomingChangesTimeoutCts?.Cancel();
        });
    }

    private async void OnDataStackChanged(DataStackChangeNotification notification)
    {
        try
        {
            // The async void entry point logs failures instead of letting them escape.
            await OnDataStackChangedAsync(notification);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handling a data stack change failed");
        }
    }

    private async Task OnDataStackChangedAsync(DataStackChangeNotification notification)
    {
        // Database-level changes are ignored here.
        if (notification.DatabaseChanged)
        {
            return;
        }

        if (Data.ProjectUid <= 0)
        {
            return;
        }

        if (notification.LinesChanged)
        {
            // The refresh task is published so OnSelectFirstSectionRequestAsync can await it.
            var refreshTask = RefreshSectionsAfterLineChangeAsync();
            Volatile.Write(ref _lineSectionRefreshTask, refreshTask);
            await refreshTask;
            return;
        }

        if (!notification.StationStacksChanged && !notification.RawStacksChanged)
        {
            return;
        }

        // During a section refresh the stack reload is deferred and replayed once after the
        // refresh.
        if (_lineSectionRefreshInFlight)
        {
            _stackReloadPendingAfterLineRefresh = true;
            return;
        }

        // A manual filter or sign-flip write reloads by itself afterwards.
        if (_isManualFilterMutationInProgress)
        {
            return;
        }

        // An announced filtering run reloads through its changed event.
        if (_soundingFilterReloadExpected)
        {
            return;
        }

        await Data.LoadDataAsync(false);
    }

    private async Task RefreshSectionsAfterLineChangeAsync()
    {
        _lineSectionRefreshInFlight = true;
        try
        {
            await Data.RefreshSectionsAsync();
        }
        finally
        {
            _lineSectionRefreshInFlight = false;
        }

        // A stack change deferred during the refresh is replayed once here.
        if (_stackReloadPendingAfterLineRefresh)
        {
            _stackReloadPendingAfterLineRefresh = false;
            await Data.LoadDataAsync(false);
        }
    }

    private async Task SyncSoundingPlotSelectionAsync()
    {
        try
        {
            // An empty selection clears whatever was last shown in the sounding plot.
            if (_currentSoundingStationIds.Count == 0 && _currentSoundingRawIds.Count == 0)
            {
                await ClearShownSoundingSelectionAsync();
                return;
            }

            if (Data.ProjectUid <= 0)
            {
                return;
            }

            ShownSoundingSelection selection;
            Task<bool> updateTask;
            if (_currentSoundingSelectionSource == SourceType.RawStack && _currentSoundingRawIds.Count > 0)
            {
                var rawIds = _currentSoundingRawIds.Distinct().ToArray();
                var stationIds = _currentSoundingStationIds.Distinct().ToArray();
                selection = new ShownSoundingSelection(Data.ProjectUid, stationIds, rawIds);
                // Recorded before awaiting so a newer sync can replace it in the meantime.
                _shownSoundingSelection = selection;
                updateTask = _tryUpdateSoundingPlotSelectionUseCase.ExecuteRawAsync(
                    Data.ProjectUid,
                    rawIds,
                    stationIds,
                    SelectedMoment,
                    CancellationToken.None);
            }
            else
            {
                var stationIds = _currentSoundingStationIds.Distinct().ToArray();
                selection = new ShownSoundingSelection(Data.ProjectUid, stationIds, Array.Empty<long>());
                _shownSoundingSelection = selection;
                updateTask = _tryUpdateSoundingPlotSelectionUseCase.ExecuteAsync(
                    Data.ProjectUid,
                    stationIds,
                    SelectedMoment,
                    CancellationToken.None);
            }

            // If the sounding plot did not take the update, the shown selection is forgotten
            // unless a newer sync has replaced it.
            if (!await updateTask && ReferenceEquals(_shownSoundingSelection, selection))
            {
                _shownSoundingSelection = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sync the sounding plot selection for project {ProjectId}", Data.ProjectUid);
        }
    }

    private async Task ClearShownSoundingSelectionAsync()
    {
        var shown = _shownSoundingSelection;
        if (shown is null)
        {
            return;
        }

        // Cleared before awaiting so a concurrent call finds nothing left to clear.
        _shownSoundingSelection = null;
        await _tryUpdateSoundingPlotSelectionUseCase.ExecuteClearAsync(
            shown.ProjectId,
            shown.StationIds,
            shown.RawDataIds,
            CancellationToken.None);
    }

    private async Task ApplyManualFilterAsync(bool disable)
    {
        if (Data.ProjectUid <= 0)
        {
            return;
        }

        var selectedPoints = DisplayHost.SelectedStationPoints;
        if (selectedPoints.Count == 0)
        {
            return;
        }

        var targets = selectedPoints
            .Select(x => new DataPlotPointFilterTarget(x.DataId, x.Moment, x.GateNumber, x.Timestamp, x.Source))
            .ToArray();
        if (targets.Length == 0)
        {
            return;
        }

        // Blocks the commands and stack-change reloads while the write runs.
        _isManualFilterMutationInProgress = true;
        RefreshManualFilterCommandStates();
        // Both panes preview the pending state until the reload finishes.
        TopDisplay.ShowPendingFilterPreview(disable);
        BottomDisplay.ShowPendingFilterPreview(disable);
        var writeFailed = false;

        try
        {
            try
            {
                // The write runs on a thread-pool thread.
                await Task.Run(() => _setManualFilterUseCase.ApplyAsync(
                    Data.ProjectUid,
                    targets,
                    disable,
                    CancellationToken.None));
            }
            catch (ManualFilteringNotSupportedException)
            {
                // When the data does not support manual filtering, a notice is shown and the
                // method returns without reloading; the finally block still resets the state.
                await _messageDialog.ShowAsync(
                    Lang.Resources.DataPlot_FrozenRawFilterNoticeTitle,
                    Lang.Resources.DataPlot_FrozenRawFilterNotice,
                    Lang.Resources.Button_OK);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Manual {Action} of {TargetCount} data-plot gates failed for project {ProjectUid}",
                    disable ? "disable" : "enable",
                    targets.Length,
                    Data.ProjectUid);
                // Other failures still go on to reload, so the plot shows whatever was stored.
                writeFailed = true;
            }

            // Affected stations, raw records and moments are collected from the targets, each
            // without duplicates.
            var impactedStations = targets
                .Where(t => t.Source == SourceType.StationStack)
                .Select(t => t.DataId)
                .Distinct()
                .ToArray();
            var impactedRawDataIds = targets
                .Where(t => t.Source == SourceType.RawStack)
                .Select(t => t.DataId)
                .Distinct()
                .ToArray();
            var impactedMoments = targets
                .Select(t => t.Moment)
                .Distinct()
                .ToArray();

            // The reload runs with the reload depth raised, then the change is announced with
            // Guid.Empty as its operation id.
            await ReloadAfterDataChangeAsync();
            _events.Raise(new SoundingPointFilteringChangedEvent(
                Data.ProjectUid,
                impactedStations,
                impactedRawDataIds,
                impactedMoments,
                disable,
                Guid.Empty));

            if (writeFailed)
            {
                TopDisplay.ClearPendingFilterPreview();
                BottomDisplay.ClearPendingFilterPreview();
                await _messageDialog.ShowAsync(
                    Lang.Resources.Dialog_ErrorTitle,
                    Lang.Resources.DataPlot_ManualFilterFailed,
                    Lang.Resources.Button_OK);
            }
        }
        finally
        {
            // Runs on every exit path, including the early return after the notice.
            TopDisplay.ClearPendingFilterPreview();
            BottomDisplay.ClearPendingFilterPreview();
            _isManualFilterMutationInProgress = false;
            RefreshManualFilterCommandStates();
        }
    }

    /// <summary>
    /// Each command is unavailable while a write is running and needs matching points in the
    /// selection.
    /// </summary>
    private bool CanDisableSelected()
        => !_isManualFilterMutationInProgress && DisplayHost.SelectionHasUnfilteredPoints;

    private bool CanEnableSelected()
        => !_isManualFilterMutationInProgress && DisplayHost.SelectionHasFilteredPoints;

    private bool CanFlipSign()
        => !_isManualFilterMutationInProgress && DisplayHost.SelectedStationPoints.Count > 0;

    private async Task FlipSignAsync()
    {
        if (Data.ProjectUid <= 0)
        {
            return;
        }

        var selectedPoints = DisplayHost.SelectedStationPoints;
        if (selectedPoints.Count == 0)
        {
            return;
        }

        var targets = selectedPoints
            .Select(sel => new DataPlotPointFilterTarget(sel.DataId, sel.Moment, sel.GateNumber, sel.Timestamp, sel.Source))
            .ToArray();
        if (targets.Length == 0)
        {
            return;
        }

        var writeFailed = false;
        try
        {
            // Set inside the try, and the finally below always resets it, even when the write
            // throws.
            _isManualFilterMutationInProgress = true;
            RefreshFlipSignCommandState();
            await _flipSignUseCase.ApplyAsync(Data.ProjectUid, targets, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Flipping the sign of {TargetCount} data-plot gates failed for project {ProjectUid}",
                targets.Length,
                Data.ProjectUid);
            writeFailed = true;
        }

        try
        {
            var impactedStations = targets
                .Where(t => t.Source == SourceType.StationStack)
                .Select(t => t.DataId)
                .Distinct()
                .ToArray();
            // Both moments are reported because a sign flip applies to the whole plot.
            var impactedMoments = new[] { MomentType.Low, MomentType.High };

            // The reload runs even after a failed write, so the plot shows the stored state.
            await ReloadAfterDataChangeAsync();
            _events.Raise(new DataPlotSignFlippedEvent(Data.ProjectUid, impactedStations, impactedMoments));

            if (writeFailed)
            {
                await _messageDialog.ShowAsync(
                    Lang.Resources.Dialog_ErrorTitle,
                    Lang.Resources.DataPlot_FlipSignFailed,
                    Lang.Resources.Button_OK);
            }
        }
        finally
        {
            _isManualFilterMutationInProgress = false;
            RefreshFlipSignCommandState();
        }
    }

    private void RefreshFlipSignCommandState()
        => RunOnUiThread(() => (FlipSignCommand as IRelayCommand)?.NotifyCanExecuteChanged());

    private void RefreshManualFilterCommandStates()
        => RunOnUiThread(() =>
        {
            (DisableSelectedCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            (EnableSelectedCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            (FlipSignCommand as IRelayCommand)?.NotifyCanExecuteChanged();
        });

    private void RunOnUiThread(Action action)
    {
        // Runs inline on the UI thread and is otherwise posted, in which case it runs later.
        if (_dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _dispatcher.InvokeAsync(action, default(DispatcherPriority));
    }

    private static XAxisMode NextAxisMode(XAxisMode current)
    {
        // Unknown values restart at the first mode; otherwise the next mode wraps around, for
        // example GpsTimestamp at index 2 gives (2+1)%3=0, which is ProfileCoordinate.
        var index = Array.IndexOf(AxisModes, current);
        if (index < 0)
        {
            return AxisModes[0];
        }

        return AxisModes[(index + 1) % AxisModes.Length];
    }

    private void OnSwitchMomentForPane(bool isTop, MomentType next)
    {
        if (isTop)
        {
            if (TopMoment == next)
            {
                return;
            }

            TopMoment = next;
        }
        else
        {
            if (BottomMoment == next)
            {
                return;
            }

            BottomMoment = next;
        }

        // Selections refer to the old moment's points, so they are cleared before the panes load
        // new gates.
        ClearPlotSelections();
        ApplyPaneConfig();
        DisplayHost.SyncXAxisNow(true);
    }

    private void ClearPlotSelections()
    {
        var hadSelection = HasSoundingSelection;
        DisplayHost.ClearSelections();
        // When nothing was selected but the sounding plot still shows an earlier selection, a sync
        // is posted to clear it.
        if (!hadSelection && _shownSoundingSelection is not null)
        {
            _dispatcher.Post(() => { _ = SyncSoundingPlotSelectionAsync(); }, DispatcherPriority.Background);
        }
    }

    private async Task ReloadAfterDataChangeAsync()
    {
        // While the depth is above zero, Y bounds from the panes and from DataChanged are not
        // published.
        _dataChangeReloadDepth++;
        try
        {
            await Data.LoadDataAsync(true);
        }
        finally
        {
            _dataChangeReloadDepth--;
        }
    }

    private async void OnNavigateToSectionRequest(object? sender, NavigateToSectionRequestEvent e)
    {
        try
        {
            // The async void entry point logs failures instead of letting them escape.
            await OnNavigateToSectionRequestAsync(sender, e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Navigating to the requested section failed");
        }
    }

    private async Task OnNavigateToSectionRequestAsync(object? sender, NavigateToSectionRequestEvent e)
    {
        if (!MatchesCurrentWorkspace(e))
        {
            return;
        }

        // Loads the named project first, then checks the workspace and project again, because
        // either can change while loading.
        if (e.ProjectUid is { } projectUid && Data.ProjectUid != projectUid)
        {
            await LoadProjectAsync(projectUid, true);
            if (!MatchesCurrentWorkspace(e) || Data.ProjectUid != projectUid)
            {
                return;
            }

            _activeProject.Select(projectUid);
        }

        // Sections are loaded on demand when none are known yet.
        if (Data.AvailableSections.Count == 0 && Data.ProjectUid > 0)
        {
            await Data.LoadSectionsAsync(false);
            if (!MatchesNavigationTarget(e))
            {
                return;
            }
        }

        if (!MatchesNavigationTarget(e))
        {
            return;
        }

        // When RequestSection returns false, the sections are loaded again.
        if (!Data.RequestSection(e.Section))
        {
            await Data.LoadSectionsAsync(false);
        }
    }

    private bool MatchesCurrentWorkspace(NavigateToSectionRequestEvent request)
        => MatchesCurrentWorkspace(request.WorkspaceScope);

    private bool MatchesNavigationTarget(NavigateToSectionRequestEvent request)
    {
        if (!MatchesCurrentWorkspace(request))
        {
            return false;
        }

        return !request.ProjectUid.HasValue || Data.ProjectUid == request.ProjectUid.Value;
    }

    private bool MatchesCurrentWorkspace(string? workspaceScope)
        => workspaceScope == null
            || string.Equals(Data.WorkspaceScope, workspaceScope, StringComparison.OrdinalIgnoreCase);

    private async void OnSelectFirstSectionRequest(object? sender, SelectFirstSectionRequestEvent e)
    {
        try
        {
            await OnSelectFirstSectionRequestAsync(sender, e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Selecting the first section failed");
        }
    }

    private async Task OnSelectFirstSectionRequestAsync(object? sender, SelectFirstSectionRequestEvent e)
    {
        if (!MatchesCurrentWorkspace(e.WorkspaceScope))
        {
            return;
        }

        var loadedTargetProject = false;
        if (Data.ProjectUid != e.ProjectUid)
        {
            // Loads the target project first and gives up if the plot has moved to another project
            // or workspace meanwhile.
            await LoadProjectAsync(e.ProjectUid, true);
            if (!MatchesCurrentPlot(e))
            {
                return;
            }

            loadedTargetProject = true;
            _activeProject.Select(e.ProjectUid);
        }

        // Takes the request version first, then waits for any section refresh started by a line
        // change.
        var requestVersion = Data.RequestFirstSection();
        await Volatile.Read(ref _lineSectionRefreshTask);

        // Sections are re-queried only when the data extent changed, the project was already
        // loaded, lines or sections are missing, and the plot still matches.
        if (e.DataExtentChanged
            && !loadedTargetProject
            && (!Data.HasLines || Data.AvailableSections.Count == 0)
            && MatchesCurrentPlot(e))
        {
            try
            {
                await Data.LoadSectionsAsync(false);
            }
            catch (ProjectHasNoDataException)
            {
                _logger.LogWarning("Project {ProjectId} has no DataPlot data after the first-section request.", e.ProjectUid);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to re-query the distance windows of project {ProjectId}.", e.ProjectUid);
            }
        }

        if (MatchesCurrentPlot(e))
        {
            // The second argument is true only when the target project was already loaded before
            // this request.
            await Data.ApplyFirstSectionRequestAsync(requestVersion, !loadedTargetProject);
        }
    }

    private bool MatchesCurrentPlot(SelectFirstSectionRequestEvent request)
        => Data.ProjectUid == request.ProjectUid
            && string.Equals(Data.WorkspaceScope, request.WorkspaceScope, StringComparison.OrdinalIgnoreCase);

    private async void OnProjectSelectionChanged(object? sender, ProjectSelectionChangedEvent e)
    {
        try
        {
            await OnProjectSelectionChangedAsync(sender, e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handling a project selection change failed");
        }
    }

    private async Task OnProjectSelectionChangedAsync(object? sender, ProjectSelectionChangedEvent e)
    {
        // A null id list is treated as empty.
        var projectIds = e.ProjectIds?.ToList() ?? new List<int>();
        if (projectIds.Count == 0)
        {
            // No selected project clears the toolbar choice, the selections and the loaded data.
            RunOnUiThread(() =>
            {
                Toolbar.SelectedProject = null;
                ClearPlotSelections();
                Data.ClearData(false);
                OnPropertyChanged(nameof(SelectedProject));
            });
            return;
        }

        var requestedProjectId = projectIds[0];
        // If the project is not listed, the list is refreshed once before the search is repeated.
        var requestedProject = Toolbar.AvailableProjects.FirstOrDefault(p => p.Id == requestedProjectId);
        if (requestedProject == null)
        {
            await Toolbar.RefreshProjectListAsync();
            requestedProject = Toolbar.AvailableProjects.FirstOrDefault(p => p.Id == requestedProjectId);
        }

        if (requestedProject != null)
        {
            RunOnUiThread(() =>
            {
                Toolbar.SelectedProject = requestedProject;
                OnPropertyChanged(nameof(SelectedProject));
            });
        }

        // The project is loaded even when it is still missing from the list.
        await LoadProjectAsync(requestedProjectId, true);
    }

    public void Dispose()
    {
        // Live GPS tracking is stopped first so no marker event is raised during teardown.
        DisposeLiveGpsTracking();
        _stackChangeSubscription?.Dispose();
        TopDisplay.Dispose();
        BottomDisplay.Dispose();
        AvailableProjects.CollectionChanged -= OnAvailableProjectsCollectionChanged;
        Toolbar.PropertyChanged -= OnToolbarPropertyChanged;
        Toolbar.Dispose();
        _events.Unsubscribe<ProjectSelectionChangedEvent>(this);
        _events.Unsubscribe<NavigateToSectionRequestEvent>(this);
        _events.Unsubscribe<SelectFirstSectionRequestEvent>(this);
        _events.Unsubscribe<SoundingPointFilteringChangedEvent>(this);
        _events.Unsubscribe<SoundingPointFilteringStartedEvent>(this);
        _events.Unsubscribe<SoundingPointFilteringFailedEvent>(this);
        _cursorSubscription?.Dispose();
        _cursorSubscription = null;
        // The same delegate instance that was registered is removed.
        _cursorGroup.ClearActiveSectionProvider(_activeSectionProvider);
        _events.Unsubscribe<AuxPlotVisibilityChangedEvent>(this);
    }

    private bool CanRunInversion() => SelectedProject is not null;

    private async Task RunInversionAsync()
    {
        var project = SelectedProject;
        if (project is null)
        {
            return;
        }

        try
        {
            await _runInversion.ShowInversionDialogAsync(project.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open the inversion dialog for project {ProjectId}", project.Id);
            await _messageDialog.ShowAsync(
                Lang.Resources.Lupus_InversionFailedTitle,
                ex.Message,
                Lang.Resources.Button_OK);
        }
    }

    private void OnAvailableProjectsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasMultipleProjects));
    }

    private void OnToolbarPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Toolbar property names are forwarded as the shell's own, and a null name becomes an
        // empty string.
        OnPropertyChanged(e.PropertyName ?? string.Empty);
    }

    private async Task LoadProjectAsync(int projectId, bool clearPlotSelections = false)
    {
        try
        {
            if (clearPlotSelections)
            {
                ClearPlotSelections();
            }

            await Data.SetProjectAsync(projectId);
        }
        catch (ProjectHasNoDataException)
        {
            // A project without data clears the plot instead of reporting an error.
            _logger.LogDebug("Project {ProjectId} has no data to plot", projectId);
            ClearPlotSelections();
            Data.ClearData(true);
        }
        catch (Exception ex)
        {
            // Other load failures are only logged.
            _logger.LogError(ex, "Error loading project {ProjectId}", projectId);
        }
    }

    /// <summary>
    /// Ids last sent to the sounding plot, kept so that exactly they can be cleared later.
    /// </summary>
    private sealed record ShownSoundingSelection(int ProjectId, long[] StationIds, long[] RawDataIds);
}
