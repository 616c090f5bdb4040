/*
 * Gives the rest of the application one entry point to the updater: showing the update dialog over
 * an owner window, starting any scheduled install on exit, and checking for updates. The check
 * result is reduced to two version values and a success flag, so callers need no updater domain
 * types.
 */
using Avalonia.Controls;
using TEMImage.Shared.Contracts.Updater;
using TEMImage.Shared.Interfaces;
using TEMImage.Features.Updater.Domain.Entities;
using TEMImage.Features.Updater.Domain.Interfaces;
using UpdateStatusInfo = TEMImage.Shared.Contracts.Updater.UpdateStatusInfo;

namespace TEMImage.Features.Updater.Service;

/// <summary>
/// Implementation of <see cref="IUpdateDialogContract"/> that wraps the update dialog
/// (IDialog&lt;UpdateDialogInfo&gt;) and the update manager.
/// </summary>
public class UpdateDialogService : IUpdateDialogContract
{
    private readonly IDialog<UpdateDialogInfo> _dialog;
    private readonly IUpdateManager _updateManager;

    public UpdateDialogService(IDialog<UpdateDialogInfo> dialog, IUpdateManager updateManager)
    {
        _dialog = dialog;
        _updateManager = updateManager;
    }

    public async Task ShowAsync(Window owner)
        => await _dialog.ShowDialogAsync(owner);

    public void Show(Window owner)
        => _dialog.ShowDialog(owner);

    /// <summary>
    /// Delegates to IUpdateManager.InstallScheduledUpdateOnExit().
    /// </summary>
    public void InstallScheduledUpdateOnExit() => _updateManager.InstallScheduledUpdateOnExit();

    public async Task<UpdateStatusInfo> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        UpdateCheckResult result = await _updateManager.CheckForUpdatesAsync(ct);
        // Either version is null when the result has no allowed or no published update entry;
        // IsSuccessful is copied across regardless.
        return new UpdateStatusInfo(
            result.LatestAllowedUpdate?.Version,
            result.LatestPublishedUpdate?.Version,
            result.IsSuccessful);
    }
}
