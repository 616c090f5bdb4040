namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Notifies when the active workspace path changes.
/// </summary>
public interface IWorkspacePathChanges
{
    /// <summary>
    /// Raised after the active workspace path value has changed.
    /// </summary>
    event EventHandler? CurrentPathChanged;

    /// <summary>
    /// Active workspace path as of the last change.
    /// </summary>
    string CurrentPath { get; }
}
