namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Provides workspace file path selection for user-triggered open and save flows.
/// </summary>
public interface IWorkspaceFileSelection
{
    /// <summary>
    /// Lets the user pick an existing workspace file.
    /// Returns the selected path, or null if the user cancels.
    /// </summary>
    Task<string?> PickWorkspaceFileAsync(string? defaultDirectory = null, CancellationToken ct = default);

    /// <summary>
    /// Lets the user choose a save path for a new workspace file.
    /// Returns the selected path, or null if the user cancels.
    /// </summary>
    Task<string?> SaveWorkspaceFileAsync(CancellationToken ct = default);
}
