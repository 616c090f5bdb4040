/*
 * One leg of a bot: it subscribes to the instrument's full order book and to the account's order
 * and fill deltas. It keeps only the orders and fills on its symbol that carry its Guid or an
 * exchange order id it recorded when placing. Book, orders and fills go on to the owning Bot.
 * UpdateFeedback recomputes fill totals, average prices, amounts left, profit and balance and
 * sends them to the bot after each placement, after new fills, on start and stop, and every two
 * seconds from the timer that StartMonitoringOnly starts. Subclasses give the totals to buy and
 * sell and may supply derived feedback and info DTOs.
 */
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;

namespace MITEVEX.Engine.Algos.Bots;

/// <summary>
/// One instrument on one account that a bot trades. The leg follows the instrument's book and its
/// own orders and fills (those it placed, marked with its Guid), and reports to its bot what it
/// has filled, at what prices, what is left to trade and what the account can still buy and sell.
/// </summary>
public abstract class BotLeg : IDisposable
{
    /// <summary>
    /// Both the timer's first delay and its period: 2000 ms.
    /// </summary>
    private const int FeedbackIntervalMilliseconds = 2000;

    protected readonly IClock _clock;
    protected readonly BotServicePackage _botServicePackage;
    protected readonly Bot _bot;
    protected readonly decimal _maxPurchaseAmount;
    protected readonly decimal _maxSaleAmount;
    protected readonly string _userCurrency;
    private readonly SWExchangeBase _swExchange;
    private readonly SWOrderBookSubscription _orderBookSubscription;
    /// <summary>
    /// Keeps timer, fill and placement calls of UpdateFeedback from overlapping; each waits its
    /// turn.
    /// </summary>
    private readonly SemaphoreSlim _feedbackLock = new(1, 1);
    /// <summary>
    /// Exchange order ids returned by PlaceOrder; it is read and written under a lock, because
    /// placements and delta callbacks use it.
    /// </summary>
    private readonly HashSet<string> _placedOrderIds = new();
    private Timer? _feedbackTimer;
    /// <summary>
    /// Each flag is set before its await, so a second call does not subscribe twice.
    /// </summary>
    private bool _publicSubscribed, _privateSubscribed;

    protected BotLeg(IClock clock, BotServicePackage botServicePackage, Bot bot, BotLegParameterDTO parameters, decimal maxPurchaseAmount, decimal maxSaleAmount, string userCurrency)
    {
        _clock = clock;
        _botServicePackage = botServicePackage;
        _bot = bot;
        Params = parameters;
        _maxPurchaseAmount = maxPurchaseAmount;
        _maxSaleAmount = maxSaleAmount;
        _userCurrency = userCurrency;
        // No leg is made if the account is not loaded or lacks the symbol.
        if (!botServicePackage.SubWay.TryGetSWExchangeInternal(parameters.ApiKeyUniqueId, out var swExchange) || swExchange == null)
        {
            throw new Exception($"The account of the {BotLegName} leg is not loaded.");
        }
        _swExchange = swExchange;
        if (!swExchange.TryGetAccountInstrumentInternal(parameters.SymbolSW, out var accountInstrument))
        {
            throw new Exception($"The account of the {BotLegName} leg has no instrument {parameters.SymbolSW}.");
        }
        AccountInstrument = accountInstrument;
        // The same subscription instance is later passed to unsubscribe.
        _orderBookSubscription = new SWOrderBookSubscription(OnOrderBook, AccountInstrument.GetDTO(), AccountInstrument.DefaultQuantityCurrencyType);
    }

    public BotLegParameterDTO Params { get; }
    public Guid BotLegGuid => Params.BotLegGuid;
    public string BotLegName => Params.LegName ?? Params.SymbolSW;
    public AccountInstrument AccountInstrument { get; }

    /// <summary>
    /// How much the leg is to buy and to sell in all, in the user's currency; null for no limit.
    /// </summary>
    protected abstract decimal? TotalToBuyUserCurrency { get; }
    protected abstract decimal? TotalToSellUserCurrency { get; }

    protected virtual BotLegFeedbackDTO CreateFeedbackDTO() => new();
    protected virtual BotLegInfoDTO CreateInfoDTO() => new();

    /// <summary>
    /// May be called again: subscriptions and the timer are made only once, but info and feedback
    /// are sent on every call.
    /// </summary>
    public async Task StartMonitoringOnly()
    {
        if (!_publicSubscribed)
        {
            _publicSubscribed = true;
            await _swExchange.Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, Params.SymbolSW, _orderBookSubscription);
        }
        if (!_privateSubscribed)
        {
            _privateSubscribed = true;
            await _swExchange.SubscribeToOrderDeltas(SWSubscribeType.Subscribe, OnOrders);
            await _swExchange.SubscribeToFillDeltas(SWSubscribeType.Subscribe, OnFills);
        }
        var info = CreateInfoDTO();
        info.BotLegGuid = BotLegGuid;
        await _bot.OnBotLegInfo(info);
        await UpdateFeedback();
        // The timer runs an async lambda whose exceptions would reach no caller, so they are
        // caught and logged here.
        _feedbackTimer ??= new Timer(async _ =>
        {
            try
            {
                await UpdateFeedback();
            }
            catch (Exception ex)
            {
                await _botServicePackage.Logger.Error(ex, nameof(BotLeg));
            }
        }, null, FeedbackIntervalMilliseconds, FeedbackIntervalMilliseconds);
    }

    public Task StartRunning() => UpdateFeedback();

    /// <summary>
    /// The bot cancels its legs' orders; the leg goes on following its data until the bot's data
    /// capture ends.
    /// </summary>
    public Task Stop(BotStopReason reason) => UpdateFeedback();

    /// <summary>
    /// Changing the timer to Infinite halts it without disposing it; subscriptions stay until
    /// StopPublicSubscriptions and StopPrivateSubscriptions.
    /// </summary>
    public void StopDataCaptureAndFeedbackTimer() => _feedbackTimer?.Change(Timeout.Infinite, Timeout.Infinite);

    internal async Task StopPublicSubscriptions()
    {
        if (_publicSubscribed)
        {
            _publicSubscribed = false;
            await _swExchange.Bob.SubscribeToSWFullOrderBook(SWSubscribeType.UnSubscribe, Params.SymbolSW, _orderBookSubscription);
        }
    }

    internal async Task StopPrivateSubscriptions()
    {
        if (_privateSubscribed)
        {
            _privateSubscribed = false;
            await _swExchange.SubscribeToOrderDeltas(SWSubscribeType.UnSubscribe, OnOrders);
            await _swExchange.SubscribeToFillDeltas(SWSubscribeType.UnSubscribe, OnFills);
        }
    }

    /// <summary>
    /// The order goes out on the leg's account, marked as the leg's, and its feedback is reported
    /// to the bot.
    /// </summary>
    public async Task<SWPlaceOrderFeedback> PlaceOrder(SWPlaceOrder order)
    {
        // SourceGuid marks the order as this leg's, so IsMine recognises its deltas and fills.
        order.SourceGuid = BotLegGuid;
        order.MarginMode = AccountInstrument.MarginMode;
        order.AddOrderCreationSource(MITEVEX.WebService.Models.OrderCreationSource.BotFather);
        var feedback = await _swExchange.PlaceOrder(order);
        // An id is recorded only when the exchange returned one; the feedback still goes to the
        // bot either way.
        if (!string.IsNullOrEmpty(feedback.ExchangeOrderId))
        {
            lock (_placedOrderIds)
            {
                _placedOrderIds.Add(feedback.ExchangeOrderId);
            }
        }
        await _bot.OnBotLegTradeFeedback(this, feedback);
        await UpdateFeedback();
        return feedback;
    }

    private bool IsMine(Guid? sourceGuid, string orderId)
    {
        lock (_placedOrderIds)
        {
            // Either test is enough: the leg's Guid on the item, or an order id this leg recorded.
            return sourceGuid == BotLegGuid || _placedOrderIds.Contains(orderId);
        }
    }

    public List<SWOrderDTO> GetOrders() => _swExchange.GetOrders().Where(o => o.SymbolSW == Params.SymbolSW && IsMine(o.SourceGuid, o.Id)).ToList();

    public List<SWFillDTO> GetFills() => _swExchange.GetFills().Where(f => f.SymbolSW == Params.SymbolSW && IsMine(f.SourceGuid, f.OrderId)).ToList();

    internal async Task CancelOpenOrders()
    {
        // Only this leg's active orders are cancelled; with none, the exchange is not called.
        var cancels = GetOrders().Where(o => o.IsActive).Select(o => new SWCancelOrder { ApiKeyUniqueId = Params.ApiKeyUniqueId, OrderId = o.Id }).ToList();
        if (cancels.Count > 0)
        {
            foreach (var feedback in await _swExchange.CancelOrders(cancels))
            {
                await _bot.OnBotLegTradeFeedback(this, feedback);
            }
        }
    }

    private Task OnOrderBook(OrderBookSnapshot snapshot) => _bot.OnOrderbookSnapshot(BotLegGuid, snapshot);

    private async Task OnOrders(SWOrderNotification notification)
    {
        // Orders are only passed on; fills below also trigger UpdateFeedback.
        var mine = notification.AddedOrUpdated.Where(o => o.SymbolSW == Params.SymbolSW && IsMine(o.SourceGuid, o.Id)).ToList();
        if (mine.Count > 0)
        {
            await _bot.OnBotLegOrders(this, mine);
        }
    }

    private async Task OnFills(SWFillNotification notification)
    {
        var mine = notification.AddedOrUpdated.Where(f => f.SymbolSW == Params.SymbolSW && IsMine(f.SourceGuid, f.OrderId)).ToList();
        if (mine.Count > 0)
        {
            await _bot.OnBotLegFills(this, mine);
            await UpdateFeedback();
        }
    }

    /// <summary>
    /// What the leg has filled, in the instrument's quantity and in the user's currency (each
    /// fill's own value when the exchange gave one, else its quote value converted), the average
    /// prices, the profit gross of fees and what the account can trade.
    /// </summary>
    protected async Task UpdateFeedback()
    {
        await _feedbackLock.WaitAsync();
        try
        {
            var fills = GetFills();
            // The rate of one unit of quote currency in user currency; if the converter returns no
            // value, 1 is used.
            var quoteToUser = (await _botServicePackage.TheCurrencyConverter.ConvertCurrency(AccountInstrument.QuoteCurrency, _userCurrency, 1m, Params.ExchangeName, Params.ExchangeSite)).ReturnedValue ?? 1m;
            decimal multiplier = AccountInstrument.Multiplier ?? 1m;
            // A fill's own user-currency value wins; otherwise the absolute quote value times the
            // rate, signed like the quantity. Example: quantity 2 at price 100, multiplier 1, rate
            // 0.9 gives 180; quantity -2 gives -180.
            decimal UserValue(SWFillDTO f) => f.FilledQuantityUserCurrency ?? Math.Abs(f.FilledQuantityQuote ?? f.FilledQuantity * multiplier * f.Price) * quoteToUser * Math.Sign(f.FilledQuantity);
            // Buys carry positive quantities and sells negative; zero-quantity fills fall in
            // neither.
            var buys = fills.Where(f => f.FilledQuantity > 0).ToList();
            var sells = fills.Where(f => f.FilledQuantity < 0).ToList();
            var feedback = CreateFeedbackDTO();
            feedback.BotLegGuid = BotLegGuid;
            feedback.FilledQuantityBuysDefaultCurrency = buys.Sum(f => f.FilledQuantity);
            feedback.FilledQuantitySellsDefaultCurrency = sells.Sum(f => f.FilledQuantity);
            feedback.FilledQuantityBuysUserCurrency = buys.Sum(UserValue);
            feedback.FilledQuantitySellsUserCurrency = sells.Sum(UserValue);
            // Quantity-weighted averages; for sells, numerator and denominator are both negative.
            // Example: sells of -1 at 110 and -3 at 100 give (-110 - 300) / -4 = 102.5.
            feedback.AverageBuyPriceQuote = feedback.FilledQuantityBuysDefaultCurrency == 0 ? 0 : buys.Sum(f => f.FilledQuantity * f.Price) / feedback.FilledQuantityBuysDefaultCurrency;
            feedback.AverageSellPriceQuote = feedback.FilledQuantitySellsDefaultCurrency == 0 ? 0 : sells.Sum(f => f.FilledQuantity * f.Price) / feedback.FilledQuantitySellsDefaultCurrency;
            // Remaining buy is at least 0 and remaining sell at most 0. Example: a total to sell
            // of 500 with -180 sold gives min(0, -500 + 180) = -320. With no total, both are 0.
            feedback.BuyQuantityRemainingUserCurrency = TotalToBuyUserCurrency is decimal toBuy ? Math.Max(0, toBuy - feedback.FilledQuantityBuysUserCurrency) : 0;
            feedback.SellQuantityRemainingUserCurrency = TotalToSellUserCurrency is decimal toSell ? Math.Min(0, -toSell - feedback.FilledQuantitySellsUserCurrency) : 0;
            // A leg with no total set is never finished on that side.
            feedback.IsFinishedBuying = TotalToBuyUserCurrency != null && feedback.BuyQuantityRemainingUserCurrency == 0;
            feedback.IsFinishedSelling = TotalToSellUserCurrency != null && feedback.SellQuantityRemainingUserCurrency == 0;
            // The quantity both bought and sold. Example: buys 3, sells -2 gives 2, so realised
            // profit is 2 × multiplier × (average sell − average buy) × rate.
            var matched = Math.Min(feedback.FilledQuantityBuysDefaultCurrency, -feedback.FilledQuantitySellsDefaultCurrency);
            feedback.RPnLUserCurrencyGrossOfFees = matched * multiplier * (feedback.AverageSellPriceQuote - feedback.AverageBuyPriceQuote) * quoteToUser;
            var net = feedback.FilledQuantityBuysDefaultCurrency + feedback.FilledQuantitySellsDefaultCurrency;
            // Last price, else mark price; with neither, the unrealised profit is 0.
            var bbo = _swExchange.Bob.TryGetSWPrice(Params.SymbolSW, out var price) ? price.LastPrice ?? price.MarkPrice : null;
            // A net long position is valued from the average buy, a net short from the average
            // sell. Example: net 3 + (-2) = 1, entry 100, last 105, multiplier 1, rate 1 gives 5.
            var entry = net > 0 ? feedback.AverageBuyPriceQuote : feedback.AverageSellPriceQuote;
            feedback.UPnLUserCurrencyGrossOfFees = net == 0 || bbo == null ? 0 : net * multiplier * (bbo.Value - entry) * quoteToUser;
            // A fill with no fee in user currency counts as 0.
            feedback.ExchangeFeesPaidInUserCurrency = fills.Sum(f => f.FeesUserCurrency ?? 0m);
            var traded = fills.Sum(f => Math.Abs(f.FilledQuantity));
            // The maker share by absolute quantity, from 0 to 100.
            feedback.MakerPercentage = traded == 0 ? 0 : fills.Where(f => f.IsMaker).Sum(f => Math.Abs(f.FilledQuantity)) / traded * 100;
            feedback.ProfitUserCurrency = (feedback.RPnLUserCurrencyGrossOfFees ?? 0) + (feedback.UPnLUserCurrencyGrossOfFees ?? 0) - feedback.ExchangeFeesPaidInUserCurrency;
            feedback.AvailableBalance = await _swExchange.GetAvailableBalanceForTrading(Params.SymbolSW);
            await _bot.OnBotLegFeedback(feedback);
        }
        finally
        {
            // Released in finally, so a throwing converter or balance call does not block later
            // updates.
            _feedbackLock.Release();
        }
    }

    public void Dispose()
    {
        _feedbackTimer?.Dispose();
        // The unsubscriptions are started but not awaited; Dispose returns before they finish.
        _ = StopPublicSubscriptions();
        _ = StopPrivateSubscriptions();
    }
}
