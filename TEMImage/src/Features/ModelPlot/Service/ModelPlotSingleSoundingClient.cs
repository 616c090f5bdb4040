/*
 * Forwards a request to show the single-sounding dialog for one station to the shared dialog
 * contract, passing project, inversion run, line, station and cancellation token unchanged, and
 * returns the contract's task without awaiting it.
 */
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.SingleSounding;

namespace TEMImage.Features.ModelPlot.Service;

public sealed class ModelPlotSingleSoundingClient : IModelPlotSingleSounding
{
    private readonly ISingleSoundingDialogContract _dialog;

    public ModelPlotSingleSoundingClient(ISingleSoundingDialogContract dialog)
    {
        _dialog = dialog;
    }

    public Task ShowForStationAsync(
        int projectId,
        long inversionRunId,
        int lineNumber,
        int stationNumber,
        CancellationToken ct = default)
    {
        return _dialog.ShowForStationAsync(projectId, inversionRunId, lineNumber, stationNumber, ct);
    }
}
