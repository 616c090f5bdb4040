/*
 * Immutable record of one station's layered model at a UTM position, with an optional Doi.
 */
namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

public sealed record StationModelData(
    long ModelId,
    double UtmX,
    double UtmY,
    double UtmZ,
    IReadOnlyList<double> Resistivities,
    IReadOnlyList<double> Thicknesses,
    double? Doi
);
