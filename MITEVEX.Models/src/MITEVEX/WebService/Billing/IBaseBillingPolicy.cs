/*
 * Billing policy contract: id, description, and whether an order source is zero-rated.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.WebService.Billing;

public interface IBaseBillingPolicy
{
  int BillingPolicyId { get; }

  string BillingPolicyDescription { get; }

  bool ShouldZeroRateOrder( OrderCreationSource orderCreationSource );
}
