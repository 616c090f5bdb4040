using TEMImage.Features.SoundingPlot.Domain.Entities;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for resolving model data fit selections to stacked station ids.
/// </summary>
public interface IResolveDataFitStationsUseCase
{
    /// <summary>
    /// Executes station resolution for data fit points.
    /// </summary>
    /// <param name="projectId">Current project id.</param>
    /// <param name="dataFits">Selected data fit plot points.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Resolved data_stacked_total station ids.</returns>
    Task<IReadOnlyList<long>> ExecuteAsync(
        int projectId,
        IReadOnlyList<ModelDataFit> dataFits,
        CancellationToken ct = default);
}
