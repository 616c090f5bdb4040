using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Projects-owned read/write port for the Project-List tab's
/// <i>Profiles</i> folder. Exposes the stored profiles and allows deleting,
/// renaming and recoloring them.
/// </summary>
public interface IProjectProfileData
{
    /// <summary>Profiles for a single inversion run.</summary>
    Task<IReadOnlyList<ProfileInfo>> GetProfilesAsync(long inversionRunId);

    /// <summary>All profiles.</summary>
    Task<IReadOnlyList<ProfileInfo>> GetAllProfilesAsync();

    /// <summary>Removes a profile from the list. Returns true if the row existed.</summary>
    Task<bool> DeleteAsync(long profileId);

    /// <summary>
    /// Returns the ids that were actually deleted, which may be fewer than those requested.
    /// </summary>
    Task<IReadOnlyList<long>> DeleteManyAsync(IReadOnlyList<long> profileIds);

    /// <summary>Updates the logical profile name (used by tabs/bar plot/project list).</summary>
    Task<bool> RenameAsync(long profileId, string newName);

    /// <summary>
    /// Persists the line/marker color used by the map overlay and the bar plot.
    /// Pass <c>null</c> to clear the persisted color and fall back to the default.
    /// </summary>
    Task<bool> SetLineColorAsync(long profileId, int? colorArgb);

    /// <summary>
    /// Emits a zero-arg signal whenever the underlying data changes.
    /// Consumers should re-call <see cref="GetProfilesAsync"/> in response.
    /// </summary>
    IDisposable SubscribeToChanges(Action handler);
}
