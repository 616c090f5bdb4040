namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for opening application settings from startup flow.
/// </summary>
public interface IOpenSettingsUseCase
{
    /// <summary>
    /// Opens the settings dialog and waits until it closes.
    /// </summary>
    Task ExecuteAsync(CancellationToken ct = default);
}
