using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

/// <summary>
/// Reprojects a bounding box, used to compare a raster extent with the project extent.
/// </summary>
public interface ITransformCoordinateExtentUseCase
{
    /// <summary>
    ///     Transforms the extent from one EPSG system to another.
    /// </summary>
    /// <returns>The extent in the new system.</returns>
    CoordinateExtent TransformExtent(CoordinateExtent extent, int fromEpsg, int toEpsg);
}
