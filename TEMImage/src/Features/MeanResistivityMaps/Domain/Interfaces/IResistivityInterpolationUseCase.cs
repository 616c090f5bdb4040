/*
 * Builds an interpolated grid for one layer index across a list of mean-resistivity models. Two
 * methods are offered: inverse distance weighting, or kriging with a chosen variogram.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;

namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

public interface IResistivityInterpolationUseCase
{
    /// <summary>
    /// With the default power of 2, weights fall as the inverse square of distance. A model twice
    /// as far away gets a quarter of the weight.
    /// </summary>
    InterpolationResult BuildGridIdw(
        List<MeanResistivityModel> models,
        int layerIndex,
        int nx = 400,
        int ny = 400,
        double power = 2,
        double searchRadiusMeters = 30,
        int minNeighbors = 1,
        double desiredResMeters = 0,
        bool useLog = true);

    /// <summary>
    /// The default nugget of 0.02 against a sill of 1 puts 2% of the variance into the unstructured
    /// nugget part of the variogram.
    /// </summary>
    InterpolationResult BuildGridKriging(
        List<MeanResistivityModel> models,
        int layerIndex,
        int nx = 400,
        int ny = 400,
        double rangeMeters = 60,
        int maxNeighbors = 48,
        double sill = 1,
        double nugget = 0.02,
        double desiredResMeters = 0,
        bool useLog = true,
        VariogramFunction variogram = VariogramFunction.Exponential,
        double searchRadiusMeters = 0);
}
