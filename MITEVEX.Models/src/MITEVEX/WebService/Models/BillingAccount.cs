namespace MITEVEX.WebService.Models;

/// <summary>
/// A billing account of the sign-in service and who uses it.
/// </summary>
public class BillingAccount
{
    public int BillingAccountId { get; set; }
    public string BillingAccountName { get; set; }
    public BillingAccountUserEmails AccountUserEmails { get; set; } = new();
}
