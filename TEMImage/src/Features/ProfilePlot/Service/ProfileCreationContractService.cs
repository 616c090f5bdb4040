/*
 * Lets other features create a profile from a DTO request and a list of latitude/longitude points.
 * CreateAsync rejects a missing request or fewer than two points with a failure whose value is 0.
 * Otherwise it converts the DTOs into the domain request and GPS points carrying cumulative
 * distance along the route, and passes them to the create use case. Only a successful result with
 * a positive id triggers a creation notification, and the use case's result is returned unchanged
 * either way.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Requests;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;
using TEMImage.Shared.Contracts.ProfilePlot;
using TEMImage.Shared.Types;

namespace TEMImage.Features.ProfilePlot.Service;

/// <summary>
/// Public API for creating profiles from other features.
/// Builds the domain request/GPS points, delegates to <see cref="ICreateProfileUseCase"/>, and on success
/// pushes the new profile's ID onto the shared <see cref="IProfileChangeNotifier"/> — so subscribers
/// know which profile changed rather than just "something changed".
/// </summary>
public sealed class ProfileCreationContractService : ICreateProfileContract
{
    private readonly ICreateProfileUseCase _createProfile;
    private readonly IProfileChangeNotifier _notifier;
    private readonly ILogger<ProfileCreationContractService> _logger;

    public ProfileCreationContractService(
        ICreateProfileUseCase createProfile,
        IProfileChangeNotifier notifier,
        ILogger<ProfileCreationContractService> logger)
    {
        _createProfile = createProfile;
        _notifier = notifier;
        _logger = logger;
    }

    public async Task<Result<long>> CreateAsync(ProfileCreationRequestDto request, IReadOnlyList<ProfilePointDto> points, CancellationToken ct = default)
    {
        if (request == null)
        {
            _logger.LogWarning("Profile not created: the creation request is missing");
            return Result<long>.Failure("Missing profile creation request.", 0);
        }

        // A null list is logged with a count of 0.
        if (points == null || points.Count < 2)
        {
            _logger.LogWarning("Profile not created: {Count} points given, at least 2 are required", points?.Count ?? 0);
            return Result<long>.Failure("A profile requires at least 2 points.", 0);
        }

        var domainRequest = new ProfileCreationRequest(request.ProfileName, request.InversionRunId, request.SearchRadiusMeters);
        var gpsPoints = BuildGpsPoints(points);

        var result = await _createProfile.CreateAsync(domainRequest, gpsPoints, ct).ConfigureAwait(false);

        // A success carrying an id of 0 or less sends no notification.
        if (result.IsSuccess && result.Value > 0)
        {
            _notifier.NotifyCreated(result.Value, request.ProfileName, request.InversionRunId);
        }

        return result;
    }

    /// <summary>
    /// The remaining point values are sent as 0. Distance along the route is computed here.
    /// </summary>
    private static IReadOnlyList<ProfileGpsPoint> BuildGpsPoints(IReadOnlyList<ProfilePointDto> points)
    {
        // The first point sits at distance 0, and each later point adds the great-circle distance
        // from its predecessor; for example, three points one degree of latitude apart on the same
        // meridian get about 0, 111195 and 222390 meters.
        var result = new List<ProfileGpsPoint>(points.Count);
        double cumulative = 0;

        for (int i = 0; i < points.Count; i++)
        {
            var current = points[i];
            if (i > 0)
            {
                var prev = points[i - 1];
                cumulative += CalculateDistanceMeters(prev.Latitude, prev.Longitude, current.Latitude, current.Longitude);
            }

            result.Add(new ProfileGpsPoint(cumulative, current.Latitude, current.Longitude, 0, 0, 0));
        }

        return result;
    }

    /// <summary>
    /// Haversine formula on a sphere of radius 6371 km; one degree of latitude gives c of about
    /// 0.017453 radians, so roughly 111195 meters.
    /// </summary>
    private static double CalculateDistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        const double earthRadiusMeters = 6371000.0;

        double deltaLat = ToRadians(lat2 - lat1);
        double deltaLon = ToRadians(lon2 - lon1);
        double a = Math.Sin(deltaLat / 2) * Math.Sin(deltaLat / 2) +
                   Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) *
                   Math.Sin(deltaLon / 2) * Math.Sin(deltaLon / 2);
        double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return earthRadiusMeters * c;
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
}
