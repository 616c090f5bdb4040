/*
 * Deletes a batch of projects by id, returning a list of ids.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IDeleteProjectsUseCase
{
    Task<IReadOnlyList<int>> ExecuteAsync(IReadOnlyList<int> projectIds, CancellationToken ct = default);
}
