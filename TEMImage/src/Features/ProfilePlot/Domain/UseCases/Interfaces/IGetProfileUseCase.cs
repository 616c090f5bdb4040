/*
 * Looks up one profile list entry by id; the result may be null.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;

namespace TEMImage.Features.ProfilePlot.Domain.UseCases.Interfaces;

public interface IGetProfileUseCase
{
    Task<ProfileListEntry?> GetByIdAsync(long profileId);
}
