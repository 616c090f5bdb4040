/*
 * Runs a Telegram chat flow for trading. The user picks a loaded account, then browses instruments
 * in pages with search and filters, then edits an order ticket by typing its quantity, price or
 * TWAP time as chat messages. Each chat's state is a TradeSession in _sessions, keyed by chat id,
 * and every screen goes through BaseSendOrUpdate with _messageIds. The entry points
 * RunInitCommand, OpenTicketAsync and OpenInstrumentEntryAsync clear any earlier session's BBO
 * subscription before replacing it, so a chat holds one session at a time. HandleMessage takes
 * free text only while a search or ticket input is pending, and CleanUp drops both per-chat
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Telegram.BotAPI.AvailableMethods;
using Telegram.BotAPI.AvailableTypes;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.TelegramBot.Telemetry;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.TelegramBot.UI;

namespace MITEVEX.Engine.TelegramBot.Controllers;

public sealed partial class TradeTelegramController(
    ILogger logger,
    ISubWay subWay,
    ISWFunnel sWFunnel,
    IEngineSettingsService engineSettingsService,
    ITelegramSettingsService telegramSettingsService,
    IFavouriteInstrumentsService favourites,
    ITheCurrencyConverter currencyConverter,
    IExecutionAlgoHelper executionAlgoHelper,
    ITradingDefaultsSettingsService tradingDefaultsSettingsService,
    ICredentialsManager credentialsManager,
    ITradeEntrySessionStore tradeEntrySessionStore,
    IExecutionAlgoManager executionAlgoManager,
    ITelegramUsageTelemetry? usageTelemetry = null)
    : BaseTelegramController(
        logger,
        subWay,
        sWFunnel,
        engineSettingsService,
        telegramSettingsService,
        usageTelemetry)
{
    /// <summary>
    /// Number of instrument buttons per page: page index 2 skips 16 matches and shows up to the
    /// next 8.
    /// </summary>
    private const int PageSize = 8;
    private readonly IFavouriteInstrumentsService _favourites = favourites;
    private readonly ITheCurrencyConverter _currencyConverter = currencyConverter;
    private readonly IExecutionAlgoHelper _executionAlgoHelper = executionAlgoHelper;
    private readonly IExecutionAlgoManager _executionAlgoManager = executionAlgoManager;
    private readonly ITradingDefaultsSettingsService _tradingDefaultsSettingsService = tradingDefaultsSettingsService;
    private readonly ICredentialsManager _credentialsManager = credentialsManager;
    private readonly ITradeEntrySessionStore _tradeEntrySessionStore = tradeEntrySessionStore;
    /// <summary>
    /// Chat id to message id, passed to BaseSendOrUpdate on every screen and removed in CleanUp.
    /// </summary>
    private readonly SWConcDictionary<long, int> _messageIds = new();
    /// <summary>
    /// One live TradeSession per chat; entry points replace it wholesale rather than mutating the
    /// old one.
    /// </summary>
    private readonly SWConcDictionary<long, TradeSession> _sessions = new();
    /// <summary>
    /// Consulted by ShowTicketAsync to decide whether the selected ticket type may be shown in
    /// Telegram.
    /// </summary>
    private readonly TradeTicketCatalog _tickets = new();

    public override async Task RunInitCommand(long chatId)
    {
        var accounts = GetEligibleAccounts();
        // With no eligible account the chat gets only a notice and a home row, and no session is
        // created.
        if (accounts.Count == 0)
        {
            await BaseSendOrUpdate(
                _messageIds,
                chatId,
                "👨‍🚀 *Trade*\n\nNo loaded trading accounts are available.",
                new List<List<InlineKeyboardButton>> { HomeButtonRow });
            return;
        }

        // The old session's BBO subscription is released first, because once the session is
        // replaced it can no longer be reached through _sessions to be cleared.
        if (_sessions.TryGetValue(chatId, out var existingSession))
            await ClearBboSubscriptionAsync(existingSession);

        var session = new TradeSession();
        // Both the add and update paths store the same fresh session, so earlier search text,
        // filters and ticket drafts are discarded.
        _sessions.AddOrUpdate(
            chatId,
            session,
            (_, _) => session);

        // A single account skips the account picker and goes straight to its instrument list.
        if (accounts.Count == 1)
        {
            session.Exchange = accounts[0];
            await ShowInstrumentsAsync(chatId, session);
        }
        else
        {
            await ShowAccountsAsync(chatId, accounts);
        }
    }

    public async Task OpenTicketAsync(long chatId, string apiKeyUniqueId, string symbolSW)
    {
        // Fails if the account key is unknown, resolves to null, or no longer lists the symbol;
        // the existing session is left untouched in that case.
        if (!TryGetAccount(apiKeyUniqueId, out var account) || account == null ||
            !account.TryGetAccountInstrument(symbolSW, out var instrument))
        {
            await BaseSendOrUpdate(
                _messageIds,
                chatId,
                "👨‍🚀 *Trade*\n\nThe selected account or instrument is no longer available.",
                new List<List<InlineKeyboardButton>> { HomeButtonRow });
            return;
        }

        if (_sessions.TryGetValue(chatId, out var existingSession))
            await ClearBboSubscriptionAsync(existingSession);

        // The session starts with both account and instrument set, so the ticket opens directly
        // with no picker screens.
        var session = new TradeSession
        {
            Exchange = account,
            SelectedInstrument = instrument
        };
        _sessions.AddOrUpdate(
            chatId,
            session,
            (_, _) => session);

        await ShowTicketAsync(chatId, session);
    }

    private async Task OpenInstrumentEntryAsync(long chatId, TradeEntry entry)
    {
        // Without both exchange name and site the entry cannot be matched to an account, so
        // nothing is shown and the current session is kept.
        if (entry.ExchangeName is not ExchangeName exchangeName ||
            entry.ExchangeSite is not ExchangeSite site)
            return;

        // An account qualifies only if its exchange name and site both match and it actually lists
        // the entry's symbol.
        var accounts = GetEligibleAccounts()
            .Where(account =>
                account.SWExchangeInfo.KeyDTO.ExchangeName == exchangeName &&
                account.SWExchangeInfo.KeyDTO.Site == site &&
                account.TryGetAccountInstrument(entry.SymbolSW, out _))
            .ToList();

        // No Exchange is set yet; the symbol and back callback are kept so a later account choice
        // can open the ticket for this instrument.
        var session = new TradeSession
        {
            DirectInstrumentSymbolSW = entry.SymbolSW,
            DirectEntryBackCallbackData = entry.BackCallbackData
        };

        if (_sessions.TryGetValue(chatId, out var existingSession))
            await ClearBboSubscriptionAsync(existingSession);

        _sessions.AddOrUpdate(
            chatId,
            session,
            (_, _) => session);

        // Zero matches show a notice, one match opens the ticket immediately, and several matches
        // show the account picker.
        if (accounts.Count == 0)
        {
            await ShowNoDirectEntryAccountAsync(chatId, session);
        }
        else if (accounts.Count == 1)
        {
            await OpenDirectInstrumentTicketAsync(chatId, session, accounts[0]);
        }
        else
        {
            await ShowAccountsAsync(chatId, accounts);
        }
    }

    public override async Task<bool> HandleMessage(Message message)
    {
        // Chats with no trade session are reported as unhandled.
        if (!_sessions.TryGetValue(message.Chat.Id, out var session))
            return false;

        // Search mode takes any text, even empty, as the new filter and returns to the instrument
        // list.
        if (session.WaitingForSearch)
        {
            _usageTelemetry?.RecordInteraction("trade.search.submit");
            session.Search = message.Text?.Trim() ?? string.Empty;
            // The page is reset because the old page index may not exist in the new result set.
            session.Page = 0;
            session.WaitingForSearch = false;
            await ShowInstrumentsAsync(message.Chat.Id, session);
            // The user's typed message is deleted after the list is redrawn, keeping the chat to
            // the bot's single screen.
            await SWTelegramBot.StaticDeleteMessageAsync(message.Chat.Id, message.MessageId);
            return true;
        }

        // Without a pending ticket input, ordinary chat text is not consumed.
        if (session.PendingInput == TicketInput.None)
            return false;

        // The input kind is captured before PendingInput is cleared below, because the parsed
        // value is routed on it.
        var input = session.PendingInput;
        _usageTelemetry?.RecordInteraction(input == TicketInput.QuantityValue ? "trade.input.quantity.submit" : input == TicketInput.Price ? "trade.input.price.submit" : "trade.input.time.submit");
        // Clearing before parsing means bad text also ends input mode, and the ticket is simply
        // redrawn unchanged.
        session.PendingInput = TicketInput.None;
        // Invariant culture with NumberStyles.Number accepts "1,000.5" as 1000.5; text such as
        // "abc", "0" or "-3" fails this check, so no field changes.
        if (decimal.TryParse(message.Text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) &&
            value > 0m)
        {
            if (input == TicketInput.QuantityValue)
            {
                session.TargetValueInUserCurrency = value;
                session.MarkDraftChanged();
                await RecalculateTicketQuantityAsync(session, useBboWhenNoPrice: true);
            }
            else if (input == TicketInput.Price)
            {
                // The price is snapped to the instrument's step toward zero before storing, then
                // quantity is recalculated from it without falling back to the BBO.
                session.LimitPrice = InstrumentHelper.RoundPriceStepSizeTowardsZero(session.SelectedInstrument!, value);
                session.MarkDraftChanged();
                await RecalculateTicketQuantityAsync(session, useBboWhenNoPrice: false);
            }
            else if (value >= 5m)
            {
                session.SmartTwapTimeMinutes = value;
                session.MarkDraftChanged();
            }
        }

        // The ticket is redrawn whether or not the value was accepted.
        await ShowTicketAsync(message.Chat.Id, session);
        await SWTelegramBot.StaticDeleteMessageAsync(message.Chat.Id, message.MessageId);
        return true;
    }

    public override async Task CleanUp(long chatId)
    {
        // Removing the session also releases its BBO subscription.
        if (_sessions.TryRemove(chatId, out var session))
            await ClearBboSubscriptionAsync(session);
        _messageIds.TryRemove(chatId, out _);
    }

    private Task ShowAccountsAsync(long chatId, List<ISWExchange> accounts)
    {
        // The indexer requires a session for this chat; every caller stores one before getting
        // here.
        var session = _sessions[chatId];
        // Old tokens are dropped, so buttons from an earlier picker no longer resolve to an
        // account.
        session.AccountSelectionTokens.Clear();

        var buttons = accounts.Select(account =>
        {
            // Each button carries a random token instead of the account's unique id, and the
            // session maps the token back to that id.
            var token = Guid.NewGuid().ToString("N");
            session.AccountSelectionTokens[token] = account.SWExchangeInfo.KeyDTO.UniqueId;
            var label = AccountButtonLabel(account.SWExchangeInfo.KeyDTO.ExchangeName.ToString(), account.SWExchangeInfo.KeyDTO.AccountName);
            return new List<InlineKeyboardButton>
            {
                new(label)
                {
                    CallbackData = new CallbackQueryCallbackData("trade/a", token).ToString()
                }
            };
        }).ToList();
        buttons.Add(HomeButtonRow);

        return BaseSendOrUpdate(
            _messageIds,
            chatId,
            "👨‍🚀 *Trade*\n\nSelect an account:",
            buttons);
    }

    private async Task OpenDirectInstrumentTicketAsync(
        long chatId,
        TradeSession session,
        ISWExchange account)
    {
        // The account list may have changed since the entry was filtered, so the symbol is checked
        // again on the chosen account.
        if (string.IsNullOrEmpty(session.DirectInstrumentSymbolSW) ||
            !account.TryGetAccountInstrument(session.DirectInstrumentSymbolSW, out var instrument))
        {
            await ShowNoDirectEntryAccountAsync(chatId, session);
            return;
        }

        // Any subscription for the previous account or instrument is cleared before the session
        // switches to the new one.
        await ClearBboSubscriptionAsync(session);
        session.Exchange = account;
        session.SelectedInstrument = instrument;
        // Ticket fields are reset so a draft built for another instrument is not reused.
        session.ResetTicket();
        await ShowTicketAsync(chatId, session);
    }

    private Task ShowNoDirectEntryAccountAsync(long chatId, TradeSession session)
    {
        var buttons = new List<List<InlineKeyboardButton>>();
        // The back button appears only when the caller supplied a callback to return to.
        if (!string.IsNullOrWhiteSpace(session.DirectEntryBackCallbackData))
        {
            buttons.Add(new List<InlineKeyboardButton>
            {
                TelegramUi.BackButton("Watchlist", session.DirectEntryBackCallbackData)
            });
        }

        buttons.Add(HomeButtonRow);
        return BaseSendOrUpdate(
            _messageIds,
            chatId,
            "👨‍🚀 *Trade*\n\nNo loaded trading accounts are available for this instrument.",
            buttons);
    }

    private Task ShowInstrumentsAsync(long chatId, TradeSession session)
    {
        // A missing or no longer eligible account restarts the flow, which builds a new session.
        if (session.Exchange is null || !IsEligibleAccount(session.Exchange))
            return RunInitCommand(chatId);

        var filtered = GetFilteredInstruments(session);
        var pageCount = PageCount(filtered.Count);
        // Clamps the page when filters shrink the result set, for example from page index 3 to the
        // last page when only two pages remain.
        session.Page = Math.Min(session.Page, pageCount - 1);

        List<List<InlineKeyboardButton>> buttons =
        [
            new()
            {
                new InlineKeyboardButton("Search" + (string.IsNullOrEmpty(session.Search) ? string.Empty : $": {session.Search}"))
                {
                    CallbackData = new CallbackQueryCallbackData("trade/search", "start").ToString()
                }
            },
            new()
            {
                KindButton("All", InstrumentFilter.All, session),
                KindButton("Perps", InstrumentFilter.Perps, session),
                KindButton("Spot", InstrumentFilter.Spot, session),
                KindButton("Futures", InstrumentFilter.Futures, session)
            },
            new()
            {
                ToggleButton("Favourites", session.FavouritesOnly, "fav"),
                ToggleButton("USDT", session.USDT, "usdt"),
                ToggleButton("USDC", session.USDC, "usdc"),
                ToggleButton("Other", session.Other, "other")
            }
        ];

        // Only the current page's slice is turned into buttons, and each carries the symbol as its
        // callback payload.
        foreach (var instrument in filtered.Skip(session.Page * PageSize).Take(PageSize))
        {
            var favourite = _favourites.IsFavourite(instrument) ? "⭐ " : string.Empty;
            buttons.Add(new List<InlineKeyboardButton>
            {
                new(favourite + TelegramInstrumentFormatter.Format(instrument))
                {
                    CallbackData = new CallbackQueryCallbackData("trade/i", instrument.SymbolSW).ToString()
                }
            });
        }

        // The pager uses payloads "p", "n" and "x" for previous, next and the page label.
        buttons.Add(
        [
            new InlineKeyboardButton("‹ Prev")
            {
                CallbackData = new CallbackQueryCallbackData("trade/p", "p").ToString()
            },
            new InlineKeyboardButton($"Page {session.Page + 1} of {pageCount}")
            {
                CallbackData = new CallbackQueryCallbackData("trade/p", "x").ToString()
            },
            new InlineKeyboardButton("Next ›")
            {
                CallbackData = new CallbackQueryCallbackData("trade/p", "n").ToString()
            }
        ]);
        buttons.Add([InstrumentBackButton()]);
        buttons.Add(HomeButtonRow);

        var account = session.Exchange.SWExchangeInfo.KeyDTO;
        // The empty-result text replaces the prompt, so the filter buttons stay visible and can be
        // loosened.
        var body = filtered.Count == 0 ?
            "No instruments match these filters." :
            "Select an instrument:";

        return BaseSendOrUpdate(
            _messageIds,
            chatId,
            $"👨‍🚀 *Trade*\n{TelegramHelper.EscapeDynamicText(session.Exchange.SWExchangeInfo.KeyDTO.ExchangeName.ToString())} · {TelegramHelper.EscapeDynamicText(account.AccountName)}\n\n{body}",
            buttons);
    }

    private async Task ShowTicketAsync(long chatId, TradeSession session)
    {
        // The same eligibility guard as the instrument list restarts the flow if the account has
        // gone away.
        if (session.Exchange is null || !IsEligibleAccount(session.Exchange))
        {
            await RunInitCommand(chatId);
            return;
        }

        // A ticket type that is hidden or unavailable for this session falls back to Limit, and
        // the draft is marked changed.
        if (!_tickets.IsVisibleInTelegram(session.SelectedTicket) || !TicketIsAvailable(session, session.SelectedTicket))
        {
            SelectTicket(session, TicketType.Limit);
            session.MarkDraftChanged();
        }

        // Every redraw collapses the ticket-type selector.
        session.TicketSelectorExpanded = false;
        var instrument = session.SelectedInstrument!;
        // The BBO subscription is ensured before the limit defaults are applied.
        await EnsureBboSubscriptionAsync(session);
        EnsureLimitDefaults(session);

        var accountName = session.Exchange.SWExchangeInfo.KeyDTO.AccountName;
        var userCurrency = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
        var quantity = FormatTicketNumber(session.LimitQuantity);
        var targetValue = FormatTicketCurrency(session.TargetValueInUserCurrency, userCurrency);

        // Market, SmartTWAP and AdaptiveChase have their own layouts; every other type, including
        // Limit, uses the price, TIF and post-only layout.
        var body = session.SelectedTicket switch
        {
            TicketType.Market =>
                "`Quantity    : " + quantity + " " + TelegramHelper.EscapeCodeText(instrument.GetDefaultQuantityCurrency()) + Environment.NewLine +
                "Value       : " + targetValue + Environment.NewLine +
                "Reduce Only : " + session.ReduceOnly + "`",
            TicketType.SmartTWAP =>
                "`Quantity    : " + quantity + " " + TelegramHelper.EscapeCodeText(instrument.GetDefaultQuantityCurrency()) + Environment.NewLine +
                "Value       : " + targetValue + Environment.NewLine +
                "Total Time  : " + FormatTime(session.SmartTwapTimeMinutes) + Environment.NewLine +
                "Deviation   : " + FormatPercentage(session.SmartTwapDeviation) + Environment.NewLine +
                "Reduce Only : " + session.ReduceOnly + "`",
            TicketType.AdaptiveChase =>
                "`Quantity    : " + quantity + " " + TelegramHelper.EscapeCodeText(instrument.GetDefaultQuantityCurrency()) + Environment.NewLine +
                "Value       : " + targetValue + Environment.NewLine +
                "Strategy    : " + session.AdaptiveChaseStrategy + Environment.NewLine +
                "Reduce Only : " + session.ReduceOnly + Environment.NewLine +
                "Post Only   : " + session.PostOnly + "`",
            _ =>
                "`Quantity    : " + quantity + " " + TelegramHelper.EscapeCodeText(instrument.GetDefaultQuantityCurrency()) + Environment.NewLine +
                "Value       : " + targetValue + Environment.NewLine +
                "Price       : " + FormatTicketNumber(session.LimitPrice) + " " + TelegramHelper.EscapeCodeText(instrument.QuoteCurrency) + Environment.NewLine +
                "TIF         : " + (session.SelectedTimeInForce?.ToString() ?? "—") + Environment.NewLine +
                "Post Only   : " + session.PostOnly + Environment.NewLine +
                "Reduce Only : " + session.ReduceOnly + "`"
        };

        // Account names come from outside the bot, so they are escaped before being inserted into
        // the markdown.
        var text =
            $"{GetHeaderText("👨‍🚀 Trade")}{Environment.NewLine}{TelegramInstrumentFormatter.FormatMarkdown(instrument)} · {TelegramHelper.EscapeDynamicText(accountName)}{Environment.NewLine}{Environment.NewLine}{body}";

        await BaseSendOrUpdate(_messageIds, chatId, text, TicketButtons(session));
    }

    private Task ShowQuantityEditorAsync(long chatId, TradeSession session)
    {
        var userCurrency = _engineSettingsService.GetUserBaseCurrency();
        // When no value has been entered, the current-value line is left out.
        var current = session.TargetValueInUserCurrency is null ?
            string.Empty :
            $"`Current quantity: {FormatTicketNumber(session.TargetValueInUserCurrency)} {TelegramHelper.EscapeCodeText(userCurrency)}`{Environment.NewLine}{Environment.NewLine}";
        var text = $"{EditorHeader(session)}{Environment.NewLine}{Environment.NewLine}{current}Enter Order Quantity in {TelegramHelper.EscapeDynamicText(userCurrency)}";
        // Cancel sends "trade/input" with "cancel" instead of waiting for typed text.
        return BaseSendOrUpdate(_messageIds, chatId, text, [
            QuantityQuickFillButtons(forceReplace: true),
            new()
            {
                new InlineKeyboardButton("Cancel")
                {
                    CallbackData = new CallbackQueryCallbackData("trade/input", "cancel").ToString()
                }
            }
        ]);
    }

    private Task ShowPriceEditorAsync(long chatId, TradeSession session)
    {
        // The editor assumes an instrument is already selected on the session.
        var instrument = session.SelectedInstrument!;
        var current = session.LimitPrice is null ?
            string.Empty :
            $"{Environment.NewLine}{Environment.NewLine}`Current price: {FormatTicketNumber(session.LimitPrice)} {TelegramHelper.EscapeCodeText(instrument.QuoteCurrency)}`";
        // The BBO block comes first so the user can base the typed price on the current market.
        var text = $"{EditorHeader(session)}{Environment.NewLine}{Environment.NewLine}{FormatBboInfo(session.Bbo)}{current}{Environment.NewLine}{Environment.NewLine}Enter Order Price in {TelegramHelper.EscapeDynamicText(instrument.QuoteCurrency)}";
        // The two rows differ only by label, side name and a sign of 1 for offer and -1 for bid.
        return BaseSendOrUpdate(_messageIds, chatId, text, [
            PriceEditorButtons("BO", "offer", 1m),
            PriceEditorButtons("BB", "bid", -1m),
            new()
            {
                new InlineKeyboardButton("Cancel")
                {
                    CallbackData = new CallbackQueryCallbackData("trade/input", "cancel").ToString()
                }
            }
        ]);
    }

    private string EditorHeader(TradeSession session)
    {
        // Both the instrument and the Exchange must already be set, because the null-forgiving
        // operators here do not check them.
        var instrument = session.SelectedInstrument!;
        var account = session.Exchange!.SWExchangeInfo.KeyDTO.AccountName;
        return $"{GetHeaderText("👨‍🚀 Trade")}{Environment.NewLine}{TelegramInstrumentFormatter.FormatMarkdown(instrument)} · {TelegramHelper.EscapeDynamicText(account)}";
    }

    private static string FormatBboInfo(BBODTO? bbo)
    {
        // A zero or negative side counts as missing, the same as having no BBO at all.
        var offer = bbo is { Offer: > 0m } ? bbo.Offer : (decimal?)null;
        var bid = bbo is { Bid: > 0m } ? bbo.Bid : (decimal?)null;
        // If either side is missing, the spread line is left out and the missing side is passed as
        // null to FormatTicketNumber.
        if (offer is null || bid is null)
            return $"`Best Offer : {FormatTicketNumber(offer)}{Environment.NewLine}Best Bid   : {FormatTicketNumber(bid)}`";

        var spread = offer.Value - bid.Value;
        var mid = (offer.Value + bid.Value) / 2m;
        // The spread is in basis points of the mid: offer 101 and bid 99 give spread 2 and mid
        // 100, so 2 / 100 × 10000 = 200 bps.
        var spreadBps = mid > 0m ? spread / mid * 10_000m : (decimal?)null;
        return $"`Best Offer : {FormatTicketNumber(offer)}{Environment.NewLine}Spread     : {FormatTicketNumber(spread)} ({TelegramUtils.FormatValue(spreadBps, TelegramFormatting.TwoDecimals)} bps){Environment.NewLine}Best Bid   : {FormatTicketNumber(bid)}`";
    }
}
