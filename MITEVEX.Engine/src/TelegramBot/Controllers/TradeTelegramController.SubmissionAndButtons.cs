/*
 * Turns a filled-in trade ticket into exchange action and draws the ticket's inline keyboard.
 * Submission takes one of two paths: algo tickets get built parameters, a session algo is
 * instantiated on the exchange key, then created and started; order tickets are placed directly on
 * the exchange. Either path ends in one ShowResultAsync call with success or an error text. The
 * keyboard builders encode short callback values such as "q{index}" and "bidp{index}".
 * TryGetQuantityPreset and TryGetPriceOffset decode these against the trade settings current at
 * click time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.TelegramBot.UI;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;
using Telegram.BotAPI.AvailableMethods;
using Telegram.BotAPI.AvailableTypes;
using Telegram.BotAPI.GettingUpdates;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public sealed partial class TradeTelegramController : BaseTelegramController
    {
        /// <summary>
        /// Dispatches on the selected ticket to the matching parameter builder and drops the second
        /// element of its result. Any ticket other than SmartTWAP or AdaptiveChase yields a null
        /// exchange and null parameters with an error text, which callers treat as failure.
        /// </summary>
        private async Task<(ISWExchange, ExecutionAlgoParameters, string)> BuildAlgoParametersAsync(TradeSession session)
        {
            if (session.SelectedTicket == TicketType.SmartTWAP)
            {
                var (exchange, _, parameters, error) = await BuildSmartTwapParametersAsync(session);
                return (exchange, parameters, error);
            }
            if (session.SelectedTicket == TicketType.AdaptiveChase)
            {
                var (exchange, _, parameters, error) = await BuildAdaptiveChaseParametersAsync(session);
                return (exchange, parameters, error);
            }
            return (null, null, "The selected ticket is unavailable.");
        }

        /// <summary>
        /// The steps run in a fixed order: resolve the algo name, build parameters, instantiate the
        /// algo on the exchange key's UniqueId, create, then start. Each failure reports once and
        /// returns, so Start runs only after a successful Create.
        /// </summary>
        private async Task StartSelectedAlgoAsync(long chatId, TradeSession session)
        {
            var algoName = _tickets.Get(session.SelectedTicket).AlgoName;
            // A ticket with no algo name cannot be instantiated, so it is rejected before any
            // parameters are built.
            if (algoName == null)
            {
                await ShowResultAsync(chatId, session, false, "The selected ticket is unavailable.");
                return;
            }
            var (exchange, parameters, error) = await BuildAlgoParametersAsync(session);
            if (exchange == null || parameters == null)
            {
                await ShowResultAsync(chatId, session, false, error);
                return;
            }
            try
            {
                var (instantiated, algo, _) = await _executionAlgoHelper.InstantiateSessionAlgo(algoName.Value, exchange.SWExchangeInfo.KeyDTO.UniqueId);
                if (!instantiated || algo == null)
                {
                    await ShowResultAsync(chatId, session, false, TicketLabel(session.SelectedTicket) + " could not be created.");
                    return;
                }
                var creation = await algo.Create(parameters, OrderCreationSource.TelegramBot);
                if (!creation.Success)
                {
                    // Prefers the exchange or algo error message and falls back to a generic
                    // label-based text when it is null.
                    await ShowResultAsync(chatId, session, false, creation.ErrorMessage ?? TicketLabel(session.SelectedTicket) + " could not be created.");
                    return;
                }
                await algo.Start();
                await ShowResultAsync(chatId, session, true, null);
            }
            catch (Exception exc)
            {
                await _logger.Error(exc, nameof(StartSelectedAlgoAsync));
                await ShowResultAsync(chatId, session, false, "An unexpected error occurred while starting " + TicketLabel(session.SelectedTicket) + ".");
            }
        }

        private async Task SubmitOrdersAsync(long chatId, TradeSession session)
        {
            // The order builder signals failure with a null exchange or null list; its error text
            // is shown as-is.
            var (exchange, _, orders, error) = await BuildOrdersAsync(session);
            if (exchange == null || orders == null)
            {
                await ShowResultAsync(chatId, session, false, error);
                return;
            }
            try
            {
                // A single order goes through PlaceOrder and is wrapped in a list, so both
                // branches yield a feedback list for the same check.
                var feedback = orders.Count == 1
                    ? new List<SWPlaceOrderFeedback> { await exchange.PlaceOrder(orders[0]) }
                    : await exchange.PlaceBatchOrder(orders);
                // Success needs one feedback per order and every one Successful. Example: three
                // orders sent and two feedbacks back, both Successful, gives no failed item, so
                // the generic "did not accept every order" text is shown.
                var rejection = feedback.Count == orders.Count && feedback.All(x => x.TradeState == TradeState.Success)
                    ? null
                    : (feedback.FirstOrDefault(x => x.TradeState != TradeState.Success)?.ErrorMessage ?? "The exchange did not accept every order.");
                await ShowResultAsync(chatId, session, rejection == null, rejection);
            }
            catch (Exception exc)
            {
                await _logger.Error(exc, nameof(SubmitOrdersAsync));
                await ShowResultAsync(chatId, session, false, "An unexpected error occurred while submitting the order.");
            }
        }

        private string TicketLabel(TicketType ticket) => _tickets.Get(ticket).DisplayName;

        /// <summary>
        /// Maps a ticket to the callback value sent by its button. An unlisted ticket throws, so
        /// every ticket visible in Telegram must appear here or rendering the keyboard fails.
        /// </summary>
        private static string TicketCallbackData(TicketType ticket) => ticket switch
        {
            TicketType.Limit => "limit",
            TicketType.Market => "market",
            TicketType.SmartTWAP => "smarttwap",
            TicketType.AdaptiveChase => "adaptivechase",
            _ => throw new ArgumentOutOfRangeException(nameof(ticket), ticket, null)
        };

        /// <summary>
        /// Assembles rows in a fixed layout. The side row is inserted at index 0 above the ticket
        /// row, so ticket-specific rows start at index 2. Quantity rows take indexes 2 and 3 and
        /// move the insertion point to 4. Execute, back and home rows are appended last.
        /// </summary>
        private List<List<InlineKeyboardButton>> TicketButtons(TradeSession session)
        {
            // The selected ticket's label gets a check-mark prefix; the others are plain.
            var rows = new List<List<InlineKeyboardButton>> { _tickets.VisibleInTelegram.Select(x => new InlineKeyboardButton((x.Ticket == session.SelectedTicket ? "✅ " : string.Empty) + x.DisplayName) { CallbackData = new CallbackQueryCallbackData("trade/ticket", TicketCallbackData(x.Ticket)).ToString() }).ToList() };
            rows.Insert(0, new List<InlineKeyboardButton>
            {
                new InlineKeyboardButton((session.SelectedBuySell == BuySell.Buy ? "🟢 " : string.Empty) + "BUY") { CallbackData = new CallbackQueryCallbackData("trade/side", "buy").ToString() },
                new InlineKeyboardButton((session.SelectedBuySell == BuySell.Sell ? "🔴 " : string.Empty) + "SELL") { CallbackData = new CallbackQueryCallbackData("trade/side", "sell").ToString() }
            });
            // Index just after the side row and the ticket-selector row.
            var insertion = 2;
            if (_tickets.Get(session.SelectedTicket).UsesQuantity)
            {
                rows.Insert(insertion, QuantityEditorButton(session));
                rows.Insert(insertion + 1, QuantityQuickFillButtons(true));
                insertion += 2;
            }
            // The time-in-force row keeps only the three GoodTill kinds the instrument supports,
            // ordered Minutes, VolumeClockTime, Block. The final Where drops that row when none
            // are supported, so no empty keyboard row is sent.
            if (session.SelectedTicket == TicketType.Limit)
            {
                var instrument = session.SelectedInstrument;
                rows.InsertRange(insertion, new List<List<InlineKeyboardButton>>
                {
                    PriceEditorButton(session, instrument),
                    DirectLimitPriceButtons(session),
                    instrument.SupportedTimeInForce.Where(x => x is TimeInForce.GoodTillMinutes or TimeInForce.GoodTillVolumeClockTime or TimeInForce.GoodTillBlock)
                        .OrderBy(x => x switch { TimeInForce.GoodTillMinutes => 0, TimeInForce.GoodTillVolumeClockTime => 1, _ => 2 })
                        .Select(x => new InlineKeyboardButton((session.SelectedTimeInForce == x ? "✓ " : string.Empty) + TicketValueFormatter.FormatTimeInForce(x)) { CallbackData = new CallbackQueryCallbackData("trade/tif", x.ToString()).ToString() }).ToList(),
                    new List<InlineKeyboardButton>{new InlineKeyboardButton((session.ReduceOnly ? "✓ " : string.Empty) + "Reduce Only") { CallbackData = new CallbackQueryCallbackData("trade/flag", "reduce").ToString() }, new InlineKeyboardButton((session.PostOnly ? "✓ " : string.Empty) + "Post Only") { CallbackData = new CallbackQueryCallbackData("trade/flag", "post").ToString() }}
                }.Where(x => x.Count > 0));
            }
            if (session.SelectedTicket == TicketType.Market)
                rows.InsertRange(insertion, new List<List<InlineKeyboardButton>>{new List<InlineKeyboardButton>{new InlineKeyboardButton((session.ReduceOnly ? "✓ " : string.Empty) + "Reduce Only") { CallbackData = new CallbackQueryCallbackData("trade/flag", "reduce").ToString() }}});
            // Fixed duration presets of 5, 30, 60 and 360 minutes, with the label and minute value
            // given separately.
            if (session.SelectedTicket == TicketType.SmartTWAP)
                rows.InsertRange(insertion, new List<List<InlineKeyboardButton>>
                {
                    SmartTwapTimeEditorButton(session),
                    new List<InlineKeyboardButton> { SmartTwapTimeButton("5m", "5"), SmartTwapTimeButton("30m", "30"), SmartTwapTimeButton("1h", "60"), SmartTwapTimeButton("6h", "360") },
                    new List<InlineKeyboardButton>
                    {
                        SmartTwapDeviationButton(session, "Passive", "passive", 0.08m), SmartTwapDeviationButton(session, "Neutral", "neutral", 0.05m), SmartTwapDeviationButton(session, "Aggressive", "aggressive", 0.02m)
                    },
                    new List<InlineKeyboardButton>{new InlineKeyboardButton((session.ReduceOnly ? "✓ " : string.Empty) + "Reduce Only") { CallbackData = new CallbackQueryCallbackData("trade/flag", "reduce").ToString() }}
                });
            // AdaptiveChase flags go through TicketFlagButton with support checks, unlike the
            // other tickets' Reduce Only rows, which are always shown.
            if (session.SelectedTicket == TicketType.AdaptiveChase)
                rows.InsertRange(insertion, new List<List<InlineKeyboardButton>>
                {
                    new List<InlineKeyboardButton>
                    {
                        AdaptiveChaseStrategyButton(session, AggressionLevel.Low), AdaptiveChaseStrategyButton(session, AggressionLevel.Medium), AdaptiveChaseStrategyButton(session, AggressionLevel.High)
                    },
                    new List<InlineKeyboardButton>
                    {
                        TicketFlagButton("Reduce Only", session.ReduceOnly, TicketReduceOnlySupported(session), "reduce"),
                        TicketFlagButton("Post Only", session.PostOnly, TicketPostOnlySupported(session), "post")
                    }
                });
            // The execute button appears only when the ticket is executable and available for this
            // session.
            if (_tickets.Get(session.SelectedTicket).IsExecutable && TicketIsAvailable(session, session.SelectedTicket))
                rows.Add(new List<InlineKeyboardButton>{new InlineKeyboardButton(ActionButtonLabel(session)) { CallbackData = new CallbackQueryCallbackData("trade/execute", "start").ToString() }});
            // Sessions opened from a watchlist carry their own back callback; otherwise back leads
            // to the instrument list.
            rows.Add(new List<InlineKeyboardButton>{!string.IsNullOrWhiteSpace(session.DirectEntryBackCallbackData) ? TelegramUi.BackButton("Watchlist", session.DirectEntryBackCallbackData) : TelegramUi.BackButton("Instruments", new CallbackQueryCallbackData("trade/back", "instruments").ToString())});
            rows.Add(HomeButtonRow);
            return rows;
        }

        /// <summary>
        /// Label shows the target value in the user's base currency from engine settings, not in
        /// the instrument's currency.
        /// </summary>
        private List<InlineKeyboardButton> QuantityEditorButton(TradeSession session)
        {
            var unit = _engineSettingsService.GetUserBaseCurrency();
            return new List<InlineKeyboardButton> { new($"Quantity: {FormatTicketNumber(session.TargetValueInUserCurrency)} {unit}") { CallbackData = new CallbackQueryCallbackData("trade/edit", "quantity").ToString() } };
        }

        private static List<InlineKeyboardButton> PriceEditorButton(TradeSession session, AccountInstrumentDTO instrument) =>
            new List<InlineKeyboardButton> { new($"Price: {FormatTicketNumber(session.LimitPrice)} {instrument.QuoteCurrency}") { CallbackData = new CallbackQueryCallbackData("trade/edit", "price").ToString() } };

        private static List<InlineKeyboardButton> SmartTwapTimeEditorButton(TradeSession session) =>
            new List<InlineKeyboardButton> { new($"Time Span: {FormatTime(session.SmartTwapTimeMinutes)}") { CallbackData = new CallbackQueryCallbackData("trade/edit", "time").ToString() } };

        /// <summary>
        /// The "+" prefix changes only the label, and forceReplace suppresses it. Callback values
        /// stay "q0", "q1"... by preset index, plus "clear" for the CE button when includeClear is
        /// set.
        /// </summary>
        private List<InlineKeyboardButton> QuantityQuickFillButtons(bool includeClear = false, bool forceReplace = false)
        {
            var settings = GetTradeSettings();
            var prefix = !forceReplace && settings.TradeQuickFillAddsToCurrentValue ? "+" : string.Empty;
            var buttons = settings.TradeQuantityPresets.Select((value, index) => QuickValueButton(prefix + FormatPresetNumber(value), $"q{index}")).ToList();
            if (includeClear) buttons.Add(QuickValueButton("CE", "clear"));
            return buttons;
        }

        /// <summary>
        /// A buy ticket quotes from the bid with negative distances; a sell ticket quotes from the
        /// offer with positive ones. Example: Buy with presets [0.1, 0.5] gives "BB", "-0.1…",
        /// "-0.5…" with callbacks "bid", "bidp0", "bidp1".
        /// </summary>
        private List<InlineKeyboardButton> DirectLimitPriceButtons(TradeSession session)
        {
            var bid = session.SelectedBuySell == BuySell.Buy;
            var source = bid ? "bid" : "offer";
            var sign = bid ? "-" : "+";
            var buttons = new List<InlineKeyboardButton> { PriceButton(bid ? "BB" : "BO", source) };
            buttons.AddRange(GetTradeSettings().LimitPriceDistancePresets.Select((value, index) => PriceButton(sign + FormatPercentage(value), $"{source}p{index}")));
            return buttons;
        }

        /// <summary>
        /// Same callback format as DirectLimitPriceButtons, but the caller picks the base label,
        /// source and sign; a direction of zero or less shows "-".
        /// </summary>
        private List<InlineKeyboardButton> PriceEditorButtons(string label, string source, decimal direction)
        {
            var sign = direction > 0 ? "+" : "-";
            var buttons = new List<InlineKeyboardButton> { PriceButton(label, source) };
            buttons.AddRange(GetTradeSettings().LimitPriceDistancePresets.Select((value, index) => PriceButton(sign + FormatPercentage(value), $"{source}p{index}")));
            return buttons;
        }

        /// <summary>
        /// Takes a fresh normalized clone on every call, so preset lists always reflect current
        /// settings rather than those used when a keyboard was drawn.
        /// </summary>
        private TelegramSettingsDTO GetTradeSettings() => TelegramSettingsDTO.NormalizeTradePresets(_telegramSettingsService.GetTelegramSettingsClone());

        /// <summary>
        /// Decodes "bidp{index}" or "offerp{index}" into a signed preset distance. Example: "bidp1"
        /// with presets [0.1, 0.5] parses index 1 after the four-character prefix and yields -0.5;
        /// "offerp0" yields +0.1.
        /// </summary>
        private bool TryGetPriceOffset(string source, out decimal offset)
        {
            offset = 0; var bid = source.StartsWith("bidp", StringComparison.Ordinal); var offer = source.StartsWith("offerp", StringComparison.Ordinal);
            // Plain "bid" or "offer" and any non-numeric suffix return false. The substring start
            // equals the prefix length, 4 or 6.
            if ((!bid && !offer) || !int.TryParse(source.Substring(bid ? 4 : 6), out var index)) return false;
            var presets = GetTradeSettings().LimitPriceDistancePresets;
            // An index from an old keyboard that no longer fits the current preset list is
            // rejected instead of throwing.
            if (index < 0 || index >= presets.Count) return false;
            offset = offer ? presets[index] : -presets[index];
            return true;
        }

        /// <summary>
        /// Decodes "q{index}" into the preset value at that index. Example: "q2" with presets [10,
        /// 50, 100] yields 100. "clear" and out-of-range indexes return false.
        /// </summary>
        private bool TryGetQuantityPreset(string source, out decimal value)
        {
            value = 0; if (!source.StartsWith('q') || !int.TryParse(source[1..], out var index)) return false;
            var presets = GetTradeSettings().TradeQuantityPresets;
            if (index < 0 || index >= presets.Count) return false;
            value = presets[index];
            return true;
        }

        private static InlineKeyboardButton QuickValueButton(string label, string value) => new InlineKeyboardButton(label) { CallbackData = new CallbackQueryCallbackData("trade/lq", value).ToString() };

        private static InlineKeyboardButton PriceButton(string label, string value) => new InlineKeyboardButton(label) { CallbackData = new CallbackQueryCallbackData("trade/lp", value).ToString() };

        private static InlineKeyboardButton SmartTwapTimeButton(string label, string minutes) => new InlineKeyboardButton(label) { CallbackData = new CallbackQueryCallbackData("trade/twtime", minutes).ToString() };

        /// <summary>
        /// Decimal equality ignores scale, so 0.050 still matches 0.05. A deviation matching none
        /// of the three presets leaves every button unchecked.
        /// </summary>
        private static InlineKeyboardButton SmartTwapDeviationButton(TradeSession session, string label, string value, decimal deviation) => new InlineKeyboardButton((session.SmartTwapDeviation == deviation ? "✓ " : string.Empty) + label) { CallbackData = new CallbackQueryCallbackData("trade/twdev", value).ToString() };

        /// <summary>
        /// Both the label and the callback value use the enum member name, so the handler can parse
        /// the callback back with the same names.
        /// </summary>
        private static InlineKeyboardButton AdaptiveChaseStrategyButton(TradeSession session, AggressionLevel strategy) => new InlineKeyboardButton($"{(session.AdaptiveChaseStrategy == strategy ? "✓ " : string.Empty)}{strategy}") { CallbackData = new CallbackQueryCallbackData("trade/acstrategy", strategy.ToString()).ToString() };
    }
}
