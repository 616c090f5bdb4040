/*
 * Creates a profile from a creation request and its GPS points, returning a Result wrapping a
 * long.
 */
using TEMImage.Features.ProfilePlot.Domain.UseCases.Requests;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;
using TEMImage.Shared.Types;

namespace TEMImage.Features.ProfilePlot.Domain.UseCases.Interfaces;

public interface ICreateProfileUseCase
{
    Task<Result<long>> CreateAsync(
        ProfileCreationRequest request,
        IReadOnlyList<ProfileGpsPoint> points,
        CancellationToken ct = default);
}
