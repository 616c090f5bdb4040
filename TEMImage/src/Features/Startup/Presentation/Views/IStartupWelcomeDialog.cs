namespace TEMImage.Features.Startup.Presentation.Views;

/// <summary>
/// Allows the application shell to suspend UI-thread work on the welcome dialog while an external modal tool runs.
/// </summary>
public interface IStartupWelcomeDialog
{
    /// <summary>
    /// Awaits until the user dismisses the welcome dialog (e.g. chooses to continue to the data environment).
    /// </summary>
    Task<bool> WaitForDecisionAsync();

    /// <summary>
    /// Shows and restores the welcome window. When <paramref name="owner"/> is non-null, the call does not
    /// return until the dialog is hidden again (modal). Pass the application window so the dialog is modal to the
    /// main shell; when the welcome screen runs as the main window, pass <c>null</c> for a non-blocking show.
    /// </summary>
    /// <param name="owner">The owner window used for modal presentation, or <c>null</c> for a modeless show.</param>
    Task ShowDialog(Avalonia.Controls.Window owner);

    /// <summary>
    /// Re-reads license state and refreshes the license status line on the welcome screen.
    /// </summary>
    void RefreshLicenseInfo();

    /// <summary>
    /// Refreshes update availability from the cached update status, for example after the dialog is dismissed.
    /// </summary>
    void RefreshUpdateStatus();

    /// <summary>
    /// Prepares the welcome dialog for application shutdown.
    /// </summary>
    void Close();
}
