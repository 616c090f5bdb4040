using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.ProfilePlot;

/// <summary>
/// Persists a saved profile: the ProfileList header and its ordered ProfileData
/// points, as ONE database transaction. All-or-nothing — partial profile data
/// must never be synced by another machine.
/// </summary>
public interface ICreateProfileContract
{
    /// <summary>
    /// Returns the new profile id on success; a failure leaves no partial rows.
    /// </summary>
    Task<Result<long>> CreateAsync(
        ProfileCreationRequestDto request,
        IReadOnlyList<ProfilePointDto> points,
        CancellationToken ct = default);
}
