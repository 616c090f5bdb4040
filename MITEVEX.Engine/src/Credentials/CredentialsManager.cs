using ConcurrentCollections;
using MITEVEX.Engine.Services;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Credentials;

/// <summary>
/// Holds the signed-in user and what that user may trade. While a user is signed in, the session
/// checks in with the sign-in service every five minutes, which also reports whether the billing
/// account is blocked. A newly signed-in user's account counts as blocked until the first
/// check-in answers.
/// </summary>
public class CredentialsManager : ICredentialsManager, IDisposable
{
    private static readonly TimeSpan _checkinInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The exchanges the engine can load accounts for.
    /// </summary>
    private static readonly ExchangeName[] _cateredForExchanges =
    [
        ExchangeName.Binance, ExchangeName.Bybit, ExchangeName.Deribit, ExchangeName.HTX, ExchangeName.GateIO,
        ExchangeName.Kraken_Spot, ExchangeName.Trezor, ExchangeName.OKX, ExchangeName.Zerion, ExchangeName.SimExchange,
        ExchangeName.VALR, ExchangeName.Coinbase_Advanced, ExchangeName.Custom_Balance, ExchangeName.CoinGecko,
        ExchangeName.UPbit, ExchangeName.Bitget, ExchangeName.HyperLiquid, ExchangeName.Lighter
    ];

    private readonly SW_WebService _webService;
    private readonly ILogger _logger;
    private readonly ConcurrentHashSet<Func<Task>> _billingAccountBlockedChangedSubscribers = new();
    private readonly Timer _checkinTimer;
    private int _signIns;

    public IxnorenUser? SignedInUser { get; private set; }

    public bool IsBillingAccountBlocked { get; private set; } = true;

    public event EventHandler? OnSignedInUserChanged;

    public CredentialsManager(SW_WebService webService, ILogger logger)
    {
        _webService = webService;
        _logger = logger;
        _checkinTimer = new Timer(OnCheckinTimerTick, null, Timeout.InfiniteTimeSpan, _checkinInterval);
    }

    public void SetSignedInUser(IxnorenUser user)
    {
        Interlocked.Increment(ref _signIns);
        SignedInUser = user;
        IsBillingAccountBlocked = true;
        OnSignedInUserChanged?.Invoke(this, EventArgs.Empty);
        _checkinTimer.Change(TimeSpan.Zero, _checkinInterval);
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

    public List<ExchangeName> GetPermissionedCateredForExchanges() => _cateredForExchanges.ToList();

    /// <summary>
    /// VALR accounts trade only for users holding the VALR permission.
    /// </summary>
    public List<ExchangeName> GetPermissionedFullTradeExchanges()
    {
        var permissions = SignedInUser?.Permissions ?? [];
        return _cateredForExchanges.Where(x => x != ExchangeName.VALR || permissions.Contains(Permission.VALR)).ToList();
    }

    /// <summary>
    /// TheBusyBastard runs only for users holding its permission; every other algo runs wherever
    /// the user may trade.
    /// </summary>
    public List<ExchangeName> GetPermissionedExchangesForAlgo(ExecutionAlgoName algoName)
    {
        var permissions = SignedInUser?.Permissions ?? [];
        if (algoName == ExecutionAlgoName.TheBusyBastard && !permissions.Contains(Permission.TheBusyBastard))
        {
            return [];
        }
        return GetPermissionedFullTradeExchanges();
    }

    private async void OnCheckinTimerTick(object? state)
    {
        try
        {
            await SessionCheckin();
        }
        catch (Exception exception)
        {
            try
            {
                await _logger.Error(exception, nameof(OnCheckinTimerTick));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// A failed check-in keeps the last known blocked state, and an answer that comes after a
    /// newer sign-in is dropped: that sign-in's own check-in answers for it.
    /// </summary>
    private async Task SessionCheckin()
    {
        int signIn = Volatile.Read(ref _signIns);
        var user = SignedInUser;
        if (user == null)
        {
            return;
        }
        var result = await _webService.SessionCheckin(user);
        if (result == null || signIn != Volatile.Read(ref _signIns) || result.IsBillingAccountBlocked == IsBillingAccountBlocked)
        {
            return;
        }
        IsBillingAccountBlocked = result.IsBillingAccountBlocked;
        foreach (var subscriber in _billingAccountBlockedChangedSubscribers)
        {
            await subscriber();
        }
    }

    public void Dispose() => _checkinTimer.Dispose();
}
