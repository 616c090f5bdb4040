/*
 * Maps every stored profile to a ProfileSummary that carries only its id and name. The third value
 * is always 0, and the timestamp is the moment of the query, not a stored date.
 */
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;

namespace TEMImage.Features.ProfilePlot.Service;

/// <summary>
/// Lightweight query for profile summaries only
/// </summary>
public sealed class ProfileSummaryQuery : IProfileSummaryQuery
{
    private readonly IProfileListRepository _profileListRepository;

    public ProfileSummaryQuery(IProfileListRepository profileListRepository)
    {
        _profileListRepository = profileListRepository;
    }

    public async Task<IReadOnlyList<ProfileSummary>> GetAllAsync(CancellationToken ct = default)
    {
        var profiles = await _profileListRepository.GetAllAsync();
        return profiles.Select(p => new ProfileSummary(p.Id, p.ProfileName, 0, DateTime.UtcNow)).ToList();
    }
}
