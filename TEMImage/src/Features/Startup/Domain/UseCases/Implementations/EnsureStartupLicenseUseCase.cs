using Microsoft.Extensions.Logging;
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;
using TEMImage.Shared.Logging;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

/// <summary>
/// Local check first; the server check runs apart from it and may show the licence dialog again.
/// </summary>
public sealed class EnsureStartupLicenseUseCase : IEnsureStartupLicenseUseCase
{
    /// <summary>
    /// Logged at Information, with three seconds as the threshold for a slow server confirmation.
    /// </summary>
    private static readonly TimingMetric ServerConfirmation = new(
        "Startup", "license_server_confirmation",
        "Asked the license server about the license",
        LogLevel.Information, warnAfter: TimeSpan.FromSeconds(3));

    private readonly IStartupLicenseInfo _licenseInfo;
    private readonly ILogger<EnsureStartupLicenseUseCase> _logger;

    public EnsureStartupLicenseUseCase(
        IStartupLicenseInfo licenseInfo,
        ILogger<EnsureStartupLicenseUseCase> logger)
    {
        _licenseInfo = licenseInfo;
        _logger = logger;
    }

    public async Task<bool> ExecuteAsync(CancellationToken ct = default)
    {
        // An active local licence needs no server round-trip - use it straight away.
        if (_licenseInfo.IsLicenseActive)
            return true;

        _logger.LogInformation("No active license at startup; showing the license dialog");
        await _licenseInfo.ShowLicenseDialogAsync(ct);
        // Re-read after the dialog, since it may have activated a licence; false if the user
        // closed it without one.
        return _licenseInfo.IsLicenseActive;
    }

    // Ask the server whether the license really is active so the status panel
    // matches the server; shows the license dialog if it no longer is.
    public async Task<bool> ConfirmWithServerAsync(CancellationToken ct = default)
    {
        var timing = ServerConfirmation.Start();
        await _licenseInfo.RefreshLicenseStateAsync(ct);
        // Logged only when the refresh returns; an exception skips the timing log.
        timing.Log(_logger);

        if (_licenseInfo.IsLicenseActive)
            return true;

        _logger.LogInformation("License is no longer active after the startup refresh; showing the license dialog");
        await _licenseInfo.ShowLicenseDialogAsync(ct);
        return _licenseInfo.IsLicenseActive;
    }
}
