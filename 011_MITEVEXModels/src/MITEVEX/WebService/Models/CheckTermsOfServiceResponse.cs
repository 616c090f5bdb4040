namespace MITEVEX.WebService.Models;

/// <summary>
/// Whether the signed-in user has accepted the terms version the running app requires.
/// </summary>
public class CheckTermsOfServiceResponse
{
    public bool IsRequiredVersionMet { get; set; }
    public TermsOfServiceVersion RequiredVersion { get; set; }
}
