namespace MITEVEX.WebService.Models;

/// <summary>
/// Whether an email has an account, and whether and how its one-time password is set up.
/// </summary>
public class UserExists
{
    public bool Exists { get; set; }
    public bool AuthenticationConfigured { get; set; }
    public OTPType OTPType { get; set; }
}
