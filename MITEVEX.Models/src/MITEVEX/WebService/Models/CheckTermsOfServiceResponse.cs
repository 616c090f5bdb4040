namespace MITEVEX.WebService.Models;

/// <summary>
/// Whether the user has accepted the terms of service this version of the app requires, and which
/// version that is.
/// </summary>
public class CheckTermsOfServiceResponse
{
    public bool IsRequiredVersionMet { get; set; }
    public TermsOfServiceVersion RequiredVersion { get; set; }
}
