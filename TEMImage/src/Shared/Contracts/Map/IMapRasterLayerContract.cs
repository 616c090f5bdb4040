/*
 * Places a raster layer on the map from a DTO, and removes one by its grid set id.
 */
namespace TEMImage.Shared.Contracts.Map;

public interface IMapRasterLayerContract
{
    void SetRasterLayer(MapRasterLayerDto layer);
    void RemoveRasterLayer(long gridSetId);
}
