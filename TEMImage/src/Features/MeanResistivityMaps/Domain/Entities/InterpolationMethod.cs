namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

/// <summary>
/// Interpolation method used to build a mean-resistivity grid.
/// </summary>
public enum InterpolationMethod
{
    /// <summary>
    /// Inverse distance weighting.
    /// </summary>
    Idw,
    /// <summary>
    /// Uses a VariogramFunction model.
    /// </summary>
    Kriging
}
