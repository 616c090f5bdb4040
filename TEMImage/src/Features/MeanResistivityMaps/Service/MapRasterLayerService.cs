/*
 * Turns a rendered layer into a PNG raster DTO for the map contract. The DTO is keyed by grid set
 * id, and RemoveRasterLayer uses the same id.
 */
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Models;
using TEMImage.Shared.Contracts.Map;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class MapRasterLayerService : IMapRasterLayerService
{
    private readonly IMapRasterLayerContract _mapRasterLayer;
    private readonly ResistivityMapOpacityService _opacityService;

    public MapRasterLayerService(IMapRasterLayerContract mapRasterLayer, ResistivityMapOpacityService opacityService)
    {
        _mapRasterLayer = mapRasterLayer;
        _opacityService = opacityService;
    }

    public void SetRasterLayer(long gridSetId, MeanResistivityMapLayer layer)
    {
        // The layer name and MIME type are fixed. Opacity is looked up for the grid set on every
        // call, so a changed opacity takes effect the next time a layer is set.
        var dto = new MapRasterLayerDto(
            gridSetId,
            "MeanResistivity",
            layer.PngBytes,
            "image/png",
            layer.Extent.MinX,
            layer.Extent.MinY,
            layer.Extent.MaxX,
            layer.Extent.MaxY,
            _opacityService.GetOpacity(gridSetId));

        _mapRasterLayer.SetRasterLayer(dto);
    }

    public void RemoveRasterLayer(long gridSetId) => _mapRasterLayer.RemoveRasterLayer(gridSetId);
}
