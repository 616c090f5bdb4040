/*
 * Routes Telegram inline-button presses for the trade flow to handlers that change the chat's
 * trade session and redraw the bot's message. The route is picked from the callback path and its
 * data value. "trade/direct" is handled first and binds the pressed message to the chat. Every
 * later branch only runs if the press came from the chat's tracked message and the chat has a
 * session. Draft edits call MarkDraftChanged before redrawing, and placing an order checks the
 * ticket and revision saved when the confirmation screen opened.
 */
using System;
using System.Threading.Tasks;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using Telegram.BotAPI.AvailableTypes;
using Telegram.BotAPI.GettingUpdates;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public sealed partial class TradeTelegramController : BaseTelegramController
    {
        public override async Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data)
        {
            // A callback with no attached message or chat has nothing to update, so it is ignored.
            if (update.Message?.Chat is not { } chat)
                return;
            var chatId = chat.Id;

            // A direct-entry press is handled before the tracked-message check below, because it
            // can come from a message the chat is not yet bound to.
            if (path == "trade/direct")
            {
                // The callback data is a token for a stored entry; if no entry is found for it,
                // the press is dropped.
                if (!_tradeEntrySessionStore.TryTake(data.Data, out var entry))
                    return;

                // Makes the pressed message the chat's tracked message, so its later button
                // presses pass the message-id check below.
                _messageIds.AddOrUpdate(chatId, update.Message.MessageId, (_, _) => update.Message.MessageId);
                // An entry that already names an account goes straight to the order ticket;
                // otherwise the user still has to choose where to trade the instrument.
                if (!string.IsNullOrEmpty(entry.ApiKeyUniqueId))
                    await OpenTicketAsync(chatId, entry.ApiKeyUniqueId, entry.SymbolSW).ConfigureAwait(false);
                else
                    await OpenInstrumentEntryAsync(chatId, entry).ConfigureAwait(false);
                return;
            }

            // Presses on any message other than the tracked one are ignored, so buttons on older
            // messages cannot change the current session.
            if (!_messageIds.TryGetValue(chatId, out var storedMessageId) || storedMessageId != update.Message.MessageId)
                return;
            if (!_sessions.TryGetValue(chatId, out var session))
                return;
            // If the chosen account is no longer eligible, the whole flow restarts rather than
            // acting on that account.
            if (session.Exchange != null && !IsEligibleAccount(session.Exchange))
            {
                await RunInitCommand(chatId).ConfigureAwait(false);
                return;
            }
            // A selected ticket the exchange no longer offers is replaced by Limit, and the draft
            // is marked changed so any open confirmation stops being current.
            if (session.Exchange != null && !TicketIsAvailable(session, session.SelectedTicket))
            {
                SelectTicket(session, MITEVEX.Engine.TelegramBot.Trade.TicketType.Limit);
                session.MarkDraftChanged();
            }

            if (path == "trade/back" && data.Data == "accounts")
            {
                var accounts = GetEligibleAccounts();
                // With one or no eligible accounts there is no list to go back to, so the press
                // does nothing.
                if (accounts.Count > 1)
                {
                    session.Exchange = null;
                    session.SelectedInstrument = null;
                    session.Page = 0;
                    session.WaitingForSearch = false;
                    await ClearBboSubscriptionAsync(session).ConfigureAwait(false);
                    await ShowAccountsAsync(chatId, accounts).ConfigureAwait(false);
                }
                return;
            }
            // Going back to instruments needs an exchange; without one, no branch matches and the
            // press is ignored.
            if (path == "trade/back" && data.Data == "instruments" && session.Exchange != null)
            {
                session.SelectedInstrument = null;
                await ClearBboSubscriptionAsync(session).ConfigureAwait(false);
                await ShowInstrumentsAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            if (path == "trade/input" && data.Data == "cancel")
            {
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.None;
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            if (path == "trade/edit" && data.Data == "quantity")
            {
                // PendingInput records which field the user is being asked to type, here the
                // quantity value; the quick-fill branch below checks it.
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.QuantityValue;
                await ShowQuantityEditorAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            if (path == "trade/edit" && data.Data == "price" && session.SelectedTicket == MITEVEX.Engine.TelegramBot.Trade.TicketType.Limit)
            {
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.Price;
                await ShowPriceEditorAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            // Both the edit and input paths open the same time editor, and only for a SmartTWAP
            // ticket.
            if (path == "trade/edit" && data.Data == "time" && session.SelectedTicket == MITEVEX.Engine.TelegramBot.Trade.TicketType.SmartTWAP)
            {
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.SmartTwapTime;
                await ShowSmartTwapTimeEditorAsync(chatId).ConfigureAwait(false);
                return;
            }
            if (path == "trade/input" && data.Data == "time" && session.SelectedTicket == MITEVEX.Engine.TelegramBot.Trade.TicketType.SmartTWAP)
            {
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.SmartTwapTime;
                await ShowSmartTwapTimeEditorAsync(chatId).ConfigureAwait(false);
                return;
            }
            if (path == "trade/execute")
            {
                if (!TicketIsAvailable(session, session.SelectedTicket))
                {
                    await ShowResultAsync(chatId, session, false, "This ticket is no longer supported on this exchange.").ConfigureAwait(false);
                    return;
                }

                // Validation runs before the executable check, so a failure reason can be shown;
                // when there is none, a generic message is used.
                var (isValid, invalidReason) = await TryValidateDraftAsync(session).ConfigureAwait(false);
                if (!_tickets.Get(session.SelectedTicket).IsExecutable || !isValid)
                {
                    await ShowResultAsync(chatId, session, false, invalidReason ?? "This ticket cannot be executed yet.").ConfigureAwait(false);
                    return;
                }
                // Saves which ticket and which draft revision the confirmation screen shows;
                // "place" compares both against the live session.
                session.ConfirmationTicket = session.SelectedTicket;
                session.ConfirmationRevision = session.DraftRevision;
                await ShowConfirmationAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            if (path == "trade/confirm" && data.Data == "cancel")
            {
                session.ConfirmationTicket = null;
                session.ConfirmationRevision = null;
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            if (path == "trade/confirm" && data.Data == "place")
            {
                // Placing is refused if the ticket became unavailable or non-executable, or if the
                // ticket or draft changed after the confirmation screen opened.
                if (!TicketIsAvailable(session, session.SelectedTicket) ||
                    !_tickets.Get(session.SelectedTicket).IsExecutable ||
                    session.ConfirmationTicket != session.SelectedTicket ||
                    session.ConfirmationRevision != session.DraftRevision)
                {
                    await ShowResultAsync(chatId, session, false, "This confirmation is no longer current.").ConfigureAwait(false);
                    return;
                }
                
                // Tickets with an algo name start that algo; the rest submit orders directly.
                if (_tickets.Get(session.SelectedTicket).AlgoName is not null)
                    await StartSelectedAlgoAsync(chatId, session).ConfigureAwait(false);
                else
                    await SubmitOrdersAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            if (path == "trade/result" && data.Data == "ticket")
            {
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/ticket")
            {
                // An "algo:" value whose name parses to an execution algo that the session cannot
                // use is refused with a toast naming the exchange.
                if (data.Data.StartsWith("algo:", StringComparison.OrdinalIgnoreCase)
                    && Enum.TryParse<MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName>(data.Data["algo:".Length..], out var callbackAlgo)
                    && !AlgoTicketIsAvailable(session, callbackAlgo))
                {
                    SWTelegramBot.SetCallbackToast(update.Id, $"This ticket is not supported on {session.Exchange!.SWExchangeInfo.KeyDTO.ExchangeName}.");
                    return;
                }
                // Maps the four ticket keywords to a ticket type; any other value, such as "more",
                // "less" or an "algo:" value, gives null.
                var selectedTicket = data.Data switch
                {
                    "limit" => (MITEVEX.Engine.TelegramBot.Trade.TicketType?)MITEVEX.Engine.TelegramBot.Trade.TicketType.Limit,
                    "market" => MITEVEX.Engine.TelegramBot.Trade.TicketType.Market,
                    "smarttwap" => MITEVEX.Engine.TelegramBot.Trade.TicketType.SmartTWAP,
                    "adaptivechase" => MITEVEX.Engine.TelegramBot.Trade.TicketType.AdaptiveChase,
                    _ => null
                };
                if (selectedTicket is { } selected &&
                    (!_tickets.IsVisibleInTelegram(selected) || !TicketIsAvailable(session, selected)))
                {
                    SWTelegramBot.SetCallbackToast(update.Id, $"This ticket is not supported on {session.Exchange!.SWExchangeInfo.KeyDTO.ExchangeName}.");
                    return;
                }
                // Picking the ticket already selected changes nothing. A null value never equals
                // the selected ticket, so the other values go on to the switch.
                if (selectedTicket == session.SelectedTicket)
                    return;
                switch (data.Data)
                {
                    case "more":
                    // Both values only act when the selector is expanded: they collapse it and
                    // redraw. When it is already collapsed they do nothing.
                    case "less": if (!session.TicketSelectorExpanded) return; session.TicketSelectorExpanded = false; await ShowTicketAsync(chatId, session).ConfigureAwait(false); return;
                    case "limit": SelectTicket(session, MITEVEX.Engine.TelegramBot.Trade.TicketType.Limit); break;
                    case "market": SelectTicket(session, MITEVEX.Engine.TelegramBot.Trade.TicketType.Market); break;
                    case "smarttwap": SelectTicket(session, MITEVEX.Engine.TelegramBot.Trade.TicketType.SmartTWAP); break;
                    case "adaptivechase": SelectTicket(session, MITEVEX.Engine.TelegramBot.Trade.TicketType.AdaptiveChase); break;
                    // Values that are not ticket keywords, including an "algo:" value that passed
                    // the check above, leave the session unchanged.
                    default: return;
                }
                session.MarkDraftChanged();
                // Quantity is recalculated only for executable tickets, passing whether that
                // ticket prices its quantity from the best bid/offer.
                if (_tickets.Get(session.SelectedTicket).IsExecutable)
                    await RecalculateTicketQuantityAsync(session, _tickets.Get(session.SelectedTicket).UsesBboForQuantity).ConfigureAwait(false);
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/side" && (data.Data == "buy" || data.Data == "sell"))
            {
                var selectedSide = data.Data == "buy" ? BuySell.Buy : BuySell.Sell;
                // Pressing the side already selected is a no-op, so the draft revision does not
                // change.
                if (session.SelectedBuySell == selectedSide) return;
                session.SelectedBuySell = selectedSide;
                session.MarkDraftChanged();
                await RecalculateTicketQuantityAsync(session, _tickets.Get(session.SelectedTicket).UsesBboForQuantity).ConfigureAwait(false);
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/lq" && _tickets.Get(session.SelectedTicket).UsesQuantity && data.Data == "clear")
            {
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.None;
                // Clearing drops both the target value and the limit quantity, leaving the ticket
                // with no size.
                session.TargetValueInUserCurrency = null;
                session.LimitQuantity = null;
                session.MarkDraftChanged();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            // The data is either a preset key or an invariant-culture number, and only positive
            // amounts are accepted; "0" or "-5" fall through with no effect.
            if (path == "trade/lq" && _tickets.Get(session.SelectedTicket).UsesQuantity &&
                (TryGetQuantityPreset(data.Data, out var iniQuantity) || decimal.TryParse(data.Data, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out iniQuantity)) &&
                iniQuantity > 0)
            {
                var replaceQuantity = session.PendingInput == MITEVEX.Engine.TelegramBot.Trade.TicketInput.QuantityValue;
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.None;
                var settings = GetTradeSettings();
                // The amount replaces the target when the quantity editor was open or the add
                // setting is off; otherwise it adds. With a target of 100, pressing 50 gives 150
                // when adding, or 50 with the editor open.
                session.TargetValueInUserCurrency = replaceQuantity || !settings.TradeQuickFillAddsToCurrentValue
                    ? iniQuantity
                    : (session.TargetValueInUserCurrency ?? decimal.Zero) + iniQuantity;
                session.MarkDraftChanged();
                // True asks the recalculation to use the best bid/offer for the new target value.
                await RecalculateTicketQuantityAsync(session, true).ConfigureAwait(false);
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/lp" && session.SelectedTicket == MITEVEX.Engine.TelegramBot.Trade.TicketType.Limit)
            {
                // The limit price is taken from live bid/offer data chosen by the data value; if
                // none is available, only a toast is shown and the draft is unchanged.
                var bboPriceSet = await SetLimitPriceFromBboAsync(session, data.Data).ConfigureAwait(false);
                if (!bboPriceSet)
                {
                    SWTelegramBot.SetCallbackToast(update.Id, "Live best bid/offer pricing is unavailable.");
                    return;
                }
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.None;
                session.MarkDraftChanged();
                // False keeps the quantity recalculation from using the best bid/offer, since the
                // limit price was just set.
                await RecalculateTicketQuantityAsync(session, false).ConfigureAwait(false);
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            // Durations under five minutes are rejected: "3" does nothing, while "15" sets fifteen
            // minutes.
            if (path == "trade/twtime" && decimal.TryParse(data.Data, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var minutes) && minutes >= 5)
            {
                session.PendingInput = MITEVEX.Engine.TelegramBot.Trade.TicketInput.None;
                session.SmartTwapTimeMinutes = minutes;
                session.MarkDraftChanged();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/twdev" && data.Data is "aggressive" or "neutral" or "passive")
            {
                // Each deviation label maps to a fixed fraction: aggressive 0.02, neutral 0.05,
                // passive 0.08.
                var deviation = data.Data switch
                {
                    "aggressive" => 0.02m,
                    "neutral" => 0.05m,
                    _ => 0.08m
                };
                if (session.SmartTwapDeviation == deviation)
                    return;
                session.SmartTwapDeviation = deviation;
                session.MarkDraftChanged();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            // The name is parsed without regard to case, and only these three levels are accepted,
            // so other enum values and numeric strings that parse are rejected.
            if (path == "trade/acstrategy" && Enum.TryParse<AggressionLevel>(data.Data, true, out var adaptiveAggression)
                && adaptiveAggression is AggressionLevel.Aggressive or AggressionLevel.Neutral or AggressionLevel.Passive)
            {
                if (session.AdaptiveChaseStrategy == adaptiveAggression)
                    return;
                session.AdaptiveChaseStrategy = adaptiveAggression;
                session.MarkDraftChanged();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            // A time in force is accepted only if the selected instrument lists it as supported.
            if (path == "trade/tif" && session.SelectedInstrument is not null &&
                Enum.TryParse<MITEVEX.Models.EngineModels.TimeInForce>(data.Data, out var timeInForce) &&
                session.SelectedInstrument.SupportedTimeInForce.Contains(timeInForce))
            {
                if (session.SelectedTimeInForce == timeInForce) return;
                session.SelectedTimeInForce = timeInForce;
                // A new time in force can rule out post-only or reduce-only, so those flags are
                // cleared to keep the draft valid.
                if (!PostOnlySupported(session)) session.PostOnly = false;
                if (!TicketReduceOnlySupported(session)) session.ReduceOnly = false;
                session.MarkDraftChanged();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            if (path == "trade/flag" && data.Data == "post")
            {
                if (!TicketPostOnlySupported(session))
                {
                    SWTelegramBot.SetCallbackToast(update.Id, "Post Only is not supported for this ticket.");
                    return;
                }
                session.PostOnly = !session.PostOnly;
                session.MarkDraftChanged();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }
            // Unlike post-only, an unsupported reduce-only press is ignored without a toast.
            if (path == "trade/flag" && data.Data == "reduce" && TicketReduceOnlySupported(session))
            {
                session.ReduceOnly = !session.ReduceOnly;
                session.MarkDraftChanged();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            // The data is a short token that maps to an account id; the token table is cleared
            // after use so older account buttons stop resolving.
            if (path == "trade/a" && session.AccountSelectionTokens.TryGetValue(data.Data, out var uniqueId) && TryGetAccount(uniqueId, out var selectedAccount))
            {
                session.AccountSelectionTokens.Clear();
                // A pending direct-entry symbol skips the instrument list and opens that
                // instrument on the chosen account.
                if (!string.IsNullOrEmpty(session.DirectInstrumentSymbolSW))
                {
                    await OpenDirectInstrumentTicketAsync(chatId, session, selectedAccount).ConfigureAwait(false);
                }
                else
                {
                    session.Exchange = selectedAccount;
                    session.Page = 0;
                    session.SelectedInstrument = null;
                    await ShowInstrumentsAsync(chatId, session).ConfigureAwait(false);
                }
                return;
            }

            if (path == "trade/i" && session.Exchange is not null && session.Exchange.TryGetAccountInstrument(data.Data, out var account))
            {
                // The live bid/offer subscription for the old instrument is cleared before
                // switching, and the ticket is reset for the new instrument.
                await ClearBboSubscriptionAsync(session).ConfigureAwait(false);
                session.SelectedInstrument = account;
                session.ResetTicket();
                await ShowTicketAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            // Filter names are parsed without regard to case; choosing the current filter does
            // nothing, and a new one returns to the first page.
            if (path == "trade/k" && Enum.TryParse<MITEVEX.Engine.TelegramBot.Trade.InstrumentFilter>(data.Data, true, out var filter))
            {
                if (session.Kind == filter) return;
                session.Kind = filter;
                session.Page = 0;
                await ShowInstrumentsAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/f")
            {
                switch (data.Data)
                {
                    // Each value toggles one filter flag. An unknown value changes no flag but
                    // still resets the page and redraws the list.
                    case "fav": session.FavouritesOnly = !session.FavouritesOnly; break;
                    case "usdt": session.USDT = !session.USDT; break;
                    case "usdc": session.USDC = !session.USDC; break;
                    case "other": session.Other = !session.Other; break;
                }
                session.Page = 0;
                await ShowInstrumentsAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/p" && data.Data is "p" or "n")
            {
                var pageCount = PageCount(GetFilteredInstruments(session).Count);
                // Moves one page forward or back within the filtered list. From page 0, "p" gives
                // -1 and is ignored; with 3 pages, "n" on page 2 gives 3 and is ignored too.
                var page = session.Page + (data.Data == "n" ? 1 : -1);
                if (page < 0 || page >= pageCount) return;
                session.Page = page;
                await ShowInstrumentsAsync(chatId, session).ConfigureAwait(false);
                return;
            }

            if (path == "trade/search")
            {
                if (data.Data == "cancel")
                {
                    session.WaitingForSearch = false;
                    await ShowInstrumentsAsync(chatId, session).ConfigureAwait(false);
                    return;
                }
                // Any value other than "cancel" marks the session as waiting for a search term and
                // updates the tracked message with the prompt and a cancel button.
                session.WaitingForSearch = true;
                await BaseSendOrUpdate(_messageIds, chatId, "👨\u200D🚀 *Trade*\n\nSend an instrument search term. Use `*` at the start or end for suffix/prefix matching.", new()
                {
                    new() { new("Cancel") { CallbackData = new CallbackQueryCallbackData("trade/search", "cancel").ToString() } }
                });
            }
        }
    }
}
