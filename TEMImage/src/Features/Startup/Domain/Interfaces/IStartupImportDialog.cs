namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Contract for opening the import dialog from application startup flows.
/// </summary>
public interface IStartupImportDialog
{
    /// <summary>
    /// Opens the import dialog and prefills source folder when specified.
    /// </summary>
    Task ShowAsync(
        string? initialFolder = null,
        bool autoPickFolder = false,
        CancellationToken ct = default);
}
