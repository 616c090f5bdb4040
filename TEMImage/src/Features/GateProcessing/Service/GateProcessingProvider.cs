/*
 * Implements the public gate processing contract by mapping request types to domain types, calling
 * the use cases, and mapping outcomes back to result types. The line and section flip and filter
 * methods time their call and write one structured log entry, with counts taken from the request
 * and the outcome. The point flip and summary methods do not log. Null requests are rejected here,
 * while the project id and emptiness rules are left to the use cases.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.GateProcessing;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Service;

/// <summary>
/// The GateProcessing public surface, exposed through IGateProcessingContract.
/// </summary>
public sealed class GateProcessingProvider : IGateProcessingContract
{
    /// <summary>
    /// Each message template's placeholders are filled positionally by the matching Log call, so
    /// the argument order in those calls must follow the template order.
    /// </summary>
    private static readonly TimingMetric FlipSignByLineMetric = new(
        "GateProcessing", "flip_sign_by_line",
        "Flipped the sign of {Moments} moment gates on {LineCount} lines of project {ProjectId}: {StationCount} stations and {RawCount} raw rows changed");
    private static readonly TimingMetric FilterByLineMetric = new(
        "GateProcessing", "filter_by_line",
        "Manually {Action} {Moments} moment gates {Gates} on {LineCount} lines of project {ProjectId}: {StationCount} stations changed");
    private static readonly TimingMetric FlipSignBySectionMetric = new(
        "GateProcessing", "flip_sign_by_section",
        "Flipped the sign of {Moments} moment gates on {SectionCount} sections of project {ProjectId}: {StationCount} stations and {RawCount} raw rows changed");
    private static readonly TimingMetric FilterBySectionMetric = new(
        "GateProcessing", "filter_by_section",
        "Manually {Action} {Moments} moment gates {Gates} on {SectionCount} sections of project {ProjectId}: {StationCount} stations changed");

    private readonly IFlipGatesUseCase _flipGates;
    private readonly ISetGateFilteringUseCase _setFiltering;
    private readonly IGetGateSummaryUseCase _getGateSummary;
    private readonly ILogger<GateProcessingProvider> _logger;

    public GateProcessingProvider(
        IFlipGatesUseCase flipGates,
        ISetGateFilteringUseCase setFiltering,
        IGetGateSummaryUseCase getGateSummary,
        ILogger<GateProcessingProvider> logger)
    {
        _flipGates = flipGates ?? throw new ArgumentNullException(nameof(flipGates));
        _setFiltering = setFiltering ?? throw new ArgumentNullException(nameof(setFiltering));
        _getGateSummary = getGateSummary ?? throw new ArgumentNullException(nameof(getGateSummary));
        _logger = logger;
    }

    /// <summary>
    /// Point flips skip timing and logging. Null or empty targets map to an empty collection, which
    /// the use case turns into the empty outcome.
    /// </summary>
    public async Task<GateProcessingResult> FlipSignAsync(int projectId, IReadOnlyCollection<GateProcessingPointTarget> targets, bool expandToSibling, CancellationToken ct = default)
        => ToResult(await _flipGates.FlipSelectionAsync(projectId, MapTargets(targets), expandToSibling, ct));

    public async Task<GateProcessingResult> FlipSignByLineAsync(LineGateProcessingRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Timing starts before the use case call and is logged only after it returns, so a call
        // that throws writes no entry from this method.
        var flipTiming = FlipSignByLineMetric.Start();
        var outcome = await _flipGates.FlipByLineAsync(request.ProjectId, request.LineNumbers, request.Moments, request.Source, ct);
        // The five arguments fill, in order, the moments, line count, project id, changed stations
        // and changed raw rows.
        flipTiming.Log(_logger, request.Moments, request.LineNumbers.Count, request.ProjectId, outcome.StationIds.Count, outcome.RawDataIds.Count);
        return ToResult(outcome);
    }

    public async Task<GateProcessingResult> SetFilteringByLineAsync(LineGateProcessingRequest request, bool disable, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var filterTiming = FilterByLineMetric.Start();
        var outcome = await _setFiltering.SetByLineAsync(request.ProjectId, request.LineNumbers, request.Moments, request.Source, request.Gates, disable, ct);
        // Action is rendered as the word disabled or enabled, and gates as a comma-joined list.
        // With disable true, gates 3 and 4, and two lines of project 7 touching five stations, the
        // message ends disabled ... moment gates 3,4 on 2 lines of project 7: 5 stations changed.
        filterTiming.Log(_logger, disable ? "disabled" : "enabled", request.Moments, DescribeGates(request.Gates), request.LineNumbers.Count, request.ProjectId, outcome.StationIds.Count);
        return ToResult(outcome);
    }

    public async Task<GateProcessingResult> FlipSignBySectionAsync(SectionGateProcessingRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var flipTiming = FlipSignBySectionMetric.Start();
        // Sections are converted to domain plot sections before the call; a null or empty list
        // maps to an empty array.
        var outcome = await _flipGates.FlipBySectionAsync(request.ProjectId, MapSections(request.Sections), request.Moments, request.Source, ct);
        flipTiming.Log(_logger, request.Moments, request.Sections.Count, request.ProjectId, outcome.StationIds.Count, outcome.RawDataIds.Count);
        return ToResult(outcome);
    }

    public async Task<GateProcessingResult> SetFilteringBySectionAsync(SectionGateProcessingRequest request, bool disable, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var filterTiming = FilterBySectionMetric.Start();
        var outcome = await _setFiltering.SetBySectionAsync(request.ProjectId, MapSections(request.Sections), request.Moments, request.Source, request.Gates, disable, ct);
        filterTiming.Log(_logger, disable ? "disabled" : "enabled", request.Moments, DescribeGates(request.Gates), request.Sections.Count, request.ProjectId, outcome.StationIds.Count);
        return ToResult(outcome);
    }

    /// <summary>
    /// Null is logged as all; otherwise the gates are comma-joined, so 1, 5 and 9 give 1,5,9, and
    /// an empty list gives an empty string.
    /// </summary>
    private static string DescribeGates(IReadOnlyList<int>? gates)
        => gates == null ? "all" : string.Join(",", gates);

    public async Task<ProjectGateSummary> GetGateSummaryAsync(int projectId, CancellationToken ct = default)
    {
        // The use case returns the domain summary. Each of its line tallies is copied value by
        // value into a LineSoundingCount, and the gate totals and the multi-file flag are carried
        // over.
        var domain = await _getGateSummary.ExecuteAsync(projectId, ct);
        var lines = domain.Lines
            .Select(t => new LineSoundingCount(t.LineNumber, t.LowCount, t.HighCount, t.IsSection, t.From, t.To))
            .ToList();
        return new ProjectGateSummary(lines, domain.LowGateCount, domain.HighGateCount, domain.SectionsSpanMultipleFiles);
    }

    private static IReadOnlyCollection<Domain.Entities.GateMutationTarget> MapTargets(IReadOnlyCollection<GateProcessingPointTarget>? targets)
    {
        // A new empty collection is returned for null or empty input, so the use case sees an
        // empty selection and returns early.
        if (targets == null || targets.Count == 0)
            return [];
        return targets
            .Select(t => new Domain.Entities.GateMutationTarget(t.DataId, t.Moment, t.GateIndex, t.Timestamp, t.Source))
            .ToList();
    }

    private static IReadOnlyList<PlotSection> MapSections(IReadOnlyList<SectionRange>? sections)
    {
        if (sections == null || sections.Count == 0)
            return Array.Empty<PlotSection>();
        return sections
            .Select(s => new PlotSection(s.From, s.To))
            .ToList();
    }

    /// <summary>
    /// The station ids, raw data ids and moments of the outcome are handed over as the same
    /// collections.
    /// </summary>
    private static GateProcessingResult ToResult(Domain.Entities.GateProcessingOutcome outcome)
        => new(outcome.StationIds, outcome.RawDataIds, outcome.Moments);
}
