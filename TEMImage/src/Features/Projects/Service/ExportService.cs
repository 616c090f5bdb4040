/*
 * Opens the export dialogs for the projects feature by delegating to the shared export dialog
 * contract, with one method for data export and one for model export.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.Export;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Service;

public class ExportService : IExportDialog
{
    private readonly IExportDialogContract _exportDialogService;

    public ExportService(IExportDialogContract exportDialogService)
    {
        _exportDialogService = exportDialogService;
    }

    /// Opens data export dialog only.
    public async Task ShowDataExportDialog(long projectId)
    {
        await _exportDialogService.ShowDataExportAsync(projectId: projectId);
    }

    /// Opens model export dialog only.
    public async Task ShowModelExportDialog(long inversionId)
    {
        // The first argument is always null here, so the dialog receives only the inversion id.
        await _exportDialogService.ShowModelExportAsync(null, inversionId);
    }
}
