namespace TEMImage.Features.SingleSounding.Domain.UseCases.Interfaces;

/// <summary>
/// Use case to convert UTM coordinates to WGS84 Lat/Long.
/// </summary>
public interface IUtmToLatLongUseCase
{
    /// <summary>
    /// Converts UTM coordinates to Lat/Long using project's EPSG.
    /// Returns latitude and longitude.
    /// </summary>
    Task<(double Latitude, double Longitude)> ExecuteAsync(int projectId, double utmX, double utmY,
        CancellationToken ct = default);
}
