/*
 * Use-case contract for showing the model-data fit for one model id or a list of model ids in a
 * project; the Try variants return a bool outcome.
 */
namespace TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;

public interface IShowModelDataFitUseCase
{
    Task ExecuteAsync(int projectId, long modelId, CancellationToken ct = default);
    Task<bool> TryExecuteAsync(int projectId, long modelId, CancellationToken ct = default);
    Task ExecuteAsync(int projectId, IReadOnlyList<long> modelIds, CancellationToken ct = default);
    Task<bool> TryExecuteAsync(int projectId, IReadOnlyList<long> modelIds, CancellationToken ct = default);
}
