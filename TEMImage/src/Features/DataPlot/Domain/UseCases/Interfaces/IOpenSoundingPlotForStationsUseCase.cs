/*
 * Declares opening a sounding plot for stations, or for raw data together with related station
 * ids, with an optional moment.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface IOpenSoundingPlotForStationsUseCase
{
    Task ExecuteAsync(int projectId, long[] stationIds, MomentType? moment, CancellationToken ct = default);
    Task ExecuteRawAsync(int projectId, long[] rawDataIds, long[] relatedStationIds, MomentType? moment, CancellationToken ct = default);
}
