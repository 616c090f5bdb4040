namespace TEMImage.Features.MeanResistivityMaps.Domain.Entities;

/// <summary>
/// Variogram model used by kriging interpolation.
/// </summary>
public enum VariogramFunction
{
    Exponential,
    Spherical,
    Linear,
    Gaussian
}
