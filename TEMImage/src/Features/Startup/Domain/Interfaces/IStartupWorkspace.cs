namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Provides workspace (.temdb) open/import capabilities needed by startup flow.
/// </summary>
public interface IStartupWorkspace
{
    /// <summary>
    /// Creates a new workspace after prompting non-modally for a save location.
    /// </summary>
    Task<bool> CreateNewWorkspaceAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates a new workspace at the given path without a file picker prompt.
    /// </summary>
    Task<bool> CreateWorkspaceAtPathAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Creates a new workspace and prompts for import using workspace actions.
    /// </summary>
    Task<bool> CreateWorkspaceAndPromptImportAsync(CancellationToken ct = default);

    /// <summary>
    /// Opens an existing workspace at the given path.
    /// </summary>
    Task<bool> OpenWorkspaceAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Removes the given path from the recent-workspace history.
    /// </summary>
    void RemoveRecentWorkspace(string path);

    /// <summary>
    /// Gets recent workspace history in MRU order.
    /// </summary>
    IReadOnlyList<string> GetRecentWorkspaces();
}
