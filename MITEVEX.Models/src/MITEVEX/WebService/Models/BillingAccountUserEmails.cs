namespace MITEVEX.WebService.Models;

/// <summary>
/// The users of a billing account: its owner, the signed-in user and the others.
/// </summary>
public class BillingAccountUserEmails
{
    public string PrimaryUserEmail { get; set; }
    public string LoggedInUserEmail { get; set; }
    public List<string> OtherUserEmails { get; set; } = new();
}
