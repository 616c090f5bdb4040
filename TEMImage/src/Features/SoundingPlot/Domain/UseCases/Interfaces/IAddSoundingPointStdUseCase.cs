using TEMImage.Features.SoundingPlot.Domain.Entities;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for modifying the standard deviation of sounding gates via a fractional offset.
/// </summary>
public interface IAddSoundingPointStdUseCase
{
    /// <summary>
    /// Applies the std modification to all rows from <see cref="SoundingStdTarget.GateStart"/> onwards
    /// for each affected station, then re-runs stacking for those stations.
    /// </summary>
    /// <param name="projectId">Current project id.</param>
    /// <param name="targets">Gate-start positions on the affected stations.</param>
    /// <param name="stdFraction">Fractional increase applied to x and y std values (e.g. 0.05 = 5%).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ApplyAsync(
        int projectId,
        IReadOnlyCollection<SoundingStdTarget> targets,
        double stdFraction,
        CancellationToken cancellationToken = default);
}
