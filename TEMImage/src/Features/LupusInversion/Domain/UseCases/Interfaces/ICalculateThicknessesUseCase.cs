using System.Collections.Generic;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces
{
    /// <summary>
    /// Builds layer thicknesses from the first thickness up to a maximum depth.
    /// </summary>
    public interface ICalculateThicknessesUseCase
    {
        // returns a list of thicknesses indexed by layer
        // 0 based like the rest of the app
        ICollection<double> CalculateThicknesses(
            int numberOfLayers,
            double firstLayerThickness,
            double maximumDepth);
    }
}
