/*
 * Opens a workspace by connecting the injected database service to a path, forwarding the migrate
 * flag and cancellation token and returning its Error unchanged.
 */
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Data;

public class WorkspaceRepository : IWorkspaceRepository
{
    IDatabaseService _databaseService;

    public WorkspaceRepository(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    public async Task<Error> OpenWorkspace(string path, bool migrate, CancellationToken ct = default)
    {
        // The final argument is fixed to true for every call.
        return await _databaseService.ConnectAsync(path, migrate, ct, true);
    }


}
