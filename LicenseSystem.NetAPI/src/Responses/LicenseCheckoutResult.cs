/*
 * Represents a license checkout result as one outcome value, with license text on a fresh success
 * or an error response otherwise. The private constructor forces callers through the static
 * factories, and each factory fixes a single outcome.
 */
namespace LicenseSystem.NetAPI.Responses;

public enum LicenseCheckoutOutcome
{
    Succeeded,
    ReusedExistingLease,
    ServerDenied,
    TransientFailure,
    Cancelled,
    InvalidRequest,
    InvalidLicenseResponse
}

public sealed class LicenseCheckoutResult
{
    private LicenseCheckoutResult(
        LicenseCheckoutOutcome outcome,
        string licenseText = "",
        LicenseErrorResponse error = null)
    {
        Outcome = outcome;
        // Defaults to empty text for every outcome except Succeeded, which stores whatever text it
        // is given.
        LicenseText = licenseText;
        Error = error;
    }

    public LicenseCheckoutOutcome Outcome { get; }
    public string LicenseText { get; }
    /// <summary>
    /// Null for both success outcomes; the failure factories pass through the error they receive
    /// unchanged.
    /// </summary>
    public LicenseErrorResponse Error { get; }
    /// <summary>
    /// Fresh and reused leases both count as success, but a reused lease carries empty text, so
    /// IsSuccess being true does not imply license text is present.
    /// </summary>
    public bool IsSuccess => Outcome is LicenseCheckoutOutcome.Succeeded
        or LicenseCheckoutOutcome.ReusedExistingLease;

    public static LicenseCheckoutResult Succeeded(string licenseText)
    {
        return new LicenseCheckoutResult(LicenseCheckoutOutcome.Succeeded, licenseText);
    }

    public static LicenseCheckoutResult ReusedExistingLease()
    {
        return new LicenseCheckoutResult(LicenseCheckoutOutcome.ReusedExistingLease);
    }

    public static LicenseCheckoutResult ServerDenied(LicenseErrorResponse error)
    {
        return new LicenseCheckoutResult(LicenseCheckoutOutcome.ServerDenied, error: error);
    }

    public static LicenseCheckoutResult TransientFailure(LicenseErrorResponse error)
    {
        return new LicenseCheckoutResult(LicenseCheckoutOutcome.TransientFailure, error: error);
    }

    public static LicenseCheckoutResult Cancelled(LicenseErrorResponse error)
    {
        return new LicenseCheckoutResult(LicenseCheckoutOutcome.Cancelled, error: error);
    }

    public static LicenseCheckoutResult InvalidRequest(LicenseErrorResponse error)
    {
        return new LicenseCheckoutResult(LicenseCheckoutOutcome.InvalidRequest, error: error);
    }

    public static LicenseCheckoutResult InvalidLicenseResponse(LicenseErrorResponse error)
    {
        return new LicenseCheckoutResult(LicenseCheckoutOutcome.InvalidLicenseResponse, error: error);
    }
}
