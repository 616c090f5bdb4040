using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.GateProcessing;

/// <summary>
/// A distance range (From, To) that is part of a section.
/// </summary>
public sealed record SectionRange(double From, double To);

/// <summary>
/// Request for gate-points extraction along one or more sections.
/// </summary>
public sealed record SectionGateProcessingRequest(
    int ProjectId,
    IReadOnlyList<SectionRange> Sections,
    MomentFilter Moments,
    SourceType Source,
    IReadOnlyList<int>? Gates);
