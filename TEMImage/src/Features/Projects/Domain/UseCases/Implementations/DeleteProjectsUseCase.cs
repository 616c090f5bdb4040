/*
 * Deletes several projects by id through the project repository and logs the ids it reports
 * deleted. An empty input list short-circuits to an empty list. Any exception, cancellation
 * through ct included, is logged with the requested ids and turned into an empty list.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations;

public sealed class DeleteProjectsUseCase : IDeleteProjectsUseCase
{
    private readonly IProjectRepository _projectRepository;
    private readonly ILogger<DeleteProjectsUseCase> _logger;

    public DeleteProjectsUseCase(
        IProjectRepository projectRepository,
        ILogger<DeleteProjectsUseCase> logger)
    {
        _projectRepository = projectRepository;
        _logger = logger;
    }

    public async Task<IReadOnlyList<int>> ExecuteAsync(
        IReadOnlyList<int> projectIds,
        CancellationToken ct = default)
    {
        if (projectIds.Count is 0)
            return [];

        try
        {
            // The repository's result, not projectIds, is logged and returned, so callers see
            // which ids the repository reports as deleted.
            IReadOnlyList<int> deletedIds = await _projectRepository.DeleteManyAsync(projectIds, ct);
            _logger.LogInformation(
                "Deleted {Count} projects: {ProjectIds}",
                deletedIds.Count,
                string.Join(", ", deletedIds));
            return deletedIds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to delete projects {ProjectIds}",
                string.Join(", ", projectIds));
            return [];
        }
    }
}
