namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

/// <summary>
/// Represents a single 1D model's metadata and layered resistivity profile.
/// </summary>
public sealed record MeanResistivityModel(
    long ModelId,
    double UtmX,
    double UtmY,
    double UtmZ,
    IReadOnlyList<double> Resistivities,
    IReadOnlyList<double> Thicknesses,
    double? DoiMeters,
    int Epsg);
