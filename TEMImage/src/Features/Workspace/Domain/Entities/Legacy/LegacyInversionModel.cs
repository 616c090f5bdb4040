namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Inversion-result row: per-sounding layer model with data fit and projected coordinates,
/// and the profile sampling distance. Read-only.
/// </summary>
public sealed record LegacyInversionModel(
    long InversionId,
    string InversionName,
    int LineNumber,
    long AverageDataId,
    double UtmX,
    double UtmY,
    double UtmZ,
    double? Elevation,
    double Latitude,
    double Longitude,
    double? Doi,
    double? DataFit,
    IReadOnlyList<double> Resistivity,
    IReadOnlyList<double> Thickness,
    string DatasetsJson,
    double ProfileLocalDistance,
    DateTime CreatedAt);
