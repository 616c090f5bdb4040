/*
 * Keeps the map's model-node points for each inversion run, along with their display options and
 * top-down order, by reacting to four event types subscribed in the constructor. A visibility
 * change stamps a per-run version and loads coordinates on a background task. The result is posted
 * to the dispatcher, where it is applied only if no newer request for that run arrived meanwhile.
 * Display changes and deletions update the shared dictionaries and then call the refresh callback.
 * Initialize must supply the refresh and zoom callbacks, otherwise these updates never reach the
 * map. Dispose removes the event subscriptions.
 */
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Presentation.Components.ModelNode;

public sealed class MapModelNodeHandler : IDisposable
{
    private readonly IModelNodeDataPort _modelNodeDataPort;
    private readonly IEventSystem _eventSystem;
    private readonly ISetting<BaseMapSettings> _mapSettings;
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Shared across all runs, so every stamp gets a distinct, increasing version.
    /// </summary>
    private long _requestCounter;
    /// <summary>
    /// Counts only requests that asked to zoom, so a load can check whether it is still the newest
    /// zoom request.
    /// </summary>
    private long _zoomCounter;
    private Action<bool>? _refreshCombinedCoordinates;
    private Action<IReadOnlyList<PostProcessedCoordinate>>? _zoomToCoordinates;

    internal Dictionary<long, List<PostProcessedCoordinate>> VisibleModelNodeCoordinates { get; } = [];

    internal Dictionary<long, CustomizationOptions> ModelNodeCustomizationOptions { get; } = [];

    private readonly List<long> _modelNodeOrderTopDown = [];

    /// <summary>
    /// Maps each inversion run id to its latest stamped version. It is read and written under a
    /// lock because stamping happens on the event thread and checking happens on the dispatcher.
    /// </summary>
    private readonly Dictionary<long, long> _requestVersions = [];
    
    public MapModelNodeHandler(
        IModelNodeDataPort modelNodeDataPort,
        IEventSystem eventSystem,
        ISetting<BaseMapSettings> mapSettings,
        ILogger<MapModelNodeHandler> logger,
        IDispatcher dispatcher)
    {
        _modelNodeDataPort = modelNodeDataPort;
        _eventSystem = eventSystem;
        _mapSettings = mapSettings;
        _logger = logger;
        _dispatcher = dispatcher;

        _eventSystem.Subscribe<ModelNodeVisibilityChangedEvent>(this, OnModelNodeVisibilityChangedEvent);
        _eventSystem.Subscribe<InversionDeletedEvent>(this, OnInversionDeletedEvent);
        _eventSystem.Subscribe<ModelNodeCustomizationChangedEvent>(this, OnModelNodeCustomizationChangedEvent);
        _eventSystem.Subscribe<ModelNodeOrderChangedEvent>(this, OnModelNodeOrderChangedEvent);
    }

    /// <summary>
    /// Until this is called, both callbacks are null and refreshes and zooms are silently skipped.
    /// </summary>
    internal void Initialize(
        Action<bool> refreshCombinedCoordinates,
        Action<IReadOnlyList<PostProcessedCoordinate>> zoomToCoordinates)
    {
        _refreshCombinedCoordinates = refreshCombinedCoordinates;
        _zoomToCoordinates = zoomToCoordinates;
    }

    internal IReadOnlyList<long> OrderTopDown => _modelNodeOrderTopDown;
    
    public void Dispose()
    {
        _eventSystem.Unsubscribe<ModelNodeVisibilityChangedEvent>(this);
        _eventSystem.Unsubscribe<InversionDeletedEvent>(this);
        _eventSystem.Unsubscribe<ModelNodeCustomizationChangedEvent>(this);
        _eventSystem.Unsubscribe<ModelNodeOrderChangedEvent>(this);
    }

    internal void OnDatabasePathChanged()
    {
        VisibleModelNodeCoordinates.Clear();
        ModelNodeCustomizationOptions.Clear();
        _modelNodeOrderTopDown.Clear();
        // Clearing the versions makes any load still in flight fail IsLatestRequest, so results
        // from the previous database are dropped.
        lock (_requestVersions) _requestVersions.Clear();
    }

    private void OnModelNodeVisibilityChangedEvent(object? sender, ModelNodeVisibilityChangedEvent e)
        => _ = HandleModelNodeVisibilityAsync(e);

    private async Task HandleModelNodeVisibilityAsync(ModelNodeVisibilityChangedEvent e)
    {
        // The stamp is taken before any await so that a later event for the same run supersedes
        // this one. A zoom version is only issued when the node is being shown and zoom was
        // requested.
        var (version, zoomVersion) = StampRequest(e.InversionRunId, e.IsVisible && e.ZoomToPoints);
        try
        {
            if (e.IsVisible)
            {
                var coords = await Task.Run(async () =>
                {
                    var modelCoordinates = await _modelNodeDataPort
                        .GetModelCoordinatesForInversionAsync(e.InversionRunId)
                        .ConfigureAwait(false);

                    return modelCoordinates.Select(m =>
                    {
                        // Uses options already stored for the run by
                        // OnModelNodeCustomizationChangedEvent, otherwise the default small
                        // ellipse.
                        var customizationOptions = ModelNodeCustomizationOptions.TryGetValue(
                            e.InversionRunId, out var cached) ? cached : GetDefaultCustomizationOptions();

                        return new PostProcessedCoordinate(
                            m.UtmX, m.UtmY, m.UtmZ, m.Epsg, m.ModelId,
                            0, 0, MomentType.Low, customizationOptions,
                            CoordinateLayerType.Model);
                    }).ToList();
                }).ConfigureAwait(false);

                // Applying on the dispatcher keeps all changes to the visible-coordinates
                // dictionary and the callbacks on one thread.
                _dispatcher.Post(() => ApplyVisibleModelNode(e.InversionRunId, version, zoomVersion, coords));
            }
            else
            {
                // Hiding is also stamped. For example, show takes v1 and hide takes v2, and the
                // slow load for v1 arrives afterwards. ApplyVisibleModelNode then sees a current
                // version of 2 and discards it.
                _dispatcher.Post(() => RemoveModelNode(e.InversionRunId, version));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "Failed to update map visibility of model node {InversionRunId}", e.InversionRunId);
        }
    }

    internal (long Version, long ZoomVersion) StampRequest(long inversionRunId, bool requestsZoom)
    {
        var version = Interlocked.Increment(ref _requestCounter);
        lock (_requestVersions) _requestVersions[inversionRunId] = version;
        var zoomVersion = requestsZoom ? Interlocked.Increment(ref _zoomCounter) : 0;
        return (version, zoomVersion);
    }

    internal void ApplyVisibleModelNode(long inversionRunId, long version, long zoomVersion, List<PostProcessedCoordinate> coords)
    {
        // Drops results from superseded requests for this run.
        if (!IsLatestRequest(inversionRunId, version)) return;

        VisibleModelNodeCoordinates[inversionRunId] = coords;
        _refreshCombinedCoordinates?.Invoke(false);

        // Zooms only when this is still the newest zoom request across all runs. For example, if
        // run A stamps zoom 1 and run B stamps zoom 2, A's late result sees the counter at 2 and
        // does not zoom.
        if (zoomVersion != 0 && _mapSettings.Value.AutoZoomToNewGpsPositions
            && coords.Count > 0 && Volatile.Read(ref _zoomCounter) == zoomVersion)
        {
            _zoomToCoordinates?.Invoke(coords);
        }
    }

    internal void RemoveModelNode(long inversionRunId, long version)
    {
        if (!IsLatestRequest(inversionRunId, version)) return;
        VisibleModelNodeCoordinates.Remove(inversionRunId);
        _refreshCombinedCoordinates?.Invoke(false);
    }

    /// <summary>
    /// Returns false when the run has no entry, for example after OnDatabasePathChanged.
    /// </summary>
    private bool IsLatestRequest(long inversionRunId, long version)
    {
        lock (_requestVersions)
            return _requestVersions.TryGetValue(inversionRunId, out var current) && current == version;
    }

    private void OnInversionDeletedEvent(object? sender, InversionDeletedEvent? e)
    {
        if (e == null)
        {
            return;
        }

        // Deletion is not version-stamped, and it refreshes only when the run was actually
        // visible.
        _dispatcher.Post(() =>
        {
            if (VisibleModelNodeCoordinates.Remove(e.InversionRunId))
            {
                _refreshCombinedCoordinates?.Invoke(false);
            }
        });
    }

    private void OnModelNodeCustomizationChangedEvent(object? sender, ModelNodeCustomizationChangedEvent e)
    {
        // Opacity is forced into 0–1, and an invalid size falls back to 6. For example, a Size of
        // -2 or NaN becomes 6.
        var opacity = Math.Clamp(e.Opacity, 0d, 1d);
        var size = double.IsNaN(e.Size) || double.IsInfinity(e.Size) || e.Size <= 0d
            ? 6d
            : e.Size;
        var options = new CustomizationOptions(
            e.PrimaryColorArgb,
            0,
            size,
            (CustomizationOptions.SymbolType)e.Symbol,
            opacity);

        // Stored even when the run is not visible, so a later load picks these options up.
        ModelNodeCustomizationOptions[e.InversionRunId] = options;

        if (VisibleModelNodeCoordinates.TryGetValue(e.InversionRunId, out var coordinates))
        {
            // Updates the existing coordinate objects in place rather than rebuilding the list.
            foreach (var coordinate in coordinates)
            {
                coordinate.CustomizationOptions = options;
            }

            _refreshCombinedCoordinates?.Invoke(false);
        }
    }
    
    private void OnModelNodeOrderChangedEvent(object? sender, ModelNodeOrderChangedEvent e)
    {
        // The event's list replaces the whole order; ids are not merged with the previous order.
        _modelNodeOrderTopDown.Clear();
        _modelNodeOrderTopDown.AddRange(e.InversionRunIdsTopDown);
        _refreshCombinedCoordinates?.Invoke(false);
    }

    /// <summary>
    /// Fallback for runs with no stored options: color 0, size 6, ellipse.
    /// </summary>
    private static CustomizationOptions GetDefaultCustomizationOptions()
    {
        return new CustomizationOptions(
            0,
            0,
            6d,
            CustomizationOptions.SymbolType.Ellipse);
    }
}
