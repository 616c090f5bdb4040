namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Contract for opening the settings dialog from application startup flows.
/// </summary>
public interface IStartupSettingsDialog
{
    /// <summary>
    /// Opens the settings dialog.
    /// </summary>
    Task ShowAsync(CancellationToken ct = default);
}
