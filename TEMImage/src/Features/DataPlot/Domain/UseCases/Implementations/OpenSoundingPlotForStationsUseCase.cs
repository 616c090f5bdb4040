/*
 * Opens the sounding plot, either for a set of stations or for raw data records together with
 * their related stations, and passes an optional moment to the sounding plot service. Each method
 * throws first if the token is already cancelled, so a cancelled request never reaches the
 * service.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

internal sealed class OpenSoundingPlotForStationsUseCase : IOpenSoundingPlotForStationsUseCase
{
    private readonly IDataPlotSoundingPlot _soundingPlotService;

    public OpenSoundingPlotForStationsUseCase(IDataPlotSoundingPlot service)
    {
        _soundingPlotService = service;
    }

    public Task ExecuteAsync(int projectId, long[] stationIds, MomentType? moment, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _soundingPlotService.OpenForStationsAsync(projectId, stationIds, moment, ct);
    }

    /// <summary>
    /// Raw ids and related station ids are passed as two separate arrays. No pairing or length
    /// check is made here.
    /// </summary>
    public Task ExecuteRawAsync(int projectId, long[] rawDataIds, long[] relatedStationIds, MomentType? moment,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return _soundingPlotService.OpenForRawAsync(projectId, rawDataIds, relatedStationIds, moment, ct);
    }
}
