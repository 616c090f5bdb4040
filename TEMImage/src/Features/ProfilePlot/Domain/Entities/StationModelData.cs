namespace TEMImage.Features.ProfilePlot.Domain.Entities;

/// <summary>
/// Represents the model for ONE inversion station - the data needed to render
/// a 1D resistivity log at a chosen location along a profile.
/// </summary>
public sealed record StationModelData(
    double UtmX,
    double UtmY,
    double Elevation,
    double UtmZ,
    double DataFit,
    double Doi,
    IReadOnlyList<double> Resistivities,
    IReadOnlyList<double> Thicknesses);
