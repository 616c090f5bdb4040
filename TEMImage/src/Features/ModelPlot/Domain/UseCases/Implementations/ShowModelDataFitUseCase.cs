/*
 * Forwards requests to show the data fit for one model, or for a list of models, to the
 * sounding-fit service. There are plain and Try forms for each.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.ModelPlot.Domain.UseCases.Implementations;

public sealed class ShowModelDataFitUseCase : IShowModelDataFitUseCase
{
    private readonly IModelPlotSoundingFit _soundingFit;

    public ShowModelDataFitUseCase(IModelPlotSoundingFit soundingFit)
    {
        _soundingFit = soundingFit;
    }

    public Task ExecuteAsync(int projectId, long modelId, CancellationToken ct = default)
        => _soundingFit.ShowModelDataFitAsync(projectId, modelId, ct);

    /// <summary>
    /// Returns the service's bool unchanged; nothing is added or checked here.
    /// </summary>
    public Task<bool> TryExecuteAsync(int projectId, long modelId, CancellationToken ct = default)
        => _soundingFit.TryShowModelDataFitAsync(projectId, modelId, ct);

    /// <summary>
    /// List overloads pass the list through as given, with no check for empty or null.
    /// </summary>
    public Task ExecuteAsync(int projectId, IReadOnlyList<long> modelIds, CancellationToken ct = default)
        => _soundingFit.ShowModelDataFitsAsync(projectId, modelIds, ct);

    public Task<bool> TryExecuteAsync(int projectId, IReadOnlyList<long> modelIds, CancellationToken ct = default)
        => _soundingFit.TryShowModelDataFitsAsync(projectId, modelIds, ct);
}
