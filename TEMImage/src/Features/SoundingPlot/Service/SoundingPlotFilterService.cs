/*
 * Turns a selection of sounding-plot points into per-curve gate lists for the boolean-filtering
 * contract. Depending on the disable flag, it either disables or enables those gates. The contract
 * call is timed and logged.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using BooleanFilterGatesDto = TEMImage.Shared.Contracts.BooleanFiltering.FilterGatesDto;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Logging;

namespace TEMImage.Features.SoundingPlot.Service;

/// <summary>
/// Applies <c>user_enabled</c> via the manual-filter boolean-filtering contract (<see cref="IBooleanFilteringContract"/>).
/// </summary>
public sealed class SoundingPlotFilterService : ISoundingPlotFilterService
{
    private const string SourceName = "SoundingPlotManualFilter";
    private readonly IBooleanFilteringContract _manualFilterContract;
    private readonly ILogger<SoundingPlotFilterService>? _logger;
    /// <summary>
    /// One static metric is shared by all instances. The arguments given to the Log call follow the
    /// template's placeholder order: action, gate count, project id.
    /// </summary>
    private static readonly TimingMetric ManualFilterMetric = new(
        "SoundingPlot",
        "manual_filter",
        "Manually {Action} {GateCount} sounding plot gates in project {ProjectId}");

    public SoundingPlotFilterService(
        IBooleanFilteringContract manualFilterContract,
        ILogger<SoundingPlotFilterService>? logger = null)
    {
        _manualFilterContract = manualFilterContract;
        _logger = logger;
    }

    public async Task FilterGates(
        long projectId,
        IReadOnlyCollection<SoundingPointFilterTarget> selectedGates,
        bool disable,
        CancellationToken cancellationToken = default)
    {
        // Each distinct (curve, source, moment) triple becomes one DTO. For example, two
        // high-moment points and one low-moment point on curve 7 give two DTOs. Gate indices keep
        // their input order, and repeats are not removed.
        var byCurve = selectedGates
            .GroupBy(g => (g.CurveId, g.Source, g.Moment))
            .Select(g => new BooleanFilterGatesDto
            {
                DataId = g.Key.CurveId,
                IsStation = g.Key.Source == Shared.Types.SourceType.StationStack,
                Gates = g.Select(s => s.GateIndex).ToArray(),
                IsHighMoment = g.Key.Moment == Shared.Types.MomentType.High
            })
            .ToList();
        // The timer starts after grouping, so it covers only the contract call.
        OperationTiming filterTiming = ManualFilterMetric.Start();
        if (disable)
        {
            // StationCount is the number of curve, source and moment groups, not the number of
            // distinct curves.
            _logger?.LogDebug("Disabling {GateCount} gates on {StationCount} stations", selectedGates.Count, byCurve.Count);
            await _manualFilterContract.DisableGatesAsync(projectId, byCurve, cancellationToken);
        }
        else
        {
            _logger?.LogDebug("Enabling {GateCount} gates on {StationCount} stations", selectedGates.Count, byCurve.Count);
            await _manualFilterContract.EnableGatesAsync(projectId, byCurve, cancellationToken);
        }
        // This line runs only if the contract call returns without throwing.
        filterTiming.Log(_logger, disable ? "disabled" : "enabled", selectedGates.Count, projectId);
    }

}
