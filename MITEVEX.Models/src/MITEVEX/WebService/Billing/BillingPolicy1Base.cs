using MITEVEX.WebService.Models;

namespace MITEVEX.WebService.Billing;

/// <summary>
/// The fallback policy: every order is zero-rated.
/// </summary>
public abstract class BillingPolicy1Base : IBaseBillingPolicy
{
  public int BillingPolicyId => 1;

  public string BillingPolicyDescription => "Complimentary: no fees on orders";

  public bool ShouldZeroRateOrder( OrderCreationSource orderCreationSource ) => true;
}
