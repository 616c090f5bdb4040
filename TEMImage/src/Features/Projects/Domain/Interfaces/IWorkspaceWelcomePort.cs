/*
 * Workspace actions for the welcome screen: create a new workspace, create or open one at a path
 * with a bool outcome, and list recent workspaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IWorkspaceWelcomePort
{
    Task CreateNewWorkspaceAsync(CancellationToken ct = default);
    Task<bool> CreateWorkspaceAtPathAsync(string path, CancellationToken ct = default);
    Task<bool> OpenWorkspaceAsync(string path, CancellationToken ct = default);
    IReadOnlyList<string> GetRecentWorkspaces();
}
