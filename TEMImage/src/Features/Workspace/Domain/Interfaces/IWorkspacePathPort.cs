using System.ComponentModel;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Canonical active workspace path. Used by the title bar and migration when no project is selected.
/// </summary>
public interface IWorkspacePathPort : INotifyPropertyChanged
{
    /// <summary>
    /// Active workspace path; empty when no workspace is open.
    /// </summary>
    string CurrentPath { get; }

    /// <summary>
    /// Sets the active workspace path and raises property changes.
    /// </summary>
    void Set(string path);

    /// <summary>
    /// Clears the active workspace path (no workspace open).
    /// </summary>
    void Clear();
}
