/*
 * Asks the sounding plot service to update or clear its current selection, for stations or for raw
 * data records with their related stations. Each method returns the service's boolean result
 * unchanged. Each throws first if the token is already cancelled, so a cancelled request never
 * reaches the service. The moment is optional and is forwarded as given.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

internal sealed class TryUpdateSoundingPlotSelectionUseCase : ITryUpdateSoundingPlotSelectionUseCase
{
    private readonly IDataPlotSoundingPlot _soundingPlotService;

    public TryUpdateSoundingPlotSelectionUseCase(IDataPlotSoundingPlot service)
    {
        _soundingPlotService = service;
    }

    public Task<bool> ExecuteAsync(int projectId, long[] stationIds, MomentType? moment, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _soundingPlotService.TryUpdateSelectionAsync(projectId, stationIds, moment, ct);
    }

    public Task<bool> ExecuteRawAsync(int projectId, long[] rawDataIds, long[] relatedStationIds,
        MomentType? moment, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _soundingPlotService.TryUpdateRawSelectionAsync(
            projectId, rawDataIds, relatedStationIds, moment, ct);
    }

    /// <summary>
    /// Clearing sends the station id array and the raw id array together in a single call and takes
    /// no moment.
    /// </summary>
    public Task<bool> ExecuteClearAsync(int projectId, long[] stationIds, long[] rawDataIds, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _soundingPlotService.TryClearSelectionAsync(projectId, stationIds, rawDataIds, ct);
    }
}
