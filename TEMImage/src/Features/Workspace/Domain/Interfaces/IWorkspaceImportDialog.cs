namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Contract for opening the import dialog from a workspace management flow.
/// </summary>
public interface IWorkspaceImportDialog
{
    /// <summary>
    /// Opens the import dialog and optionally prefills the source folder.
    /// </summary>
    Task ShowAsync(bool autoPickFolder = false, CancellationToken ct = default);
}
