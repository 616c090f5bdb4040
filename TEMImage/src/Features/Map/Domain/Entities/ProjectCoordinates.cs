using System.Collections.Generic;

namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// Состав координат проекта
/// </summary>
public sealed record ProjectCoordinates(
    IReadOnlyList<MapCoordinate> Coordinates,
    CoordinateFingerprint Fingerprint
);
