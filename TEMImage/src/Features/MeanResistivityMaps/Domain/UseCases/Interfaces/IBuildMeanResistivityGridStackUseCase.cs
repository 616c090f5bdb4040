/*
 * Builds a grid payload for a mean-resistivity map request. Each layer payload is passed to a
 * caller callback that returns a bool. Text progress and a two-integer layer progress can be
 * reported along the way.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Payloads;

namespace TEMImage.Features.MeanResistivityMaps.Domain.UseCases.Interfaces;

public interface IBuildMeanResistivityGridStackUseCase
{
    Task<MeanResistivityGridPayload> BuildAsync(
        MeanResistivityMapRequest request,
        string parametersJson,
        Func<MeanResistivityGridLayerPayload, bool> tryHandleLayer,
        IProgress<string>? progress = null,
        Action<int, int>? layerProgress = null,
        CancellationToken ct = default);
}
