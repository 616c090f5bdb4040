namespace MITEVEX.WebService.Models;

/// <summary>
/// A billing policy the user's account has acknowledged, and when.
/// </summary>
public class AcknowledgedBillingPolicy
{
    public int PolicyId { get; set; }
    public DateTime AcknowledgedUtc { get; set; }
}
