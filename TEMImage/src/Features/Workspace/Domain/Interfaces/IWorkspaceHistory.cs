using System.Collections.ObjectModel;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Recent workspace file paths and last-open selection state.
/// </summary>
public interface IWorkspaceHistory
{
    /// <summary>
    /// Observable recent-workspace list for UI binding.
    /// </summary>
    ObservableCollection<string> RecentWorkspacePaths { get; }

    /// <summary>
    /// Records a path as the most recently used.
    /// </summary>
    void Add(string path);

    /// <summary>
    /// Drops a path from the history.
    /// </summary>
    void Remove(string path);

    /// <summary>
    /// Swaps one path for another in the history.
    /// </summary>
    void Replace(string oldPath, string newPath);

    /// <summary>
    /// Empties the history.
    /// </summary>
    void Clear();

    /// <summary>
    /// Returns recent workspace paths in MRU order.
    /// </summary>
    IReadOnlyList<string> GetAll();

    /// <summary>
    /// Stores the last opened workspace path.
    /// </summary>
    void SetLastWorkspacePath(string path);

    /// <summary>
    /// Stores the last opened project id for that workspace path.
    /// </summary>
    void SetLastProject(string databasePath, int projectId);

    /// <summary>
    /// Returns the last opened project id for the given workspace path, or null when unknown.
    /// </summary>
    int? GetLastProject(string databasePath);
}
