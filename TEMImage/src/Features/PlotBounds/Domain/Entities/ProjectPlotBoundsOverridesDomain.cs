using System;

namespace TEMImage.Features.PlotBounds.Domain.Entities;

// Internal domain payload for manual plot-bound overrides.
internal sealed record ProjectPlotBoundsOverridesDomain(
    double? SoundingXMin,
    double? SoundingXMax,
    double? SoundingDbDtYMin,
    double? SoundingDbDtYMax,
    double? SoundingRhoaYMin,
    double? SoundingRhoaYMax,
    double? DataPlotLowYMin,
    double? DataPlotLowYMax,
    double? DataPlotHighYMin,
    double? DataPlotHighYMax,
    DateTime UpdatedAtUtc);
