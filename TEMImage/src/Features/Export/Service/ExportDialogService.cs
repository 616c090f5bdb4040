/*
 * Opens the data export or model export dialog modally over an owner window and passes the
 * optional project or inversion id in the dialog info. Both methods resolve the owner the same
 * way: a caller-supplied window wins; otherwise the desktop main window is used, looked up once
 * and cached in _owner for later calls.
 */
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Shared.Contracts.Export;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.Export.Service;

public class ExportDialogService(
    IDialog<ExportDataDialogInfo> dataExportDialog,
    IDialog<ExportModelDialogInfo> modelExportDialog
) : IExportDialogContract
{
    private Avalonia.Controls.Window? _owner;

    public async Task ShowDataExportAsync(Avalonia.Controls.Window? owner = null, long? projectId = null)
    {
        // The lookup runs only while nothing is cached and only under a classic desktop lifetime;
        // under any other lifetime the cache stays null.
        if (_owner is null && Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _owner = desktop.MainWindow;
        }
        owner ??= _owner;
        if (owner is null)
        {
            // Reached when no owner is passed and no desktop main window is available; the dialog
            // is not shown.
            throw new System.Exception("Owner window not found");
        }

        await dataExportDialog.ShowDialogAsync(owner, new ExportDataDialogInfo { ProjectId = projectId });
    }

    public async Task ShowModelExportAsync(Avalonia.Controls.Window? owner = null, long? inversionId = null)
    {
        if (_owner is null && Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _owner = desktop.MainWindow;
        }
        owner ??= _owner;
        if (owner is null)
        {
            throw new System.Exception("Owner window not found");
        }

        await modelExportDialog.ShowDialogAsync(owner, new ExportModelDialogInfo { InversionId = inversionId });
    }
}
