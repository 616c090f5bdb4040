/*
 * Single entry point that runs an inversion asynchronously, with optional cancellation.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface ILupusInversionService
{
    Task RunAsync(CancellationToken ct = default);
}
