/*
 * Checks out a license and returns the detailed LicenseCheckoutResult.
 */
using LicenseSystem.NetAPI.Responses;

namespace TEMImage.Features.License.Domain.UseCases.Interfaces;

public interface ICheckOutUseCase
{
    Task<LicenseCheckoutResult> CheckoutAsync(CancellationToken ct = default);
}
