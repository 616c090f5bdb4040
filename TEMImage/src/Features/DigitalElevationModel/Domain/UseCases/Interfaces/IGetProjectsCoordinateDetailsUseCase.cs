using TEMImage.Features.DigitalElevationModel.Domain.Entities;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

public interface IGetProjectsCoordinateDetailsUseCase
{
    /// <summary>
    ///     Gets a list of all project ids in the database that have an EPSG code, station coordinates, or model coordinates with EPSG code.
    /// </summary>
    /// <returns>List of ProjectCoordinateDetails.</returns>
    Task<IList<ProjectCoordinateDetails>> GetProjectCoordinateDetailsAsync(CancellationToken ct = default);
}
