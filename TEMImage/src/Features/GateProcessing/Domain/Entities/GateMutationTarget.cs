namespace TEMImage.Features.GateProcessing.Domain.Entities;

using TEMImage.Shared.Types;

/// <summary>
/// Identifies one gate location that a gate-selection pass mutated.
/// </summary>
/// <param name="DataId">The primary key of the processed data.</param>
/// <param name="Moment">Which moment was processed.</param>
/// <param name="GateIndex">The gate index that was mutated.</param>
/// <param name="Timestamp">When the mutation happened.</param>
/// <param name="Source">The path that produced the mutation.</param>
public sealed record GateMutationTarget(
    long DataId,
    MomentType Moment,
    int GateIndex,
    DateTimeOffset Timestamp,
    SourceType Source);
