/*
 * Builds a lookup from model id to EPSG code for one inversion run by fetching the run's model
 * coordinates and grouping them by model.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class ModelEpsgProvider : IModelEpsgProvider
{
    private readonly IModelNodeDataContract _modelNodeDataContract;

    public ModelEpsgProvider(IModelNodeDataContract modelNodeDataContract)
    {
        _modelNodeDataContract = modelNodeDataContract;
    }

    public async Task<IReadOnlyDictionary<long, int>> GetEpsgByModelIdAsync(
        long inversionRunId,
        CancellationToken ct = default)
    {
        var coordinates = await _modelNodeDataContract.GetModelCoordinatesForInversionAsync(inversionRunId, ct)
            .ConfigureAwait(false);

        // The first coordinate of each model decides its EPSG code, so mixed codes within a model
        // collapse to that first one; a run with no coordinates yields an empty dictionary.
        return coordinates
            .GroupBy(c => c.ModelId)
            .ToDictionary(g => g.Key, g => g.First().Epsg);
    }
}
