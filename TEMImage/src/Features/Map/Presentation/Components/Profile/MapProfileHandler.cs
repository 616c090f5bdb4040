/*
 * Keeps a cache of profile lines fetched from the drawing port, plus the set of checked profile
 * ids, per-profile colour overrides and a top-down draw order. Whenever any of these change, it
 * builds a filtered, ordered and recoloured snapshot and posts it to ProfileLinesChanged through
 * the dispatcher. Creation runs in three steps: a creation-requested event posts
 * StartProfileCreation, the host adds points with AddProfilePoint, and FinishProfileCreationAsync
 * sends the request and the points to the port. The lock guards the cache, the checked ids and the
 * overrides, because refreshes finish on thread-pool continuations.
 */
using Avalonia.Threading;

using Microsoft.Extensions.Logging;

using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Events;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Presentation.ViewModels;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.ProfilePlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Presentation.Components.Profile;

/// <summary>
///     Handles loose interactive profiles on the map: creation state, profile line visibility, profile point selection,
///     and publishing refreshed line geometry.
/// </summary>
public sealed class MapProfileHandler : IDisposable {
    private readonly IDispatcher _dispatcher;

    private readonly IEventSystem _eventSystem;
    private readonly ILogger _logger;
    private readonly IProfileDrawingPort _profileDrawingPort;
    /// <summary>
    /// Guards _checkedProfileIds, _cachedProfileLines and _profileLineColorOverrides; the creation
    /// fields and _profileOrderTopDown are used outside it.
    /// </summary>
    private readonly object _profileVisibilitySync = new();
    /// <summary>
    /// Only lines whose id is in this set are published or zoomed to.
    /// </summary>
    private readonly HashSet<long> _checkedProfileIds = [];
    private readonly List<ProfileLine> _cachedProfileLines = [];
    private readonly Dictionary<long, int> _profileLineColorOverrides = [];
    /// <summary>
    /// Replaced wholesale by each ProfileOrderChangedEvent and read without the lock while a
    /// snapshot is ordered.
    /// </summary>
    private readonly List<long> _profileOrderTopDown = [];
    private readonly List<ProfilePoint> _currentProfilePoints = [];

    /// <summary>
    /// Null while no creation is in progress; finishing while active with a null request just
    /// cancels.
    /// </summary>
    private ProfileCreationRequest? _profileCreationRequest;
    private bool _isProfileCreationActive;

    public MapProfileHandler(
        IEventSystem eventSystem,
        IProfileDrawingPort profileDrawingPort,
        ILogger<MapProfileHandler> logger,
        IDispatcher dispatcher
    ) {
        _eventSystem = eventSystem;
        _profileDrawingPort = profileDrawingPort;
        _logger = logger;
        _dispatcher = dispatcher;

        // Each invalidation from the port starts a fire-and-forget refresh;
        // RefreshProfileLinesAsync logs its own failures.
        _profileDrawingPort.ProfileLinesInvalidated += () =>
            _ = RefreshProfileLinesAsync();

        _eventSystem.Subscribe<ProfileCreationRequestedEvent>(
            this, OnProfileCreationRequestedEvent
        );
        _eventSystem.Subscribe<ProfileOrderChangedEvent>(
            this, OnProfileOrderChangedEvent
        );
        _eventSystem.Subscribe<ProfileMapVisibilityChangedEvent>(
            this, OnProfileMapVisibilityChangedEvent
        );
        _eventSystem.Subscribe<ProfileLineColorChangedEvent>(
            this, OnProfileLineColorChangedEvent
        );
        _eventSystem.Subscribe<ProfileCreatedEvent>(
            this, (_, _) => _ = RefreshProfileLinesAsync()
        );
        _eventSystem.Subscribe<ProfileDeletedEvent>(
            this, OnProfileDeletedEvent
        );

        // Fills the cache at startup; until some profile is checked, the published snapshot stays
        // empty.
        _ = RefreshProfileLinesAsync();
    }

    public event Action<bool>? ProfileCreationStateChanged;
    public event Action<IReadOnlyList<ProfileLine>>? ProfileLinesChanged;
    public event Action<IReadOnlyList<ProfilePoint>>? CurrentProfilePointsChanged;
    public event Action<IReadOnlyList<ProfilePoint>>? ZoomToProfilePointsRequested;
    public bool IsProfileCreationActive => _isProfileCreationActive;

    /// <summary>
    /// Removes the six event-system subscriptions made in the constructor.
    /// </summary>
    public void Dispose() {
        _eventSystem.Unsubscribe<ProfileCreationRequestedEvent>(this);
        _eventSystem.Unsubscribe<ProfileOrderChangedEvent>(this);
        _eventSystem.Unsubscribe<ProfileMapVisibilityChangedEvent>(this);
        _eventSystem.Unsubscribe<ProfileLineColorChangedEvent>(this);
        _eventSystem.Unsubscribe<ProfileCreatedEvent>(this);
        _eventSystem.Unsubscribe<ProfileDeletedEvent>(this);
    }

    /// <summary>Host calls this to add a profile sample point while creation is active.</summary>
    public void AddProfilePoint(ProfilePoint point) {
        // Points that arrive before StartProfileCreation or after a cancel are dropped.
        if (!_isProfileCreationActive) {
            return;
        }

        _currentProfilePoints.Add(point);
        // Handlers get a copy, so later additions do not change a list they already hold.
        CurrentProfilePointsChanged?.Invoke([.. _currentProfilePoints]);
    }

    public async Task FinishProfileCreationAsync() {
        if (!_isProfileCreationActive) {
            return;
        }

        if (_profileCreationRequest is null) {
            _dispatcher.Post(CancelProfileCreation);
            return;
        }

        // With fewer than two points nothing happens and creation stays active, so the host can
        // keep adding points.
        if (_currentProfilePoints.Count < 2) {
            return;
        }

        // Copies are taken before the await, so points added during the port call are not part of
        // this request.
        ProfileCreationRequest request = _profileCreationRequest;
        var points = _currentProfilePoints.ToList();
        Result<long> result = await _profileDrawingPort.CreateProfileAsync(request, points).ConfigureAwait(false);
        // Posted because the continuation may run off the dispatcher thread after
        // ConfigureAwait(false); the points are cleared whether or not creation succeeded.
        _dispatcher.Post(CancelProfileCreation);

        if (result.IsSuccess) {
            _ = RefreshProfileLinesAsync();
        }
    }

    public void CancelProfileCreation() {
        _profileCreationRequest = null;
        _currentProfilePoints.Clear();
        CurrentProfilePointsChanged?.Invoke([]);
        SetProfileCreationActive(false);
    }

    /// <summary>
    /// Raises ProfileCreationStateChanged only on a real change, so repeated cancels stay silent.
    /// </summary>
    private void SetProfileCreationActive(bool isActive) {
        if (_isProfileCreationActive == isActive) {
            return;
        }

        _isProfileCreationActive = isActive;
        ProfileCreationStateChanged?.Invoke(isActive);
    }

    private void StartProfileCreation(ProfileCreationRequest request) {
        _profileCreationRequest = request;
        _currentProfilePoints.Clear();
        CurrentProfilePointsChanged?.Invoke([]);
        SetProfileCreationActive(true);
    }

    private void OnProfileCreationRequestedEvent(
        object? sender, ProfileCreationRequestedEvent e
    ) {
        var request = new ProfileCreationRequest(
            e.ProfileName, e.InversionRunId, e.SearchRadiusMeters
        );
        // The request is built on the event's thread, while all state changes and notifications
        // run on the dispatcher.
        _dispatcher.Post(() => StartProfileCreation(request));
    }

    private void OnProfileMapVisibilityChangedEvent(
        object? sender, ProfileMapVisibilityChangedEvent e
    ) {
        if (e.ProfileId <= 0) {
            return;
        }

        bool onDemandFetch = false;
        bool publishVisible;

        lock (_profileVisibilitySync) {
            if (e.IsVisible) {
                publishVisible = _checkedProfileIds.Add(e.ProfileId);
                onDemandFetch = publishVisible
                             && (_cachedProfileLines.Count == 0
                              || !_cachedProfileLines.Any(
                                  line => line.Id == e.ProfileId
                              ));
            } else {
                // Add and Remove return false for a repeated state, so a duplicate event publishes
                // nothing.
                publishVisible = _checkedProfileIds.Remove(e.ProfileId);
            }
        }

        if (onDemandFetch) {
            _ = RefreshProfileLinesAsync(e.ZoomToLine ? e.ProfileId : null);
            return;
        }

        if (publishVisible) {
            _ = PublishVisibleProfileLinesAsync();
        }

        // For lines already cached, the zoom runs immediately on the event's thread rather than
        // being posted.
        if (e.ZoomToLine) {
            RequestProfileZoomIfVisible(e.ProfileId);
        }
    }

    private void OnProfileDeletedEvent(
        object? sender, ProfileDeletedEvent e
    ) {
        if (e.ProfileId <= 0) {
            return;
        }

        lock (_profileVisibilitySync) {
            // Both entries are dropped so that a reused id does not inherit visibility or colour.
            _checkedProfileIds.Remove(e.ProfileId);
            _profileLineColorOverrides.Remove(e.ProfileId);
        }

        _ = RefreshProfileLinesAsync();
    }

    private void OnProfileLineColorChangedEvent(
        object? sender, ProfileLineColorChangedEvent e
    ) {
        if (e.ProfileId <= 0) {
            return;
        }

        bool showsOnVisibleLayer;

        lock (_profileVisibilitySync) {
            // A colour of zero clears the override, so the line falls back to the colour the port
            // supplied.
            if (e.ColorArgb == 0) {
                _profileLineColorOverrides.Remove(e.ProfileId);
            } else {
                _profileLineColorOverrides[e.ProfileId] = e.ColorArgb;
            }

            // Hidden profiles keep the new override but cause no publish until they are shown.
            showsOnVisibleLayer = _checkedProfileIds.Contains(e.ProfileId);
        }

        if (showsOnVisibleLayer) {
            _ = PublishVisibleProfileLinesAsync();
        }
    }

    private void OnProfileOrderChangedEvent(
        object? sender, ProfileOrderChangedEvent e
    ) {
        _profileOrderTopDown.Clear();
        _profileOrderTopDown.AddRange(e.ProfileIdsTopDown);
        _ = PublishVisibleProfileLinesAsync();
    }

    private async Task RefreshProfileLinesAsync(long? zoomProfileId = null) {
        try {
            IReadOnlyList<ProfileLine> lines =
                await _profileDrawingPort.GetProfileLinesAsync().ConfigureAwait(false);

            // The cache is replaced as a whole, so lines deleted at the port disappear from it.
            lock (_profileVisibilitySync) {
                _cachedProfileLines.Clear();
                _cachedProfileLines.AddRange(lines);
            }

            await PublishVisibleProfileLinesAsync().ConfigureAwait(false);

            if (zoomProfileId.HasValue) {
                long zoomId = zoomProfileId.Value;
                // Posted so that ZoomToProfilePointsRequested is raised on the dispatcher; the
                // call rechecks visibility, since the profile may have been unchecked in the
                // meantime.
                _dispatcher.Post(() => RequestProfileZoomIfVisible(zoomId));
            }
        } catch (OperationCanceledException) {
            // Shutdown race.
        } catch (Exception ex) {
            _logger.LogError(ex, "Error refreshing profile lines");
        }
    }

    /// <summary>
    /// The snapshot is taken on the caller's thread and only the notification is posted; the
    /// returned task is already complete.
    /// </summary>
    private Task PublishVisibleProfileLinesAsync() {
        IReadOnlyList<ProfileLine> visibleLines = GetVisibleProfileLinesSnapshot();
        _dispatcher.Post(() => ProfileLinesChanged?.Invoke(visibleLines));

        return Task.CompletedTask;
    }

    private IReadOnlyList<ProfileLine> GetVisibleProfileLinesSnapshot() {
        List<ProfileLine> cachedLines;
        var checkedIds = new HashSet<long>();
        var colorOverrides = new Dictionary<long, int>();

        lock (_profileVisibilitySync) {
            // Returns an empty list when nothing is checked or nothing is cached, which clears the
            // lines on screen.
            if (_checkedProfileIds.Count == 0 || _cachedProfileLines.Count == 0) {
                return [];
            }

            // Copies are taken so that filtering, ordering and recolouring run outside the lock.
            cachedLines = [.. _cachedProfileLines];
            checkedIds.UnionWith(_checkedProfileIds);
            colorOverrides = new Dictionary<long, int>(_profileLineColorOverrides);
        }

        IReadOnlyList<ProfileLine> filtered = FilterVisibleProfileLines(cachedLines, checkedIds);
        // Arranges the visible lines by the last top-down order received.
        IReadOnlyList<ProfileLine> ordered = MapDataViewModel.OrderItemsForRendering(
            filtered, line => line.Id, _profileOrderTopDown
        );

        return ApplyProfileLineColorOverrides(ordered, colorOverrides);
    }

    private void RequestProfileZoomIfVisible(long profileId) {
        ProfileLine? line;

        lock (_profileVisibilitySync) {
            if (!_checkedProfileIds.Contains(profileId)) {
                return;
            }

            line = _cachedProfileLines.FirstOrDefault(l => l.Id == profileId);
        }

        // A line with no points gives the map nothing to zoom to.
        if (line is null || line.Points.Count == 0) {
            return;
        }

        ZoomToProfilePointsRequested?.Invoke(line.Points);
    }

    internal static IReadOnlyList<ProfileLine> FilterVisibleProfileLines(
        IReadOnlyCollection<ProfileLine> cachedLines,
        IReadOnlyCollection<long> checkedIds
    ) {
        if (cachedLines.Count == 0 || checkedIds.Count == 0) {
            return [];
        }

        // Reuses a HashSet argument as it is; any other collection is copied into one for
        // constant-time lookups.
        var checkedIdSet = checkedIds as HashSet<long> ?? [.. checkedIds];

        return cachedLines
              .Where(line => checkedIdSet.Contains(line.Id))
              .ToList();
    }

    internal static IReadOnlyList<ProfileLine> ApplyProfileLineColorOverrides(
        IReadOnlyCollection<ProfileLine> lines,
        IReadOnlyDictionary<long, int> colorOverrides
    ) {
        if (lines.Count == 0) {
            return [];
        }

        if (colorOverrides.Count == 0) {
            return lines.ToList();
        }

        // The with expression yields a new line, so the cached instances keep their original
        // colour.
        return lines.Select(
                        line => colorOverrides.TryGetValue(line.Id, out int colourArgb)
                            ? line with { ColorArgb = colourArgb }
                            : line
                    )
                    .ToList();
    }

    /// <summary>
    /// Clears all per-database state so old profile ids cannot match the new database; nothing is
    /// published here, and the cache refills only on a later refresh.
    /// </summary>
    internal void OnDatabasePathChanged() {
        lock (_profileVisibilitySync) {
            _checkedProfileIds.Clear();
            _cachedProfileLines.Clear();
            _profileLineColorOverrides.Clear();
        }

        _profileOrderTopDown.Clear();
    }
}
