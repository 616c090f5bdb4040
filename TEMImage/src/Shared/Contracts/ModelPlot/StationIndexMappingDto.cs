namespace TEMImage.Shared.Contracts.ModelPlot;

/// <summary>
/// Describes a station number and the station and line identifiers it maps to.
/// </summary>
public sealed record StationIndexMappingDto(int StationNumber, int StationUid, int LineUid);
