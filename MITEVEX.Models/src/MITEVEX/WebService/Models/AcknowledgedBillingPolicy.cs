namespace MITEVEX.WebService.Models;

/// <summary>
/// A billing policy the user has acknowledged, by its BillingPolicyId.
/// </summary>
public class AcknowledgedBillingPolicy
{
    public int PolicyId { get; set; }
}
