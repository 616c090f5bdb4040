/*
 * Keeps the map's plotted point set: one GPS layer per visible project, read from the map
 * repository and styled from line, project and appearance settings, merged with the model-node
 * points into one list that the view receives through CoordinatesReplaced, plus a separate
 * highlight list sent through HighlightReplaced. Events from the event system, the visibility
 * owner, the database handler and the repository drive the loads; heavy reads run in Task.Run and
 * their results are applied in a dispatcher-posted step. MapState holds the loaded layers, a cache
 * keyed by project and display mode, per-project styles, and counters that let late async results
 * be recognised and discarded. Basemap, profile and model-node handlers are wrapped, and their
 * events are relayed to the view.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;
using TEMImage.Features.Map.Presentation.Components.Basemap;
using TEMImage.Features.Map.Presentation.Components.ModelNode;
using TEMImage.Features.Map.Presentation.Components.Profile;
using TEMImage.Features.Map.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Events.Events.DigitalElevationModel;
using TEMImage.Shared.Events.Events.FileImport;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.Selection;
using TEMImage.Shared.Events.Events.LineIntervals;
using TEMImage.Shared.Events.Events.SingleSounding;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Map.Presentation.ViewModels;

public class MapDataViewModel : INotifyPropertyChanged, IMapRasterLayerSink
{
    /// <summary>
    /// Incremented on each section selection; the line and section highlight loads capture it and
    /// drop their result in the posted step when a newer selection has bumped it since.
    /// </summary>
    private int _highlightGeneration;
    // Live cursor positions closer than this (in projection units) count as unchanged.
    private const double LiveGpsCoordinateEpsilon = 0.001;

    /// <summary>
    /// Project ids with the top project first, as last received from ProjectOrderChangedEvent.
    /// BuildVisibleCoordinatesSnapshot orders the layers by it through OrderItemsForRendering, so
    /// the first listed project is appended last and drawn above the others.
    /// </summary>
    private readonly List<int> _projectOrderTopDown = [];
    /// <summary>
    /// Starts true, so the first empty highlight push that does not auto-centre is skipped.
    /// OnDatabasePathChanged sets it back to true right after it sends an empty highlight itself.
    /// </summary>
    private bool _lastHighlightEmpty = true;

    /// <summary>
    /// Handed to Basemap.Initialize by InitializeBasemapHandler, which runs inside the constructor.
    /// </summary>
    internal List<string> BaseMapOrderTopDown { get; set; } = [];

    // Plotted points: every visible project's GPS layer plus the model nodes.
    public ObservableCollection<PostProcessedCoordinate> Coordinates { get; } = [];

    public List<int> HighlightedStationUids { get; private set; } = [];

    private readonly ILogger<MapDataViewModel> _logger;
    private readonly ILineCustomizationOptionsUseCase _lineCustomizationOptionsUseCase;
    private readonly IMapDataRepository _mapDataRepository;
    private readonly IMapCustomizationRepository _mapCustomizationRepository;
    private readonly IEventSystem _eventSystem;
    private readonly ISetting<BaseMapSettings> _mapSettings;
    private readonly ISettingReader<AppearanceSettings>? _appearanceSettings;
    private readonly IDbConnectionHandler? _connectionHandler;
    private readonly IMapViewportMemory _viewportStore;
    /// <summary>
    /// Normalised Data Source of the open database (see NormalizeDbKey). It is null or blank when
    /// no database is known. It serves as the viewport-store key and as the value
    /// MatchesImportWorkspace compares import scopes against, ignoring case.
    /// </summary>
    private string? _currentDbKey;
    /// <summary>
    /// Set when a stored viewport was restored on a database switch. While it is set,
    /// ShouldZoomToProjectPoints blocks every automatic zoom but lets explicit zoom requests
    /// through. Only the settle step of a reconcile started with releaseRestoreSuppression true
    /// clears it, and the reconcile started by the switch itself passes false.
    /// </summary>
    private bool _restoringViewport;
    private readonly IMapProjectVisibility _mapVisibility;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Number of BeginLoading calls not yet matched by EndLoading; the loading indicator is cleared
    /// only when this drops to zero, so overlapping project loads share one indicator.
    /// </summary>
    private int _activeLoadingCount;
    private bool _isLoadingMapData;
    private string _mapLoadingMessage = string.Empty;

    internal int CoordinatesUpdateTicket;
    internal int HighlightUpdateTicket;

    private int? _selectedProjectUid;
    /// <summary>
    /// Last position, project and EPSG reported through LiveCursorGpsChanged; SetLiveCursorUtmAsync
    /// compares a new position with them to suppress repeats, and all four are null when nothing is
    /// shown.
    /// </summary>
    private double? _liveCursorUtmX;
    private double? _liveCursorUtmY;
    private long? _liveCursorProjectId;
    private int? _liveCursorEpsg;
    /// <summary>
    /// Each SetLiveCursorUtmAsync call takes the next number. After the EPSG lookup has been
    /// awaited, a call stops if the field has moved on, so only the newest cursor position is
    /// reported.
    /// </summary>
    private long _liveCursorRequestGeneration;
    private int _plottedCount;
    /// <summary>
    /// Incremented by every ReconcileGpsLayersAsync call; a reconcile checks it after each wait and
    /// stops when a newer reconcile has started.
    /// </summary>
    private long _reconcileStamp;

    /// <summary>
    /// Relayed unchanged from the Basemap handler by InitializeBasemapHandler; the view subscribes
    /// here instead of to the handler.
    /// </summary>
    public event Action<BaseMapOption>? BaseMapRequested;
    public event Action<BaseMapOption, bool>? ToggleBaseMapRequested;
    public event Action<IReadOnlyList<string>>? ReorderBaseMapsRequested;
    public event Action<string, double>? SetBaseMapOpacityRequested;

    // The renderer reports back once it has applied (or failed to build) a provider the
    // ViewModel asked it to show.
    public void NotifyBaseMapLoaded(string providerName)
    {
        Basemap.OnBaseMapLoaded(providerName);
    }

    /// <summary>
    /// Logs the failure and forwards it to the handler. Any change notification the handler then
    /// raises for BasemapLoadError or HasBasemapLoadError reaches the view through the relay in
    /// InitializeBasemapHandler.
    /// </summary>
    public void NotifyBaseMapLoadFailed(string providerName, string errorMessage)
    {
        _logger.LogWarning("Basemap provider {ProviderName} could not be loaded: {ErrorMessage}",
            providerName, errorMessage);
        Basemap.OnBaseMapLoadFailed(providerName, errorMessage);
    }

    /// <summary>
    /// Read-through properties onto the handler. Their change notifications come only from the
    /// PropertyChanged relay set up in InitializeBasemapHandler.
    /// </summary>
    public ObservableCollection<string> BaseMapNames => Basemap.BaseMapNames;
    public string ActiveAttribution => Basemap.ActiveAttribution;
    public string? SelectedBaseMap
    {
        get => Basemap.SelectedBaseMap;
        set => Basemap.SelectedBaseMap = value;
    }
    public bool HasBaseMapProviders => Basemap.HasBaseMapProviders;

    // True when no base map provider is available.
    public bool NeedsBasemapConfiguration => !HasBaseMapProviders;

    public string? BasemapLoadError => Basemap.BasemapLoadError;
    public bool HasBasemapLoadError => Basemap.HasBasemapLoadError;

    /// <summary>
    /// Attaches every relay before calling Basemap.Initialize, so any event or property change that
    /// the handler raises while it initialises already reaches this view model's subscribers.
    /// </summary>
    private void InitializeBasemapHandler()
    {
        Basemap.BaseMapRequested += option => BaseMapRequested?.Invoke(option);
        Basemap.ToggleBaseMapRequested += (option, isChecked) => ToggleBaseMapRequested?.Invoke(option, isChecked);
        Basemap.ReorderBaseMapsRequested += names => ReorderBaseMapsRequested?.Invoke(names);
        Basemap.SetBaseMapOpacityRequested += (name, opacity) => SetBaseMapOpacityRequested?.Invoke(name, opacity);
        // Relay so the view (which binds to this VM) sees the read-only properties that
        // live on the handler.
        Basemap.PropertyChanged += (_, e) =>
        {
            // Only the listed names are forwarded. Since nameof yields the plain member name, the
            // handler must raise exactly these names for the view's bindings on this view model to
            // update.
            if (e.PropertyName is nameof(ActiveAttribution) or nameof(SelectedBaseMap)
                or nameof(HasBaseMapProviders) or nameof(NeedsBasemapConfiguration)
                or nameof(BasemapLoadError) or nameof(HasBasemapLoadError))
            {
                OnPropertyChanged(e.PropertyName);
            }
        };
        // The handler starts from BaseMapOrderTopDown as it is when the constructor reaches this
        // call.
        Basemap.Initialize(BaseMapOrderTopDown);
    }

    /// <summary>
    /// Delegates to the handler; whatever it raises reaches the view through the relays above.
    /// </summary>
    public void ReapplySelectedBaseMap() => Basemap.ReapplySelectedBaseMap();

    /// <summary>
    /// Caches the project ordering and replots so the GPS layers are restacked.
    /// </summary>
    private void OnProjectOrderChangedEvent(object? sender, ProjectOrderChangedEvent e)
    {
        // The list is cleared and refilled in place. The replot that follows does not move the
        // viewport, because RefreshCombinedCoordinates defaults refreshViewport to false.
        _projectOrderTopDown.Clear();
        _projectOrderTopDown.AddRange(e.ProjectIdsTopDown);
        RefreshCombinedCoordinates();
    }

    /// <summary>
    /// Selection changed: highlight the GPS points of the selected line or section.
    /// </summary>
    private void OnSectionSelectedEvent(object? sender, SectionSelectedEvent e)
    {
        // Taken before branching, so both the line load and the section-range load compare against
        // the same value, and any selection made afterwards invalidates both of them.
        int generation = Interlocked.Increment(ref _highlightGeneration);
        if (!e.Section.IsSection)
        {
            long? lineRowId = e.Section.LineId;
            // Only line ids that fit in an int become SelectedLineUid; for example 42 becomes 42,
            // while a larger value leaves no line selected but still starts the async load with
            // the full long id.
            int? selectedLineUid = lineRowId is >= int.MinValue and <= int.MaxValue
                ? (int)lineRowId.Value
                : null;
            SelectedLineUid = selectedLineUid;
            // Clearing the id set first makes BuildHighlightSubset match points by line at once,
            // so the line shows right away; the async load then replaces this with the exact point
            // ids.
            HighlightedStationIds = null;
            RefreshHighlight(AutoCenterOnNavigation);
            if (lineRowId is { } selectedLineId)
            {
                // Fire-and-forget; when the section carries no line id, only the immediate
                // line-based highlight shown above is applied.
                _ = LoadLineHighlightAsync(selectedLineId, generation);
            }
        }
        else
        {
            // The previous HighlightedStationIds stay in place and nothing is refreshed here, so
            // the old highlight stays on screen until the range load posts its result.
            SelectedLineUid = null;
            _ = LoadSectionHighlightAsync(e.Section.From, e.Section.To, generation);
        }
    }

    private async Task LoadSectionHighlightAsync(double from, double to, int generation)
    {
        // With no selected project nothing is loaded, and the current highlight is left as it is.
        if (!SelectedProjectUid.HasValue) return;
        int projectId = SelectedProjectUid.Value;
        // Uses the display mode of the project's loaded layer so that the returned ids match the
        // DataIds of the points actually shown; when the project is not loaded, the station-stack
        // mode is assumed.
        CoordinateSource displayMode = _state.VisibleProjectCoordinates
            .TryGetValue(projectId, out var layer) ? layer.DisplayMode : CoordinateSource.StationStackCoordinates;
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
        // result is applied through a dispatcher post.
        HashSet<long> ids = await _mapDataRepository.GetStationIdsByProfileRangeAsync(projectId, from, to, displayMode)
            .ConfigureAwait(false);

        _dispatcher.Post(() =>
        {
            // The project is checked as well as the generation, because the selected project can
            // change between the start of the query and this posted step without a new section
            // selection.
            if (generation != Volatile.Read(ref _highlightGeneration) || SelectedProjectUid != projectId) return;
            HighlightedStationIds = ids;
            RefreshHighlight(AutoCenterOnNavigation);
        });
    }

    private async Task LoadLineHighlightAsync(long lineId, int generation)
    {
        // Same flow as LoadSectionHighlightAsync, except that the ids come from one line instead
        // of a profile range.
        if (!SelectedProjectUid.HasValue) return;
        int projectId = SelectedProjectUid.Value;
        CoordinateSource displayMode = _state.VisibleProjectCoordinates.TryGetValue(projectId, out var layer)
            ? layer.DisplayMode
            : CoordinateSource.StationStackCoordinates;
        HashSet<long> ids = await _mapDataRepository.GetCoordinateIdsByLineAsync(projectId, lineId, displayMode)
            .ConfigureAwait(false);

        _dispatcher.Post(() =>
        {
            // Discarded when a newer selection arrived or the selected project changed during the
            // query.
            if (generation != Volatile.Read(ref _highlightGeneration) || SelectedProjectUid != projectId) return;
            HighlightedStationIds = ids;
            RefreshHighlight(AutoCenterOnNavigation);
        });
    }

    /// <summary>
    /// Pushes the highlight overlay — a separate layer, not the base data. An empty
    /// push is skipped when already empty and not auto-centering.
    /// </summary>
    private void RefreshHighlight(bool autoCenter)
    {
        // Points without a projection are dropped without logging; SetCoordinates already logs
        // such points for the base data.
        var highlightList = WithProjection(BuildHighlightSubset(), logDropped: false);

        // For example, with no selection, an empty previous push and autoCenter false, nothing is
        // sent. With autoCenter true, an empty list is still sent together with the flag.
        if (highlightList.Count == 0 && _lastHighlightEmpty && !autoCenter)
        {
            // nothing to clear and not zooming to anything
            return;
        }
        // Remembered so that the next empty refresh can be skipped when there is nothing on screen
        // to clear.
        _lastHighlightEmpty = highlightList.Count == 0;
        HighlightReplaced?.Invoke(highlightList, autoCenter);
    }

    /// <summary>
    /// The highlight subset: every loaded GPS point of a selected station, or of the selected
    /// line when no station set is known. Empty when there is no selection.
    /// </summary>
    private List<PostProcessedCoordinate> BuildHighlightSubset()
    {
        var result = new List<PostProcessedCoordinate>();
        int? selectedLine = SelectedLineUid;
        var selectedStationIds = HighlightedStationIds;
        // A line alone or a non-empty id set is enough to highlight something. Note that a
        // non-null but empty id set is not treated as absent below: it highlights nothing, even
        // when a line is selected.
        if (!selectedLine.HasValue && (selectedStationIds == null || selectedStationIds.Count == 0))
        {
            return result;
        }

        // Only the project GPS layers are highlighted, not the model-node points.
        foreach (var layer in _state.VisibleProjectCoordinates.Values)
        {
            foreach (var c in layer.Coordinates)
            {
                // A non-null id set takes precedence over the line, so once a load has posted ids,
                // points are matched by DataId only.
                bool selected = selectedStationIds != null
                    ? selectedStationIds.Contains(c.DataId)
                    : selectedLine.HasValue && c.LineUid == selectedLine.Value;
                if (!selected) continue;

                // A project with its own styles uses its own highlight style.
                if (c.ProjectUid is int projectUid && _state.ProjectGpsStyles.TryGetValue(projectUid, out var styles))
                {
                    // The project's highlight style replaces the point's options entirely, so its
                    // size and symbol come from the project style as well.
                    result.Add(new PostProcessedCoordinate(c.UtmX, c.UtmY, c.UtmZ, c.EPSG, c.DataId, c.LineUid, c.ProjectUid,
                        c.Moment, styles.Highlight, c.LayerType));
                    continue;
                }

                // Default highlight: the appearance setting's highlighted-line colour (from a
                // fresh AppearanceSettings when no reader was injected), secondary colour 0, and
                // the point's own size and symbol, or 6 and Ellipse when it has no options.
                var highlightOptions = new CustomizationOptions(
                    ToArgb((_appearanceSettings?.Value ?? new AppearanceSettings()).Defaults.HighlightedLineColor),
                    0,
                    c.CustomizationOptions?.Size ?? 6,
                    c.CustomizationOptions?.Symbol ?? CustomizationOptions.SymbolType.Ellipse);

                result.Add(new PostProcessedCoordinate(c.UtmX, c.UtmY, c.UtmZ, c.EPSG, c.DataId, c.LineUid, c.ProjectUid,
                    c.Moment, highlightOptions, c.LayerType));
            }
        }
        return result;
    }

    /// <summary>
    /// Tracks the first selected project.
    /// </summary>
    private void OnProjectChangedEvent(object? sender, ProjectSelectionChangedEvent e)
    {
        // Only the first selected project is tracked; an empty selection clears it to null.
        SelectedProjectUid = e.ProjectIds.Count > 0 ? e.ProjectIds[0] : null;
    }

    /// <summary>
    /// A customization was persisted by another View: reload and re-apply the options
    /// so this map reflects it without a restart.
    /// </summary>
    private async void OnCustomizationOptionsChangedEvent(object? sender, CustomizationOptionsChangedEvent e)
    {
        // The handler is async void, so every failure is caught and logged here rather than
        // escaping to the caller's synchronisation context.
        try
        {
            await OnCustomizationOptionsChanged(e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Applying customization options for {TargetType} {TargetUid} failed",
                e.TargetType, e.TargetUid);
        }
    }

    private async Task OnCustomizationOptionsChanged(CustomizationOptionsChangedEvent e)
    {
        // Built from the event as given; it is used only by the Line branch.
        var opts = new CustomizationOptions(
            e.PrimaryColor,
            e.SecondaryColor,
            e.Size,
            (CustomizationOptions.SymbolType)e.Symbol);

        if (e.TargetType == CustomizationTargetType.Line)
        {
            // A line's own style: clear the layer caches so later loads pick up the new
            // per-line options instead of the cached colours.
            ClearProjectCoordinateCache();
            // The whole layer cache was dropped just above, because a line's points can belong to
            // any project. The new options are stored first, then every plotted point's options
            // are re-read and the map is replotted.
            await _lineCustomizationOptionsUseCase.SetCustomizationOptionsForLineAsync(opts, e.TargetUid);
            await LoadAndApplyAllCustomizationOptionsAsync();
            OnPropertyChanged(nameof(Coordinates));
            RefreshRequested?.Invoke();
            return;
        }

        if (e.TargetType == CustomizationTargetType.Project)
        {
            // A project's own style: remember it and re-apply it to the project's loaded points.
            InvalidateProjectCoordinateCache(e.TargetUid);
            // Event colour slots map to layer styles: Primary to raw on-line, Secondary to
            // station, Tertiary to raw off-line, Quaternary to highlight. The secondary colour has
            // no fallback, and the others fall back to Primary; for example, with no Tertiary
            // colour, off-line points take the primary colour. Missing sizes and symbols fall back
            // to Size and Symbol.
            var onLineOptions = new CustomizationOptions(
                e.PrimaryColor,
                0,
                e.Size,
                (CustomizationOptions.SymbolType)e.Symbol);
            var stationOptions = new CustomizationOptions(
                e.SecondaryColor,
                0,
                e.SecondarySize ?? e.Size,
                (CustomizationOptions.SymbolType)(e.SecondarySymbol ?? e.Symbol));
            var offLineOptions = new CustomizationOptions(
                e.TertiaryColor ?? e.PrimaryColor,
                0,
                e.TertiarySize ?? e.Size,
                (CustomizationOptions.SymbolType)(e.TertiarySymbol ?? e.Symbol));
            var highlightOptions = new CustomizationOptions(
                e.QuaternaryColor ?? e.PrimaryColor,
                0,
                e.QuaternarySize ?? e.Size,
                (CustomizationOptions.SymbolType)(e.QuaternarySymbol ?? e.Symbol));
            // Stored for later loads as well: BuildProjectGpsLayerAsync applies these styles
            // whenever the project is loaded again.
            _state.ProjectGpsStyles[e.TargetUid] = new ProjectGpsStyles(onLineOptions, offLineOptions, stationOptions, highlightOptions);

            // When the project is not loaded, only the stored styles change and nothing is
            // replotted.
            if (_state.VisibleProjectCoordinates.TryGetValue(e.TargetUid, out var layer))
            {
                foreach (var c in layer.Coordinates)
                {
                    // Options are changed in place on the loaded points: station mode uses the
                    // station style, and raw mode picks on-line or off-line by whether LineUid is
                    // non-zero.
                    c.CustomizationOptions = layer.DisplayMode == CoordinateSource.StationStackCoordinates
                        ? stationOptions
                        : c.LineUid != 0 ? onLineOptions : offLineOptions;
                }
                // The viewport is left where it is, and the highlight is rebuilt, because
                // highlight points copy their styles from project styles.
                RefreshCombinedCoordinates(false);
                RefreshHighlight(autoCenter: false);
            }
        }
    }

    /// <summary>
    /// Drops every cached layer (all display modes) of one project.
    /// </summary>
    private void InvalidateProjectCoordinateCache(int projectId)
    {
        lock (_state.ProjectCoordinateCache)
        {
            // Keys are copied to a list first, so that entries can be removed without changing the
            // collection being enumerated.
            foreach (var k in _state.ProjectCoordinateCache.Keys.Where(k => k.projectId == projectId).ToList())
            {
                _state.ProjectCoordinateCache.Remove(k);
            }
        }
    }

    /// <summary>
    /// Locks on the cache dictionary itself, the same object every cache reader and writer locks.
    /// </summary>
    internal void ClearProjectCoordinateCache()
    {
        lock (_state.ProjectCoordinateCache)
        {
            _state.ProjectCoordinateCache.Clear();
        }
    }

    private void OnDatabasePathChanged(string connectionString)
    {
        // A database was open: let the view capture its camera before the switch.
        if (!string.IsNullOrWhiteSpace(_currentDbKey))
        {
            // Raised while _currentDbKey still holds the outgoing key, so a
            // PersistOutgoingViewport call made in response stores the camera under the old
            // database.
            CaptureViewportRequested?.Invoke();
        }
        // The new key is set before the viewport lookup below and before any import-scope check
        // runs against it.
        string? newKey = NormalizeDbKey(connectionString);
        _currentDbKey = newKey;
        // bump epoch so any currently-running load discards its result at the cache-write guard
        Interlocked.Increment(ref _state.DatabaseEpoch);
        // Everything tied to the previous database is dropped: loaded layers, request versions (so
        // every in-flight load fails IsLatestProjectGpsRequest), project styles, cached layers,
        // repository caches and the handlers' state.
        _state.VisibleProjectCoordinates.Clear();
        lock (_state.ProjectGpsRequestVersions)
        {
            _state.ProjectGpsRequestVersions.Clear();
        }
        _state.ProjectGpsStyles.Clear();
        ClearProjectCoordinateCache();
        _mapDataRepository.InvalidateAllCaches();
        ModelNodes.OnDatabasePathChanged();
        Profile.OnDatabasePathChanged();
        // send empty collections first so the view clears its layers
        CoordinatesReplaced?.Invoke([], false);
        _lastHighlightEmpty = true;
        HighlightReplaced?.Invoke([], false);
        // With PlottedCount at 0, a viewport persisted before new points appear is marked as
        // having no data.
        PlottedCount = 0;
        // Restore the new database's last viewport when one was stored with data.
        if (_viewportStore.GetLastViewport(newKey) is (double x, double y, double res, true))
        {
            // The flag is only set when the stored viewport was saved while points were plotted;
            // it keeps the restored camera from being overridden by automatic zooms.
            _restoringViewport = true;
            RestoreViewportRequested?.Invoke(x, y, res);
        }
        else
        {
            _restoringViewport = false;
        }
        // The restore suppression is not released by this reconcile, so the restored camera stays
        // in force until a visibility change triggers a reconcile that does release it.
        _ = ReconcileGpsLayersAsync(releaseRestoreSuppression: false);
    }

    internal object? ProfileLayerReference { get; set; }
    internal object? DrawingProfileLayerReference { get; set; }

    /// <summary>
    /// Captures the current map viewport (center + resolution) for the currently
    /// loaded DB. No-op when no DB is loaded.
    /// </summary>
    internal void PersistOutgoingViewport(double centerLon, double centerLat, double resolution)
    {
        // Without a database key there is nothing to store the viewport under.
        if (string.IsNullOrWhiteSpace(_currentDbKey)) return;
        // The last argument records whether any points were plotted; OnDatabasePathChanged
        // restores a viewport only when this was true.
        _viewportStore.SetLastViewport(_currentDbKey, centerLon, centerLat, resolution,
            PlottedCount > 0);
    }

    /// <summary>
    /// The database key of a connection string: its trimmed Data Source, or the string itself
    /// when it has none.
    /// </summary>
    private static string? NormalizeDbKey(string? connectionString)
    {
        // Null, empty and blank strings are returned unchanged.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return connectionString;
        }
        const string dataSource = "Data Source=";
        // Finds the first occurrence of the key, ignoring case. For example, "data source= maps.db
        // ;Pooling=False" yields "maps.db".
        int start = connectionString.IndexOf(dataSource, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return connectionString;
        }
        // The value runs up to the next ';' or to the end of the string, and is then trimmed.
        int valueStart = start + dataSource.Length;
        int end = connectionString.IndexOf(';', valueStart);
        string value = end >= 0
            ? connectionString.Substring(valueStart, end - valueStart)
            : connectionString.Substring(valueStart);
        return value.Trim();
    }

    /// <summary>
    /// Unlike SetCoordinates, this defaults to not moving the viewport.
    /// </summary>
    private void RefreshCombinedCoordinates(bool refreshViewport = false)
    {
        var coords = BuildVisibleCoordinatesSnapshot();
        SetCoordinates(coords, refreshViewport);
    }

    private void ZoomToCoordinates(IReadOnlyList<PostProcessedCoordinate> coords)
    {
        // An empty list leaves the viewport untouched.
        if (coords.Count == 0) return;

        // Counted only for the warning; TryComputeZoomExtent leaves these points out on its own.
        int unprojected = coords.Count(c => c.EPSG <= 0);
        if (unprojected > 0)
        {
            _logger.LogWarning("Zoom-to-extent leaves out {DroppedCount} of {Count} coordinates without a projection (EPSG <= 0)",
                unprojected, coords.Count);
        }
        // Fails only when no point has a projection, and then nothing is raised.
        if (!TryComputeZoomExtent(coords, out var extent)) return;
        ZoomToUtmExtentRequested?.Invoke(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY, extent.Epsg);
    }

    /// <summary>
    /// The extent of the projected coordinates. Points in one projection keep it; points in
    /// several projections are merged in WGS84 (EPSG 4326) from densified bounding boxes.
    /// A degenerate extent is padded.
    /// </summary>
    internal static bool TryComputeZoomExtent(
        IReadOnlyList<PostProcessedCoordinate> coords,
        out (double MinX, double MinY, double MaxX, double MaxY, int Epsg) extent)
    {
        extent = default;
        var projected = coords.Where(c => c.EPSG > 0).ToList();
        if (projected.Count == 0) return false;

        // The first projected point's EPSG is the candidate for the result's projection.
        int epsg = projected[0].EPSG;
        double minX, minY, maxX, maxY;
        // All points in one projection: the extent is the plain min/max in that projection's
        // units.
        if (projected.All(c => c.EPSG == epsg))
        {
            minX = projected.Min(c => c.UtmX);
            maxX = projected.Max(c => c.UtmX);
            minY = projected.Min(c => c.UtmY);
            maxY = projected.Max(c => c.UtmY);
        }
        else
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            // Mixed projections: each EPSG group's box is converted to lon/lat. A projected
            // rectangle's edges can curve in lon/lat, so nine samples per edge (t = 0, 1/8 … 1)
            // are taken instead of the corners only; step 4, for example, samples each edge's
            // midpoint.
            foreach (var group in projected.GroupBy(c => c.EPSG))
            {
                var transform = new CoordinateTransform(CoordinateTransform.EPSG(group.Key), CoordinateTransform.LatLng);
                double groupMinX = group.Min(c => c.UtmX);
                double groupMaxX = group.Max(c => c.UtmX);
                double groupMinY = group.Min(c => c.UtmY);
                double groupMaxY = group.Max(c => c.UtmY);
                for (int step = 0; step <= 8; step++)
                {
                    double t = step / 8d;
                    double x = groupMinX + t * (groupMaxX - groupMinX);
                    double y = groupMinY + t * (groupMaxY - groupMinY);
                    foreach (var (px, py) in new[] { (x, groupMinY), (x, groupMaxY), (groupMinX, y), (groupMaxX, y) })
                    {
                        // The transform yields (lon, lat), so X of the merged extent is longitude
                        // and Y is latitude.
                        var (lon, lat) = transform.Transform(px, py);
                        minX = Math.Min(minX, lon);
                        maxX = Math.Max(maxX, lon);
                        minY = Math.Min(minY, lat);
                        maxY = Math.Max(maxY, lat);
                    }
                }
            }
            // The merged extent is expressed in WGS84 degrees.
            epsg = 4326;
        }

        // A flat axis is widened on both sides by 0.0005 degrees or 50 projection units; for
        // example, a single point at X = 1000 in one projection gives X from 950 to 1050.
        double padding = epsg == 4326 ? 0.0005 : 50d;
        if (minX >= maxX)
        {
            minX -= padding;
            maxX += padding;
        }
        if (minY >= maxY)
        {
            minY -= padding;
            maxY += padding;
        }
        extent = (minX, minY, maxX, maxY, epsg);
        return true;
    }

    /// <summary>
    /// Orders items for drawing: those without a place in <paramref name="idsTopDown"/> first,
    /// then the listed ones bottom-up so the top entry is drawn last.
    /// </summary>
    internal static IReadOnlyList<TItem> OrderItemsForRendering<TItem, TKey>(
        IEnumerable<TItem> items,
        Func<TItem, TKey> keySelector,
        IReadOnlyList<TKey> idsTopDown)
    {
        // Zero or one item, or an empty order list, is returned in its input order.
        var list = items.ToList();
        if (list.Count <= 1 || idsTopDown.Count == 0)
        {
            return list;
        }

        // Keys must be unique, because ToDictionary throws on a duplicate; both callers pass
        // dictionary entries, whose keys are unique.
        var byKey = list.ToDictionary(keySelector);
        var listedKeys = new HashSet<TKey>();
        var result = new List<TItem>(list.Count);
        // Unlisted items keep their input order and come first, so they are drawn beneath every
        // listed item.
        foreach (var item in list)
        {
            var key = keySelector(item);
            if (!idsTopDown.Contains(key))
            {
                result.Add(item);
            }
            else
            {
                listedKeys.Add(key);
            }
        }
        // Walks the order list bottom-up. For example, with order [3, 1] and items {1, 2, 3}, the
        // result is [2, 1, 3]: 2 is unlisted, and 3 is drawn last, on top. Listed ids that have no
        // item are skipped.
        for (int i = idsTopDown.Count - 1; i >= 0; i--)
        {
            var key = idsTopDown[i];
            if (listedKeys.Contains(key) && byKey.TryGetValue(key, out var item))
            {
                result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Resends the current snapshot and highlight to the view without rebuilding Coordinates or
    /// PlottedCount, and without logging dropped points.
    /// </summary>
    public void TriggerRefresh()
    {
        var coords = WithProjection(BuildVisibleCoordinatesSnapshot(), logDropped: false);
        CoordinatesReplaced?.Invoke(coords, false);
        RefreshHighlight(autoCenter: false);
    }

    /// <summary>
    /// Project layers come first and model nodes after them, so the model nodes are drawn above
    /// every project layer.
    /// </summary>
    private List<PostProcessedCoordinate> BuildVisibleCoordinatesSnapshot()
    {
        var result = new List<PostProcessedCoordinate>();
        foreach (var layer in OrderItemsForRendering<KeyValuePair<int, ProjectGpsLayer>, int>(
                     _state.VisibleProjectCoordinates, pair => pair.Key, _projectOrderTopDown)
                 .Select(pair => pair.Value))
        {
            result.AddRange(layer.Coordinates);
        }
        // Model-node groups are ordered by the handler's own top-down list, the same way project
        // layers are.
        foreach (var nodes in OrderItemsForRendering<KeyValuePair<long, List<PostProcessedCoordinate>>, long>(
                     ModelNodes.VisibleModelNodeCoordinates, pair => pair.Key, ModelNodes.OrderTopDown)
                 .Select(pair => pair.Value))
        {
            result.AddRange(nodes);
        }
        return result;
    }

    private void SetCoordinates(IEnumerable<PostProcessedCoordinate> coords, bool refreshViewport = true)
    {
        // Materialised once, because the list is inspected, extended and filtered below.
        var list = coords.ToList();
        // Keep the model nodes plotted when the caller passed only project points.
        if (ModelNodes.VisibleModelNodeCoordinates.Count > 0
            && !list.Any(c => c.LayerType == CoordinateLayerType.Model))
        {
            // Added only when the caller's list has no model point at all; any model point in the
            // input means the caller supplied the model nodes itself.
            foreach (var nodes in ModelNodes.VisibleModelNodeCoordinates.Values)
            {
                list.AddRange(nodes);
            }
        }
        // PlottedCount, the Coordinates collection and the view all get only the drawable points.
        list = WithProjection(list, logDropped: true);
        PlottedCount = list.Count;
        // Cleared and refilled inside a lock on the collection itself, so that code locking
        // Coordinates never sees it half rebuilt.
        lock (Coordinates)
        {
            Coordinates.Clear();
            foreach (var c in list)
            {
                Coordinates.Add(c);
            }
        }
        // The highlight is rebuilt afterwards, because it is derived from the project layers
        // rather than from this list.
        CoordinatesReplaced?.Invoke(list, refreshViewport);
        RefreshHighlight(autoCenter: false);
    }

    /// <summary>
    /// Drops the coordinates without a projection (EPSG &lt;= 0), which cannot be drawn.
    /// </summary>
    private List<PostProcessedCoordinate> WithProjection(List<PostProcessedCoordinate> coords, bool logDropped)
    {
        // Fast path: when nothing must be dropped, the same list instance is returned.
        if (!coords.Exists(c => c.EPSG <= 0))
        {
            return coords;
        }
        var projected = coords.FindAll(c => c.EPSG > 0);
        if (logDropped)
        {
            // Lists the distinct project ids of the dropped points so the log shows which projects
            // lack an EPSG.
            var projectIds = coords.Where(c => c.EPSG <= 0).Select(c => c.ProjectUid).Distinct();
            _logger.LogWarning("Not drawing {DroppedCount} of {Count} map coordinates: they have no projection (EPSG <= 0); projects {ProjectIds}",
                coords.Count - projected.Count, coords.Count, string.Join(", ", projectIds));
        }
        return projected;
    }

    public void NotifyMapFeatureBuildFailed(Exception exception, int coordinateCount)
    {
        _logger.LogError(exception, "Failed to build map features from {Count} coordinates", coordinateCount);
    }

    private async Task<List<PostProcessedCoordinate>> ApplyLineCustomizationAsync(IEnumerable<MapCoordinate> input)
    {
        var coords = input.ToList();
        var lineUids = coords.Select(c => c.LineUid).Where(uid => uid != 0).Distinct().ToList();
        var optionsByLine = new Dictionary<int, CustomizationOptions>();
        foreach (var lineUid in lineUids)
        {
            var options = await _lineCustomizationOptionsUseCase.GetCustomizationOptionsForLineAsync(lineUid);
            if (options != null)
                optionsByLine[lineUid] = options;
        }

        // Created once and shared by every point that gets the default.
        var defaultOptions = GetDefaultCustomizationOptions();
        return coords.Select(c => new PostProcessedCoordinate(
                c.X, c.Y, c.Z, c.EPSG, c.DataId, c.LineUid, c.ProjectUid, c.Moment,
                optionsByLine.TryGetValue(c.LineUid, out var o) && o != null ? o : defaultOptions,
                CoordinateLayerType.Project))
            .ToList();
    }

    /// <summary>
    /// Re-reads the per-line and per-project options of every plotted point and replots.
    /// </summary>
    private async Task LoadAndApplyAllCustomizationOptionsAsync()
    {
        // Precedence per point: model nodes keep their own options; other points take the project
        // customization, then the line's options, then their own options, then the default, so a
        // project customization overrides line styles.
        var current = BuildVisibleCoordinatesSnapshot();

        var lineUids = current.Select(c => c.LineUid).Where(uid => uid != 0).Distinct().ToList();
        var optionsByLine = new Dictionary<int, CustomizationOptions?>();
        foreach (var lineUid in lineUids)
        {
            optionsByLine[lineUid] = await _lineCustomizationOptionsUseCase.GetCustomizationOptionsForLineAsync(lineUid);
        }

        // The comparison with 0 is false for a null ProjectUid, so the null-forgiving access
        // afterwards only sees values.
        var projectUids = current
            .Select(c => c.ProjectUid)
            .Where(uid => uid > 0)
            .Select(uid => (long)uid!.Value)
            .Distinct()
            .ToList();
        var projectOptionsByUid = new Dictionary<long, CustomizationOptions>();
        if (projectUids.Count > 0)
        {
            foreach (var (projectUid, customization) in await _mapCustomizationRepository.GetProjectCustomizationsAsync(projectUids))
            {
                // Each project gets one style from its primary colour, size and symbol, with
                // opacity 1; station, off-line and highlight variants are not used here.
                projectOptionsByUid[projectUid] = new CustomizationOptions(
                    customization.PrimaryColorArgb,
                    0,
                    customization.Size,
                    (CustomizationOptions.SymbolType)customization.Symbol,
                    1d);
            }
        }

        var defaultOptions = GetDefaultCustomizationOptions();
        // New coordinate objects are built, so the layers' old point objects are not changed.
        var restyled = current.Select(c =>
        {
            CustomizationOptions options;
            if (c.LayerType == CoordinateLayerType.Model)
            {
                options = c.CustomizationOptions ?? defaultOptions;
            }
            else if (c.ProjectUid > 0 && projectOptionsByUid.TryGetValue(c.ProjectUid.Value, out var projectOptions))
            {
                options = projectOptions;
            }
            else if (optionsByLine.TryGetValue(c.LineUid, out var lineOptions) && lineOptions != null)
            {
                options = lineOptions;
            }
            else
            {
                options = c.CustomizationOptions ?? defaultOptions;
            }
            return new PostProcessedCoordinate(c.UtmX, c.UtmY, c.UtmZ, c.EPSG, c.DataId, c.LineUid, c.ProjectUid,
                c.Moment, options, c.LayerType);
        }).ToList();

        // The restyled project points are grouped back into their layers; a visible layer without
        // plotted points gets an empty list.
        var byProject = restyled
            .Where(c => c.LayerType != CoordinateLayerType.Model && c.ProjectUid > 0)
            .GroupBy(c => c.ProjectUid!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var (projectId, layer) in _state.VisibleProjectCoordinates)
        {
            layer.Coordinates = byProject.TryGetValue(projectId, out var projectCoords) ? projectCoords : [];
        }

        // The input already contains the model points, so SetCoordinates does not append them
        // again; the viewport stays where it is.
        SetCoordinates(restyled, false);
    }

    /// <summary>
    /// Primary colour 0 marks a point as unstyled; BuildProjectGpsLayerAsync looks for exactly that
    /// value.
    /// </summary>
    private static CustomizationOptions GetDefaultCustomizationOptions()
        => new(0, 0, 6d, CustomizationOptions.SymbolType.Ellipse);

    /// <summary>
    /// Shared state read by background loads and by dispatcher steps; see MapState.
    /// </summary>
    private readonly MapState _state = new();

    /// <summary>
    /// Quiet period that coalesces rapid stored-data-change notifications into one refresh.
    /// </summary>
    internal TimeSpan StoredDataChangeQuietPeriod { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Guards _changedSources, _storedDataChangeCts and StoredDataRefresh, which
    /// ScheduleStoredDataCheck updates together.
    /// </summary>
    private readonly object _storedDataChangeLock = new();
    /// <summary>
    /// Display modes named by change notifications since the last refresh run took them.
    /// </summary>
    private readonly HashSet<CoordinateSource> _changedSources = [];
    /// <summary>
    /// Lets only one RefreshAfterStoredDataChangesAsync run reload layers at a time.
    /// </summary>
    private readonly SemaphoreSlim _storedDataRefreshGate = new(1, 1);
    /// <summary>
    /// Cancelled on every new notification, which ends the pending quiet-period wait of the
    /// previous scheduled run.
    /// </summary>
    private CancellationTokenSource? _storedDataChangeCts;

    // Test seam: a deterministic handle on the background task scheduled after the latest
    // stored-data change notification.
    internal Task StoredDataRefresh { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Started for each layer load and logged only when a freshly built layer was actually cached.
    /// </summary>
    private static readonly TimingMetric GpsLayerLoadMetric = new(
        "Map", "gps_layer_load",
        "Loaded the {DisplayMode} GPS layer of {PointCount} points for project {ProjectId}",
        LogLevel.Debug, TimeSpan.FromSeconds(2));

    /// <summary>
    /// Full replacement of the plotted points; the flag says whether the view should refit its
    /// viewport.
    /// </summary>
    public event Action<IReadOnlyList<PostProcessedCoordinate>, bool>? CoordinatesReplaced;
    public event Action<IReadOnlyList<PostProcessedCoordinate>, bool>? HighlightReplaced;
    public event Action? RefreshRequested;
    public event Action<double?, double?, int?>? LiveCursorGpsChanged;
    public event Action<double, double, double, double, int>? ZoomToUtmExtentRequested;
    public event Action? CaptureViewportRequested;
    public event Action<double, double, double>? RestoreViewportRequested;

    /// <summary>
    /// Injected feature handlers that this view model wraps and relays.
    /// </summary>
    internal MapBasemapHandler Basemap { get; }
    internal MapProfileHandler Profile { get; }
    internal MapModelNodeHandler ModelNodes { get; }

    public bool IsLoadingMapData
    {
        get => _isLoadingMapData;
        private set
        {
            if (_isLoadingMapData == value) return;
            _isLoadingMapData = value;
            OnPropertyChanged();
        }
    }

    public string MapLoadingMessage
    {
        get => _mapLoadingMessage;
        private set
        {
            if (_mapLoadingMessage == value) return;
            _mapLoadingMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Every call raises the count, and the message shown is the one from the latest caller.
    /// </summary>
    internal void BeginLoading(string message)
    {
        Interlocked.Increment(ref _activeLoadingCount);
        IsLoadingMapData = true;
        MapLoadingMessage = message;
    }

    internal void EndLoading()
    {
        // A positive result means other loads are still running, so the indicator stays on.
        if (Interlocked.Decrement(ref _activeLoadingCount) > 0)
        {
            return;
        }
        // Clamped to zero so that a surplus EndLoading call cannot leave the count negative for
        // later loads.
        _activeLoadingCount = 0;
        IsLoadingMapData = false;
        MapLoadingMessage = string.Empty;
    }

    /// <summary>
    /// The appearance reader is optional; without it, code here falls back to a new
    /// AppearanceSettings for default colours.
    /// </summary>
    public MapDataViewModel(
        MapBasemapHandler basemapHandler,
        MapProfileHandler profileHandler,
        MapModelNodeHandler modelNodeHandler,
        ILineCustomizationOptionsUseCase lineCustomizationOptionsUseCase,
        IMapDataRepository mapDataRepository,
        IMapCustomizationRepository mapCustomizationRepository,
        IEventSystem eventSystem,
        ISetting<BaseMapSettings> mapSettings,
        ILogger<MapDataViewModel> logger,
        IDatabaseService databaseService,
        IMapViewportMemory viewportStore,
        IMapProjectVisibility mapVisibility,
        IDispatcher dispatcher,
        ISettingReader<AppearanceSettings>? appearanceSettings = null)
    {
        Basemap = basemapHandler;
        Profile = profileHandler;
        ModelNodes = modelNodeHandler;
        _lineCustomizationOptionsUseCase = lineCustomizationOptionsUseCase;
        _mapDataRepository = mapDataRepository;
        _mapCustomizationRepository = mapCustomizationRepository;
        _eventSystem = eventSystem;
        _mapSettings = mapSettings;
        _appearanceSettings = appearanceSettings;
        _logger = logger;
        _viewportStore = viewportStore;
        _mapVisibility = mapVisibility;
        _dispatcher = dispatcher;
        // Visibility changes trigger ReconcileGpsLayersAsync.
        _mapVisibility.DesiredStateChanged += OnMapVisibilityDesiredStateChanged;

        // Connect to the database service to get the current connection and handle path changes
        _connectionHandler = databaseService as IDbConnectionHandler;
        // When the database service does not implement IDbConnectionHandler, database switches are
        // not observed and _currentDbKey stays null, so viewports are not persisted.
        if (_connectionHandler != null)
        {
            // seed the db key when a database is already open
            if (_connectionHandler.IsConnected)
            {
                // Seeds the key so that viewport persistence and import-scope checks work before
                // any path change arrives.
                _currentDbKey = NormalizeDbKey(_connectionHandler.ConnectionString);
            }
            _connectionHandler.OnDatabasePathChanged += OnDatabasePathChanged;
        }

        // The commands only set SelectedSource, whose setter raises PropertyChanged; they do not
        // reload any layer themselves.
        SelectStationSourceCommand = new RelayCommand(() =>
        {
            if (_selectedSource != CoordinateSource.StationStackCoordinates)
                SelectedSource = CoordinateSource.StationStackCoordinates;
        });

        SelectRawSourceCommand = new RelayCommand(() =>
        {
            if (_selectedSource != CoordinateSource.RawStackCoordinates)
                SelectedSource = CoordinateSource.RawStackCoordinates;
        });

        // Seed the default providers when the settings have none, so the basemap renders
        // before the user has configured anything.
        var mapSettingsValue = mapSettings.Value;
        // Compared after seeding, so that the settings are written back only when defaults were
        // actually added.
        int providersBeforeSeeding = mapSettingsValue.Providers.Count;
        mapSettingsValue.SeedDefaultsIfNeeded();
        if (mapSettingsValue.Providers.Count != providersBeforeSeeding)
        {
            mapSettings.Value = mapSettingsValue;
            _logger.LogInformation("No basemap providers in settings; restored OpenStreetMap as the default");
        }

        // The basemap relays come first, then event subscriptions, then the model-node and profile
        // handlers, and finally the repository's stored-data change callback.
        InitializeBasemapHandler();
        _eventSystem.Subscribe<ProjectSelectionChangedEvent>(this, OnProjectChangedEvent);
        _eventSystem.Subscribe<ProjectElevationChangedEvent>(this, OnProjectElevationChangedEvent);
        _eventSystem.Subscribe<SectionSelectedEvent>(this, OnSectionSelectedEvent);
        _eventSystem.Subscribe<ProjectOrderChangedEvent>(this, OnProjectOrderChangedEvent);
        _eventSystem.Subscribe<ProjectGpsZoomRequestedEvent>(this, OnProjectGpsZoomRequestedEvent);
        _eventSystem.Subscribe<ShowProjectRawDataPlotEvent>(this, OnShowProjectRawDataPlotEvent);
        _eventSystem.Subscribe<CustomizationOptionsChangedEvent>(this, OnCustomizationOptionsChangedEvent);
        _eventSystem.Subscribe<GridSetOrderChangedEvent>(this, OnGridSetOrderChangedEvent);
        _eventSystem.Subscribe<ResistivityMapOpacityChangedEvent>(this, OnResistivityMapOpacityChangedEvent);
        _eventSystem.Subscribe<ZoomToStationRequestedEvent>(this, OnZoomToStationRequested);
        _eventSystem.Subscribe<StartDrawingLineRequestedEvent>(this, OnStartDrawingLineRequested);
        _eventSystem.Subscribe<ProjectLineDivisionStatusEvent>(this, OnProjectLineDivisionStatusChanged);
        // A finished import refreshes the affected GPS layers.
        _eventSystem.Subscribe<ImportProgressEvent>(this, OnImportProgressEvent);

        InitializeModelNodeHandler();
        InitializeProfileHandler();
        // Subscribe to coordinate changes through the repository interface
        SubscribeToStoredDataChanges();
    }

    /// <summary>
    /// Centres the map on one station of a project. Any failure means the view simply
    /// does not move.
    /// </summary>
    private async void OnZoomToStationRequested(object? sender, ZoomToStationRequestedEvent e)
    {
        // No zoom happens without a usable EPSG, because the station's coordinates are in that
        // project's projection.
        int? epsg;
        try
        {
            epsg = await ResolveProjectEpsgAsync(e.ProjectId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not zoom to a station of project {ProjectId}", e.ProjectId);
            return;
        }
        if (!epsg.HasValue)
        {
            _logger.LogDebug("Zoom to station skipped: project {ProjectId} has no usable projection", e.ProjectId);
            return;
        }
        // A 1000-unit square centred on the station; for example, a station at (1000, 2000) gives
        // (500, 1500) to (1500, 2500).
        ZoomToUtmExtentRequested?.Invoke(e.UtmX - 500, e.UtmY - 500, e.UtmX + 500, e.UtmY + 500, epsg.Value);
    }

    /// <summary>
    /// Only logs; nothing else reacts to a failed snapshot.
    /// </summary>
    public void NotifyMapSnapshotSaveFailed(Exception exception)
    {
        _logger.LogError(exception, "Saving the map snapshot failed");
    }

    public ICommand SelectStationSourceCommand { get; }
    public ICommand SelectRawSourceCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// Live cursor read-out. The View forwards the cursor in the project's UTM coordinates;
    /// this resolves the project's EPSG and raises <see cref="LiveCursorGpsChanged"/> when
    /// the position actually moved. Only the latest request wins.
    /// </summary>
    public async Task SetLiveCursorUtmAsync(double? utmX, double? utmY, long? projectId)
    {
        // Taken first, even for invalid input, so an invalid call also makes any pending valid
        // call drop its result.
        long requestGeneration = Interlocked.Increment(ref _liveCursorRequestGeneration);

        // Missing or non-finite coordinates, or a missing or non-positive project id, clear the
        // read-out.
        if (utmX is null || utmY is null || projectId is null or <= 0 ||
            !double.IsFinite(utmX.Value) || !double.IsFinite(utmY.Value))
        {
            ClearLiveCursorUtmIfNeeded();
            return;
        }

        double x = utmX.Value;
        double y = utmY.Value;
        long currentProjectId = projectId.Value;
        int? projectEpsg = await ResolveProjectEpsgAsync(currentProjectId);
        // A newer call started during the EPSG lookup, so this result is dropped.
        if (requestGeneration != Volatile.Read(ref _liveCursorRequestGeneration)) return;

        if (projectEpsg is null or <= 0)
        {
            ClearLiveCursorUtmIfNeeded();
            return;
        }

        // Repeats within 0.001 units on both axes, for the same project and EPSG, raise nothing.
        if (_liveCursorUtmX.HasValue
            && _liveCursorUtmY.HasValue
            && _liveCursorProjectId == currentProjectId
            && _liveCursorEpsg == projectEpsg
            && Math.Abs(_liveCursorUtmX.Value - x) <= LiveGpsCoordinateEpsilon
            && Math.Abs(_liveCursorUtmY.Value - y) <= LiveGpsCoordinateEpsilon)
        {
            return;
        }

        _liveCursorUtmX = x;
        _liveCursorUtmY = y;
        _liveCursorProjectId = currentProjectId;
        _liveCursorEpsg = projectEpsg.Value;
        LiveCursorGpsChanged?.Invoke(x, y, projectEpsg.Value);
    }

    /// <summary>
    /// Raises the cleared event only when something was shown, so repeated clears are silent.
    /// </summary>
    private void ClearLiveCursorUtmIfNeeded()
    {
        if (_liveCursorUtmX is null && _liveCursorUtmY is null && _liveCursorProjectId is null && _liveCursorEpsg is null)
            return;

        _liveCursorUtmX = null;
        _liveCursorUtmY = null;
        _liveCursorProjectId = null;
        _liveCursorEpsg = null;
        LiveCursorGpsChanged?.Invoke(null, null, null);
    }

    private async Task<int?> ResolveProjectEpsgAsync(long projectId)
    {
        var epsg = await _mapDataRepository.GetProjectEpsgAsync(projectId);
        // Null and non-positive EPSG values both become null.
        return epsg is > 0 ? epsg.Value : null;
    }

    /// <summary>
    /// Packs the channels as 0xAARRGGBB. For example, A 255, R 0, G 128, B 0 gives 0xFF008000,
    /// which as an int is −16744448; any alpha of 128 or more yields a negative value.
    /// </summary>
    private static int ToArgb(global::Avalonia.Media.Color color) =>
        (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;

    /// <summary>
    /// The set of visible project layers changed — reconcile the GPS layers to it.
    /// </summary>
    private void OnMapVisibilityDesiredStateChanged(object? sender, EventArgs e)
    {
        // Releases the viewport-restore suppression once the loads settle, unlike the reconcile
        // started by a database switch.
        _ = ReconcileGpsLayersAsync(releaseRestoreSuppression: true);
    }

    /// <summary>
    /// Makes the loaded GPS layers match the desired visible projects: removes the projects
    /// no longer wanted, loads each desired project not already shown in its desired mode,
    /// then, when asked, releases the viewport-restore suppression once every load settled.
    /// </summary>
    /// <remarks>
    /// Stamp-guarded: a reconcile only acts on its results if it is still the newest one.
    /// </remarks>
    internal async Task ReconcileGpsLayersAsync(bool releaseRestoreSuppression)
    {
        // No owner state yet: leave the current GPS layers alone instead of removing them.
        if (!_mapVisibility.IsPopulated)
        {
            return;
        }

        // Stamp taken before the diff, so a reconcile started after it supersedes it at every
        // check below.
        long stamp = Interlocked.Increment(ref _reconcileStamp);
        var desired = _mapVisibility.VisibleProjects;

        // Diff the loaded layers against the desired set on the UI thread.
        var (exiledIds, neededLoads, removedWholeSet) = await _dispatcher.InvokeAsync(() =>
        {
            // The diff runs on the UI thread, where layer writes and removals are applied in
            // posted steps. Exiled projects are loaded but no longer desired; loads are desired
            // projects that are missing or shown in another mode; the flag is true when no layer
            // was loaded at all.
            var actual = _state.VisibleProjectCoordinates;
            var desiredIds = desired.Select(d => d.ProjectId).ToHashSet();
            var exiled = actual.Keys.Where(id => !desiredIds.Contains(id)).ToList();
            var loads = desired
                .Where(d => !actual.TryGetValue(d.ProjectId, out var layer)
                            || layer.DisplayMode != d.DisplayMode)
                .ToList();
            return (exiled, loads, actual.Count == 0);
        });

        if (Volatile.Read(ref _reconcileStamp) != stamp)
        {
            return; // superseded mid-flight; the newer reconcile owns the restore suppression
        }

        // When several projects load onto an empty map, fit to all of them at settle instead
        // of letting each project zoom on its own.
        bool fitAtSettle = removedWholeSet && neededLoads.Count > 1;

        // Removals and loads run concurrently; each call handles its own posting and reports its
        // own state.
        var loadTasks = new List<Task>();
        foreach (int id in exiledIds)
        {
            // isVisible false makes HandleProjectGpsRequestAsync post the layer's removal.
            loadTasks.Add(HandleProjectGpsRequestAsync(id, string.Empty, false, CoordinateSource.StationStackCoordinates,
                hasExplicitZoomRequest: false, suppressAutoZoom: false));
        }
        foreach (var d in neededLoads)
        {
            // With fitAtSettle, each project's own auto-zoom is suppressed; for example, three
            // projects loading onto an empty map give one fit at the end instead of three zooms.
            loadTasks.Add(HandleProjectGpsRequestAsync(d.ProjectId, d.ProjectName, true, d.DisplayMode,
                hasExplicitZoomRequest: false, suppressAutoZoom: fitAtSettle));
        }

        try
        {
            await Task.WhenAll(loadTasks);
        }
        catch (Exception ex)
        {
            // Each per-project load reports its own failure; settle regardless.
            _logger.LogWarning(ex, "GPS reconcile: one or more project loads failed; settling anyway.");
        }
        // A newer reconcile started while the loads ran and now owns the settle step.
        if (Volatile.Read(ref _reconcileStamp) != stamp)
        {
            return;
        }
        // Without release, _restoringViewport is left untouched, so a viewport restored on a
        // database switch keeps blocking automatic zooms.
        if (!releaseRestoreSuppression)
        {
            return;
        }

        // Re-zoom/suppression release as one dispatcher step so it observes the finished dataset.
        _dispatcher.Post(() =>
        {
            // Checked again in the posted step, because a reconcile can start between the post and
            // its execution.
            if (Volatile.Read(ref _reconcileStamp) != stamp)
            {
                return;
            }
            // The flag is cleared here in every case; a restored viewport only stops the settle
            // fit of this one reconcile.
            bool restoreSuppressed = _restoringViewport;
            _restoringViewport = false;
            if (fitAtSettle && !restoreSuppressed)
            {
                var coords = BuildVisibleCoordinatesSnapshot();
                if (coords.Count > 0)
                {
                    ZoomToCoordinates(coords);
                }
            }
        });
    }

    /// <summary>
    /// An import finished: refresh the imported project's GPS layer, or, when the import is
    /// not tied to one project, the loaded layers that have no points yet.
    /// </summary>
    private void OnImportProgressEvent(object? sender, ImportProgressEvent e)
    {
        // Only completed imports count: the finished flag must be set and progress must reach 1.
        if (!e.IsFinished || e.Progress < 1.0)
        {
            return;
        }

        // Project ids that are not positive or do not fit in an int take the generic path below.
        if (e.ProjectId is long projectId and > 0 and <= int.MaxValue)
        {
            int id = (int)projectId;
            string? workspaceScope = e.WorkspaceScope;
            // The scope is checked now, again inside the posted step, and once more by
            // RefreshVisibleProjectLayerAsync after its load, since the database can switch in
            // between.
            if (!MatchesImportWorkspace(workspaceScope))
            {
                return;
            }
            // Invalidated right away, so a load that starts before the posted refresh reads the
            // imported data instead of the cache.
            InvalidateProjectCoordinateCache(id);
            _dispatcher.Post(() =>
            {
                if (MatchesImportWorkspace(workspaceScope))
                {
                    _ = RefreshVisibleProjectLayerAsync(id, displayNow: true, expectedWorkspaceScope: workspaceScope);
                }
            });
            return;
        }

        // Not project-keyed: drop the cache and refresh the layers without points.
        lock (_state.ProjectCoordinateCache)
        {
            // Every cached layer is dropped, since the import's affected projects are unknown.
            _state.ProjectCoordinateCache.Clear();
        }

        _dispatcher.Post(() =>
        {
            // Iterates over a copy, because the refreshes may write to the dictionary.
            foreach (var (id, layer) in _state.VisibleProjectCoordinates.ToList())
            {
                // Only loaded layers without points are refreshed; layers that already have points
                // are left as they are.
                if (layer.Coordinates.Count == 0)
                {
                    _ = RefreshVisibleProjectLayerAsync(id, displayNow: true);
                }
            }
        });
    }

    /// <summary>
    /// A project's elevation changed: re-read and replace only that project's Station layer.
    /// Raw layers are unaffected.
    /// </summary>
    private void OnProjectElevationChangedEvent(object? sender, ProjectElevationChangedEvent e)
    {
        // Ids must be positive and fit in an int to match the map's project keys.
        if (e.ProjectId <= 0 || e.ProjectId > int.MaxValue)
        {
            _logger.LogWarning(
                "Ignoring elevation refresh for invalid map project id {ProjectId}.",
                e.ProjectId);
            return;
        }

        int projectId = (int)e.ProjectId;
        // Posted so that the visibility check in RefreshProjectElevationLayerAsync reads the
        // layers on the UI thread.
        _dispatcher.Post(() =>
        {
            _ = RefreshProjectElevationLayerAsync(projectId);
        });
    }

    private async Task RefreshProjectElevationLayerAsync(int projectId)
    {
        // Only a loaded station-mode layer depends on elevation.
        if (!_state.VisibleProjectCoordinates.TryGetValue(projectId, out var layer)
            || layer.DisplayMode != CoordinateSource.StationStackCoordinates)
        {
            return;
        }

        try
        {
            // On failure the current layer stays shown.
            await RefreshVisibleProjectLayerAsync(projectId, displayNow: true, expectedWorkspaceScope: null);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to refresh map elevation for project {ProjectId}.",
                projectId);
        }
    }

    /// <summary>
    /// Zooms the map to a project's own GPS-position layer. If the layer is already shown,
    /// this just re-zooms; otherwise it loads the layer, which zooms on completion.
    /// </summary>
    private void OnProjectGpsZoomRequestedEvent(object? sender, ProjectGpsZoomRequestedEvent e)
        => _ = HandleProjectGpsRequestAsync(e.ProjectId, e.ProjectName, true, e.DisplayMode, true);

    /// <summary>
    /// Loads one project's GPS-position layer off the UI thread, then merges it into — or
    /// removes it from — the plotted set.
    /// </summary>
    private async Task HandleProjectGpsRequestAsync(
        int projectId,
        string projectName,
        bool isVisible,
        CoordinateSource displayMode,
        bool hasExplicitZoomRequest,
        bool suppressAutoZoom = false)
    {
        // Decide short-circuit vs. reload from the loaded layer, not from the plotted set.
        bool isAlreadyVisible = _state.VisibleProjectCoordinates.TryGetValue(projectId, out var existingLayer);
        // The project is loaded in the requested mode: nothing is reloaded, and only an explicit
        // zoom request re-zooms and reports Loaded.
        if (isVisible && isAlreadyVisible && existingLayer.DisplayMode == displayMode)
        {
            if (!hasExplicitZoomRequest) return;
            _dispatcher.Post(() =>
            {
                ZoomToCoordinates(existingLayer.Coordinates);
                _mapVisibility.ReportGpsLoadState(projectId, MapProjectGpsLoadState.Loaded);
            });
            return;
        }

        // A version is registered even for removals, so a removal supersedes any load of the same
        // project still in flight.
        long requestVersion = RegisterProjectGpsRequest(projectId);
        // A mode switch of a loaded project does not count as newly visible and therefore does not
        // auto-zoom.
        bool isNewlyVisible = isVisible && !isAlreadyVisible;

        // A numbered version, not a flag: the zoom below only fires if its version is still
        // the latest, so a newer load supersedes an older one.
        int myZoomVersion = (isNewlyVisible || hasExplicitZoomRequest)
            ? Interlocked.Increment(ref _state.PendingZoomVersion)
            : 0;

        // Only visible loads show the indicator. After it, every exit path below posts exactly one
        // EndLoading: superseded, loaded, cancelled or failed.
        if (isVisible)
        {
            _dispatcher.Post(() =>
            {
                BeginLoading("Loading GPS for " + projectName + "…");
                _mapVisibility.ReportGpsLoadState(projectId, MapProjectGpsLoadState.Pending);
            });
        }

        try
        {
            if (!isVisible)
            {
                // The removal and replot run on the UI thread like every other layer write.
                _dispatcher.Post(() =>
                {
                    _state.VisibleProjectCoordinates.TryRemove(projectId, out _);
                    RefreshCombinedCoordinates(refreshViewport: false);
                });
                return;
            }

            // A cached layer is revalidated against the store; a rejected or missing one is
            // rebuilt and cached under the epoch observed before the load.
            var cacheKey = (projectId, displayMode);
            ProjectGpsLayer? cachedLayer;
            lock (_state.ProjectCoordinateCache)
            {
                _state.ProjectCoordinateCache.TryGetValue(cacheKey, out cachedLayer);
            }
            var loadTiming = GpsLayerLoadMetric.Start();
            // Read before the revalidation and the build, so that CacheIfSameDatabase refuses a
            // layer read from a database that was switched away in the meantime.
            var epoch = Volatile.Read(ref _state.DatabaseEpoch);
            if (cachedLayer != null)
            {
                var cached = cachedLayer;
                // Revalidation returns the cached layer, a confirmed copy, or null when the layer
                // must be read again.
                cachedLayer = await Task.Run(() => RevalidateCachedLayerAsync(projectId, cached)).ConfigureAwait(false);
            }

            var layer = cachedLayer
                ?? await Task.Run(() => BuildProjectGpsLayerAsync(projectId, displayMode)).ConfigureAwait(false);
            // Only freshly built layers are cached here, since RevalidateCachedLayerAsync caches
            // its own confirmed copy; the timing is logged only when the cache write succeeded.
            if (cachedLayer == null && CacheIfSameDatabase(epoch, cacheKey, layer))
            {
                loadTiming.Log(_logger, displayMode, layer.Coordinates.Count, projectId);
            }

            // Single UI-thread critical section: writes the layer, replots, then zooms when needed.
            _dispatcher.Post(() =>
            {
                // A newer request, or a database switch that cleared the versions, makes this
                // result stale.
                if (!IsLatestProjectGpsRequest(projectId, requestVersion))
                {
                    EndLoading();
                    return; // newer request for this project supersedes us
                }

                // The layer is written, the map replotted and the stored-data generation rechecked
                // in one posted step, so nothing sees the layer half applied.
                _state.VisibleProjectCoordinates[projectId] = layer;
                RefreshCombinedCoordinates(refreshViewport: false);
                CheckAgainIfStoredDataChangedSince(layer);

                var mine = layer.Coordinates;
                // The zoom additionally requires points, no newer zoom request, and no viewport
                // restore in progress.
                if (ShouldZoomToProjectPoints(
                    isNewlyVisible: isNewlyVisible && !suppressAutoZoom,
                    hasExplicitZoomRequest,
                    loadedCoordinateCount: mine.Count,
                    isLatestZoomRequest: Volatile.Read(ref _state.PendingZoomVersion) == myZoomVersion))
                {
                    ZoomToCoordinates(mine);
                }
                _mapVisibility.ReportGpsLoadState(projectId, MapProjectGpsLoadState.Loaded);
                EndLoading();
            });
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported as Failed, but it is not logged.
            _dispatcher.Post(() =>
            {
                if (!IsLatestProjectGpsRequest(projectId, requestVersion))
                {
                    EndLoading();
                    return; // newer request for this project supersedes us
                }
                _mapVisibility.ReportGpsLoadState(projectId, MapProjectGpsLoadState.Failed);
                EndLoading();
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load GPS positions for project {ProjectId}", projectId);
            _dispatcher.Post(() =>
            {
                if (!IsLatestProjectGpsRequest(projectId, requestVersion))
                {
                    EndLoading();
                    return; // newer request for this project supersedes us
                }
                _mapVisibility.ReportGpsLoadState(projectId, MapProjectGpsLoadState.Failed);
                EndLoading();
            });
        }
    }

    /// <summary>
    /// Decides the zoom after a project load from the request kind, the point count and the restore
    /// state.
    /// </summary>
    private bool ShouldZoomToProjectPoints(
        bool isNewlyVisible,
        bool hasExplicitZoomRequest,
        int loadedCoordinateCount,
        bool isLatestZoomRequest)
    {
        // No points, or a newer load that has taken over the zoom, means no zoom.
        if (loadedCoordinateCount == 0 || !isLatestZoomRequest)
        {
            return false;
        }

        // A restored viewport wins over automatic zooms; an explicit zoom request always zooms,
        // and a newly visible layer zooms when the setting asks for it.
        return !(_restoringViewport && !hasExplicitZoomRequest)
            && (hasExplicitZoomRequest
                || (isNewlyVisible && _mapSettings.Value.AutoZoomToNewGpsPositions));
    }

    private long RegisterProjectGpsRequest(int projectId)
    {
        // The counter is global across projects, while the latest value is recorded per project
        // under the dictionary's lock.
        long version = Interlocked.Increment(ref _state.ProjectGpsRequestCounter);
        lock (_state.ProjectGpsRequestVersions)
        {
            _state.ProjectGpsRequestVersions[projectId] = version;
        }
        return version;
    }

    private bool IsLatestProjectGpsRequest(int projectId, long version)
    {
        lock (_state.ProjectGpsRequestVersions)
        {
            // A missing entry, for example after a database switch cleared the versions, counts as
            // not latest.
            return _state.ProjectGpsRequestVersions.TryGetValue(projectId, out long latestVersion)
                && latestVersion == version;
        }
    }

    /// <summary>
    /// Shows a project's raw stack coordinates. A project whose layer is already loaded is
    /// refreshed in its current mode; otherwise the raw coordinates are read, styled per line
    /// and plotted, and the source switches to Raw.
    /// </summary>
    private async void OnShowProjectRawDataPlotEvent(object? sender, ShowProjectRawDataPlotEvent e)
    {
        try
        {
            // The handler is async void, so every failure is caught below.
            SelectedProjectUid = e.ProjectUid;

            // An already loaded project keeps its current mode, which is also adopted as
            // SelectedSource, instead of switching to Raw.
            if (_state.VisibleProjectCoordinates.TryGetValue(e.ProjectUid, out var existingLayer))
            {
                SelectedSource = existingLayer.DisplayMode;
                await RefreshVisibleProjectLayerAsync(e.ProjectUid, displayNow: true);
            }
            else
            {
                // This path reads and plots directly: no Task.Run, no request version, no cache
                // entry and no load-state report to the visibility owner.
                var rawCoords = await _mapDataRepository.GetRawStackCoordinatesByProjectAsync(e.ProjectUid);
                var raw = rawCoords.Select(r => new PostProcessedCoordinate(
                        r.X, r.Y, r.Z, r.EPSG, r.DataId, r.LineUid, r.ProjectUid, r.Moment, r.CustomizationOptions, CoordinateLayerType.Project)).ToList();

                // Apply the per-line options, else the point's own options or the default.
                var lineUids = raw.Select(c => c.LineUid).Where(uid => uid != 0).Distinct().ToList();
                var optionsByLine = new Dictionary<int, CustomizationOptions>();
                foreach (var lineUid in lineUids)
                {
                    var opts = await _lineCustomizationOptionsUseCase.GetCustomizationOptionsForLineAsync(lineUid);
                    if (opts != null)
                        optionsByLine[lineUid] = opts;
                }

                var defaultOptions = GetDefaultCustomizationOptions();
                var withStyle = raw.Select(c =>
                {
                    // Line options apply only to points on a non-zero line; other points keep
                    // their own options or get the default.
                    var opts = (c.LineUid != 0 && optionsByLine.TryGetValue(c.LineUid, out var o) && o != null)
                        ? o : c.CustomizationOptions ?? defaultOptions;
                    return new PostProcessedCoordinate(c.UtmX, c.UtmY, c.UtmZ, c.EPSG, c.DataId, c.LineUid, c.ProjectUid, c.Moment, opts, CoordinateLayerType.Project);
                }).ToList();
                _state.VisibleProjectCoordinates[e.ProjectUid] = new ProjectGpsLayer
                {
                    DisplayMode = CoordinateSource.RawStackCoordinates,
                    Coordinates = withStyle
                };
                // Unlike GPS layer loads, this replot asks the view to refit its viewport.
                RefreshCombinedCoordinates(refreshViewport: true);
                // advertise Raw mode after the data is in place
                SelectedSource = CoordinateSource.RawStackCoordinates;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled refresh is not an error.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading raw stack coordinates for project {ProjectUid}", e.ProjectUid);
        }
    }

    /// <summary>
    /// Stores <paramref name="layer"/> under <paramref name="key"/>, but only when the database
    /// has not been switched since <paramref name="epoch"/> — a switch clears the cache and
    /// bumps the epoch, and a result loaded from the old database must not survive into it.
    /// </summary>
    private bool CacheIfSameDatabase(
        long epoch,
        (int projectId, CoordinateSource displayMode) key,
        ProjectGpsLayer layer)
    {
        lock (_state.ProjectCoordinateCache)
        {
            // Checked and written under the cache lock. OnDatabasePathChanged bumps the epoch
            // before it clears the cache under the same lock, so a write either fails this check
            // or happens before the clear that removes it.
            if (epoch != Volatile.Read(ref _state.DatabaseEpoch))
            {
                return false;
            }

            _state.ProjectCoordinateCache[key] = layer;
            return true;
        }
    }

    private async Task<ProjectGpsLayer> BuildProjectGpsLayerAsync(int projectId, CoordinateSource displayMode)
    {
        // The epoch and the stored-data generation are read before the repository call, so changes
        // that arrive during the read are seen as newer than this layer.
        var epoch = Volatile.Read(ref _state.DatabaseEpoch);
        var storedDataGeneration = Volatile.Read(ref _state.StoredDataGeneration);
        var stored = await _mapDataRepository.GetProjectCoordinatesAsync(projectId, displayMode).ConfigureAwait(false);
        // Line options come first; the appearance colours and project styles below can override
        // them.
        var coords = await ApplyLineCustomizationAsync(stored.Coordinates).ConfigureAwait(false);
        // Appearance defaults, or a fresh AppearanceSettings when no reader was injected.
        var defaults = (_appearanceSettings?.Value ?? new AppearanceSettings()).Defaults;
        foreach (var c in coords.Where(c => c.CustomizationOptions?.PrimaryColor == 0))
        {
            int color = displayMode == CoordinateSource.StationStackCoordinates
                ? ToArgb(defaults.StationGpsPointColor)
                : c.LineUid == 0
                    ? ToArgb(defaults.RawGpsNonProductionPointColor)
                    : ToArgb(defaults.RawGpsPointColor);
            var old = c.CustomizationOptions;
            c.CustomizationOptions = new CustomizationOptions(color, old.SecondaryColor, old.Size, old.Symbol, old.Opacity);
        }

        // Known project styles replace every point's options, including the colours set just
        // above.
        if (_state.ProjectGpsStyles.TryGetValue(projectId, out var projectStyles))
        {
            foreach (var c in coords)
            {
                c.CustomizationOptions = displayMode == CoordinateSource.StationStackCoordinates
                    ? projectStyles.Station
                    : c.LineUid != 0 ? projectStyles.RawOnLine : projectStyles.RawOffLine;
                c.LayerType = CoordinateLayerType.Project;
            }
        }
        else
        {
            var projectCustomization = await _mapCustomizationRepository
                .GetProjectCustomizationAsync(projectId)
                .ConfigureAwait(false);
            // Without a project customization, the layer keeps its line and appearance styling.
            if (projectCustomization is null)
            {
                return new ProjectGpsLayer
                {
                    DisplayMode = displayMode,
                    Coordinates = coords,
                    Fingerprint = stored.Fingerprint,
                    StoredDataGeneration = storedDataGeneration
                };
            }

            // Primary, off-line, station and highlight styles, each falling back to the primary
            // settings; the highlight colour falls back to the appearance highlight colour
            // instead.
            var defaultOptions = new CustomizationOptions(
                projectCustomization.PrimaryColorArgb,
                0,
                projectCustomization.Size,
                (CustomizationOptions.SymbolType)projectCustomization.Symbol);
            var offLineOptions = new CustomizationOptions(
                projectCustomization.RawOffLineColorArgb ?? projectCustomization.PrimaryColorArgb,
                0,
                projectCustomization.RawOffLineSize ?? projectCustomization.Size,
                (CustomizationOptions.SymbolType)(projectCustomization.RawOffLineSymbol ?? projectCustomization.Symbol));
            var stationOptions = new CustomizationOptions(
                projectCustomization.StationColorArgb ?? projectCustomization.PrimaryColorArgb,
                0,
                projectCustomization.StationSize ?? projectCustomization.Size,
                (CustomizationOptions.SymbolType)(projectCustomization.StationSymbol ?? projectCustomization.Symbol));
            var highlightOptions = new CustomizationOptions(
                projectCustomization.HighlightColorArgb ?? ToArgb(defaults.HighlightedLineColor),
                0,
                projectCustomization.HighlightSize ?? projectCustomization.Size,
                (CustomizationOptions.SymbolType)(projectCustomization.HighlightSymbol ?? projectCustomization.Symbol));
            var styles = new ProjectGpsStyles(defaultOptions, offLineOptions, stationOptions, highlightOptions);
            // Stored so that later loads and the highlight use these styles without another
            // repository read.
            _state.ProjectGpsStyles[projectId] = styles;
            // A database switch may have raced this customization read. Remove only this exact
            // snapshot so the earlier database's styles don't survive into the new one.
            if (epoch != Volatile.Read(ref _state.DatabaseEpoch))
            {
                // Removes the entry only when it is still this exact instance, so styles written
                // by the new database in the meantime stay.
                _state.ProjectGpsStyles.TryRemove(KeyValuePair.Create(projectId, styles));
            }

            foreach (var c in coords)
            {
                if (displayMode == CoordinateSource.StationStackCoordinates && projectCustomization.StationColorArgb is not null)
                {
                    c.CustomizationOptions = new CustomizationOptions(
                        projectCustomization.StationColorArgb.Value,
                        0,
                        projectCustomization.StationSize ?? projectCustomization.Size,
                        (CustomizationOptions.SymbolType)(projectCustomization.StationSymbol ?? projectCustomization.Symbol),
                        1d);
                }
                else if (displayMode == CoordinateSource.RawStackCoordinates && c.LineUid == 0
                         && projectCustomization.RawOffLineColorArgb is not null)
                {
                    c.CustomizationOptions = new CustomizationOptions(
                        projectCustomization.RawOffLineColorArgb.Value,
                        0,
                        projectCustomization.RawOffLineSize ?? projectCustomization.Size,
                        (CustomizationOptions.SymbolType)(projectCustomization.RawOffLineSymbol ?? projectCustomization.Symbol),
                        1d);
                }
                else if (!(displayMode == CoordinateSource.RawStackCoordinates && c.LineUid != 0))
                {
                    c.CustomizationOptions = new CustomizationOptions(
                        projectCustomization.PrimaryColorArgb,
                        0,
                        projectCustomization.Size,
                        (CustomizationOptions.SymbolType)projectCustomization.Symbol,
                        1d);
                }

                // Every point of the layer is marked as a project point.
                c.LayerType = CoordinateLayerType.Project;
            }
        }
        // The fingerprint and generation snapshot let later checks tell whether the stored rows
        // changed since this read.
        return new ProjectGpsLayer {
            DisplayMode = displayMode,
            Coordinates = coords,
            Fingerprint = stored.Fingerprint,
            StoredDataGeneration = storedDataGeneration
        };
    }

    /// <summary>
    /// Rebuilds a loaded project's GPS-position layer from the database in its current
    /// display mode and stores it. Returns whether the layer changed.
    /// </summary>
    /// <remarks>
    /// With <paramref name="onlyIfChanged"/> the shown points are kept when the reloaded ones
    /// are the same; with <paramref name="displayNow"/> a changed layer is replotted at once.
    /// </remarks>
    private async Task<bool> RefreshVisibleProjectLayerAsync(
        int projectId,
        bool displayNow = false,
        string? expectedWorkspaceScope = null,
        bool onlyIfChanged = false)
    {
        // Wrong workspace, or a project that is no longer loaded, gives false without any read.
        if (!MatchesImportWorkspace(expectedWorkspaceScope)
            || !_state.VisibleProjectCoordinates.TryGetValue(projectId, out var currentLayer))
        {
            return false;
        }

        var displayMode = currentLayer.DisplayMode;
        // Invalidated before the rebuild, so a concurrent HandleProjectGpsRequestAsync cannot
        // reuse the old cached layer.
        InvalidateProjectCoordinateCache(projectId);
        var epoch = Volatile.Read(ref _state.DatabaseEpoch);
        var refreshed = await Task.Run(() => BuildProjectGpsLayerAsync(projectId, displayMode)).ConfigureAwait(false);
        // After the background read, the workspace and epoch are checked again before touching any
        // UI state.
        if (!MatchesImportWorkspace(expectedWorkspaceScope)
            || epoch != Volatile.Read(ref _state.DatabaseEpoch))
        {
            return false;
        }
        return await _dispatcher.InvokeAsync(() =>
        {
            // The final checks run on the UI thread: the layer must still be loaded in the same
            // mode it was read in.
            if (!MatchesImportWorkspace(expectedWorkspaceScope)
                || epoch != Volatile.Read(ref _state.DatabaseEpoch)
                || !_state.VisibleProjectCoordinates.TryGetValue(projectId, out var layer)
                || layer.DisplayMode != displayMode)
            {
                return false;
            }
            // Without onlyIfChanged, a reload always counts as changed. With it, identical points
            // keep the shown coordinates and their styling, but the new fingerprint and generation
            // are adopted so that later checks compare against the latest read.
            bool changed = !onlyIfChanged || !HaveSamePoints(layer.Coordinates, refreshed.Coordinates);
            var current = changed ? refreshed : new ProjectGpsLayer
            {
                DisplayMode = displayMode,
                Coordinates = layer.Coordinates,
                Fingerprint = refreshed.Fingerprint,
                StoredDataGeneration = refreshed.StoredDataGeneration
            };
            _state.VisibleProjectCoordinates[projectId] = current;
            // A refused cache write means the database switched, so only this exact entry is
            // removed from the visible layers.
            if (!CacheIfSameDatabase(epoch, (projectId, displayMode), current))
            {
                _state.VisibleProjectCoordinates.TryRemove(KeyValuePair.Create(projectId, current));
                return false;
            }
            // Replots only when asked; RefreshAfterStoredDataChangesAsync passes false and replots
            // once for all projects.
            if (changed && displayNow)
            {
                RefreshCombinedCoordinates(false);
            }
            // A change that arrived during the read schedules another check.
            CheckAgainIfStoredDataChangedSince(current);
            return changed;
        });
    }

    // True when both lists hold the same points in the same order.
    private static bool HaveSamePoints(
        IReadOnlyList<PostProcessedCoordinate> shown,
        IReadOnlyList<PostProcessedCoordinate> reloaded)
    {
        // Only identity and position fields are compared, so styling differences do not count,
        // while a different order does.
        if (shown.Count != reloaded.Count) return false;
        for (int i = 0; i < shown.Count; i++)
        {
            var left = shown[i];
            var right = reloaded[i];
            if (left.DataId != right.DataId || left.LineUid != right.LineUid
                || left.Moment != right.Moment || left.EPSG != right.EPSG
                || left.UtmX != right.UtmX || left.UtmY != right.UtmY
                || left.UtmZ != right.UtmZ)
            {
                return false;
            }
        }
        return true;
    }

    private bool MatchesImportWorkspace(string? expectedWorkspaceScope)
    {
        // A null scope means no workspace constraint.
        if (expectedWorkspaceScope is null)
        {
            return true;
        }
        // Both sides are normalised and compared ignoring case; for example, a scope of "Data
        // Source=X.DB" matches a current key of "x.db".
        var expected = NormalizeDbKey(expectedWorkspaceScope) ?? string.Empty;
        return string.Equals(_currentDbKey ?? string.Empty, expected, StringComparison.OrdinalIgnoreCase);
    }

    public event Action<bool>? LineDrawingStateChanged;
    public event Action<IReadOnlyList<ProfilePoint>>? CurrentLineDrawPointsChanged;

    public bool IsLineDrawingActive { get; private set; }

    private readonly List<ProfilePoint> _lineDrawPoints = [];
    public IReadOnlyList<ProfilePoint> LineDrawPoints => _lineDrawPoints;

    /// <summary>
    /// Captured when drawing starts; CompleteLineDrawing reads them after the draw mode has been
    /// exited.
    /// </summary>
    public int LineDrawingProjectId { get; private set; }
    public int LineDrawingEpsg { get; private set; }
    public double LineDrawingSearchRadiusMeters { get; private set; }

    /// <summary>
    /// Set from division status events; it is checked only when a drawing starts, not while one is
    /// running.
    /// </summary>
    private bool _divisionInProgress;

    /// <summary>
    /// Fire-and-forget; StartLineDrawingAsync reports an unusable projection through its own event.
    /// </summary>
    private void OnStartDrawingLineRequested(object? sender, StartDrawingLineRequestedEvent e)
        => _ = StartLineDrawingAsync(e.ProjectUid, e.SearchRadiusMeters);

    private void OnProjectLineDivisionStatusChanged(object? sender, ProjectLineDivisionStatusEvent e)
        => _divisionInProgress = e.IsRunning;

    /// <summary>
    /// Enters line-drawing mode for a project. When the project has no usable projection,
    /// raises <see cref="LineDrawingUnavailableEvent"/> instead.
    /// </summary>
    private async Task StartLineDrawingAsync(int projectId, double searchRadiusMeters)
    {
        // No drawing while a line division is running.
        if (_divisionInProgress) return;

        // Drawn points are projected to this EPSG by the caller of CompleteLineDrawing, so drawing
        // is refused without it.
        var epsg = await ResolveProjectEpsgAsync(projectId);

        if (epsg == null || epsg <= 0)
        {
            // Without a valid projection the drawn points cannot be converted to UTM.
            _logger.LogWarning("Line drawing unavailable for project {ProjectId}: no usable projection (EPSG={Epsg}).",
                projectId, epsg);
            _eventSystem.Raise<LineDrawingUnavailableEvent>(new LineDrawingUnavailableEvent(projectId));
            return;
        }

        // Any previous drawing's points are discarded before the mode is entered.
        _lineDrawPoints.Clear();
        LineDrawingProjectId = projectId;
        LineDrawingEpsg = epsg.Value;
        LineDrawingSearchRadiusMeters = searchRadiusMeters;
        IsLineDrawingActive = true;

        LineDrawingStateChanged?.Invoke(true);
        OnPropertyChanged(nameof(IsLineDrawingActive));
    }

    /// <summary>
    /// Add a point to the current drawing.
    /// </summary>
    public void AddLineDrawPoint(ProfilePoint point)
    {
        // Points sent outside the drawing mode are ignored.
        if (!IsLineDrawingActive) return;
        _lineDrawPoints.Add(point);
        // Subscribers receive a copy, so later additions do not change a list they hold.
        CurrentLineDrawPointsChanged?.Invoke(_lineDrawPoints.ToList());
    }

    /// <summary>
    /// Finishes the drawing: raises <see cref="DrawnLineCompletedEvent"/> with the UTM
    /// polyline and exits the draw mode.
    /// </summary>
    public void CompleteLineDrawing(IReadOnlyList<(double X, double Y)> utmPolyline)
    {
        if (!IsLineDrawingActive) return;

        // Captured before ExitLineDrawing clears the drawing state; LineDrawingEpsg is not reset,
        // so the warning below can still read it.
        var projectId = LineDrawingProjectId;
        var searchRadiusMeters = LineDrawingSearchRadiusMeters;
        var clickPoints = _lineDrawPoints.Count;

        ExitLineDrawing();

        // Fewer than two projected points raise no event. The warning is logged only when the user
        // placed at least two points, meaning the projection lost them.
        if (utmPolyline.Count >= 2)
        {
            _eventSystem.Raise(new DrawnLineCompletedEvent(
                projectId,
                utmPolyline,
                searchRadiusMeters));
        }
        else if (clickPoints >= 2)
        {
            // The drawn points were real but could not be projected to the project's CRS.
            _logger.LogWarning(
                "Drawn line for project {ProjectId} discarded: its {Count} points could not be projected to EPSG {Epsg}",
                projectId, clickPoints, LineDrawingEpsg);
        }
    }

    /// <summary>
    /// Cancel the current drawing gesture.
    /// </summary>
    public void CancelLineDrawing()
    {
        if (!IsLineDrawingActive) return;
        ExitLineDrawing();
    }

    /// <summary>
    /// Clears the points and the flag before raising events, so handlers see the mode already
    /// exited.
    /// </summary>
    private void ExitLineDrawing()
    {
        _lineDrawPoints.Clear();
        IsLineDrawingActive = false;

        LineDrawingStateChanged?.Invoke(false);
        CurrentLineDrawPointsChanged?.Invoke(Array.Empty<ProfilePoint>());
        OnPropertyChanged(nameof(IsLineDrawingActive));
    }

    /// <summary>
    /// The model-node handler gets callbacks to replot the combined set and to zoom, so its points
    /// go through the same path as project layers.
    /// </summary>
    private void InitializeModelNodeHandler()
    {
        ModelNodes.Initialize(
            refreshViewport => RefreshCombinedCoordinates(refreshViewport),
            coords => ZoomToCoordinates(coords));
    }

    // --- Profile integration -------------------------------------------
    public event Action<bool>? ProfileCreationStateChanged;
    public event Action<IReadOnlyList<ProfileLine>>? ProfileLinesChanged;
    public event Action<IReadOnlyList<ProfilePoint>>? CurrentProfilePointsChanged;
    public event Action<IReadOnlyList<ProfilePoint>>? ZoomToProfilePointsRequested;

    /// <summary>
    /// Profile creation state lives on the profile handler; this view model forwards calls and
    /// relays its events.
    /// </summary>
    public bool IsProfileCreationActive => Profile.IsProfileCreationActive;

    public void AddProfilePoint(ProfilePoint point) => Profile.AddProfilePoint(point);

    public Task FinishProfileCreationAsync() => Profile.FinishProfileCreationAsync();

    public void CancelProfileCreation() => Profile.CancelProfileCreation();

    /// <summary>
    /// The active-state change also raises IsProfileCreationActive, because that property only
    /// reads through to the handler.
    /// </summary>
    private void InitializeProfileHandler()
    {
        Profile.ProfileCreationStateChanged += isActive =>
        {
            ProfileCreationStateChanged?.Invoke(isActive);
            OnPropertyChanged(nameof(IsProfileCreationActive));
        };
        Profile.ProfileLinesChanged += lines => ProfileLinesChanged?.Invoke(lines);
        Profile.CurrentProfilePointsChanged += points => CurrentProfilePointsChanged?.Invoke(points);
        Profile.ZoomToProfilePointsRequested += points => ZoomToProfilePointsRequested?.Invoke(points);
    }

    // --- Resistivity GRID overlay --------------------------------------
    public event Action<MapRasterLayer?>? RasterLayerChanged;
    /// <summary>
    /// Raised with the id of the grid set to remove from the map.
    /// </summary>
    public event Action<long>? RasterLayerRemoved;

    /// <summary>
    /// Fires when a grid's opacity changes: the renderer applies it to the live layer
    /// without re-fetching the snapshot.
    /// </summary>
    public event Action<long, float>? RasterLayerOpacityChanged;

    /// <summary>
    /// A null layer is passed through unchanged to the subscribers.
    /// </summary>
    public void SetRasterLayer(MapRasterLayer? layer) => RasterLayerChanged?.Invoke(layer);
    public void RemoveRasterLayer(long gridSetId) => RasterLayerRemoved?.Invoke(gridSetId);

    // The grid overlays in top→bottom order.
    public event Action<IReadOnlyList<long>>? ReorderRasterLayersRequested;

    private void OnResistivityMapOpacityChangedEvent(object? sender, ResistivityMapOpacityChangedEvent e)
    {
        // Clamped to [0, 1]; for example, 1.4 becomes 1 and −0.2 becomes 0.
        float opacity = Math.Clamp(e.Opacity, 0f, 1f);
        RasterLayerOpacityChanged?.Invoke(e.GridSetId, opacity);
    }

    private void OnGridSetOrderChangedEvent(object? sender, GridSetOrderChangedEvent e)
    {
        // An empty order is ignored rather than forwarded.
        if (e.GridSetIdsTopDown.Count == 0) return;
        ReorderRasterLayersRequested?.Invoke(e.GridSetIdsTopDown);
    }

    // --- Data change events (from database repository) -----------------
    // Stored coordinates changed: bump the generation and schedule a check of the loaded layers.
    private void SubscribeToStoredDataChanges()
    {
        // The repository calls back with the display mode whose stored coordinates changed.
        _mapDataRepository.SubscribeToCoordinateChanges(OnStoredCoordinatesChanged);
    }

    private void OnStoredCoordinatesChanged(CoordinateSource source)
    {
        // Incremented before scheduling, so every layer read before this notification carries an
        // older generation and is treated as possibly stale.
        Interlocked.Increment(ref _state.StoredDataGeneration);
        ScheduleStoredDataCheck(source);
    }

    // Restarts the quiet period; only the last notification of a burst triggers a refresh.
    private void ScheduleStoredDataCheck(CoordinateSource source)
    {
        // For example, with the 500 ms quiet period, three notifications 100 ms apart cancel the
        // first two waits, and one refresh runs 500 ms after the third, covering every source that
        // was named.
        lock (_storedDataChangeLock)
        {
            _changedSources.Add(source);
            _storedDataChangeCts?.Cancel();
            _storedDataChangeCts = new CancellationTokenSource();
            // Only the newest run survives its wait; earlier runs end at their cancelled
            // Task.Delay.
            StoredDataRefresh = RefreshAfterStoredDataChangesAsync(_storedDataChangeCts.Token);
        }
    }

    private void CheckAgainIfStoredDataChangedSince(ProjectGpsLayer layer)
    {
        // The stored data changed while this layer was loading: give it another look.
        if (layer.StoredDataGeneration != Volatile.Read(ref _state.StoredDataGeneration))
        {
            // Rechecks only the display mode of this layer.
            ScheduleStoredDataCheck(layer.DisplayMode);
        }
    }

    /// <summary>
    /// Keeps a cached layer while it still matches the database: unchanged when no stored-data
    /// change happened since, otherwise confirmed by the store's coordinate fingerprint.
    /// Returns null when the layer must be read again.
    /// </summary>
    private async Task<ProjectGpsLayer?> RevalidateCachedLayerAsync(int projectId, ProjectGpsLayer cached)
    {
        long storedDataGeneration = Volatile.Read(ref _state.StoredDataGeneration);
        // No change notification since the layer was stored, so it is still current without a
        // database query.
        if (cached.StoredDataGeneration == storedDataGeneration)
        {
            return cached;
        }
        // A layer without a fingerprint cannot be confirmed and is read again.
        if (cached.Fingerprint is not { } fingerprint)
        {
            return null;
        }

        var epoch = Volatile.Read(ref _state.DatabaseEpoch);
        CoordinateFingerprint current;
        try
        {
            current = await _mapDataRepository.GetCoordinateFingerprintAsync(projectId, cached.DisplayMode)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Checking the cached map layer of project {ProjectId} against the database failed; reading it again", projectId);
            return null;
        }
        if (current != fingerprint)
        {
            return null;
        }
        // The confirmed copy carries the current generation, so the next revalidation can skip the
        // query until another change arrives.
        var confirmed = new ProjectGpsLayer { DisplayMode = cached.DisplayMode, Coordinates = cached.Coordinates, Fingerprint = fingerprint, StoredDataGeneration = storedDataGeneration };
        CacheIfSameDatabase(epoch, (projectId, cached.DisplayMode), confirmed);
        return confirmed;
    }

    // After the quiet period, reloads the loaded layers of the changed sources whose stored
    // rows changed, and replots once if any of them did.
    private async Task RefreshAfterStoredDataChangesAsync(CancellationToken token)
    {
        try
        {
            // A cancelled wait means a newer notification took over; the collected sources stay in
            // the set for that run.
            await Task.Delay(StoredDataChangeQuietPeriod, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // One refresh at a time.
        await _storedDataRefreshGate.WaitAsync().ConfigureAwait(false);
        // Sources are taken only after the gate is acquired, so a run that waited also covers
        // sources added while it waited.
        try
        {
            CoordinateSource[] changedSources;
            lock (_storedDataChangeLock)
            {
                changedSources = _changedSources.ToArray();
                _changedSources.Clear();
            }

            // Only layers shown in a changed display mode can be affected.
            var loadedProjects = _state.VisibleProjectCoordinates
                .Where(layer => changedSources.Contains(layer.Value.DisplayMode))
                .Select(layer => layer.Key)
                .ToList();

            if (loadedProjects.Count == 0)
            {
                return;
            }

            // Projects are checked and reloaded concurrently; a failure of one is logged and
            // counts as unchanged.
            var changed = await Task.WhenAll(loadedProjects.Select(async projectId =>
            {
                try
                {
                    if (!await StoredRowsChangedAsync(projectId).ConfigureAwait(false))
                    {
                        return false;
                    }
                    // Only changed points replace the shown ones, and the replot is left to the
                    // single call below.
                    return await RefreshVisibleProjectLayerAsync(
                        projectId,
                        expectedWorkspaceScope: null,
                        onlyIfChanged: true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Reloading the map layer of project {ProjectId} after a change to the stored station or raw data failed", projectId);
                    return false;
                }
            })).ConfigureAwait(false);
            if (changed.Any(changedProject => changedProject))
            {
                // One replot on the UI thread, and only when at least one project's points
                // changed.
                await _dispatcher.InvokeAsync(() => RefreshCombinedCoordinates(refreshViewport: false));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reloading the map after a change to the stored station or raw data failed");
        }
        finally
        {
            _storedDataRefreshGate.Release();
        }
    }

    /// <summary>
    /// The cheap half of <see cref="RefreshAfterStoredDataChangesAsync"/>'s skip condition:
    /// could the stored rows of <paramref name="projectId"/> have changed since its layer was loaded?
    /// </summary>
    private async Task<bool> StoredRowsChangedAsync(int projectId)
    {
        // A layer that has no fingerprint or is no longer loaded counts as changed; a missing
        // layer then makes the reload return false anyway.
        if (!_state.VisibleProjectCoordinates.TryGetValue(projectId, out var layer)
            || layer.Fingerprint is not { } fingerprint)
        {
            return true;
        }
        try
        {
            // A fingerprint that differs from the one stored at load time means the rows changed;
            // a failed check is treated as changed.
            return await _mapDataRepository.GetCoordinateFingerprintAsync(projectId, layer.DisplayMode).ConfigureAwait(false)
                != fingerprint;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Checking the map layer of project {ProjectId} against the database failed; reading it again", projectId);
            return true;
        }
    }

    // A selectable project: its id and display name.
    public sealed class ProjectOption
    {
        public int Id { get; }
        public string Name { get; }
        public ProjectOption(int id, string name) { Id = id; Name = name; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Holds ProjectOption entries for a project picker; choosing one goes through
    /// SelectedProjectOption.
    /// </summary>
    public ObservableCollection<ProjectOption> ProjectList { get; } = [];

    /// <summary>
    /// Backing field of the selected line; the highlight uses it when no id set is known.
    /// </summary>
    private int? _selectedLineUid;
    /// <summary>The line whose GPS points are highlighted, if any.</summary>
    public int? SelectedLineUid
    {
        get => _selectedLineUid;
        set
        {
            if (_selectedLineUid == value) return;
            _selectedLineUid = value;
            OnPropertyChanged(nameof(SelectedLineUid));
        }
    }

    /// <summary>Data ids (<c>PostProcessedCoordinate.DataId</c>) of the points to highlight;
    /// null when the highlight follows <see cref="SelectedLineUid"/>.</summary>
    internal HashSet<long>? HighlightedStationIds { get; set; }

    /// <summary>
    /// Read by the highlight loads, which skip or discard results when it is null or has changed.
    /// </summary>
    public int? SelectedProjectUid
    {
        get => _selectedProjectUid;
        set
        {
            if (_selectedProjectUid == value) return;
            _selectedProjectUid = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Counts only drawable points, as set by SetCoordinates, and is reset to 0 on a database
    /// switch.
    /// </summary>
    public int PlottedCount
    {
        get => _plottedCount;
        private set
        {
            if (_plottedCount == value) return;
            _plottedCount = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Station stack is the initial source; the commands and OnShowProjectRawDataPlotEvent change
    /// it.
    /// </summary>
    private CoordinateSource _selectedSource = CoordinateSource.StationStackCoordinates;

    public CoordinateSource SelectedSource
    {
        get => _selectedSource;
        set
        {
            if (_selectedSource == value) return;
            _selectedSource = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Whether the map zooms to a selected station or line.
    /// </summary>
    public bool AutoCenterOnNavigation
    {
        // Read from the settings on every access, so outside changes to the setting show here
        // without a notification.
        get => _mapSettings.Value.AutoCenterOnNavigation;
        set
        {
            if (value == _mapSettings.Value.AutoCenterOnNavigation) return;
            // The setting is stored through Modify; equal values return earlier without a write or
            // a notification.
            _mapSettings.Modify(s =>
            {
                s.AutoCenterOnNavigation = value;
                return s;
            });
            OnPropertyChanged();
        }
    }

    private ProjectOption? _selectedProjectOption;
    public ProjectOption? SelectedProjectOption
    {
        get => _selectedProjectOption;
        set
        {
            // Compared by reference; selecting null leaves SelectedProjectUid unchanged.
            if (ReferenceEquals(_selectedProjectOption, value)) return;
            _selectedProjectOption = value;
            OnPropertyChanged();

            if (value != null)
            {
                SelectedProjectUid = value.Id;
            }
        }
    }

    /// <summary>
    /// Counters are fields rather than properties so that Interlocked and Volatile can take them by
    /// reference. The concurrent dictionaries are read from background loads; the two plain
    /// dictionaries are guarded by locking on themselves.
    /// </summary>
    private sealed class MapState
    {
        /// <summary>
        /// Bumped on each database switch; loads compare it before caching or applying results.
        /// </summary>
        public long DatabaseEpoch;
        /// <summary>
        /// Bumped on each stored-data change notification; each layer records the value read before
        /// its load.
        /// </summary>
        public long StoredDataGeneration;
        /// <summary>
        /// Source of the per-project request versions handed out by RegisterProjectGpsRequest.
        /// </summary>
        public long ProjectGpsRequestCounter;
        /// <summary>
        /// Bumped by loads that may zoom; only the load holding the latest value zooms.
        /// </summary>
        public int PendingZoomVersion;

        /// <summary>
        /// The loaded project layers, keyed by project id; written only in dispatcher steps, apart
        /// from the direct write in OnShowProjectRawDataPlotEvent.
        /// </summary>
        public ConcurrentDictionary<int, ProjectGpsLayer> VisibleProjectCoordinates { get; } = new();
        public Dictionary<int, long> ProjectGpsRequestVersions { get; } = new();
        /// <summary>
        /// Layers keyed by project and display mode, so a project's station and raw layers are
        /// cached separately.
        /// </summary>
        public Dictionary<(int projectId, CoordinateSource displayMode), ProjectGpsLayer> ProjectCoordinateCache { get; } = new();
        /// <summary>
        /// Per-project styles from a project customization, applied to every later load of that
        /// project.
        /// </summary>
        public ConcurrentDictionary<int, ProjectGpsStyles> ProjectGpsStyles { get; } = new();
    }

    /// <summary>
    /// A project's loaded layer. The fingerprint and generation record the stored state it was read
    /// from; DisplayMode and Coordinates can be replaced after creation.
    /// </summary>
    private sealed class ProjectGpsLayer
    {
        public CoordinateFingerprint? Fingerprint { get; init; }
        public long StoredDataGeneration { get; init; }
        public CoordinateSource DisplayMode { get; set; } = CoordinateSource.StationStackCoordinates;
        public List<PostProcessedCoordinate> Coordinates { get; set; } = [];
    }

    /// <summary>
    /// Parameter order differs from the event's colour slots; callers pass on-line, off-line,
    /// station, then highlight.
    /// </summary>
    private sealed record ProjectGpsStyles(
        CustomizationOptions RawOnLine,
        CustomizationOptions RawOffLine,
        CustomizationOptions Station,
        CustomizationOptions Highlight);
}
