using TEMImage.Features.SoundingPlot.Domain.Entities;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for applying manual gate filtering from the soundings chart selection.
/// </summary>
public interface ISetSoundingPointFilteringUseCase
{
    /// <summary>
    /// Applies manual filtering to the given gates.
    /// If <paramref name="disable"/> is true, filters out (gates are disabled); otherwise enables them.
    /// Uses file_name for GQL query; station name for boolean_filter.
    /// </summary>
    /// <param name="projectId">Current project id.</param>
    /// <param name="targets">Selected sounding points.</param>
    /// <param name="disable">True to disable gates, false to enable.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ApplyAsync(
        int projectId,
        IReadOnlyCollection<SoundingPointFilterTarget> targets,
        bool disable,
        CancellationToken cancellationToken = default);
}
