namespace TEMImage.Shared.Contracts.ProfilePlot;

/// <summary>
/// Read helpers for saved profile lines, backing the 3D view's profile picker.
/// Profiles are global to the database, so these read without a project filter.
/// </summary>
public interface IProfileDataContract
{
    /// <summary>
    /// Profiles for one inversion run, as opposed to GetAllProfilesAsync.
    /// </summary>
    Task<IReadOnlyList<ProfileSummaryDto>> GetProfilesAsync(long inversionRunId);
    Task<IReadOnlyList<ProfileSummaryDto>> GetAllProfilesAsync();
    Task<bool> DeleteAsync(long profileId);
    /// <summary>
    /// Returns the ids the bulk delete reports back, which may differ from the requested set.
    /// </summary>
    Task<IReadOnlyList<long>> DeleteManyAsync(IReadOnlyList<long> profileIds);
    Task<bool> RenameAsync(long profileId, string newName);
    /// <summary>
    /// A null colour clears the stored line colour.
    /// </summary>
    Task<bool> SetLineColorAsync(long profileId, int? colorArgb);
    IDisposable SubscribeToChanges(Action handler);
}
