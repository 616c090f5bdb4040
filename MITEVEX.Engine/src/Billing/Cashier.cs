using ConcurrentCollections;
using MITEVEX.Engine.Services;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;

namespace MITEVEX.Engine.Billing;

/// <summary>
/// Keeps the signed-in user's credit balance, fee rate and minimum amount due as the web service
/// reports them. They are read again whenever the signed-in user changes and every five minutes.
/// Before the first answer the balance and amount due are null.
/// </summary>
public class Cashier : IBillingCashier, IDisposable
{
    private static readonly TimeSpan _refreshInterval = TimeSpan.FromMinutes(5);

    private readonly SW_WebService _webService;
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;
    private readonly ConcurrentHashSet<Func<EmptyBufferType, Task>> _availableCreditsChangedSubscribers = new();
    private readonly ConcurrentHashSet<Func<Task>> _minimumAmountDueUSDCheckSubscribers = new();
    private readonly Timer _refreshTimer;

    public int BpsToChargeInTenthsOfBps { get; private set; }
    public decimal? MinimumAmountDueUSD { get; private set; }
    public long? CurrentCreditBalance { get; private set; }

    /// <summary>
    /// The billing policy the web service holds this account to, when it is not the default.
    /// </summary>
    public int? OverrideBillingPolicyId { get; private set; }

    public Cashier(SW_WebService webService, ICredentials credentials, ILogger logger)
    {
        _webService = webService;
        _credentials = credentials;
        _logger = logger;
        _refreshTimer = new Timer(OnRefreshTimerTick, null, Timeout.InfiniteTimeSpan, _refreshInterval);
        _credentials.OnSignedInUserChanged += (_, _) => _refreshTimer.Change(TimeSpan.Zero, _refreshInterval);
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
    /// In good standing means nothing is due and the billing account is not blocked. The amount due is
    /// read without notifying the check's subscribers, which call this in turn.
    /// </summary>
    public async Task<bool> IsAccountInGoodStanding()
    {
        MinimumAmountDueUSD = await _webService.GetMinimumAmountDue();
        return MinimumAmountDueUSD is <= 0 && !_credentials.IsBillingAccountBlocked;
    }

    /// <summary>
    /// A failed call leaves the previous values in place.
    /// </summary>
    public async Task UpdateAvailableCredits()
    {
        var availableCredits = await _webService.GetAvailableCredits();
        if (availableCredits == null)
        {
            return;
        }
        CurrentCreditBalance = availableCredits.Credits;
        BpsToChargeInTenthsOfBps = availableCredits.BpsToChargeInTenthsOfBps;
        OverrideBillingPolicyId = availableCredits.OverrideBillingPolicyId;
        foreach (var subscriber in _availableCreditsChangedSubscribers)
        {
            await subscriber(EmptyBufferType.Empty);
        }
    }

    public async Task UpdateMinAmountDue()
    {
        MinimumAmountDueUSD = await _webService.GetMinimumAmountDue();
        foreach (var subscriber in _minimumAmountDueUSDCheckSubscribers)
        {
            await subscriber();
        }
    }

    private async void OnRefreshTimerTick(object? state)
    {
        try
        {
            if (_credentials.SignedInUser == null)
            {
                return;
            }
            await UpdateAvailableCredits();
            await UpdateMinAmountDue();
        }
        catch (Exception exception)
        {
            try
            {
                await _logger.Error(exception, nameof(OnRefreshTimerTick));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// An order the exchange accepted uses up credits, so the balance is read again; an order with
    /// no exchange id was not placed. A failed read is logged and the previous balance kept.
    /// </summary>
    public async Task NewOrderPlacementFeedback(SWPlaceOrderFeedback feedback, ISWInstrument? instrument)
    {
        if (string.IsNullOrEmpty(feedback.ExchangeOrderId))
        {
            return;
        }
        try
        {
            await UpdateAvailableCredits();
        }
        catch (Exception exception)
        {
            await _logger.Error(exception, nameof(NewOrderPlacementFeedback));
        }
    }

    public void Dispose() => _refreshTimer.Dispose();
}
