/*
 * Passes the DataPlot feature's request to open the inversion dialog to the shared dialog
 * contract, with the project id unchanged, and returns that call's task.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.DataPlot.Service;

public sealed class DataPlotRunInversionClient : IDataPlotRunInversion
{
    private readonly IShowInversionDialogContract _inversionDialog;

    public DataPlotRunInversionClient(IShowInversionDialogContract inversionDialog)
    {
        _inversionDialog = inversionDialog;
    }

    public Task ShowInversionDialogAsync(long projectId)
        => _inversionDialog.ShowAsync(projectId);
}
