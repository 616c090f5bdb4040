/*
 * Holds optional min/max bounds for the sounding X axis and the DbDt and Rhoa Y axes, plus a UTC
 * update time; None has every bound unset.
 */
using System;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed record SoundingAxisOverrides(
    double? SoundingXMin,
    double? SoundingXMax,
    double? SoundingDbDtYMin,
    double? SoundingDbDtYMax,
    double? SoundingRhoaYMin,
    double? SoundingRhoaYMax,
    DateTime UpdatedAtUtc)
{
    /// <summary>No stored overrides: every bound unset.</summary>
    public static SoundingAxisOverrides None { get; } = new(null, null, null, null, null, null, DateTime.MinValue);

    /// <summary>
    /// Needs both bounds present and max strictly above min, so Min 5 with Max 5 gives false; the
    /// two Y checks follow the same rule.
    /// </summary>
    public bool HasSoundingX =>
        SoundingXMin is { } xMin && SoundingXMax is { } xMax && xMax > xMin;

    public bool HasSoundingDbDtY =>
        SoundingDbDtYMin is { } yMin && SoundingDbDtYMax is { } yMax && yMax > yMin;

    public bool HasSoundingRhoaY =>
        SoundingRhoaYMin is { } yMin && SoundingRhoaYMax is { } yMax && yMax > yMin;

    /// <summary>
    /// Checks nullness only and ignores UpdatedAtUtc, so a lone Min makes this false even though no
    /// Has flag is true.
    /// </summary>
    public bool IsEmpty =>
        SoundingXMin is null &&
        SoundingXMax is null &&
        SoundingDbDtYMin is null &&
        SoundingDbDtYMax is null &&
        SoundingRhoaYMin is null &&
        SoundingRhoaYMax is null;
}
