using Avalonia.Controls;

namespace TEMImage.Shared.Contracts.Updater;

/// <summary>
/// Contract for showing the update dialog from other plugins/shells.
/// </summary>
public interface IUpdateDialogContract
{
    /// <summary>
    /// Awaitable and fire-and-forget ways to open the dialog over an owner window.
    /// </summary>
    Task ShowAsync(Window owner);
    void Show(Window owner);
    /// <summary>
    /// Checks for updates without showing UI.
    /// </summary>
    Task<UpdateStatusInfo> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Applies a scheduled updater at application shutdown.
    /// </summary>
    void InstallScheduledUpdateOnExit();
}
