/*
 * One track sample: a UTM position and a time, plus optional raw coordinates, centre time and
 * speed set by initializers.
 */
namespace TEMImage.Features.LineIntervals.Domain.Entities;

public sealed record TrackPoint(
    double UtmX,
    double UtmY,
    DateTime Time)
{
    public double? RawLat            { get; init; }
    public double? RawLon            { get; init; }
    public DateTime? CenterTime      { get; init; }
    public double? Speed             { get; init; }
}
