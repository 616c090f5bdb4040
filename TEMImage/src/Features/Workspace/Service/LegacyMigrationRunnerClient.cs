/*
 * Runs a legacy-database migration and returns the resulting Error. It uses a progress dialog when
 * a desktop window is available, and otherwise calls the import use case directly. The optional
 * point-of-no-return callback is passed through to whichever path runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TEMImage.Features.Workspace.Domain.Entities;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Service;

/// <summary>
/// Shows the migration progress window parented on the active window and resolves with
/// its outcome (success or the surfaced failure). Without an active window it runs the
/// import use case inline.
/// </summary>
public sealed class LegacyMigrationRunnerClient : ILegacyMigrationRunner
{
    private readonly IDialog<LegacyMigrationDialogInfo> _dialog;
    private readonly IImportLegacyDatabaseUseCase _import;

    public LegacyMigrationRunnerClient(IDialog<LegacyMigrationDialogInfo> dialog, IImportLegacyDatabaseUseCase import)
    {
        _dialog = dialog;
        _import = import;
    }

    public async Task<Error> RunAsync(string legacyPath, string targetPath, Func<CancellationToken, Task>? onPointOfNoReturn = null, CancellationToken ct = default)
    {
        var owner = GetActiveWindow();
        if (owner is null)
            return await _import.ImportAsync(legacyPath, targetPath, null, onPointOfNoReturn, ct);

        var result = await _dialog.ShowDialogAsync<Error>(
            owner,
            new LegacyMigrationDialogInfo(legacyPath, targetPath, onPointOfNoReturn));

        // A null dialog result becomes a failure with the did-not-complete message, so callers
        // never receive null.
        return result ?? Error.Failure(Resources.Workspace_MigrationDidNotComplete);
    }

    private static Window? GetActiveWindow()
    {
        if (Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            // Prefers the window that is currently active and falls back to MainWindow, which may
            // itself be null. Non-desktop lifetimes give null.
            return desktopLifetime.Windows.FirstOrDefault(w => w.IsActive) ?? desktopLifetime.MainWindow;
        }

        return null;
    }
}
