/*
 * Fetches heights for a project's station and model rows, or for an inversion's model rows, from
 * the Open-Elevation service and stores them. Both entry points load the rows and their EPSG code,
 * then call ApplyAsync. ApplyAsync transforms each located row to WGS 84, posts the rows in
 * batches, assigns the answered elevations by index and saves them in one update. Extent declares
 * the whole globe in longitude and latitude.
 */
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Entities.OpenElevation;
using TEMImage.Features.DigitalElevationModel.Domain.Exceptions;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Features.DigitalElevationModel.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using IHttpClientFactory = TEMImage.Features.DigitalElevationModel.Domain.Interfaces.IHttpClientFactory;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Implementations;

/// <summary>
/// Heights from the Open-Elevation service, whose address is a setting: positions are sent as
/// WGS 84 latitude and longitude, a batch a request, and the answers written onto the rows.
/// </summary>
public class OpenElevationApiUseCase(
    IHttpClientFactory httpClients,
    ICoordinateRepository coordinates,
    IEpsgRepository epsg,
    ICoordinateTransformerFactory transformers,
    ISettingReader<OnlineElevationSettings> settings) : IOnlineElevationSource
{
    private const int Wgs84 = 4326;
    private const int BatchSize = 100;

    /// <summary>
    /// Parsed anew on each access; an address that is not an absolute URI throws UriFormatException
    /// wherever Address, Host or ApplyAsync uses it.
    /// </summary>
    private Uri Address => new(settings.Value.OpenElevationAddress);

    public string Host => Address.Host;

    public int Epsg => Wgs84;

    public CoordinateExtent Extent { get; } = new() { XMin = -180, XMax = 180, YMin = -90, YMax = 90 };

    public async Task ApplyDigitalElevationModelToProjectAsync(long projectId, CancellationToken cancellationToken)
    {
        var rows = await coordinates.GetStationCoordinatesAsync(projectId, cancellationToken);
        rows.AddRange(await coordinates.GetModelCoordinatesFromProjectAsync(projectId, cancellationToken));
        await ApplyAsync(rows, await epsg.GetProjectEpsgAsync(projectId, cancellationToken), cancellationToken);
    }

    public async Task ApplyDigitalElevationModelToModelAsync(long inversionId, CancellationToken cancellationToken)
    {
        var rows = await coordinates.GetModelCoordinatesAsync(inversionId, cancellationToken);
        await ApplyAsync(rows, await epsg.GetInversionEpsgAsync(inversionId, cancellationToken), cancellationToken);
    }

    private async Task ApplyAsync(List<Coordinate> rows, int rowsEpsg, CancellationToken ct)
    {
        // Converts from the rows' EPSG code to 4326; the transformer's output is read as longitude
        // first, then latitude.
        var transformer = transformers.GetCoordinateTransformer(rowsEpsg, Wgs84);
        // Rows with a NaN or infinite coordinate, or lying exactly at 0,0, are left out of both
        // the requests and the update, so they keep their stored heights.
        var located = rows.Where(r => double.IsFinite(r.X) && double.IsFinite(r.Y) && !(r.X == 0 && r.Y == 0)).ToList();
        // The client gets only the scheme, host and port; the path and query of the setting are
        // given with each post.
        var client = httpClients.GetClient(Address.GetLeftPart(UriPartial.Authority));
        // Chunk yields full batches of 100 and a shorter last one, e.g. 250 rows post 100, 100 and
        // 50.
        foreach (var batch in located.Chunk(BatchSize))
        {
            var request = new OpenElevationRequest
            {
                locations = batch.Select(r =>
                {
                    var (longitude, latitude) = transformer.Transform(r.X, r.Y);
                    return new OpenElevationRequest.Point { latitude = latitude, longitude = longitude };
                }).ToList(),
            };
            var response = await client.PostJsonAsync<OpenElevationResponse>(Address.PathAndQuery, request, ct);
            // Heights are matched to positions by index, so a count mismatch aborts before this
            // batch is written. Nothing is saved, because the update runs only after all batches
            // are answered.
            if (response.results.Count != batch.Length)
                throw new ElevationServiceException(
                    $"The elevation service answered {response.results.Count} heights for {batch.Length} positions.",
                    ElevationServiceFailure.Unknown);
            for (var i = 0; i < batch.Length; i++)
                batch[i].DigitalElevation = response.results[i].elevation;
        }
        // Saves all located rows in one call once every batch has been answered.
        await coordinates.UpdateElevationAsync(located, ct);
    }

    public void Dispose()
    {
    }
}
