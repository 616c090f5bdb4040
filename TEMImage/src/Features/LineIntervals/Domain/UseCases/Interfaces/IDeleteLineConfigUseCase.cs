/*
 * Deletes a line configuration, given both the project id and the config id.
 */
namespace TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;

public interface IDeleteLineConfigUseCase
{
    Task ExecuteAsync(long projectId, long configId, CancellationToken ct = default);
}
