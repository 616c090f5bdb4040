using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.GateProcessing;

/// <summary>
/// Targets a single field data record for point extraction at the
/// (Moment, GateIndex) gate, from the given source.
/// </summary>
public sealed record GateProcessingPointTarget(
    long DataId,
    MomentType Moment,
    int GateIndex,
    DateTimeOffset Timestamp,
    SourceType Source);
