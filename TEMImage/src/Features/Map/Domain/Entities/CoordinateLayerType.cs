namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// Enum representing the type of coordinate layer.
/// </summary>
public enum CoordinateLayerType
{
    /// <summary>
    /// Layers built from project station coordinates.
    /// </summary>
    Project,
    /// <summary>
    /// Layers built from inversion model node coordinates.
    /// </summary>
    Model
}
