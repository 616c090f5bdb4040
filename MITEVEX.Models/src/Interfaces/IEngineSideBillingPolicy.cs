/*
 * Adds two things to IBaseBillingPolicy: a credit-billing preference flag, and an async yes-or-no
 * on whether a user may place an order from a given exchange, site and order creation source.
 */
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    public interface IEngineSideBillingPolicy : IBaseBillingPolicy
    {
        bool PreferCreditBilling { get; }

        Task<bool> AllowUserToPlaceOrderFrom(ExchangeName exchangeName, ExchangeSite exchangeSite, OrderCreationSource orderPlacementSource);
    }
}
