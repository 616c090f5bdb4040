/*
 * Immutable record of distance power, search radius in meters, and minimum and maximum neighbor
 * counts.
 */
namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

public sealed record IdwSettings(
    double Power,
    double SearchRadiusMeters,
    int MinNeighbors,
    int MaxNeighbors);
