/*
 * Immutable kriging parameters: variogram function, range, sill, nugget, search radius and maximum
 * neighbor count.
 */
namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

public sealed record KrigingSettings(
    double RangeMeters,
    double SearchRadiusMeters,
    double Sill,
    double Nugget,
    int MaxNeighbors,
    VariogramFunction Variogram);
