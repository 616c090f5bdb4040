/*
 * Checks a project id, then asks the map data repository for that project's raw stack coordinates;
 * any repository failure is rethrown as InvalidOperationException naming the project, with the
 * original kept as the inner exception.
 */
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Map.Domain.UseCases.Implementations;

public class GetRawStackCoordinatesUseCase : IGetRawStackCoordinatesUseCase
{
    private readonly IMapDataRepository _mapDataRepository;

    public GetRawStackCoordinatesUseCase(IMapDataRepository mapDataRepository)
    {
        _mapDataRepository = mapDataRepository ?? throw new ArgumentNullException(nameof(mapDataRepository));
    }

    public async Task<IEnumerable<MapCoordinate>> ExecuteAsync(long projectId)
    {
        // Zero and negative ids fail before the repository is called, so for example 0 raises
        // ArgumentException, which is not wrapped.
        if (projectId <= 0)
            throw new ArgumentException("Project ID must be greater than zero", nameof(projectId));

        try
        {
            return await _mapDataRepository.GetRawStackCoordinatesByProjectAsync(projectId);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to fetch raw stack coordinates for project {projectId}", ex);
        }
    }
}
