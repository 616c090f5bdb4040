namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for clearing std modification on sounding stations.
/// </summary>
public interface IResetSoundingPointStdUseCase
{
    /// <summary>
    /// Restores x/y std from x_std_error_original / y_std_error_original in data_stacked_total,
    /// clears the originals and resets IS_STD_MODIFIED, then re-runs stacking.
    /// Only applied to stations that have IS_STD_MODIFIED=1.
    /// </summary>
    /// <param name="projectId">Current project id.</param>
    /// <param name="stationIds">Stations whose std modification should be reset.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ApplyAsync(
        int projectId,
        IReadOnlyCollection<long> stationIds,
        CancellationToken cancellationToken = default);
}
