/*
 * Immutable pairing of a layer index with the depth of its center in meters.
 */
namespace TEMImage.Features.Map.Domain.Entities;

public sealed record LayerNavigationItem(
    int LayerIndex,
    double CenterDepthMeters);
