namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Persists the last viewed map area so the app can reopen the same viewport on startup.
/// Stored per database key, independent of model-node customization rows.
/// </summary>
public interface IMapViewportMemory
{
    /// <summary>
    /// Saves the last centre, resolution and data flag under one database key; a later call for the
    /// same key replaces the earlier one.
    /// </summary>
    void SetLastViewport(string databaseKey, double centerLon, double centerLat, double resolution, bool hadData);

    (double CenterLon, double CenterLat, double Resolution, bool HadData)? GetLastViewport(string databaseKey);
}
