/*
 * Fee rate, minimum amount due and credit balance, with callback subscriptions for credit changes
 * and the minimum-due check, and an async good-standing check.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;

namespace MITEVEX.Models.Interfaces
{
    public interface IBillingCashier
    {
        /// <summary>
        /// Per the name, 25 here means 2.5 bps, or 0.025%.
        /// </summary>
        int BpsToChargeInTenthsOfBps { get; }
        decimal? MinimumAmountDueUSD { get; }
        long? CurrentCreditBalance { get; }
        void SubscribeToAvailableCreditsChanged(SWSubscribeType subscribeType, Func<EmptyBufferType, Task> callback);
        void SubscribeToMinimumAmountDueUSDCheck(SWSubscribeType subscribeType, Func<Task> callback);
        Task<bool> IsAccountInGoodStanding();
    }
}
