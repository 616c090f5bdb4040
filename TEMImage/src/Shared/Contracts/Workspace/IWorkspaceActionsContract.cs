/*
 * Creates and opens workspaces from a default location, a given directory or an explicit path,
 * handles a recent path that has gone missing, and keeps the recent-workspace list. Most create
 * and open calls return a bool outcome.
 */
using System.Collections.ObjectModel;

namespace TEMImage.Shared.Contracts.Workspace;

public interface IWorkspaceActionsContract
{
    /// <summary>
    /// Observable so bound views see edits to the recent list; GetRecentWorkspaces returns a
    /// read-only list instead.
    /// </summary>
    ObservableCollection<string> RecentWorkspacePaths { get; }

    Task<bool> CreateNewWorkspaceAsync(CancellationToken ct = default);
    Task<bool> CreateWorkspaceAtPathAsync(string path, CancellationToken ct = default);
    Task OpenExistingWorkspaceAsync(CancellationToken ct = default);
    Task OpenExistingWorkspaceAsync(string defaultDirectory, CancellationToken ct = default);
    Task<bool> OpenWorkspaceAsync(string path, CancellationToken ct = default);
    Task<bool> CreateWorkspaceAndPromptImportAsync(CancellationToken ct = default);
    Task HandleMissingWorkspaceAsync(string missingPath, CancellationToken ct = default);

    void ClearRecentWorkspaces();
    void RemoveRecentWorkspace(string path);
    IReadOnlyList<string> GetRecentWorkspaces();
}
