using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.Workspace;

namespace TEMImage.Features.Map.Service;
/// <summary>
/// Maps <see cref="IMapViewportMemory"/> to <see cref="IDatabaseViewportStore"/> without
/// changing call sites in the map feature.
/// </summary>
public sealed class MapViewportMemoryClient(IDatabaseViewportStore store) : IMapViewportMemory
{
    /// <inheritdoc />
    public void SetLastViewport(string databaseKey, double centerLon, double centerLat, double resolution, bool hadData)
    {
        // Pure pass-through; the database key decides which stored viewport is overwritten.
        store.SetLastViewport(databaseKey, centerLon, centerLat, resolution, hadData);
    }

    /// <inheritdoc />
    public (double CenterLon, double CenterLat, double Resolution, bool HadData)? GetLastViewport(string databaseKey)
        => store.GetLastViewport(databaseKey);
}
