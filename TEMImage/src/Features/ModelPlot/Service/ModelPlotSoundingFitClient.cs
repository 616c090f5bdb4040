/*
 * Forwards requests to show model data-fit plots, for one model or several, to the shared sounding
 * plot service. The cancellation token is checked once before each call and is not passed on, so
 * cancelling after delegation has no effect here. The Try variants return the contract's boolean
 * result.
 */
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.SoundingPlot;

namespace TEMImage.Features.ModelPlot.Service;

internal sealed class ModelPlotSoundingFitClient : IModelPlotSoundingFit
{
    private readonly ISoundingPlotServiceContract _sounding;

    public ModelPlotSoundingFitClient(ISoundingPlotServiceContract sounding)
    {
        _sounding = sounding;
    }

    public async Task ShowModelDataFitAsync(int projectId, long modelId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await _sounding.ShowModelDataFitAsync(projectId, modelId);
    }

    public async Task<bool> TryShowModelDataFitAsync(int projectId, long modelId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return await _sounding.TryShowModelDataFitAsync(projectId, modelId);
    }

    public async Task ShowModelDataFitsAsync(
        int projectId,
        IReadOnlyList<long> modelIds,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The contract takes an array, so the list is copied; a null list throws from ToArray.
        await _sounding.ShowModelDataFitsAsync(projectId, modelIds.ToArray());
    }

    public async Task<bool> TryShowModelDataFitsAsync(
        int projectId,
        IReadOnlyList<long> modelIds,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return await _sounding.TryShowModelDataFitsAsync(projectId, modelIds.ToArray());
    }
}
