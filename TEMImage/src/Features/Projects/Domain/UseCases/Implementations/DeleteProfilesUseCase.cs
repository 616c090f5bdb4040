/*
 * Deletes profiles through the project profile data store. An empty input list returns an empty
 * list without touching the store. Any exception, cancellation included, is logged with the
 * requested ids and turned into an empty list.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations;

public sealed class DeleteProfilesUseCase : IDeleteProfilesUseCase
{
    private readonly IProjectProfileData _profileData;
    private readonly ILogger<DeleteProfilesUseCase> _logger;

    public DeleteProfilesUseCase(
        IProjectProfileData profileData,
        ILogger<DeleteProfilesUseCase> logger)
    {
        _profileData = profileData;
        _logger = logger;
    }

    public async Task<IReadOnlyList<long>> ExecuteAsync(
        IReadOnlyList<long> profileIds,
        CancellationToken ct = default)
    {
        if (profileIds.Count is 0)
            return [];

        try
        {
            // DeleteManyAsync receives no token, and its returned ids go straight back to the
            // caller without a success log.
            return await _profileData.DeleteManyAsync(profileIds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to delete profiles {ProfileIds}",
                string.Join(", ", profileIds));
            return [];
        }
    }
}
