/*
 * Checks a request to add a standard deviation to sounding station gates, then passes it to the
 * repository, which makes the change. The arguments are checked before the empty case, so a bad
 * project id or a zero, NaN or infinite fraction throws even when no targets are given.
 */
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Implementations;

public sealed class AddSoundingPointStdUseCase : IAddSoundingPointStdUseCase
{
    private readonly ISoundingPlotRepository _repository;

    public AddSoundingPointStdUseCase(ISoundingPlotRepository repository)
    {
        _repository = repository;
    }

    public async Task ApplyAsync(
        int projectId,
        IReadOnlyCollection<SoundingStdTarget> targets,
        double stdFraction,
        CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));

        if (!double.IsFinite(stdFraction) || stdFraction <= 0d)
            throw new ArgumentOutOfRangeException(nameof(stdFraction));

        if (targets.Count == 0)
            return;

        // Duplicates are removed using the target type's own equality before the repository sees
        // them.
        var distinct = targets.Distinct().ToArray();
        await _repository
            .AddStdToStationGatesAsync(projectId, distinct, stdFraction, cancellationToken);
    }
}
