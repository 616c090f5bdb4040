/*
 * Implements IBillingCashier with in-process state only: the standing flag, the blocked flag and
 * the minimum amount due are plain settable properties, and each subscription kind keeps its
 * callbacks in its own concurrent set. Both trigger methods await every callback in their set in
 * turn. Setting a property notifies no one, so a caller changes the property and then calls the
 * matching trigger.
 */
using ConcurrentCollections;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Services;

public class DebugBillingService : IBillingCashier
{
    #region Debug

    public long? CurrentCreditBalance { get; }
    /// <summary>
    /// Defaults to true; IsAccountInGoodStanding returns its current value as an already completed
    /// task, so it can be changed at runtime.
    /// </summary>
    public bool AccountInGoodStanding { get; set; } = true;

    #endregion


    /// <summary>
    /// Fixed rate in tenths of a basis point: 10,000 tenths is 1,000 bps, which is 10%.
    /// </summary>
    public int BpsToChargeInTenthsOfBps => 10_000;

    /// <summary>
    /// Sets of delegates: subscribing the same delegate twice stores it once, and unsubscribing
    /// removes a callback only if it equals a stored delegate.
    /// </summary>
    private readonly ConcurrentHashSet<Func<Task>> _minimumAmountDueUSDCheckSubscribers = new();
    private readonly ConcurrentHashSet<Func<EmptyBufferType, Task>> _availableCreditsChangedSubscribers = new();
    private readonly ConcurrentHashSet<Func<Task>> _billingAccountBlockedChangedSubscribers = new();

    public IxnorenUser? SignedInUser { get; set; }

    public event EventHandler? OnSignedInUserChanged;
    
    /// <summary>
    /// Any subscribeType other than Subscribe unsubscribes; removing a callback that was never
    /// added has no effect.
    /// </summary>
    public void SubscribeToMinimumAmountDueUSDCheck(SWSubscribeType subscribeType, Func<Task> callback)
    {
        if (subscribeType == SWSubscribeType.Subscribe)
        {
            _minimumAmountDueUSDCheckSubscribers.Add(callback);
        }
        else
        {
            _minimumAmountDueUSDCheckSubscribers.TryRemove(callback);
        }
    }

    /// <summary>
    /// Callbacks are awaited one at a time in the set's enumeration order, which is not defined; an
    /// exception from one callback propagates, and the remaining callbacks are not called.
    /// </summary>
    public async Task TriggerMinAmountDueChanged()
    {
        foreach (var subscriber in _minimumAmountDueUSDCheckSubscribers)
        {
            await subscriber.Invoke();
        }
    }

    public void SubscribeToAvailableCreditsChanged(SWSubscribeType subscribeType, Func<EmptyBufferType, Task> callback)
    {
        if (subscribeType == SWSubscribeType.Subscribe)
        {
            _availableCreditsChangedSubscribers.Add(callback);
        }
        else
        {
            _availableCreditsChangedSubscribers.TryRemove(callback);
        }
    }

    public void SubscribeToBillingAccountBlockedChanged(SWSubscribeType subscribeType, Func<Task> callback)
    {
        if (subscribeType == SWSubscribeType.Subscribe)
        {
            _billingAccountBlockedChangedSubscribers.Add(callback);
        }
        else
        {
            _billingAccountBlockedChangedSubscribers.TryRemove(callback);
        }
    }

    /// <summary>
    /// Does not change IsBillingAccountBlocked; set it before calling this so subscribers read the
    /// new value.
    /// </summary>
    public async Task TriggerBillingAccountBlockedChanged()
    {
        foreach (var subscriber in _billingAccountBlockedChangedSubscribers)
        {
            await subscriber.Invoke();
        }
    }

    public bool IsBillingAccountBlocked { get; set; }
    public Task<bool> IsAccountInGoodStanding()
    {
        return Task.FromResult(AccountInGoodStanding);
    }

    public decimal? MinimumAmountDueUSD { get; set; }
    public Task<BillingAccount?> GetBillingAccount()
    {
        throw new NotImplementedException();
    }

    public Task<List<BillingDeposit>?> GetRecentDeposits()
    {
        throw new NotImplementedException();
    }

    public Task<List<RunningDailyTallyItem>?> GetRunningTally()
    {
        throw new NotImplementedException();
    }

    public Task<RunningDailyTallyItem?> GetLatestRunningTotalItem()
    {
        throw new NotImplementedException();
    }

    public Task<List<CreditsUsedByExchange>?> GetCreditsUsedByExchange()
    {
        throw new NotImplementedException();
    }

    public Task<List<CreditsUsedByUser>?> GetDailyCreditsUsedByUser()
    {
        throw new NotImplementedException();
    }

    public Task<List<OutstandingTransaction>?> GetAllIncompletePayments()
    {
        throw new NotImplementedException();
    }

    public Task<List<BillingDeposit>?> GetPaymentHistory()
    {
        throw new NotImplementedException();
    }

    public Task<UserAffiliates?> GetUserAffiliates()
    {
        throw new NotImplementedException();
    }

    public Task<PaymentStatusResult?> GetPaymentStatus(string alfaCoinsTransactionId)
    {
        throw new NotImplementedException();
    }

    public Task<PaymentRequestResult?> CreatePaymentRequest(string currency, decimal amountUSD)
    {
        throw new NotImplementedException();
    }

    public Task<bool> UpdateUserAffiliate(string newCode)
    {
        throw new NotImplementedException();
    }

    public Task<bool> CheckAffiliateCodeStatus(string affiliateCode)
    {
        throw new NotImplementedException();
    }
}
