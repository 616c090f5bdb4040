/*
 * Immutable record of optional min/max axis limits for sounding X, sounding dB/dt Y, sounding Rhoa
 * Y, and low and high data plot Y, stamped with a UTC update time.
 */
using System;

namespace TEMImage.Shared.Contracts.PlotBounds;

public sealed record ProjectPlotBoundsOverrides(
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
    DateTime UpdatedAtUtc)
{
    /// <summary>
    /// A null, equal or reversed pair gives false, so min 10 with max 1 is treated the same as no
    /// limit; the other Has properties follow the same rule.
    /// </summary>
    public bool HasSoundingX => SoundingXMin.HasValue && SoundingXMax.HasValue && SoundingXMax.Value > SoundingXMin.Value;
    public bool HasSoundingDbDtY => SoundingDbDtYMin.HasValue && SoundingDbDtYMax.HasValue && SoundingDbDtYMax.Value > SoundingDbDtYMin.Value;
    public bool HasSoundingRhoaY => SoundingRhoaYMin.HasValue && SoundingRhoaYMax.HasValue && SoundingRhoaYMax.Value > SoundingRhoaYMin.Value;
    public bool HasDataPlotLowY => DataPlotLowYMin.HasValue && DataPlotLowYMax.HasValue && DataPlotLowYMax.Value > DataPlotLowYMin.Value;
    public bool HasDataPlotHighY => DataPlotHighYMin.HasValue && DataPlotHighYMax.HasValue && DataPlotHighYMax.Value > DataPlotHighYMin.Value;
}
