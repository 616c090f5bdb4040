/*
 * Immutable record pairing a line number and station number with a time.
 */
namespace TEMImage.Features.DataStacking.Domain.Entities;

public sealed record StationNumberSeedPoint(
    int LineNumber,
    int StationNumber,
    DateTime Time
);
