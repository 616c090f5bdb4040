/*
 * Stores and retrieves profile list entries, looked up by id or by name. Creation returns a long
 * id. Several update calls, including GPS points, profile data JSON, rename and line color, return
 * a bool. Single deletes return a count, and the batch delete returns a list of ids. Subscribe
 * registers a callback and returns an IDisposable handle.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;

namespace TEMImage.Features.ProfilePlot.Domain.Interfaces;

public interface IProfileListRepository
{
    Task<IReadOnlyList<ProfileListEntry>> GetAllAsync();
    Task<ProfileListEntry?> GetByIdAsync(long id);
    Task<ProfileListEntry?> GetByNameAsync(string profileName);
    Task<long> CreateAsync(ProfileListEntry entry);
    Task<bool> UpsertAsync(IEnumerable<ProfileListEntry> entries);
    Task<bool> UpdateGpsPointsAsync(long profileId, IReadOnlyList<ProfileGpsPoint> gpsPoints);
    Task<bool> UpdateProfileDataAsync(long profileId, string profileDataJson, int nModels, int nLayers);
    Task<bool> RenameAsync(long profileId, string profileName);
    Task<bool> SetLineColorAsync(long profileId, int? colorArgb);
    Task<int> DeleteByIdAsync(long profileId);
    Task<IReadOnlyList<long>> DeleteByIdsAsync(IReadOnlyList<long> profileIds);
    Task<int> DeleteByNameAsync(string profileName);
    IDisposable Subscribe(Action callback);
}
