namespace TEMImage.Features.LineIntervals.Domain.Entities;

/// <summary>Origin of a row participating in a drawn-line station-number collision.</summary>
public readonly record struct DrawnLineStationSource(
    long FileId,
    long? SourceLineId,
    int StationNumber);
