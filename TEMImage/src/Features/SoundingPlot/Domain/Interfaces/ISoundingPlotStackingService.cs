using TEMImage.Features.SoundingPlot.Domain.Entities;

namespace TEMImage.Features.SoundingPlot.Domain.Interfaces;

/// <summary>
/// Cross-feature port for re-running stacking on selected stations.
/// Triggered after Add std to persist modified gate values into stacked data.
/// </summary>
public interface ISoundingPlotStackingService
{
    /// <summary>
    /// Re-runs stacking for the given stations (station filter + stacking step only).
    /// </summary>
    /// <param name="stationIds">Stations to restack.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when restacking has finished.</returns>
    Task RestackStationsAsync(
        IReadOnlyCollection<long> stationIds,
        CancellationToken cancellationToken = default);
}
