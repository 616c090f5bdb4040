/*
 * Validates a profile request, builds its model data through the profile model data builder,
 * resolves the owning project id and saves a new profile list entry, returning the new id as a
 * Result. The project id is first looked up from the inversion run and is replaced by the
 * builder's id only when that is positive. When the builder returns null, the profile is still
 * saved with zero models and layers, "{}" as data and the drawn points unchanged. Invalid input,
 * an unresolved project, a non-positive saved id and any thrown exception all become failure
 * results.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Requests;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;
using TEMImage.Shared.Types;
using Microsoft.Extensions.Logging;

namespace TEMImage.Features.ProfilePlot.Domain.UseCases.Implementations;

public sealed class CreateProfileUseCase : ICreateProfileUseCase
{
    private readonly IProfileListRepository _repository;
    private readonly IProfileModelDataBuilder _modelDataBuilder;
    private readonly IStationModelRepository _stationModels;
    private readonly ILogger<CreateProfileUseCase> _logger;

    public CreateProfileUseCase(
        IProfileListRepository repository,
        IProfileModelDataBuilder modelDataBuilder,
        IStationModelRepository stationModels,
        ILogger<CreateProfileUseCase> logger)
    {
        _repository = repository;
        _modelDataBuilder = modelDataBuilder;
        _stationModels = stationModels;
        _logger = logger;
    }

    public async Task<Result<long>> CreateAsync(
        ProfileCreationRequest request,
        IReadOnlyList<ProfileGpsPoint> points,
        CancellationToken ct = default)
    {
        // A profile needs at least one segment, so fewer than two points fail before any lookup.
        if (points.Count < 2)
        {
            return Result<long>.Failure("At least 2 points are required to create a profile.");
        }

        if (string.IsNullOrWhiteSpace(request.ProfileName))
        {
            _logger.LogDebug("Profile not created: no profile name given");
            return Result<long>.Failure("Profile name is required.");
        }

        try
        {
            var existingProjectId = await _stationModels
                .GetProjectIdByInversionRunIdAsync(request.InversionRunId, ct)
                .ConfigureAwait(false);

            var buildData = await _modelDataBuilder
                .BuildProfileDataAsync(points, request.InversionRunId, request.SearchRadiusMeters, ct)
                .ConfigureAwait(false);

            // These are the values kept when the builder returns null: the looked-up project id or
            // 0, no models, an empty JSON object and a copy of the input points.
            var projectId = existingProjectId ?? 0;
            var nModels = 0;
            var nLayers = 0;
            var profileDataJson = "{}";
            var gpsPoints = points.ToList();

            if (buildData is not null)
            {
                if (buildData.ProjectId > 0)
                {
                    projectId = buildData.ProjectId;
                }

                nModels = buildData.NModels;
                nLayers = buildData.NLayers;
                profileDataJson = buildData.ProfileDataJson;
                gpsPoints = buildData.UpdatedGpsPoints.ToList();
            }

            // Zero here means the lookup found no project and the builder gave no positive id, so
            // a profile is never saved without an owning project.
            if (projectId <= 0)
            {
                _logger.LogWarning(
                    "Profile not created: no project found for inversion run {InversionRunId}",
                    request.InversionRunId);

                return Result<long>.Failure("Failed to resolve project id for profile.");
            }

            var entry = new ProfileListEntry(
                0,
                request.InversionRunId,
                request.ProfileName,
                nModels,
                nLayers,
                profileDataJson,
                gpsPoints,
                sortOrder: 0,
                lineColorArgb: null);

            // The entry was built with id 0; the id returned here is the one reported, and 0 or
            // less counts as a failed insert.
            var profileId = await _repository.CreateAsync(entry);
            if (profileId <= 0)
            {
                return Result<long>.Failure("Failed to save profile to database.");
            }

            _logger.LogInformation(
                "Created profile {ProfileId} for inversion run {InversionRunId} with {ModelCount} models and {PointCount} points",
                profileId,
                request.InversionRunId,
                nModels,
                gpsPoints.Count);

            return Result<long>.Success(profileId);
        }
        catch (Exception ex)
        {
            // Any exception, including one raised by cancellation, is logged and returned as a
            // failure carrying its message.
            _logger.LogError(ex, "Profile creation failed for inversion run {InversionRunId}", request.InversionRunId);
            return Result<long>.Failure(ex.Message);
        }
    }
}
