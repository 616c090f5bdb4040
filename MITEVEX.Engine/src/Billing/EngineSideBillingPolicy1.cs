using System;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Billing;

/// <summary>
/// Default billing policy if something goes wrong...<br/>
/// </summary>
/// <remarks>
/// <p>
///     Ixnoren Titanium package: Complimentary, with a monthly renewal
/// </p>
/// <p>
///     Ixnoren Services package: Complimentary
/// </p>
/// <p>
///     Order rate: 0 fees
/// </p>
/// <h2>
///     Versioning Changes:
/// </h2>
/// <ul>
///     <li>
///         v2.1:
///         <br/>
///         Free order should always be granted for coming orders
///     </li>
/// </ul>
/// </remarks>
[Obsolete("This class should only be constructed from the EngineSideBillingPolicy")]
internal class EngineSideBillingPolicy1 : BillingPolicy1Base, IEngineSideBillingPolicy
{
    /// <summary>
    /// Credit billing is always preferred under this fallback policy.
    /// </summary>
    public bool PreferCreditBilling => true;

    /// <summary>
    /// Every order is allowed whatever the exchange, site or source, so this policy never blocks
    /// trading.
    /// </summary>
    public Task<bool> AllowUserToPlaceOrderFrom(ExchangeName exchangeName, ExchangeSite exchangeSite, OrderCreationSource orderCreationSource)
    {
        return Task.FromResult(true);
    }
}
