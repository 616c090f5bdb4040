namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Contract for opening the update dialog from application startup flows.
/// </summary>
public interface IStartupUpdateDialog
{
    /// <summary>
    /// Checks for updates when required, shows the update dialog if applicable and waits until dismissed.
    /// </summary>
    Task ShowAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets the current update status, including any cached result.
    /// </summary>
    Task<StartupUpdateStatus> GetStatusAsync(CancellationToken ct = default);
}
