/*
 * Keeps the map's desired set of visible project GPS layers, each with its display mode, plus a
 * load state per visible project, all guarded by one lock. Writers change the dictionaries inside
 * the lock and bump a generation counter on every change to the desired set. Events are raised
 * only after the lock is released, so handlers never run while it is held. Load state is kept only
 * for projects still in the desired set.
 */
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Registry backing <see cref="IMapProjectVisibilityContract"/>. Owns the
/// desired-visibility dictionary and the per-project GPS load-state map.
/// </summary>
public sealed class MapProjectVisibilityService : IMapProjectVisibilityContract
{
    private readonly object _gate = new();
    private readonly Dictionary<int, MapProjectGpsVisibility> _visible = [];
    private readonly Dictionary<int, MapProjectGpsLoadState> _loadState = [];
    private volatile bool _isPopulated;
    /// <summary>
    /// Incremented on every change to the desired set but not on load-state-only changes. Readers
    /// can compare two values to tell whether the set moved in between.
    /// </summary>
    private long _currentGeneration;

    public bool IsPopulated => _isPopulated;
    public long CurrentGeneration => Interlocked.Read(ref _currentGeneration);

    public IReadOnlyList<MapProjectGpsVisibility> VisibleProjects
    {
        get
        {
            lock (_gate)
                return [.. _visible.Values];
        }
    }

    public event EventHandler? DesiredStateChanged;
    public event EventHandler<int>? GpsLoadStateChanged;

    public void SetVisibility(int projectId, string projectName, CoordinateSource displayMode, bool isVisible)
    {
        // Ids of zero or below are ignored and raise no event.
        if (projectId <= 0) return;

        var loadChanged = false;
        lock (_gate)
        {
            if (isVisible)
            {
                var entry = new MapProjectGpsVisibility(projectId, projectName, displayMode);
                // Uses value equality, so showing a project again with the same name and display
                // mode changes nothing and raises no event.
                if (_visible.TryGetValue(projectId, out var existing) && existing == entry)
                    return;
                _visible[projectId] = entry;
            }
            else
            {
                if (!_visible.Remove(projectId))
                    return;
                // Hiding a project also drops its load state. The load-state event fires only if
                // there was a state to drop.
                loadChanged = _loadState.Remove(projectId);
            }

            Interlocked.Increment(ref _currentGeneration);
        }

        DesiredStateChanged?.Invoke(this, EventArgs.Empty);
        if (loadChanged)
            GpsLoadStateChanged?.Invoke(this, projectId);
    }

    public void SetDisplayMode(int projectId, CoordinateSource displayMode)
    {
        lock (_gate)
        {
            // Unknown or hidden projects are ignored, so this method cannot make a project
            // visible.
            if (!_visible.TryGetValue(projectId, out var existing) || existing.DisplayMode == displayMode)
                return;

            _visible[projectId] = existing with { DisplayMode = displayMode };
            Interlocked.Increment(ref _currentGeneration);
        }

        DesiredStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReplaceAll(IReadOnlyList<MapProjectGpsVisibility> visibleProjects)
    {
        ArgumentNullException.ThrowIfNull(visibleProjects);

        List<int>? staleLoadStates = null;
        lock (_gate)
        {
            _visible.Clear();
            foreach (var project in visibleProjects.Where(p => p.ProjectId > 0))
                _visible[project.ProjectId] = project;

            if (_loadState.Count > 0)
            {
                // The stale keys are copied to a list first because removing entries from the
                // dictionary while enumerating its keys would throw.
                foreach (var projectId in _loadState.Keys.Where(id => !_visible.ContainsKey(id)).ToList())
                {
                    _loadState.Remove(projectId);
                    (staleLoadStates ??= []).Add(projectId);
                }
            }

            // This is set even for an empty list, so an empty map still counts as populated.
            _isPopulated = true;
            Interlocked.Increment(ref _currentGeneration);
        }

        DesiredStateChanged?.Invoke(this, EventArgs.Empty);
        if (staleLoadStates != null)
            foreach (var projectId in staleLoadStates)
                GpsLoadStateChanged?.Invoke(this, projectId);
    }

    public MapProjectGpsLoadState GetGpsLoadState(int projectId)
    {
        lock (_gate)
            return _loadState.TryGetValue(projectId, out var state) ? state : MapProjectGpsLoadState.NotLoaded;
    }

    public void ReportGpsLoadState(int projectId, MapProjectGpsLoadState state)
    {
        if (projectId <= 0) return;

        lock (_gate)
        {
            // Only a still-visible project carries reportable load state. This also turns a per-project
            // callback that was queued before the project was hidden/removed into a no-op, so a stale
            // worker or completion cannot recreate a background that replace/remove just dropped.
            if (!_visible.ContainsKey(projectId))
                return;
            if (_loadState.TryGetValue(projectId, out var existing) && existing == state)
                return;

            _loadState[projectId] = state;
        }

        GpsLoadStateChanged?.Invoke(this, projectId);
    }
}
