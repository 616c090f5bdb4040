/*
 * Answers whether an instrument type may be used: true only when the license is active, the type
 * maps to a permission, and that permission reads as true. Every other outcome, including a read
 * error, yields false.
 */
using System;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Service;

/// <summary>
/// Decides whether an imported instrument is licensed: the loaded license must be
/// active and grant the boolean permission the instrument type requires.
/// </summary>
public sealed class InstrumentLicenseGateClient : IInstrumentLicenseGate
{
    private readonly ILicenseServiceContract _license;
    private readonly ILogger<InstrumentLicenseGateClient> _logger;

    public InstrumentLicenseGateClient(ILicenseServiceContract license, ILogger<InstrumentLicenseGateClient> logger)
    {
        _license = license;
        _logger = logger;
    }

    public bool IsLicensed(Shared.Types.InstrumentType instrumentType)
    {
        if (!_license.IsLicenseActive)
            return false;

        var permission = instrumentType.GetRequiredLicensePermission();
        // A type with no required permission counts as unlicensed, not as free to use.
        if (permission is null)
            return false;

        try
        {
            return _license.GetPermission<bool>(permission);
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so callers get a plain false rather than an
            // exception.
            _logger.LogWarning(ex, "Unable to read the license permission for imported instrument {InstrumentType}", instrumentType);
            return false;
        }
    }
}
