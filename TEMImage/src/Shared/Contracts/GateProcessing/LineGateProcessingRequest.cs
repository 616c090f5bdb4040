using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.GateProcessing;

/// <summary>
/// Request for gate-points extraction along one or more lines.
/// </summary>
public sealed record LineGateProcessingRequest(
    int ProjectId,
    IReadOnlyList<int>? LineNumbers,
    MomentFilter Moments,
    SourceType Source,
    IReadOnlyList<int>? Gates);
