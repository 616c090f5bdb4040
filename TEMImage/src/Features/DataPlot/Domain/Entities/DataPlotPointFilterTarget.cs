/*
 * Identifies one point to filter by data id, moment, gate, time and source.
 */
using System;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Entities;

public sealed record DataPlotPointFilterTarget(
    long DataId,
    MomentType Moment,
    int GateIndex,
    DateTimeOffset Timestamp,
    SourceType Source);
