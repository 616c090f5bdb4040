using TEMImage.Features.Startup.Domain.UseCases.Interfaces;
using TEMImage.Features.Startup.Presentation.Views;
using TEMImage.Shared.UI.Pages.Main;
using Avalonia.Controls;

namespace TEMImage.Features.Startup.Presentation.Adapters;

/// <summary>
/// Runs the startup licence check alongside the optional welcome dialog, so the dialog can be on
/// screen while the local check is still running.
/// </summary>
public sealed class StartupOrchestrator
{
    private readonly IEnsureStartupLicenseUseCase _ensureStartupLicense;
    private readonly IStartupWelcomeDialog _startupDialog;

    /// <summary>
    /// Completed as true until a local check has succeeded and started a server confirmation, so
    /// callers can await it either way.
    /// </summary>
    public Task<bool> LicenseConfirmation =>
        _licenseConfirmation ?? Task.FromResult(true);

    private Task<bool>? _licenseConfirmation;

    public StartupOrchestrator(
        IEnsureStartupLicenseUseCase ensureStartupLicense,
        IStartupWelcomeDialog startupDialog)
    {
        _ensureStartupLicense = ensureStartupLicense;
        _startupDialog = startupDialog;
    }

    public async Task<bool> RunAsync(Window mainWindow, bool shouldOpenStartupDialog)
    {
        if (!shouldOpenStartupDialog)
            return await EnsureLicenseCheckedOutAsync();

        // The dialog starts before the licence check so both run together; the result comes from
        // the dialog only once the licence is ready.
        var startupDialogTask = RunStartupDialogAsync(mainWindow);
        var licenseReady = await EnsureLicenseCheckedOutAsync();

        if (!licenseReady)
        {
            // Without a usable licence the dialog is closed and awaited so its cleanup in the
            // finally block runs before returning false.
            _startupDialog.Close();
            await startupDialogTask;
            return false;
        }

        _startupDialog.RefreshLicenseInfo();
        _startupDialog.RefreshUpdateStatus();
        // Not awaited: the dialog result must not wait on the server round-trip.
        _ = RefreshLicenseInfoWhenConfirmedAsync(startupDialogTask);

        return await startupDialogTask;
    }

    private async Task RefreshLicenseInfoWhenConfirmedAsync(Task startupDialogTask)
    {
        var licenseConfirmation = LicenseConfirmation;
        await Task.WhenAny(licenseConfirmation);

        // Refreshes only while the dialog is still open.
        if (!startupDialogTask.IsCompleted)
            _startupDialog.RefreshLicenseInfo();
    }

    private async Task<bool> RunStartupDialogAsync(Window mainWindow)
    {
        try
        {
            // Taken before the dialog is shown.
            var decisionTask = _startupDialog.WaitForDecisionAsync();

            var mainDocked = mainWindow as MainWindow;
            mainDocked?.SetStartupModalOverlayVisible(true);
            var dialogTask = _startupDialog.ShowDialog(mainWindow);

            // The decision is awaited before the dialog task, and the dialog task is still awaited
            // so it finishes before the finally block runs.
            var result = await decisionTask;
            await dialogTask;
            return result;
        }
        finally
        {
            // Runs whether the dialog returns or throws, so the main window is usable again, the
            // overlay is always hidden again and the native menu is installed.
            if (mainWindow != null)
                mainWindow.IsEnabled = true;

            var mainDocked = mainWindow as MainWindow;
            mainDocked?.InstallMacNativeMenu();
            mainDocked?.SetStartupModalOverlayVisible(false);
        }
    }

    private async Task<bool> EnsureLicenseCheckedOutAsync()
    {
        // Local licence check; shows the license dialog only when nothing local is
        // active.
        if (!await _ensureStartupLicense.ExecuteAsync())
            return false;

        // Ask the server now so its answer is ready for the status panel, but don't
        // wait for it - an active local licence needs no server round-trip to use.
        _licenseConfirmation = _ensureStartupLicense.ConfirmWithServerAsync();
        return true;
    }
}
