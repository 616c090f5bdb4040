/*
 * Policy 4 allows every order, whatever the exchange, site or source. It prefers credit billing
 * only while the cashier's balance is above zero.
 */
using System;
using System.Threading.Tasks;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Billing;

/// <summary>
/// This is a billing policy based on pay-as-you-backtest costing.
/// </summary>
[Obsolete("This class should only be constructed from the EngineSideBillingPolicy")]
internal class EngineSideBillingPolicy4(IBillingCashier cashier) : BillingPolicy4Base, IEngineSideBillingPolicy
{
    public bool PreferCreditBilling => cashier.CurrentCreditBalance > 0;

    public Task<bool> AllowUserToPlaceOrderFrom(ExchangeName exchangeName, ExchangeSite exchangeSite, OrderCreationSource orderCreationSource)
    {
        // Returns an already completed task and never touches the cashier.
        return Task.FromResult(true);
    }
}
