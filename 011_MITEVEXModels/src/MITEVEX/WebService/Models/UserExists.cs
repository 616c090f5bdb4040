namespace MITEVEX.WebService.Models;

/// <summary>
/// Whether an e-mail address has an account, and whether that account has its one-time-code
/// method set up.
/// </summary>
public class UserExists
{
    public bool Exists { get; set; }
    public bool AuthenticationConfigured { get; set; }
}
