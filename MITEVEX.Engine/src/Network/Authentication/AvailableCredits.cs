namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// The billing account's credit balance, the fee rate it is charged in tenths of a basis point,
/// and the billing policy the account is held to when it is not the default one.
/// </summary>
public class AvailableCredits
{
    public long Credits { get; set; }
    public int BpsToChargeInTenthsOfBps { get; set; }
    public int? OverrideBillingPolicyId { get; set; }
}
