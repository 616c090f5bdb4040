/*
 * Converts a station's latitude and longitude into the project's projected coordinate system, then
 * stores the original and projected coordinates through the repository, along with the elevation
 * and optional file id. The project's EPSG code is read on every call. The cached transform is
 * rebuilt only when no transform exists yet or when that code differs from the one last cached.
 */
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Features.SingleSounding.Domain.UseCases.Interfaces;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.SingleSounding.Domain.UseCases.Implementations;

/// <summary>Implementation of <see cref="IUpdateStationPositionUseCase"/>.</summary>
public sealed class UpdateStationPositionUseCase(ISingleSoundingRepository repository) : IUpdateStationPositionUseCase
{
    // Cache CoordinateTransform per project EPSG.
    private int? _cachedEpsg;
    private CoordinateTransform? _transformer;

    /// <inheritdoc />
    public async Task ExecuteAsync(
        int projectId,
        int lineNumber,
        int stationNumber,
        double latitude,
        double longitude,
        double elevation,
        long? fileId = null,
        CancellationToken ct = default)
    {
        int projectEpsg = await repository.GetProjectEpsgAsync(projectId, ct);
        // A transform cached for one EPSG code would give wrong coordinates for a project using
        // another code, so the cached code is compared on each call.
        if (_transformer is null || _cachedEpsg != projectEpsg)
        {
            _transformer = new CoordinateTransform(
                CoordinateTransform.LatLng,
                CoordinateTransform.EPSG(projectEpsg));
            _cachedEpsg = projectEpsg;
        }

        // Arguments are passed in x, y order, so longitude goes first and latitude second.
        var (utmX, utmY) = _transformer.Transform(longitude, latitude);

        await repository.UpdateStationPositionAsync(
            projectId, lineNumber, stationNumber,
            latitude, longitude, utmX, utmY, elevation, fileId, ct);
    }
}
