/*
 * Forwards update checks to the startup update dialog: one call shows the dialog, and the other
 * only fetches the status record, and both pass the cancellation token through unchanged.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class CheckForUpdatesUseCase : ICheckForUpdatesUseCase
{
    private readonly IStartupUpdateDialog _updateDialog;

    public CheckForUpdatesUseCase(IStartupUpdateDialog updateDialog)
    {
        _updateDialog = updateDialog;
    }

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        return _updateDialog.ShowAsync(ct);
    }

    public Task<StartupUpdateStatus> GetStatusAsync(CancellationToken ct = default)
    {
        return _updateDialog.GetStatusAsync(ct);
    }
}
