/*
 * Enables or disables a set of selected data plot gates through the shared boolean filtering
 * contract. The gates are batched per source and then per data item and moment, and one timing
 * metric is logged for the whole operation.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Service;

public sealed class DataPlotFilteringService : IDataPlotFilteringService
{
    private const string SourceName = "DataPlotManualFilter";
    private static readonly TimingMetric ManualFilterMetric =
        new(feature: "DataPlot", operation: "manual_filter", message: "Manually {Action} {GateCount} data plot gates in project {ProjectId}");

    private readonly IBooleanFilteringContract _filteringContract;
    private readonly ILogger<DataPlotFilteringService>? _logger;

    public DataPlotFilteringService(
        IBooleanFilteringContract stackingContract,
        ILogger<DataPlotFilteringService>? logger = null)
    {
        _filteringContract = stackingContract;
        _logger = logger;
    }

    public async Task FilterGates(
        long projectId,
        IReadOnlyCollection<DataPlotPointFilterTarget> selectedGates,
        bool disable,
        CancellationToken cancellationToken = default)
    {
        var filterTiming = ManualFilterMetric.Start();

        // Raw-stack gates are sent before all other sources. OrderBy is stable, so the remaining
        // sources keep their grouping order, and one contract call is made per source.
        foreach (var sourceGroup in selectedGates
            .GroupBy(g => g.Source)
            .OrderBy(g => g.Key == SourceType.RawStack ? 0 : 1))
        {
            // Example: gates 2 and 3 of low-moment raw data 5, plus gate 1 of high-moment station
            // data 9, give one raw request with Gates [2, 3] and IsHighMoment false. They then
            // give one station request with Gates [1] and IsHighMoment true.
            var gateRequests = sourceGroup
                .GroupBy(g => (g.DataId, g.Source, g.Moment))
                .Select(g => new FilterGatesDto
                {
                    DataId = g.Key.DataId,
                    IsStation = g.Key.Source == SourceType.StationStack,
                    Gates = g.Select(s => s.GateIndex).ToArray(),
                    IsHighMoment = g.Key.Moment == MomentType.High
                })
                .ToList();

            if (disable)
            {
                _logger?.LogDebug(
                    "Disabling {GateCount} {Source} gates on {StationCount} stations",
                    sourceGroup.Count(), sourceGroup.Key, gateRequests.Count);

                await _filteringContract.DisableGatesAsync(projectId, gateRequests, cancellationToken);
            }
            else
            {
                _logger?.LogDebug(
                    "Enabling {GateCount} {Source} gates on {StationCount} stations",
                    sourceGroup.Count(), sourceGroup.Key, gateRequests.Count);

                await _filteringContract.EnableGatesAsync(projectId, gateRequests, cancellationToken);
            }
        }

        // Reached only if every contract call succeeded. An empty selection makes no calls but
        // still logs a gate count of zero.
        filterTiming.Log(_logger, disable ? "disabled" : "enabled", selectedGates.Count, projectId);
    }
}
