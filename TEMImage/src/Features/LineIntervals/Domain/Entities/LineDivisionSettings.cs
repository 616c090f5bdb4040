/*
 * Holds the thresholds for splitting a track into lines, with one derived distance and optional
 * values that stay null unless set.
 */
namespace TEMImage.Features.LineIntervals.Domain.Entities;

public sealed record LineDivisionSettings(
    double TurnThresholdDegrees,
    double MinLineLengthMeters
)
{
    public static LineDivisionSettings Default { get; } = new(
        TurnThresholdDegrees: 15.0,
        MinLineLengthMeters: DefaultMinLineLengthMeters
    );

    public const double DefaultMinLineLengthMeters = 50.0;
    public const double SustainToMinLengthRatio = 0.6;
    /// <summary>
    /// This is computed, not stored. With the default 50 m minimum it is 0.6 × 50 = 30 m, and it
    /// follows any MinLineLengthMeters passed in.
    /// </summary>
    public double SustainDistanceMeters
        => SustainToMinLengthRatio * MinLineLengthMeters;

    public const double DefaultMaxGapMeters = 150.0;
    public double MaxGapMeters { get; init; } = DefaultMaxGapMeters;

    public double? NominalLagDistanceMeters { get; init; } = null;
    public const double DefaultLagDisplacementBufferMeters = 0.3;
    public double LagDisplacementBufferMeters { get; init; } = DefaultLagDisplacementBufferMeters;
    public int? Epsg { get; init; } = null;
}
