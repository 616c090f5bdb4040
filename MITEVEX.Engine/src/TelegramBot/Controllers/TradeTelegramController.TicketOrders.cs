/*
 * Runs the Telegram trade ticket: it selects a ticket type, keeps a best bid/offer subscription
 * for the chosen instrument, derives limit price and quantity from that quote and the user's
 * target value, and then builds the confirmation and result screens and the orders to place. The
 * shared state is the TradeSession. EnsureBboSubscriptionAsync fills session.Bbo, which
 * SetLimitPriceFromBboAsync and RecalculateTicketQuantityAsync read. Until a quote has arrived,
 * those BBO-based steps return false or leave the quantity null. TryValidateDraftAsync builds
 * either algo parameters or orders, depending on whether the ticket definition has an AlgoName,
 * and keeps only whether that succeeded.
 */
using Telegram.BotAPI;
using Telegram.BotAPI.AvailableMethods;
using Telegram.BotAPI.AvailableTypes;
using Telegram.BotAPI.GettingUpdates;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.TelegramBot.Controllers;

public sealed partial class TradeTelegramController : BaseTelegramController
{
    /// <summary>
    /// Each preset button carries its span in minutes as its value, so "1h" sends "60" and "6h"
    /// sends "360". Cancel goes back through the trade/input handler.
    /// </summary>
    private Task ShowSmartTwapTimeEditorAsync(long chatId)
        => BaseSendOrUpdate(_messageIds, chatId, GetHeaderText("👨‍🚀 Trade") + "\n\nEnter SmartTWAP Time Span in Minutes", new List<List<InlineKeyboardButton>>
        {
            new() { SmartTwapTimeButton("5m", "5"), SmartTwapTimeButton("30m", "30"), SmartTwapTimeButton("1h", "60"), SmartTwapTimeButton("6h", "360") },
            new() { new InlineKeyboardButton("Cancel") { CallbackData = new CallbackQueryCallbackData("trade/input", "cancel").ToString() } }
        });

    private static void SelectTicket(TradeSession session, TicketType ticket)
    {
        session.SelectedTicket = ticket;
        // Only the two dynamic tickets are remembered in DynamicTicket; choosing Market or Limit
        // leaves the last dynamic choice in place.
        if (ticket is TicketType.SmartTWAP or TicketType.AdaptiveChase)
            session.DynamicTicket = ticket;
        session.TicketSelectorExpanded = false;
    }

    private static void EnsureLimitDefaults(TradeSession session)
    {
        // This only fills a missing time in force, so a value the user already picked is never
        // overwritten.
        if (session.SelectedInstrument == null || session.SelectedTimeInForce.HasValue)
            return;
        var supported = session.SelectedInstrument.SupportedTimeInForce;
        // GTT_POST_ONLY is preferred when the instrument lists it; otherwise the first listed time
        // in force is used.
        session.SelectedTimeInForce = supported.Contains(TimeInForce.GTT_POST_ONLY)
            ? TimeInForce.GTT_POST_ONLY
            : supported.FirstOrDefault();
    }

    private async Task EnsureBboSubscriptionAsync(TradeSession session)
    {
        // Calling this again for the symbol already subscribed does nothing, so it can be run on
        // every render.
        if (session.Exchange == null || session.SelectedInstrument == null || session.BboSymbol == session.SelectedInstrument.SymbolSW)
            return;
        // Switching instruments unsubscribes the previous symbol first, so one session holds at
        // most one BBO callback.
        await ClearBboSubscriptionAsync(session);
        // The symbol is captured in a local so the callback only accepts quotes for it, even after
        // session.BboSymbol changes.
        var symbol = session.SelectedInstrument.SymbolSW;
        session.BboSymbol = symbol;
        session.BboCallback = bbo =>
        {
            if (bbo.SymbolSW == symbol)
                session.Bbo = bbo;
            return Task.CompletedTask;
        };
        // If subscribing fails, the session fields are cleared so that BboSymbol is null and the
        // next call tries again.
        try { await session.Exchange.IBob.SubscribeToSWBBO(SWSubscribeType.Subscribe, symbol, session.BboCallback); }
        catch (Exception e)
        {
            await _logger.Warn($"Unable to subscribe to Telegram ticket BBO for {symbol}: {e.Message}");
            await ClearBboSubscriptionAsync(session);
        }
    }

    private async Task ClearBboSubscriptionAsync(TradeSession session)
    {
        // The unsubscribe passes the same delegate instance that was stored when subscribing.
        if (session.Exchange != null && session.BboSymbol != null && session.BboCallback != null)
        {
            try { await session.Exchange.IBob.SubscribeToSWBBO(SWSubscribeType.Unsubscribe, session.BboSymbol, session.BboCallback); }
            catch (Exception e) { await _logger.Error(e); }
        }
        // The session fields are reset even when the unsubscribe throws or was skipped, so a stale
        // quote is never reused.
        session.Bbo = null;
        session.BboSymbol = null;
        session.BboCallback = null;
    }

    private async Task<bool> SetLimitPriceFromBboAsync(TradeSession session, string source)
    {
        if (session.SelectedInstrument == null || session.Bbo == null)
            return false;
        // "offer" and sources starting with "offerp" price from the offer; "bid" and those
        // starting with "bidp" price from the bid. Any other source returns false.
        var buyPrice = source == "offer" || source.StartsWith("offerp", StringComparison.Ordinal);
        var sellPrice = source == "bid" || source.StartsWith("bidp", StringComparison.Ordinal);
        if (!buyPrice && !sellPrice)
            return false;
        // A missing side of the quote counts as 0, which is rejected on the next line.
        var bbo = (buyPrice ? session.Bbo.Offer : session.Bbo.Bid) ?? 0;
        if (bbo <= 0)
            return false;
        // The offset is a fraction applied as bbo * (1 + offset). For example, an offer of 100
        // with an offset of 0.01 gives 101 before rounding. The value -1 marks a source whose
        // offset did not parse, so a parsed offset of exactly -1 is rejected as well.
        var offset = source switch
        {
            "offer" or "bid" => 0m,
            _ when TryGetPriceOffset(source, out var value) => value,
            _ => -1m
        };
        if (offset == -1m)
            return false;
        // The price is rounded to the instrument's price step towards zero.
        session.LimitPrice = MITEVEX.Utilities.InstrumentHelper.RoundPriceStepSizeTowardsZero(session.SelectedInstrument, bbo * (1m + offset));
        return true;
    }

    private async Task RecalculateTicketQuantityAsync(TradeSession session, bool useBboWhenNoPrice = false)
    {
        // The quantity is cleared first so that every early return leaves it null, which
        // BuildOrdersAsync treats as invalid.
        session.LimitQuantity = null;
        if (session.Exchange == null || session.SelectedInstrument == null || session.TargetValueInUserCurrency == null)
            return;
        var definition = _tickets.Get(session.SelectedTicket);
        // Tickets whose definition sizes from the BBO ignore any typed limit price.
        var price = definition.UsesBboForQuantity ? null : session.LimitPrice;
        // The BBO is also used when there is no price and the caller asks for it, as
        // BuildOrdersAsync does for Market. A buy reads the offer and a sell reads the bid.
        if ((definition.UsesBboForQuantity || (!price.HasValue && useBboWhenNoPrice)) && session.Bbo != null)
        {
            price = session.SelectedBuySell == BuySell.Buy ? session.Bbo.Offer : session.Bbo.Bid;
            // For tickets that do not size from the BBO, the quote price also seeds LimitPrice,
            // rounded to the price step.
            if (!definition.UsesBboForQuantity && price > 0)
                session.LimitPrice = MITEVEX.Utilities.InstrumentHelper.RoundPriceStepSizeTowardsZero(session.SelectedInstrument, price.Value);
        }
        if (!price.HasValue || price.Value <= 0)
            return;
        try
        {
            var baseCurrency = _engineSettingsService.GetUserBaseCurrency();
            // The target value is converted from the user's base currency into the instrument's
            // quote currency before it is turned into a quantity at the chosen price.
            var value = await _currencyConverter.ConvertCurrency(baseCurrency, session.SelectedInstrument.QuoteCurrency, session.TargetValueInUserCurrency, session.SelectedInstrument.ExchangeName, session.SelectedInstrument.ExchangeSite);
            if (value.ReturnedValue == null || value.ReturnedValue <= 0)
                return;
            session.LimitQuantity = await MITEVEX.Utilities.InstrumentHelper.ConvertQuantityInQuoteCurrencyToDefaultCurrency(_currencyConverter, session.SelectedInstrument, price.Value, value.ReturnedValue.Value, true);
        }
        catch (Exception e) { await _logger.Warn($"Unable to calculate Telegram limit ticket quantity for {session.SelectedInstrument.SymbolSW}: {e.Message}"); }
    }

    /// <summary>
    /// Post Only needs both the instrument flag and the GTT_POST_ONLY time in force.
    /// </summary>
    private static bool PostOnlySupported(TradeSession session)
        => (session.SelectedInstrument?.PostOnlySupported ?? false)
           && session.SelectedTimeInForce == TimeInForce.GTT_POST_ONLY;

    /// <summary>
    /// AdaptiveChase checks only the instrument flag, because its time in force is not used.
    /// </summary>
    private static bool TicketPostOnlySupported(TradeSession session)
        => session.SelectedTicket == TicketType.AdaptiveChase
            ? session.SelectedInstrument?.PostOnlySupported ?? false
            : PostOnlySupported(session);

    /// <summary>
    /// The ticket definition decides whether Reduce Only applies, given the instrument and the
    /// current time in force.
    /// </summary>
    private bool TicketReduceOnlySupported(TradeSession session)
        => session.SelectedInstrument is { } instrument
           && _tickets.Get(session.SelectedTicket).SupportsReduceOnly(instrument, _executionAlgoHelper, session.SelectedTimeInForce);

    /// <summary>
    /// In hedge mode the side itself says whether a position opens or closes: a reduce-only buy
    /// closes a short and a reduce-only sell closes a long. In one-way mode only BUY or SELL is
    /// used, and Reduce Only goes in a separate flag.
    /// </summary>
    private static OrderSide GetOrderSide(TradeSession session, MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument)
        => instrument.HedgeMode
            ? (session.ReduceOnly
                ? (session.SelectedBuySell == BuySell.Buy ? OrderSide.CLOSE_SHORT : OrderSide.CLOSE_LONG)
                : (session.SelectedBuySell == BuySell.Buy ? OrderSide.OPEN_LONG : OrderSide.OPEN_SHORT))
            : (session.SelectedBuySell == BuySell.Buy ? OrderSide.BUY : OrderSide.SELL);

    /// <summary>
    /// Tickets without an AlgoName are plain orders and read "Place … Order"; algo tickets read
    /// "Start …".
    /// </summary>
    private string ActionDescription(TradeSession session)
        => session.SelectedInstrument == null
            ? "Execute"
            : _tickets.Get(session.SelectedTicket).AlgoName == null
                ? $"Place {GetOrderSide(session, session.SelectedInstrument).SeparateOnCapitalLetters()} {TicketLabel(session.SelectedTicket)} Order"
                : $"Start {GetOrderSide(session, session.SelectedInstrument).SeparateOnCapitalLetters()} {TicketLabel(session.SelectedTicket)}";

    private string ActionButtonLabel(TradeSession session)
        => $"{(session.SelectedBuySell == BuySell.Buy ? "🟢" : "🔴")} {ActionDescription(session)}";

    private async Task ShowConfirmationAsync(long chatId, TradeSession session)
    {
        // The null-forgiving operators assume the caller has already checked that the instrument
        // and exchange are set.
        var instrument = session.SelectedInstrument!;
        var userName = session.Exchange!.SWExchangeInfo.KeyDTO.AccountName;
        var baseCurrency = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
        var targetValues = FormatTicketCurrency(session.TargetValueInUserCurrency, baseCurrency);

        // Each ticket type shows only its own fields. The default branch covers Limit and any
        // other type, and adds price, time in force and Post Only. The values sit inside a code
        // span, so they are escaped with code-text escaping.
        var ticketDetails = session.SelectedTicket switch
        {
            TicketType.Market => $"`Quantity    : {FormatTicketNumber(session.LimitQuantity)} {TelegramHelper.EscapeCodeText(MITEVEX.Models.DTO.Private.Extensions.GetDefaultQuantityCurrency(instrument))}{Environment.NewLine}Value       : {targetValues}{Environment.NewLine}Reduce Only : {session.ReduceOnly}`",
            TicketType.SmartTWAP => $"`Quantity    : {FormatTicketNumber(session.LimitQuantity)} {TelegramHelper.EscapeCodeText(MITEVEX.Models.DTO.Private.Extensions.GetDefaultQuantityCurrency(instrument))}{Environment.NewLine}Value       : {targetValues}{Environment.NewLine}Total Time  : {FormatTime(session.SmartTwapTimeMinutes)}{Environment.NewLine}Deviation   : {FormatPercentage(session.SmartTwapDeviation)}{Environment.NewLine}Reduce Only : {session.ReduceOnly}`",
            TicketType.AdaptiveChase => $"`Quantity    : {FormatTicketNumber(session.LimitQuantity)} {TelegramHelper.EscapeCodeText(MITEVEX.Models.DTO.Private.Extensions.GetDefaultQuantityCurrency(instrument))}{Environment.NewLine}Value       : {targetValues}{Environment.NewLine}Strategy    : {session.AdaptiveChaseStrategy}{Environment.NewLine}Reduce Only : {session.ReduceOnly}{Environment.NewLine}Post Only   : {session.PostOnly}`",
            _ => $"`Quantity    : {FormatTicketNumber(session.LimitQuantity)} {TelegramHelper.EscapeCodeText(MITEVEX.Models.DTO.Private.Extensions.GetDefaultQuantityCurrency(instrument))}{Environment.NewLine}Value       : {targetValues}{Environment.NewLine}Price       : {FormatTicketNumber(session.LimitPrice)} {TelegramHelper.EscapeCodeText(instrument.QuoteCurrency)}{Environment.NewLine}TIF         : {session.SelectedTimeInForce}{Environment.NewLine}Post Only   : {session.PostOnly}{Environment.NewLine}Reduce Only : {session.ReduceOnly}`"
        };
        var msg = $"{GetHeaderText("👨‍🚀 Trade")}{Environment.NewLine}{TelegramInstrumentFormatter.FormatMarkdown(instrument)} · {TelegramHelper.EscapeDynamicText(userName)}{Environment.NewLine}{Environment.NewLine}*{ActionDescription(session)}*{Environment.NewLine}{Environment.NewLine}{ticketDetails}";
        await BaseSendOrUpdate(_messageIds, chatId, msg, new()
        {
            new() { new InlineKeyboardButton("Confirm") { CallbackData = new CallbackQueryCallbackData("trade/confirm", "place").ToString() }, new InlineKeyboardButton("Cancel") { CallbackData = new CallbackQueryCallbackData("trade/confirm", "cancel").ToString() } }, HomeButtonRow });
    }

    private async Task ShowResultAsync(long chatId, TradeSession session, bool success, string? failure = null)
    {
        // The outcome is recorded under a separate key for order placement and for algo starts.
        RecordActionOutcome(_tickets.Get(session.SelectedTicket).AlgoName == null ? "trade.order_place" : "trade.algo_start", success);
        var instrument = session.SelectedInstrument;
        var userName = session.Exchange?.SWExchangeInfo.KeyDTO.AccountName ?? "—";
        var instrumentLabel = instrument == null ? "Trade" : TelegramInstrumentFormatter.FormatMarkdown(instrument);
        var actionLabel = ActionDescription(session);
        var isAlgo = _tickets.Get(session.SelectedTicket).AlgoName != null;
        var result = success ? (isAlgo ? "Started" : "Placed") : "Failed";
        var detail = success
            ? (isAlgo ? $"{TicketLabel(session.SelectedTicket)} started successfully." : $"{TicketLabel(session.SelectedTicket)} order submitted successfully.")
            : (isAlgo ? $"{TicketLabel(session.SelectedTicket)} failed: {failure ?? "Unknown error"}" : $"Order failed: {failure ?? "Unknown error"}");
        var msg = $"{GetHeaderText("👨‍🚀 Trade")}{Environment.NewLine}{instrumentLabel} · {TelegramHelper.EscapeDynamicText(userName)}{Environment.NewLine}{Environment.NewLine}*{actionLabel} · {result}*{Environment.NewLine}{Environment.NewLine}`{TelegramHelper.EscapeCodeText(detail)}`";
        // After an algo, the first button opens the algorithms list; after an order, it opens
        // /orders. The Trade button returns to a ticket through trade/result.
        await BaseSendOrUpdate(_messageIds, chatId, msg, new()
        {
            new() { isAlgo ? CountedAlgosButton(new CallbackQueryCallbackData("algorithms", "open").ToString(), _executionAlgoManager) : CountedOrdersButton("/orders"), CountedPositionsButton("/positions") },
            new() { new InlineKeyboardButton("👨‍🚀 Trade") { CallbackData = new CallbackQueryCallbackData("trade/result", "ticket").ToString() } },
            HomeButtonRow
        });
    }

    /// <summary>
    /// Validation builds the full draft and then throws it away. It passes when parameters or
    /// orders come back non-null, and the failure text is passed on as it is.
    /// </summary>
    private async Task<(bool CanValidate, string? Failure)> TryValidateDraftAsync(TradeSession session)
    {
        if (_tickets.Get(session.SelectedTicket).AlgoName != null)
        {
            var (_, parameters, failure) = await BuildAlgoParametersAsync(session);
            return (parameters != null, failure);
        }
        var (_, _, orders, orderFailure) = await BuildOrdersAsync(session);
        return (orders != null, orderFailure);
    }

    private async Task<(ISWExchange? Exchange, MITEVEX.Models.DTO.Private.AccountInstrumentDTO? Instrument, List<SWPlaceOrder>? Orders, string? Failure)> BuildOrdersAsync(TradeSession session)
    {
        // Only Market and Limit tickets become direct orders here; the dynamic tickets go through
        // BuildAlgoParametersAsync.
        if (session.Exchange == null || session.SelectedInstrument == null || session.SelectedTicket is not (TicketType.Market or TicketType.Limit))
            return (null, null, null, "The selected ticket is unavailable.");
        // The account and instrument are looked up again from the live account by the key's
        // UniqueId and the symbol. The rest of the method uses that live instrument rather than
        // the session's copy.
        if (!TryGetAccount(session.Exchange.SWExchangeInfo.KeyDTO.UniqueId, out var exchange) || exchange == null || !exchange.TryGetAccountInstrument(session.SelectedInstrument.SymbolSW, out var instrument))
            return (null, null, null, "The live account or instrument is unavailable.");
        // Market sizes from the BBO when there is no price, while Limit keeps its typed price.
        await RecalculateTicketQuantityAsync(session, session.SelectedTicket == TicketType.Market);
        // The pattern "is not > 0" rejects both a null and a non-positive value, and reports the
        // instrument's minimum order requirement instead.
        if (session.TargetValueInUserCurrency is not > 0 || session.LimitQuantity is not > 0)
            return (exchange, instrument, null, await GetMinimumOrderRequirementMessageAsync(instrument));
        if (session.ReduceOnly && !TicketReduceOnlySupported(session))
            return (exchange, instrument, null, "Reduce Only is not supported for this order.");
        // The sign of the quantity carries the side: a sell becomes negative.
        var quantity = session.SelectedBuySell != BuySell.Sell ? session.LimitQuantity!.Value : -session.LimitQuantity!.Value;
        SWPlaceOrder order;
        if (session.SelectedTicket == TicketType.Market)
        {
            if (!instrument.MarketOrdersSupported)
                return (exchange, instrument, null, "Market orders are not supported for this instrument.");
            order = new SWPlaceMarketOrder();
        }
        else
        {
            // The time in force must be in the live instrument's supported list, not just in the
            // session.
            if (session.LimitPrice is not > 0 || session.SelectedTimeInForce == null || !instrument.SupportedTimeInForce.Contains(session.SelectedTimeInForce.Value))
                return (exchange, instrument, null, "Enter a valid supported limit price and time in force.");
            if (session.PostOnly && !PostOnlySupported(session))
                return (exchange, instrument, null, "Post Only is not supported for this limit order.");
            order = new SWPlaceLimitOrder { Price = session.LimitPrice.Value, TimeInForce = session.SelectedTimeInForce.Value, PostOnly = session.PostOnly };
        }
        order.SymbolSW = instrument.SymbolSW;
        order.Quantity = quantity;
        order.OrderSide = GetOrderSide(session, instrument);
        // Reduce Only is only sent in one-way mode, because in hedge mode a CLOSE side already
        // reduces the position.
        order.ReduceOnly = !instrument.HedgeMode && session.ReduceOnly;
        // Cross margin is used unless the instrument requires its own margin mode.
        order.MarginMode = instrument.MarginModeRequired ? instrument.MarginMode : MarginMode.CROSS;
        order.AddOrderCreationSource(MITEVEX.WebService.Models.OrderCreationSource.Telegram);
        try
        {
            // Market sizes at the BBO side it would trade against, which is null when no quote has
            // arrived. Limit sizes at its limit price.
            var currentPrice = session.SelectedTicket == TicketType.Market ? (session.SelectedBuySell == BuySell.Buy ? session.Bbo?.Offer : session.Bbo?.Bid) : session.LimitPrice;
            // The sizing helper is given a price, the target value in quote currency and no order
            // book, and may return more than one order.
            var orders = await MITEVEX.Utilities.ExchangeUtils.GetCorrectlySizedOrders(_currencyConverter, instrument, order, () => Task.FromResult(currentPrice),
                async () => (await _currencyConverter.ConvertCurrency(_engineSettingsService.GetUserBaseCurrency(), instrument.QuoteCurrency, session.TargetValueInUserCurrency, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue,
                () => Task.FromResult<OrderBookSnapshot?>(null));
            // An empty list is reported as a failure rather than as success with nothing to place.
            return orders.Count == 0 ? (exchange, instrument, null, "No correctly sized order could be created.") : (exchange, instrument, orders, null);
        }
        catch (Exception e)
        {
            // Sizing exceptions are logged in full, while the user only sees a short failure
            // message.
            await _logger.Error(e);
            return (exchange, instrument, null, "The order could not be sized for this instrument.");
        }
    }
}
