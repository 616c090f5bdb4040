/*
 * Declares opening and updating a sounding plot for stations or raw data within a project. The
 * Open methods return no result, while the Try methods return a bool; raw variants also carry
 * related station ids, and the moment is nullable.
 */
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataPlotSoundingPlot
{
    Task OpenForStationsAsync(int projectId, long[] stationIds, MomentType? moment, CancellationToken ct = default);
    Task OpenForRawAsync(int projectId, long[] rawDataIds, long[] relatedStationIds, MomentType? moment, CancellationToken ct = default);
    Task<bool> TryUpdateSelectionAsync(int projectId, long[] stationIds, MomentType? moment, CancellationToken ct = default);
    Task<bool> TryUpdateRawSelectionAsync(int projectId, long[] rawDataIds, long[] relatedStationIds, MomentType? moment, CancellationToken ct = default);
    Task<bool> TryClearSelectionAsync(int projectId, long[] stationIds, long[] rawDataIds, CancellationToken ct = default);
}
