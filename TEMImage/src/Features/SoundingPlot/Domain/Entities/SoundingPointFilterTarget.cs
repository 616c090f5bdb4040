/*
 * Identifies one gate point by index within a given curve, source and moment.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed record SoundingPointFilterTarget(
    long CurveId,
    SourceType Source,
    MomentType Moment,
    int GateIndex);
