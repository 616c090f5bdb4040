/*
 * Answers license questions for the import feature, consulting the license contract only when a
 * license is active and otherwise returning default or false. Instrument checks map an instrument
 * type to its permission name. Failures while reading a boolean permission are logged and counted
 * as not licensed.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Service;

/// <summary>
/// Permission service to check if the user has the correct license
/// </summary>
public class PermissionService : IPermissionService
{
    private readonly ILicenseServiceContract _licenseService;
    private readonly ILogger<PermissionService> _logger;

    /// <summary>
    /// A permission service implementation to verify there is an active license and get the wanted permission
    /// </summary>
    /// <param name="licenseService">Contract used to check licensing</param>
    public PermissionService(ILicenseServiceContract licenseService, ILogger<PermissionService> logger)
    {
        _licenseService = licenseService;
        _logger = logger;
    }

    public TPermission GetPermission<TPermission>(string permissionName)
    {
        // With no active license the result is default(TPermission), such as false for bool or
        // null for reference types. Unlike the boolean checks below, exceptions from this lookup
        // are not caught.
        if (!_licenseService.IsLicenseActive)
            return default;

        return _licenseService.GetPermission<TPermission>(permissionName);
    }

    public bool IsInstrumentLicensed(InstrumentType instrumentType)
    {
        if (!_licenseService.IsLicenseActive)
        {
            return false;
        }

        var permissionName = instrumentType.GetRequiredLicensePermission();

        // An instrument type with no required permission name is treated as unlicensed.
        if (permissionName is null)
        {
            return false;
        }

        try
        {
            return _licenseService.GetPermission<bool>(permissionName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to read the license permission for instrument {InstrumentType}", instrumentType);

            return false;
        }
    }

    public bool IsAnyInstrumentLicensed()
    {
        if (!_licenseService.IsLicenseActive)
        {
            return false;
        }

        // Any stops at the first permission that reads true, so one licensed instrument is enough.
        // An empty permission list gives false.
        return InstrumentTypeExtensions.LicensablePermissions.Any(HasPermission);
    }

    private bool HasPermission(string permission)
    {
        try
        {
            return _licenseService.GetPermission<bool>(permission);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to read license permission {PermissionName}", permission);

            return false;
        }
    }
}
