using MITEVEX.WebService.Models;

namespace MITEVEX.WebService.Billing;

/// <summary>
/// Requires EQ and sufficient credits to place orders. No order is zero-rated.
/// </summary>
public abstract class BillingPolicy3Base : IBaseBillingPolicy
{
  public int BillingPolicyId => 3;

  public string BillingPolicyDescription => "Requires EQ and sufficient credits to place orders";

  public bool ShouldZeroRateOrder( OrderCreationSource orderCreationSource ) => false;
}
