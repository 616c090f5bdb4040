using TEMImage.Shared.Types;

namespace TEMImage.Features.PlotBounds.Domain.Entities;

/// <summary>One (moment, |dB/dt|) sample drawn from a station's stacked receiver data.</summary>
internal readonly record struct StationSampleDomain(MomentType Moment, double DbDt);
