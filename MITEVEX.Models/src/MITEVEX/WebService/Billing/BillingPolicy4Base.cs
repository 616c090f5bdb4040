using MITEVEX.WebService.Models;

namespace MITEVEX.WebService.Billing;

/// <summary>
/// Pay-as-you-backtest costing. No order is zero-rated.
/// </summary>
public abstract class BillingPolicy4Base : IBaseBillingPolicy
{
  public int BillingPolicyId => 4;

  public string BillingPolicyDescription => "Pay-as-you-backtest costing";

  public bool ShouldZeroRateOrder( OrderCreationSource orderCreationSource ) => false;
}
