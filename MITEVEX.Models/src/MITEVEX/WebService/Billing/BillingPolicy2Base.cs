using MITEVEX.WebService.Models;

namespace MITEVEX.WebService.Billing;

/// <summary>
/// Requires EQ. No order is zero-rated.
/// </summary>
public abstract class BillingPolicy2Base : IBaseBillingPolicy
{
  public int BillingPolicyId => 2;

  public string BillingPolicyDescription => "Requires EQ";

  public bool ShouldZeroRateOrder( OrderCreationSource orderCreationSource ) => false;
}
