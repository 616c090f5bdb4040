/*
 * Gives the projects feature access to profile records through the shared profile plot data
 * contract. Both list reads convert each row into a ProfileInfo with the same field mapping. The
 * delete, rename, line color and change-subscription calls return the contract's results
 * unchanged.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.ProfilePlot;

namespace TEMImage.Features.Projects.Service;

public sealed class ProjectProfileDataClient : IProjectProfileData
{
    private readonly IProfileDataContract _contract;

    public ProjectProfileDataClient(IProfileDataContract contract)
    {
        _contract = contract;
    }

    public async Task<IReadOnlyList<ProfileInfo>> GetProfilesAsync(long inversionRunId)
    {
        var rows = await _contract.GetProfilesAsync(inversionRunId);
        // These awaits have no ConfigureAwait(false), so the mapping resumes on the caller's
        // captured context when there is one.
        return rows.Select(d => new ProfileInfo(d.Id, d.InversionRunId, d.Name, d.SortOrder, d.LineColorArgb)).ToList();
    }

    public async Task<IReadOnlyList<ProfileInfo>> GetAllProfilesAsync()
    {
        var rows = await _contract.GetAllProfilesAsync();
        return rows.Select(d => new ProfileInfo(d.Id, d.InversionRunId, d.Name, d.SortOrder, d.LineColorArgb)).ToList();
    }

    public Task<bool> DeleteAsync(long profileId) => _contract.DeleteAsync(profileId);

    public Task<IReadOnlyList<long>> DeleteManyAsync(IReadOnlyList<long> profileIds)
        => _contract.DeleteManyAsync(profileIds);

    public Task<bool> RenameAsync(long profileId, string newName)
        => _contract.RenameAsync(profileId, newName);

    public Task<bool> SetLineColorAsync(long profileId, int? colorArgb)
        => _contract.SetLineColorAsync(profileId, colorArgb);

    public IDisposable SubscribeToChanges(Action handler) => _contract.SubscribeToChanges(handler);
}
