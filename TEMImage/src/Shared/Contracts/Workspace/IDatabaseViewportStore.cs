namespace TEMImage.Shared.Contracts.Workspace;

/// <summary>
/// Stores a last-view viewport per database, keyed by the canonical database
/// key (TabIdentity.Database). Distinct from per-tab view context: this
/// persists a viewport for a database that is not currently open, so opening
/// it later restores the same area. Singleton, preferences-backed.
/// </summary>
public interface IDatabaseViewportStore
{
    /// <summary>
    /// Longitude and latitude give the map centre; hadData defaults to true.
    /// </summary>
    void SetLastViewport(string databaseKey, double centerLon, double centerLat, double resolution, bool hadData = true);

    (double CenterLon, double CenterLat, double Resolution, bool HadData)? GetLastViewport(string databaseKey);
}
