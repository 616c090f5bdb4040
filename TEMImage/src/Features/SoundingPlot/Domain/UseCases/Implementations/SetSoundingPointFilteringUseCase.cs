/*
 * Enables or disables gates of sounding points through the filter service after checking the
 * project id and collapsing duplicate targets; the disable flag is forwarded unchanged.
 */
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Implementations;

public sealed class SetSoundingPointFilteringUseCase : ISetSoundingPointFilteringUseCase
{
    private readonly ISoundingPlotFilterService _filterService;

    public SetSoundingPointFilteringUseCase(ISoundingPlotFilterService filterService)
    {
        _filterService = filterService;
    }

    public async Task ApplyAsync(
        int projectId,
        IReadOnlyCollection<SoundingPointFilterTarget> targets,
        bool disable,
        CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));

        if (targets.Count == 0)
            return;

        // Targets count as duplicates when curve id, source, moment and gate index all match, and
        // the first in input order is kept, so any other fields of later duplicates are dropped.
        var distinctTargets = targets
            .GroupBy(t => (t.CurveId, t.Source, t.Moment, t.GateIndex))
            .Select(g => g.First())
            .ToArray();

        if (distinctTargets.Length == 0)
            return;

        await _filterService
            .FilterGates(projectId, distinctTargets, disable, cancellationToken);
    }
}
