/*
 * Places or removes a mean-resistivity map layer on the map, keyed by grid set id.
 */
using TEMImage.Features.MeanResistivityMaps.Service.Models;

namespace TEMImage.Features.MeanResistivityMaps.Service.Interfaces;

public interface IMapRasterLayerService
{
    void SetRasterLayer(long gridSetId, MeanResistivityMapLayer layer);
    void RemoveRasterLayer(long gridSetId);
}
