namespace TEMImage.Shared.Contracts.GateProcessing;

/// <summary>
/// Filter-flag edits on master gates and their slave gates, addressed by point targets, by line or
/// by section.
/// </summary>
public interface IGateProcessingContract
{
    /// <summary>Toggles the filter flag on the N master gate + M slave gates named by targets.</summary>
    Task<GateProcessingResult> FlipSignAsync(int projectId, IReadOnlyCollection<GateProcessingPointTarget> targets, bool expandToSibling, CancellationToken ct = default);

    /// <summary>Toggles filter flags for every master gate instance on the named line, paired with M slaves.</summary>
    Task<GateProcessingResult> FlipSignByLineAsync(LineGateProcessingRequest request, CancellationToken ct = default);

    /// <summary>Sets the filter flag to disable (true) or enable (false) filtering on the N master gates plus their rA+rB slaves for the named line.</summary>
    Task<GateProcessingResult> SetFilteringByLineAsync(LineGateProcessingRequest request, bool disable, CancellationToken ct = default);

    /// <summary>Toggles filter flags for every master gate instance whose LineNumber falls within the section.</summary>
    Task<GateProcessingResult> FlipSignBySectionAsync(SectionGateProcessingRequest request, CancellationToken ct = default);

    /// <summary>Section variant of <see cref="SetFilteringByLineAsync"/>.</summary>
    Task<GateProcessingResult> SetFilteringBySectionAsync(SectionGateProcessingRequest request, bool disable, CancellationToken ct = default);

    /// <summary>Read-only summary of Master-gate instances for the supplied project.</summary>
    Task<ProjectGateSummary> GetGateSummaryAsync(int projectId, CancellationToken ct = default);
}
