using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Port for adding/replacing/removing MapRasterLayers from the map.
/// Implementations handle Mapsui layer lifecycle and MapControl refresh.
/// </summary>
public interface IMapRasterLayerSink
{
    /// <summary>
    /// Replaces any layer with the same grid set id, otherwise adds it.
    /// </summary>
    void SetRasterLayer(MapRasterLayer layer);
    /// <summary>
    /// Removes the raster layer keyed by its grid set id.
    /// </summary>
    void RemoveRasterLayer(long gridSetId);
}
