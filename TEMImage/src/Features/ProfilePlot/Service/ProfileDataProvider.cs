/*
 * Serves profile lists to other features and carries out deletes, renames and colour changes
 * through the profile list repository. Queries load every profile, then filter and map them in
 * memory to summary DTOs. Deletes read the profile name first so that the change notifier, shared
 * with profile creation, can report which profile went away. Only rows the repository reports as
 * deleted are notified.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.ProfilePlot;

namespace TEMImage.Features.ProfilePlot.Service;

/// <summary>
/// Narrow, cross-module API for other features: profile list only, lupus-inversion plumbing stays internal.
/// </summary>
public sealed class ProfileDataProvider : IProfileDataContract
{
    private readonly IProfileListRepository _repository;
    private readonly IProfileChangeNotifier _notifier;
    private readonly ILogger<ProfileDataProvider> _logger;

    public ProfileDataProvider(
        IProfileListRepository repository,
        IProfileChangeNotifier notifier,
        ILogger<ProfileDataProvider> logger)
    {
        _repository = repository;
        _notifier = notifier;
        _logger = logger;
    }

    /// <summary>
    /// Returns the profiles that belong to the given inversion run.
    /// </summary>
    public async Task<IReadOnlyList<ProfileSummaryDto>> GetProfilesAsync(long inversionRunId)
    {
        // Filtering happens after loading every profile, so the cost does not shrink for a run
        // with few profiles; an unknown run id yields an empty list.
        var profiles = await _repository.GetAllAsync();
        return profiles
            .Where(p => p.InversionRunId == inversionRunId)
            .Select(p => new ProfileSummaryDto(p.Id, p.InversionRunId, p.ProfileName, p.SortOrder, p.LineColorArgb))
            .ToList();
    }

    public async Task<IReadOnlyList<ProfileSummaryDto>> GetAllProfilesAsync()
    {
        var profiles = await _repository.GetAllAsync();
        return profiles
            .Select(p => new ProfileSummaryDto(p.Id, p.InversionRunId, p.ProfileName, p.SortOrder, p.LineColorArgb))
            .ToList();
    }

    public async Task<bool> DeleteAsync(long profileId)
    {
        // Read before the delete because the row and its name are gone afterwards; a missing
        // profile gives a null name, but the delete is still attempted.
        var existing = await _repository.GetByIdAsync(profileId);
        var deleted = await _repository.DeleteByIdAsync(profileId);

        if (deleted > 0)
        {
            _logger.LogInformation("Deleted profile {ProfileId}", profileId);
            _notifier.NotifyDeleted(profileId, existing?.ProfileName);
            return true;
        }

        _logger.LogWarning("Profile {ProfileId} was not deleted: no matching row", profileId);
        return false;
    }

    public async Task<IReadOnlyList<long>> DeleteManyAsync(IReadOnlyList<long> profileIds)
    {
        // An empty list returns at once without touching the repository.
        if (profileIds.Count == 0)
            return Array.Empty<long>();

        // Look up each profile's name BEFORE deleting — once deleted the names are gone,
        // and we want them in the per-profile notifications.
        var names = new Dictionary<long, string?>(profileIds.Count);
        foreach (var id in profileIds)
        {
            var existing = await _repository.GetByIdAsync(id);
            names[id] = existing?.ProfileName;
        }

        var deleted = await _repository.DeleteByIdsAsync(profileIds);
        _logger.LogInformation("Deleted {Count} of {RequestedCount} profiles", deleted.Count, profileIds.Count);

        // Only ids the repository reported as removed are notified, each with the name read
        // earlier, or null if that lookup found nothing.
        foreach (var id in deleted)
        {
            _notifier.NotifyDeleted(id, names.GetValueOrDefault(id));
        }

        return deleted;
    }

    public async Task<bool> RenameAsync(long profileId, string newName)
    {
        var renamed = await _repository.RenameAsync(profileId, newName);
        if (renamed)
        {
            _logger.LogInformation("Renamed profile {ProfileId} to {ProfileName}", profileId, newName.Trim());
        }

        return renamed;
    }

    public Task<bool> SetLineColorAsync(long profileId, int? colorArgb) =>
        _repository.SetLineColorAsync(profileId, colorArgb);

    /// <summary>
    /// The handler is registered with the repository directly, not with the notifier used by the
    /// delete methods.
    /// </summary>
    public IDisposable SubscribeToChanges(Action handler) => _repository.Subscribe(handler);
}
