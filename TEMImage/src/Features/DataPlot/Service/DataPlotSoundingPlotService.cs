/*
 * Forwards the DataPlot feature's sounding-plot requests to the shared sounding plot contract, one
 * contract call per method with the same arguments. Each method checks the cancellation token
 * once, before delegating. The token is not passed on, so cancelling after the contract call has
 * started has no effect here.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.SoundingPlot;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Service;

internal sealed class DataPlotSoundingPlotService : IDataPlotSoundingPlot
{
    private readonly ISoundingPlotServiceContract _sounding;

    public DataPlotSoundingPlotService(ISoundingPlotServiceContract sounding)
    {
        _sounding = sounding;
    }

    public async Task OpenForStationsAsync(
        int projectId,
        long[] stationIds,
        MomentType? moment,
        CancellationToken ct = default)
    {
        // Only a cancellation requested before the call is honoured: an already-cancelled token
        // throws OperationCanceledException and the contract is never reached.
        ct.ThrowIfCancellationRequested();
        await _sounding.OpenForStationsAsync(projectId, stationIds, moment);
    }

    public async Task OpenForRawAsync(
        int projectId,
        long[] rawDataIds,
        long[] relatedStationIds,
        MomentType? moment,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        await _sounding.OpenForRawAsync(projectId, rawDataIds, relatedStationIds, moment);
    }

    public async Task<bool> TryUpdateSelectionAsync(
        int projectId,
        long[] stationIds,
        MomentType? moment,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The boolean comes straight from the contract, and nothing here handles a false result.
        return await _sounding.TryUpdateSelectionAsync(projectId, stationIds, moment);
    }

    public async Task<bool> TryUpdateRawSelectionAsync(
        int projectId,
        long[] rawDataIds,
        long[] relatedStationIds,
        MomentType? moment,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return await _sounding.TryUpdateRawSelectionAsync(projectId, rawDataIds, relatedStationIds, moment);
    }

    /// <summary>
    /// Unlike the update methods, this takes both station ids and raw-data ids and passes them
    /// together to a single clear call.
    /// </summary>
    public async Task<bool> TryClearSelectionAsync(
        int projectId,
        long[] stationIds,
        long[] rawDataIds,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return await _sounding.TryClearSelectionAsync(projectId, stationIds, rawDataIds);
    }
}
