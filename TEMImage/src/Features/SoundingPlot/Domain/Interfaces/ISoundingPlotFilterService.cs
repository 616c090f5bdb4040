using TEMImage.Features.SoundingPlot.Domain.Entities;

namespace TEMImage.Features.SoundingPlot.Domain.Interfaces;

/// <summary>
/// Cross-feature port for applying manual gate filtering from soundings chart.
/// Triggered by gate selection in the chart view.
/// </summary>
public interface ISoundingPlotFilterService
{
    /// <summary>
    /// Applies manual filtering to the given gates.
    /// If disable is true, filters out (FILTER=1); otherwise enables (FILTER=0).
    /// </summary>
    /// <param name="projectId">Current project id.</param>
    /// <param name="selectedGates">Gates selected in chart view.</param>
    /// <param name="disable">True to disable, false to enable.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when the filter operation has been applied.</returns>
    Task FilterGates(
        long projectId,
        IReadOnlyCollection<SoundingPointFilterTarget> selectedGates,
        bool disable,
        CancellationToken cancellationToken = default);
}
