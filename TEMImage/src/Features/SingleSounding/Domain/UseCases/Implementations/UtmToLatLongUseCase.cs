/*
 * Converts projected coordinates in a project's EPSG system back to latitude and longitude. It
 * reads the EPSG code from the repository on each call and rebuilds the cached transform only when
 * that code changes.
 */
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Features.SingleSounding.Domain.UseCases.Interfaces;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.SingleSounding.Domain.UseCases.Implementations;

/// <summary>Implementation of <see cref="IUtmToLatLongUseCase"/>.</summary>
public sealed class UtmToLatLongUseCase(ISingleSoundingRepository repository) : IUtmToLatLongUseCase
{
    private int? _cachedEpsg;
    private CoordinateTransform? _transformer;

    /// <inheritdoc />
    public async Task<(double Latitude, double Longitude)> ExecuteAsync(
        int projectId,
        double utmX,
        double utmY,
        CancellationToken ct = default)
    {
        int projectEpsg = await repository.GetProjectEpsgAsync(projectId, ct);
        if (_transformer is null || _cachedEpsg != projectEpsg)
        {
            _transformer = new CoordinateTransform(
                CoordinateTransform.EPSG(projectEpsg),
                CoordinateTransform.LatLng);
            _cachedEpsg = projectEpsg;
        }

        // The transform returns x (longitude) first and y (latitude) second, so the pair is
        // swapped to return latitude first.
        var (longitude, latitude) = _transformer.Transform(utmX, utmY);
        return (latitude, longitude);
    }
}
