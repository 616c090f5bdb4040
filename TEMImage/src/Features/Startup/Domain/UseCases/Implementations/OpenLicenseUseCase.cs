/*
 * Shows the license dialog through the license info service and finishes when that dialog's task
 * does, without checking afterwards whether a license became active.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class OpenLicenseUseCase : IOpenLicenseUseCase
{
    private readonly IStartupLicenseInfo _licenseInfo;

    public OpenLicenseUseCase(IStartupLicenseInfo licenseInfo)
    {
        _licenseInfo = licenseInfo;
    }

    public Task ExecuteAsync(CancellationToken ct = default)
    {
        return _licenseInfo.ShowLicenseDialogAsync(ct);
    }
}
