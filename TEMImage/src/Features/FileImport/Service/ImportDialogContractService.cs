using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using System;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.DataImport;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Features.FileImport.Service;

/// <summary>
/// Implementation of the import dialog contract. Shows the data import dialog, either for an
/// existing project or when creating a new one.
/// 
/// Before showing the dialog we verify that the user is licensed to use at least one instrument.
/// When no visible owner window is available we log and return without showing the dialog.
/// </summary>
public class ImportDialogContractService : IImportDialogContract
{
    private readonly IDialog<ImportDialogInfo> _dialog;
    private readonly IPermissionService _permissionService;
    private readonly IMessageDialog _messageDialog;
    private readonly ILogger<ImportDialogContractService> _logger;

    public ImportDialogContractService(IDialog<ImportDialogInfo> dialog,
        IPermissionService permissionService,
        IMessageDialog messageDialog,
        ILogger<ImportDialogContractService> logger)
    {
        _dialog = dialog;
        _permissionService = permissionService;
        _messageDialog = messageDialog;
        _logger = logger;
    }

    /// <summary>
    /// Returns quietly, without showing the dialog, when cancelled, unlicensed or without a window.
    /// Callers cannot tell these cases apart.
    /// </summary>
    public async Task ShowAsync(string? initialFolder = null, bool autoPickFolder = false, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // The licence check runs before the owner window lookup, so an unlicensed user sees the
        // licence message even when the import dialog could not be shown.
        if (!await EnsureImportLicensedAsync())
        {
            return;
        }

        var owner = GetActiveWindow();
        if (owner is null)
        {
            _logger.LogDebug("Import dialog not shown: no visible owner window");
            return;
        }

        _dialog.ShowDialog(owner, new ImportDialogInfo
        {
            InitialFolder = initialFolder,
            AutoPickFolder = autoPickFolder,
        });
    }

    /// <summary>
    /// Opens the dialog for an existing project. This overload never sets AutoPickFolder.
    /// </summary>
    public async Task ShowAsync(long projectId, string? initialFolder = null, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
        {
            return;
        }

        if (!await EnsureImportLicensedAsync())
        {
            return;
        }

        var owner = GetActiveWindow();
        if (owner is null)
        {
            _logger.LogDebug("Import dialog for project {ProjectId} not shown: no visible owner window", projectId);
            return;
        }

        _dialog.ShowDialog(owner, new ImportDialogInfo
        {
            ProjectId = projectId,
            InitialFolder = initialFolder,
        });
    }

    /// <summary>
    /// Skips the licence check and only brings forward an already open dialog. It returns false
    /// when cancelled or when no owner window is found.
    /// </summary>
    public Task<bool> TryShowActiveAsync(CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
        {
            return Task.FromResult(false);
        }

        var owner = GetActiveWindow();
        if (owner is null)
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(_dialog.TryShowExisting(owner));
    }

    /// <summary>
    /// Runs the license check and informs the user with a message when no instrument is licensed.
    /// </summary>
    /// <returns>True when at least one instrument is licensed, false otherwise.</returns>
    private async Task<bool> EnsureImportLicensedAsync()
    {
        if (_permissionService.IsAnyInstrumentLicensed())
        {
            return true; 
        }

        await _messageDialog.ShowAsync(Resources.License_DialogTitle, Resources.Import_NoLicensedInstruments);

        return false;
    }

    /// <summary>
    /// Prefers the main window while it is visible, otherwise any visible and active window.
    /// Returns null outside a classic desktop lifetime.
    /// </summary>
    private static Window? GetActiveWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        var mainWindow = lifetime.MainWindow;
        if (mainWindow is not null && mainWindow.IsVisible)
        {
            return mainWindow;
        }

        return lifetime.Windows.FirstOrDefault(w => w.IsVisible && w.IsActive);
    }
}
