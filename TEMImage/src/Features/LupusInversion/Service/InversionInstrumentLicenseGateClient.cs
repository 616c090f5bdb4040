using System;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Contracts.License;

namespace TEMImage.Features.LupusInversion.Service;

/// <summary>
/// Decides whether an inversion instrument type may run, from the license
/// permission that the instrument type requires.
/// </summary>
public sealed class InversionInstrumentLicenseGateClient : IInversionInstrumentLicenseGate
{
    private readonly ILicenseServiceContract _license;

    private readonly ILogger<InversionInstrumentLicenseGateClient> _logger;

    public InversionInstrumentLicenseGateClient(
        ILicenseServiceContract license,
        ILogger<InversionInstrumentLicenseGateClient> logger
    )
    {
        _license = license;
        _logger = logger;
    }

    /// <summary>
    /// Any doubt refuses the run: an inactive licence, an instrument with no required permission,
    /// or an unreadable permission all return false.
    /// </summary>
    public bool IsLicensed(TEMImage.Shared.Types.InstrumentType instrumentType)
    {
        if (_license.IsLicenseActive == false)
        {
            return false;
        }

        string? permission = TEMImage.Shared.Types.InstrumentTypeExtensions
            .GetRequiredLicensePermission(instrumentType);

        if (permission is null)
        {
            return false;
        }

        try
        {
            return _license.GetPermission<bool>(permission);
        }
        catch (Exception ex)
        {
            /*
             * A permission that cannot be read refuses the run,
             * the same as a missing permission.
             */
            _logger.LogWarning(
                ex,
                "Unable to read the license permission for inversion instrument {InstrumentType}",
                instrumentType
            );

            return false;
        }
    }
}
