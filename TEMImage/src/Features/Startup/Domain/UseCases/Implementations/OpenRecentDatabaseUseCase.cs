/*
 * Acts on one entry of the recent workspace list: opening passes the stored path straight to the
 * workspace with no file picker, and removal is handed to the workspace's recent-list removal.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class OpenRecentDatabaseUseCase : IOpenRecentDatabaseUseCase
{
    private readonly IStartupWorkspace _workspace;

    public OpenRecentDatabaseUseCase(IStartupWorkspace workspace)
    {
        _workspace = workspace;
    }

    public Task<bool> ExecuteAsync(string path, CancellationToken ct = default)
    {
        return _workspace.OpenWorkspaceAsync(path, ct);
    }

    public void RemoveRecent(string path)
    {
        _workspace.RemoveRecentWorkspace(path);
    }
}
