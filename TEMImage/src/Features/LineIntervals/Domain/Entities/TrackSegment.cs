/*
 * A span of track points given by start and end indices.
 */
namespace TEMImage.Features.LineIntervals.Domain.Entities;

public sealed record TrackSegment(
    int StartIndex,
    int EndIndex
)
{
}
