/*
 * Turns bulk-processing domain choices into gate-processing and project-list contract calls, and
 * maps the replies back into domain records. The flip and filtering operations share one flow.
 * Each one picks section mode or line mode from the selected groups. It then builds a
 * section-range request or a line-number request with the same project id, moment filter and fixed
 * source, calls the matching contract method, and wraps the returned ids as a
 * LineProcessingResult.
 */
using TEMImage.Features.BulkProcessing.Domain.Entities;
using TEMImage.Features.BulkProcessing.Domain.Interfaces;
using TEMImage.Shared.Contracts.GateProcessing;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BulkProcessing.Service;

// Client around contracts; uses no shared contract types publicly

public sealed class BulkProcessingClient : IBulkProcessingService
{
    /// <summary>
    /// Every request built by this client is tagged with this source type.
    /// </summary>
    private const SourceType BulkSource = SourceType.StationStack;

    private readonly IGateProcessingContract _gateProcessing;
    private readonly IProjectListContract _projects;

    public BulkProcessingClient(IGateProcessingContract gateProcessing, IProjectListContract projects)
    {
        _gateProcessing = gateProcessing;
        _projects = projects;
    }

    // Lists all projects
    public async Task<IReadOnlyList<ProjectChoice>> GetProjectsAsync(
        CancellationToken cancellationToken = default)
    {
        // Each project becomes a ProjectChoice holding only its id and name, in the order the
        // contract returns them.
        var projects = await _projects.GetAllProjectsAsync();
        return projects
            .Select(p => new ProjectChoice(p.Id, p.Name))
            .ToList();
    }

    // Gate summary of the selected project:
    // per line or section -> counts of low and high gates.
    public async Task<AdvancedGateSummary> GetGateSummaryAsync(
        int projectId,
        CancellationToken cancellationToken = default)
    {
        var summary = await _gateProcessing.GetGateSummaryAsync(projectId, cancellationToken);

        // Each count entry is rebuilt as a section range when its IsSection flag is set, otherwise
        // as a single line, and keeps its low and high counts.
        var sounding = summary.Lines
            .Select(c => new LineSoundingInfo(ToSection(c), c.LowCount, c.HighCount))
            .ToList();

        return new AdvancedGateSummary(
            sounding,
            summary.LowGateCount,
            summary.HighGateCount,
            summary.SectionsSpanMultipleFiles);
    }

    // Flip processing
    // Runs by section or by line, depending on the selected groups.
    // Returns the ids that were affected.
    public async Task<LineProcessingResult> FlipAsync(
        int projectId,
        IReadOnlyList<PlotSection> groups,
        MomentFilter moments,
        CancellationToken cancellationToken = default)
    {
        if (IsSectionMode(groups))
        {
            var request = new SectionGateProcessingRequest(
                projectId, ToSectionRanges(groups), moments, BulkSource, Gates: null);
            // For example, groups covering sections 10–20 and 30–40 become the ranges (10,20) and
            // (30,40) in one by-section call.
            return ToResult(await _gateProcessing.FlipSignBySectionAsync(request, cancellationToken));
        }

        // This line path is also taken for an empty group list, which then sends an empty
        // line-number list.
        var lineRequest = new LineGateProcessingRequest(
            projectId, ToLineNumbers(groups), moments, BulkSource, Gates: null);
        return ToResult(await _gateProcessing.FlipSignByLineAsync(lineRequest, cancellationToken));
    }

    // Filtering
    // Same as flip, and with gate restriction.
    // Disable flag controls enable or disable
    public async Task<LineProcessingResult> SetFilteringAsync(
        int projectId,
        IReadOnlyList<PlotSection> groups,
        MomentFilter moments,
        IReadOnlyList<int>? gates,
        bool disable,
        CancellationToken cancellationToken = default)
    {
        if (IsSectionMode(groups))
        {
            var request = new SectionGateProcessingRequest(
                projectId, ToSectionRanges(groups), moments, BulkSource, gates);
            // The disable flag goes straight to the contract, which decides between enabling and
            // disabling.
            return ToResult(await _gateProcessing.SetFilteringBySectionAsync(request, disable, cancellationToken));
        }

        var lineRequest = new LineGateProcessingRequest(
            projectId, ToLineNumbers(groups), moments, BulkSource, gates);
        return ToResult(await _gateProcessing.SetFilteringByLineAsync(lineRequest, disable, cancellationToken));
    }

    /// <summary>
    /// The mode comes from the first group alone, so the later groups are mapped with that group's
    /// mode.
    /// </summary>
    private static bool IsSectionMode(IReadOnlyList<PlotSection> groups)
        => groups.Count > 0 && groups[0].IsSection;

    // ---------------------------------------------------------------
    // Mapping between Domain types and Service contract types
    // ---------------------------------------------------------------

    // Converts the service-layer count into a plot section.
    private static PlotSection ToSection(LineSoundingCount c) => c.IsSection
        ? new PlotSection(c.From, c.To)
        : new PlotSection(c.LineNumber);

    /// <summary>
    /// Only From and To of each group are read, so this suits groups built as sections.
    /// </summary>
    private static IReadOnlyList<SectionRange> ToSectionRanges(
        IReadOnlyList<PlotSection> groups)
        => groups.Select(g => new SectionRange(g.From, g.To)).ToList();

    /// <summary>
    /// Only LineNumber of each group is read, so this suits groups built as single lines.
    /// </summary>
    private static IReadOnlyList<int> ToLineNumbers(IReadOnlyList<PlotSection> groups)
        => groups.Select(g => g.LineNumber).ToList();

    /// <summary>
    /// Copies station ids, raw data ids and moments across unchanged, so callers never see the
    /// contract result type.
    /// </summary>
    private static LineProcessingResult ToResult(GateProcessingResult result)
        => new(result.StationIds, result.RawDataIds, result.Moments);
}
