namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Interface for a file picker dialog used when creating a new file (e.g. new temdb).
/// </summary>
public interface INewFileDialog
{
    /// <summary>
    /// Opens a new-file/save-file save dialog and returns the path selected by the user, or null if cancelled.
    /// </summary>
    /// <param name="intialDirectory">Optional default directory for the picker.</param>
    Task<string> PickFileAsync(string? intialDirectory = null);
}
