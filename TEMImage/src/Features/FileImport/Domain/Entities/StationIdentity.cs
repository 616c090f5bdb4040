namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Identifies a station by (file, line, station).
/// </summary>
public sealed record StationIdentity(long FileId, int LineNumber, int StationNumber);
