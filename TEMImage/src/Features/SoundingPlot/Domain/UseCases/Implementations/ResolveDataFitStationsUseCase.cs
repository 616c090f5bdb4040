using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Implementations;

// Returns the station ids referenced by the data fits that still exist in the project;
// ids without a matching station are dropped rather than reported as errors.
public sealed class ResolveDataFitStationsUseCase : IResolveDataFitStationsUseCase
{
    private readonly ISoundingPlotRepository _repository;

    public ResolveDataFitStationsUseCase(ISoundingPlotRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<long>> ExecuteAsync(
        int projectId,
        IReadOnlyList<ModelDataFit> dataFits,
        CancellationToken ct = default)
    {
        // A null dataFits is treated as empty. Curves with a null StationId are dropped by
        // OfType<long>.
        var referenced = (dataFits ?? Array.Empty<ModelDataFit>())
            .SelectMany(fit => fit.Curves)
            .Select(curve => curve.StationId)
            .OfType<long>()
            .Distinct()
            .ToList();

        if (referenced.Count == 0)
            return Array.Empty<long>();

        var existent = (await _repository.GetExistingStationIdsAsync(projectId, referenced, ct))
            .ToHashSet();

        // Filters the referenced list rather than the repository result, so the order of first
        // reference is kept and the repository's order has no effect.
        return referenced.Where(existent.Contains).ToList();
    }
}
