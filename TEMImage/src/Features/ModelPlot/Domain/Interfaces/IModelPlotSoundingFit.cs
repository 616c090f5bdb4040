namespace TEMImage.Features.ModelPlot.Domain.Interfaces;

/// <summary>
/// Port for opening the Model-Data Fit window for one or many model plots.
/// </summary>
public interface IModelPlotSoundingFit
{
    /// <summary>
    /// Opens the fit window for a single model; the Try variant reports through its bool whether a
    /// window was shown.
    /// </summary>
    Task ShowModelDataFitAsync(int projectId, long modelId, CancellationToken ct = default);
    Task<bool> TryShowModelDataFitAsync(int projectId, long modelId, CancellationToken ct = default);
    /// <summary>
    /// Batch forms take a list of model ids so several model plots open together in one call.
    /// </summary>
    Task ShowModelDataFitsAsync(int projectId, IReadOnlyList<long> modelIds, CancellationToken ct = default);
    Task<bool> TryShowModelDataFitsAsync(int projectId, IReadOnlyList<long> modelIds, CancellationToken ct = default);
}
