/*
 * Remembers the last viewed line for each project under the current workspace path. When no
 * workspace path is set, reads return null and writes are skipped.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.Workspace;

namespace TEMImage.Features.DataPlot.Service;

public sealed class LastViewedLineMemoryClient : ILastViewedLineMemory
{
    private readonly ILastViewedLineStore _store;
    private readonly IWorkspacePathProviderContract _workspacePath;

    public LastViewedLineMemoryClient(
        ILastViewedLineStore store,
        IWorkspacePathProviderContract workspacePath)
    {
        _store = store;
        _workspacePath = workspacePath;
    }

    /// <summary>
    /// A null path becomes an empty string here, while the get and set methods treat any blank path
    /// as having no scope.
    /// </summary>
    public string ScopeKey => _workspacePath.CurrentPath ?? string.Empty;

    public int? GetLastLine(int projectId)
    {
        var wsPath = _workspacePath.CurrentPath;
        return string.IsNullOrWhiteSpace(wsPath)
            ? null
            : _store.GetLastLine(wsPath, projectId);
    }

    public void SetLastLine(int projectId, int lineNumber)
    {
        // The path is read again on every call, so switching workspaces sends later writes to the
        // new scope.
        var wsPath = _workspacePath.CurrentPath;
        if (!string.IsNullOrWhiteSpace(wsPath))
            _store.SetLastLine(wsPath, projectId, lineNumber);
    }
}
