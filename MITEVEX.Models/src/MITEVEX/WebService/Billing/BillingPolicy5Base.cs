using MITEVEX.WebService.Models;

namespace MITEVEX.WebService.Billing;

/// <summary>
/// Pay-as-you-backtest, limited to the purchased live bot instances. No order is zero-rated.
/// </summary>
public abstract class BillingPolicy5Base : IBaseBillingPolicy
{
  public int BillingPolicyId => 5;

  public string BillingPolicyDescription => "Pay-as-you-backtest, limited to the purchased live bot instances";

  public bool ShouldZeroRateOrder( OrderCreationSource orderCreationSource ) => false;
}
