/*
 * Exposes the license service's support expiry, checkout and active flags through the updater's
 * port; each property reads the service afresh on every access, and nothing is cached.
 */
using TEMImage.Features.Updater.Domain.Interfaces;
using TEMImage.Shared.Contracts.License;

namespace TEMImage.Features.Updater.Service;

public class LicensePortAdapter : ILicensePort
{
    private readonly ILicenseServiceContract _licenseService;

    public LicensePortAdapter(ILicenseServiceContract licenseService)
    {
        _licenseService = licenseService;
    }

    public DateTime SupportExpiry => _licenseService.SupportExpiry;
    public bool IsCheckedOut => _licenseService.IsCheckedOut;
    public bool IsLicenseActive => _licenseService.IsLicenseActive;
}
