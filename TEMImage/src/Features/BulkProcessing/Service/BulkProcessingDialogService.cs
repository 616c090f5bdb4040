/*
 * Opens the bulk-processing dialog over the application's main window, which it looks up itself.
 * The call completes synchronously: it returns an already-finished task whether or not a dialog
 * was shown.
 */
using TEMImage.Features.BulkProcessing.Domain.Entities;
using TEMImage.Shared;
using TEMImage.Shared.Contracts.BulkProcessing;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.BulkProcessing.Service;

// Opens the Bulk Processing dialog over the main window.

public sealed class BulkProcessingDialogService : IBulkProcessingDialogContract
{
    private readonly Shared.Interfaces.IDialog<BulkProcessingDialogInfo> _dialog;

    public BulkProcessingDialogService(Shared.Interfaces.IDialog<BulkProcessingDialogInfo> dialog)
    {
        _dialog = dialog;
    }

    public Task ShowAsync(CancellationToken ct = default)
    {
        // A token that is already cancelled skips the dialog entirely.
        if (ct.IsCancellationRequested) return Task.CompletedTask;

        // Owner window is resolved here; callers don't pass one
        var owner = GetMainWindow();
        // When no main window can be found, nothing is shown and the method still reports
        // completion.
        if (owner is not null)
        {
            _dialog.ShowDialog(owner, null);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when Application.Current is null or the lifetime is not a classic desktop one.
    /// </summary>
    private static Avalonia.Controls.Window? GetMainWindow()
        => (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
