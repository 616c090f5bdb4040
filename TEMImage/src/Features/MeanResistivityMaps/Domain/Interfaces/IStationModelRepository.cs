/*
 * Loads station model data for an inversion run and reports whether the source is available.
 */
namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

public interface IStationModelRepository
{
    Task<IReadOnlyList<StationModelData>> GetByInversionRunAsync(long inversionRunId, CancellationToken ct = default);
    bool IsAvailable { get; }
}
