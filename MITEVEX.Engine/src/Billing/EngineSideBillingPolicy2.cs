/*
 * Decides whether an order may be placed under policy 2, using the order's source, the cashier's
 * credit balance, the user's acknowledged billing policies and the account's blocked flag.
 * Backend-tier orders depend only on the blocked flag. With positive credit, zero-rated orders
 * pass and the rest depend on the blocked flag. Without credit, the acknowledgement list is
 * fetched, and a non-null list that lacks this policy's id refuses the order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Billing;

/// <summary>
/// This is a billing policy that requires EQ.
/// </summary>
[Obsolete("This class should only be constructed from the EngineSideBillingPolicy")]
internal class EngineSideBillingPolicy2(
    ICredentials credentialsManager,
    IUserService userService,
    IBillingCashier cashier
    ) : BillingPolicy2Base, IEngineSideBillingPolicy
{
    public bool PreferCreditBilling => cashier.CurrentCreditBalance > 0;
    
    /// <summary>
    /// These fields take the primary constructor's parameters under the same names.
    /// </summary>
    private ICredentials credentialsManager = credentialsManager;
    private IUserService userService = userService;
    private IBillingCashier cashier = cashier;

    public async Task<bool> AllowUserToPlaceOrderFrom(ExchangeName exchangeName, ExchangeSite exchangeSite, OrderCreationSource orderCreationSource)
    {
        if (orderCreationSource.HasFlag(OrderCreationSource.BackendTier))
        {
            return !this.credentialsManager.IsBillingAccountBlocked;
        }

        if (this.cashier.CurrentCreditBalance > 0)
        {
            if (ShouldZeroRateOrder(orderCreationSource))
            {
                return true;
            }

            return !this.credentialsManager.IsBillingAccountBlocked;
        }
        
        // Fetched before the zero-rate check, so the service call happens even for orders that
        // then pass as zero-rated.
        var acknowledgedBillingPolicies = await this.userService.GetAcknowledgedBillingPolicies();
        
        if (ShouldZeroRateOrder(orderCreationSource))
        {
            return true;
        }
            
        // A null list skips this check, but an empty list makes All true and refuses the order.
        if (acknowledgedBillingPolicies != null && acknowledgedBillingPolicies.All(x => x.PolicyId != this.BillingPolicyId))
        {
            return false;
        }
            
        return !this.credentialsManager.IsBillingAccountBlocked;
    }
}
