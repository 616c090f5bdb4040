/*
 * Maps each model id of one inversion run to an EPSG code.
 */
namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

public interface IModelEpsgProvider
{
    Task<IReadOnlyDictionary<long, int>> GetEpsgByModelIdAsync(long inversionRunId, CancellationToken ct = default);
}
