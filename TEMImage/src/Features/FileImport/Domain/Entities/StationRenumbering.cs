namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Records a station-number change that was applied during reconciliation.
/// </summary>
public sealed record StationRenumbering(
    string FileName,
    int LineNumber,
    int RequestedStationNumber,
    int AssignedStationNumber);
