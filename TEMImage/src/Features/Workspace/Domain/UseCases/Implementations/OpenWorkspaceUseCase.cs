/*
 * Opens the workspace at a given path by delegating to the workspace repository, passing along
 * whether it should be migrated.
 */
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.UseCases.Implementations;

public class OpenWorkspaceUseCase : IOpenWorkspaceUseCase
{
    private IWorkspaceRepository _workspaceRepository;
    private ILogger<OpenWorkspaceUseCase> _logger;

    public OpenWorkspaceUseCase(IWorkspaceRepository workspaceRepository, ILogger<OpenWorkspaceUseCase> logger) {
        _workspaceRepository = workspaceRepository;
        _logger = logger;
    }

    public async Task<Error> OpenWorkspace(string path, bool migrate)
    {
        // The default cancellation token is passed, so an open started through this use case
        // cannot be cancelled from here.
        return await _workspaceRepository.OpenWorkspace(path, migrate, default);
    }
}
