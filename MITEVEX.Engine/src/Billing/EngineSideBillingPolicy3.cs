using System;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Billing;

/// <summary>
/// This is a billing policy that requires EQ and the user to have sufficient credits to place orders.
/// </summary>
[Obsolete("This class should only be constructed from the EngineSideBillingPolicy")]
public class EngineSideBillingPolicy3(IBillingCashier cashier) : BillingPolicy3Base, IEngineSideBillingPolicy
{
    public bool PreferCreditBilling => cashier.CurrentCreditBalance > 0;

    public Task<bool> AllowUserToPlaceOrderFrom(ExchangeName exchangeName, ExchangeSite exchangeSite, OrderCreationSource orderCreationSource)
    {
        // Zero-rated orders pass without any credit check.
        if (ShouldZeroRateOrder(orderCreationSource))
        {
            return Task.FromResult(true);
        }

        // A balance of 0 or below refuses every order that is not zero-rated.
        if (cashier.CurrentCreditBalance > 0)
        {
            return Task.FromResult(true);
        }
            
        return Task.FromResult(false);
    }
}
