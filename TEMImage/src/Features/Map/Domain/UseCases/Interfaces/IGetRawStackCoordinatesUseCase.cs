using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Domain.UseCases.Interfaces;

/// <summary>
/// Use case interface for fetching raw stack coordinates for a project.
/// </summary>
public interface IGetRawStackCoordinatesUseCase
{
    /// <summary>
    /// Executes the use case to get raw stack coordinates for a project.
    /// </summary>
    /// <param name="projectId">The project ID.</param>
    /// <returns>Collection of map coordinates.</returns>
    Task<IEnumerable<MapCoordinate>> ExecuteAsync(long projectId);
}
