/*
 * Opens the startup settings dialog and returns its task, so callers that await it resume when the
 * show call completes; no settings are read or written here.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class OpenSettingsUseCase : IOpenSettingsUseCase
{
    private readonly IStartupSettingsDialog _settingsDialog;

    public OpenSettingsUseCase(IStartupSettingsDialog settingsDialog)
    {
        _settingsDialog = settingsDialog;
    }

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        return _settingsDialog.ShowAsync(ct);
    }
}
