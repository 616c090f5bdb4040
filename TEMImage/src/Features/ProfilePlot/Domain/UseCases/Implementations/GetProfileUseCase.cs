/*
 * Fetches one profile list entry by id by passing straight through to the profile list repository,
 * returning its nullable result unchanged.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.ProfilePlot.Domain.UseCases.Implementations;

public sealed class GetProfileUseCase : IGetProfileUseCase
{
    private readonly IProfileListRepository _profiles;

    public GetProfileUseCase(IProfileListRepository profiles)
    {
        _profiles = profiles;
    }

    public Task<ProfileListEntry?> GetByIdAsync(long profileId)
        => _profiles.GetByIdAsync(profileId);
}
