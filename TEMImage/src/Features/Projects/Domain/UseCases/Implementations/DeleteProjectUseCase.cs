/*
 * Deletes one project through the repository and reports the outcome as a boolean. It returns true
 * after the delete and an info log, and false after any exception is logged.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations;

public class DeleteProjectUseCase : IDeleteProjectUseCase
{
    private readonly IProjectRepository _projectRepository;
    private readonly ILogger<DeleteProjectUseCase> _logger;

    public DeleteProjectUseCase(IProjectRepository projectRepository, ILogger<DeleteProjectUseCase> logger)
    {
        _projectRepository = projectRepository;
        _logger = logger;
    }

    public async Task<bool> ExecuteAsync(int projectUid)
    {
        try
        {
            // default passes CancellationToken.None, so this delete cannot be cancelled from the
            // caller.
            await _projectRepository.DeleteAsync(projectUid, default);
            _logger.LogInformation("Deleted project {ProjectId}", projectUid);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete project {ProjectId}", projectUid);
            return false;
        }
    }
}
