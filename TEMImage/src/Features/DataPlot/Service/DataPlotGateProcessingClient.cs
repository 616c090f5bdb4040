/*
 * Flips the sign of the selected data plot gates through the gate processing contract, then
 * re-stacks the stations that the contract reports as affected. One timing metric is recorded per
 * call.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Contracts.GateProcessing;
using TEMImage.Shared.Logging;

namespace TEMImage.Features.DataPlot.Service;

/// <summary>
/// Drives sign flip through <see cref="IGateProcessingContract"/>, then re-stacks the affected
/// stations through <see cref="IDataStackingImportContract"/>.
/// </summary>
public sealed class DataPlotGateProcessingClient : IDataPlotGateProcessing
{
    private const string StackingSource = "DataPlotSignFlip";

    private static readonly TimingMetric FlipSignMetric =
        new(feature: "DataPlot", operation: "flip_sign", message: "Flipped the sign of {GateCount} data plot gates in project {ProjectId} ({StationCount} stations affected, restacked: {Restacked})");

    private readonly IGateProcessingContract _gateProcessing;
    private readonly IDataStackingImportContract _stacking;
    private readonly ILogger<DataPlotGateProcessingClient> _logger;

    public DataPlotGateProcessingClient(
        IGateProcessingContract gateProcessing,
        IDataStackingImportContract stacking,
        ILogger<DataPlotGateProcessingClient> logger)
    {
        _gateProcessing = gateProcessing;
        _stacking = stacking;
        _logger = logger;
    }

    public async Task FlipSignAsync(
        int projectId,
        IReadOnlyCollection<DataPlotPointFilterTarget> targets,
        CancellationToken cancellationToken = default)
    {
        // A null or empty selection returns before timing starts, so nothing is logged for it.
        if (targets == null || targets.Count == 0)
        {
            return;
        }

        var flipTiming = FlipSignMetric.Start();
        var contractTargets = targets
            .Select(t => new GateProcessingPointTarget(t.DataId, t.Moment, t.GateIndex, t.Timestamp, t.Source))
            .ToList();

        // The other moment's sounding of each station is always flipped with it.
        var result = await _gateProcessing
            .FlipSignAsync(projectId, contractTargets, expandToSibling: true, cancellationToken);

        // Re-stacking runs only when the flip reports both changed raw data ids and station ids.
        // Otherwise the flip is logged with restacked set to false.
        var restacked = result.RawDataIds.Count > 0 && result.StationIds.Count > 0;
        if (restacked)
        {
            // The station ids from the flip result are passed as given. Because of
            // ConfigureAwait(false), the logging after this call may continue off the caller's
            // synchronization context.
            await _stacking
                .StackStationsAsync(result.StationIds, StackingSource, cancellationToken)
                .ConfigureAwait(false);
        }

        // Not reached if either contract call throws, so a failure produces no timing entry.
        flipTiming.Log(_logger, targets.Count, projectId, result.StationIds.Count, restacked);
    }
}
