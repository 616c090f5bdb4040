namespace TEMImage.Features.LineIntervals.Domain.Entities;

/// <summary>
/// Represents a detected survey line as a time interval of the original track.
/// </summary>
public sealed record LineInterval(
    DateTime StartTime,
    DateTime EndTime,
    int? LineNumber = null
)
{
}
