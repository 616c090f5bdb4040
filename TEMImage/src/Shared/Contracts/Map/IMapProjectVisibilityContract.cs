using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.Map;

/// <summary>
/// Desired per-project GPS/station visibility for the map, stamped with a generation counter.
/// </summary>
public interface IMapProjectVisibilityContract
{
    /// <summary>
    /// True once a map centering (SelectGridSetCommand) has populated the visible-project set
    /// since the current generation began. Before this, the empty visible set means "nothing
    /// loaded yet", and Advanced Map Settings reconciliation must not treat it as "every
    /// visible project is unchecked" — otherwise a freshly-cleared layer (raster generation
    /// bump, intentional dispose) would strip every project's persisted gps/station preference.
    /// </summary>
    bool IsPopulated { get; }

    /// <summary>
    /// Generation that IsPopulated is measured against; a new generation restarts the "not loaded
    /// yet" state.
    /// </summary>
    long CurrentGeneration { get; }

    IReadOnlyList<MapProjectGpsVisibility> VisibleProjects { get; }

    void SetVisibility(int projectId, string? projectName, CoordinateSource displayMode, bool isVisible);
    void SetDisplayMode(int projectId, CoordinateSource displayMode);
    /// <summary>
    /// Replaces the whole visible set in one call, as opposed to the per-project setters.
    /// </summary>
    void ReplaceAll(IReadOnlyList<MapProjectGpsVisibility> visibleProjects);

    /// <summary>
    /// Raised when the desired visibility or display mode changes.
    /// </summary>
    event EventHandler? DesiredStateChanged;

    // Per-project gps point load state. Recorded by the host as GPS data arrives after a
    // centering, driving the title strip's status line.
    MapProjectGpsLoadState GetGpsLoadState(int projectId);
    /// <summary>
    /// Reporting the same state twice does not raise GpsLoadStateChanged.
    /// </summary>
    void ReportGpsLoadState(int projectId, MapProjectGpsLoadState state);

    /// <summary>
    /// Fires from <see cref="ReportGpsLoadState"/> ONLY when the state actually changes.
    /// Carries the project id whose state changed so the map tab can repaint the
    /// TabTitleStatus reset cover while a project is NotLoaded -> Loading -> Loaded.
    /// Layer-scoped: NOT gated on ShowMapLayerInTabTitle, so the cover and the refresh
    /// behavior stay on independently.
    /// </summary>
    event EventHandler<int>? GpsLoadStateChanged;
}
