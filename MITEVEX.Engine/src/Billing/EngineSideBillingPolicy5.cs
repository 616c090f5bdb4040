using System;
using System.Threading.Tasks;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Billing;

/// <summary>
/// Same as policy 4 but restricts users to the limits of their purchased live bot instances.
/// </summary>
[Obsolete("This class should only be constructed from the EngineSideBillingPolicy")]
internal class EngineSideBillingPolicy5(IBillingCashier cashier) : BillingPolicy5Base, IEngineSideBillingPolicy
{
    /// <summary>
    /// With a null cashier the lifted comparison null &gt; 0 is false, so credit billing is not
    /// preferred.
    /// </summary>
    public bool PreferCreditBilling => cashier?.CurrentCreditBalance > 0;

    public Task<bool> AllowUserToPlaceOrderFrom(ExchangeName exchangeName, ExchangeSite exchangeSite, OrderCreationSource orderCreationSource)
    {
        return Task.FromResult(true);
    }
}
