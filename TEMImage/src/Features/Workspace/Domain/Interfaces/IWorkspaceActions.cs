using System.Collections.ObjectModel;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// User-invoked workspace lifecycle for startup and menu commands.
/// </summary>
public interface IWorkspaceActions
{
    /// <summary>
    /// Live recent-workspace list bound by the UI; changes raise collection notifications.
    /// </summary>
    ObservableCollection<string> RecentWorkspacePaths { get; }

    /// <summary>
    /// Lets the user choose a save location, then creates and opens a new workspace.
    /// </summary>
    Task<bool> CreateNewWorkspaceAsync(CancellationToken ct = default);

    /// <summary>
    /// Opens (or migrates when legacy) using an explicit selected file path.
    /// </summary>
    Task<bool> CreateWorkspaceAtPathAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Lets the user pick a workspace file and opens (or migrates) it.
    /// </summary>
    Task<bool> OpenExistingWorkspaceAsync(CancellationToken ct = default);

    /// <summary>
    /// Lets the user pick a workspace file starting from an optional directory and opens (or migrates) it.
    /// Returns false when the user cancels the file picker, otherwise returns whether migration succeeded.
    /// </summary>
    Task<bool> OpenExistingWorkspaceAsync(string? defaultDirectory, CancellationToken ct = default);

    /// <summary>
    /// Opens (or migrates when legacy) the specified workspace path.
    /// Removes the path from recent history when the file is missing or not a valid SQLite file.
    /// </summary>
    Task<bool> OpenWorkspaceAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Lets the user choose a save location for a new workspace and prompts Import Data once.
    /// </summary>
    Task<bool> CreateWorkspaceAndPromptImportAsync(CancellationToken ct = default);

    /// <summary>
    /// Handles a recent workspace that cannot be opened—browse, create, or remove from history.
    /// </summary>
    Task HandleMissingWorkspaceAsync(string missingPath, CancellationToken ct = default);

    /// <summary>
    /// Empties the recent-workspace history.
    /// </summary>
    void ClearRecentWorkspaces();

    /// <summary>
    /// Removes the exact path from the recent-workspace history.
    /// </summary>
    void RemoveRecentWorkspace(string path);

    /// <summary>
    /// Returns the recent workspace history in MRU order.
    /// </summary>
    IReadOnlyList<string> GetRecentWorkspaces();
}
