/*
 * Checks the project id, removes duplicate station ids and hands them to the stacking service to
 * restack, returning without any call when the collection is empty.
 */
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Implementations;

public sealed class ResetSoundingPointStdUseCase : IResetSoundingPointStdUseCase
{
    private readonly ISoundingPlotStackingService _stackingService;

    public ResetSoundingPointStdUseCase(ISoundingPlotStackingService stackingService)
    {
        _stackingService = stackingService;
    }

    public async Task ApplyAsync(int projectId, IReadOnlyCollection<long> stationIds, CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));

        if (stationIds.Count == 0)
            return;

        var ids = stationIds.Distinct().ToArray();
        // Each station id reaches the stacking service once, e.g. ids 5, 5, 9 become 5, 9.
        await _stackingService.RestackStationsAsync(ids, cancellationToken);
    }
}
