using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.Map;

namespace TEMImage.Features.Map.Service;
/// <summary>
/// Server-side implementation of <see cref="IMapRasterLayerContract"/>: converts wire
/// DTOs to domain types and forwards to the Map feature's internal <see cref="IMapRasterLayerSink"/>.
/// </summary>
public sealed class MapRasterLayerProvider(IMapRasterLayerSink sink) : IMapRasterLayerContract
{
    public void SetRasterLayer(MapRasterLayerDto dto)
    {
        // Opacity is forced into 0..1, e.g. 1.4 becomes 1 and -0.2 becomes 0, before it reaches
        // the sink.
        float opacity = Math.Clamp(dto.Opacity, 0f, 1f);

        MapRasterLayer layer = new(
            dto.Id,
            dto.Name,
            dto.ImageBytes,
            new MapExtent(dto.MinX, dto.MinY, dto.MaxX, dto.MaxY),
            opacity);

        sink.SetRasterLayer(layer);
    }

    /// <summary>
    /// Removal is keyed by the grid set id, the same value passed as the layer id when it was set.
    /// </summary>
    public void RemoveRasterLayer(long gridSetId) => sink.RemoveRasterLayer(gridSetId);
}
