/*
 * Produces mean-resistivity map layers in one of two ways. One builds from a request and also
 * returns the grid payload; the other renders layers from an existing payload.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Service.Models;

namespace TEMImage.Features.MeanResistivityMaps.Service.Interfaces;

public interface IMeanResistivityMapBuilder
{
    Task<(IReadOnlyList<MeanResistivityMapLayer> Layers, MeanResistivityGridPayload Payload)> BuildAsync(
        MeanResistivityMapRequest request,
        IProgress<string>? progress = null,
        Action<int, int>? layerProgress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Output defaults to EPSG 3857, the Web Mercator projection used by common web tile maps.
    /// </summary>
    Task<IReadOnlyList<MeanResistivityMapLayer>> RenderFromPayloadAsync(
        MeanResistivityGridPayload payload,
        Action<int, int>? layerProgress = null,
        CancellationToken ct = default,
        int outputEpsg = 3857);
}
