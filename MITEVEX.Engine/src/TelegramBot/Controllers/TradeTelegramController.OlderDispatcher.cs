/*
 * Handles inline-button callbacks for the trading chat. A stopwatch-seconds notice is answered
 * first, the open-orders handler may then claim the callback, and otherwise the user's session is
 * loaded and the request type picks a branch. Most branches either change the session (ticket,
 * exchange, instrument, side) and redraw, or set waiting flags on the flow store so that the next
 * free-text message is read as a price, quantity, value or SL/TP. Confirming a trade compares a
 * snapshot stored on the first press with a fresh one, then validates and submits a SmartTWAP
 * algorithm or a regular order. The price and quantity step buttons branch on the selected ticket
 * type, so the same buttons also adjust scaled and SmartTWAP parameters.
 */
using System.Data;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Engine.TelegramBot.Attributes;
using MITEVEX.Engine.TelegramBot.Models;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.TelegramBot.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using Telegram.BotAPI.AvailableTypes;
using RteIndex = MITEVEX.Models.DTO.Public.RteIndexDTO;
using EngineBuySell = MITEVEX.Models.EngineModels.BuySell;
using EngineWallet = MITEVEX.Models.EngineModels.Wallet;
using TelegramMarkup = MITEVEX.Engine.TelegramBot.Models.Markup;
using TelegramPriceType = MITEVEX.Engine.TelegramBot.Trade.PriceType;
using TelegramUserIdentityStatus = MITEVEX.Models.UserIdentityStatus;

namespace MITEVEX.Engine.TelegramBot.Controllers;

public sealed partial class TradeTelegramController : BaseTelegramController
{
    /// <summary>
    /// Entry point for every callback routed to this controller: path is the button path and data
    /// the decoded payload. Most branches end in a redraw or a page send, but a failed position
    /// lookup or an unchanged side selection returns without touching the chat.
    /// </summary>
    protected override async Task ProcessCallbackUpdate(CallbackQuery update, string path, CallbackQueryCallbackData data)
    {
        // Checked before the open-orders handler and before any session is loaded, so this
        // informational button never reaches the general NoAction switch further down, whose
        // default branch would only redraw.
        if (data.EventType == RequestType.NoAction && path == "stw_seconds")
        {
            await RedrawAsync(update, "Time is not available in the free-text field. Select a ten-second increment within one minute, then use +1m or Custom for longer periods.");
            return;
        }

        // A true result means the open-orders handler consumed the callback, so no session is
        // loaded and none of the cases below run.
        if (await ProcessOpenOrdersCallback(update, path, data))
            return;

        // Every case below reads and mutates this same session object.
        var session = await GetSessionAsync(update);

        switch (data.EventType)
        {
            case RequestType.LoadFirstPage:
                await SendFirstPage(update, session, false);
                break;

            // Up marks the step between the exchange and order-ticket pages, and any other action
            // marks the step between the first and exchange pages. For example, NextPage from the
            // first page (not Up) opens the exchange page, and PreviousPage from the tickets page
            // (Up) returns to it.
            case RequestType.NextPage:
                if (data.Action == Action.Up)
                    await SendOrderTicketsPage(update, session, false);
                else
                    await SendExchangePage(update, session, false);
                break;

            // Mirror of NextPage: Up goes back from tickets to the exchange page, otherwise from
            // the exchange page to the first page.
            case RequestType.PreviousPage:
                if (data.Action == Action.Up)
                    await SendExchangePage(update, session, false);
                else
                    await SendFirstPage(update, session, false);
                break;

            case RequestType.GetMore:
                await SendMorePage(update, session);
                break;

            case RequestType.LoadOpenOrders:
                await SendOpenOrders(update, session, false);
                break;

            case RequestType.MyActivity:
                await SendMyActivity(update, session);
                break;

            case RequestType.LoadPositions:
                await SendPositionsPage(update);
                break;

            // When EnsurePositionsData returns false nothing is redrawn. The callback is expected
            // to carry the position identifier in Unique, which is dereferenced with the
            // null-forgiving operator.
            case RequestType.OpenPosition:
                if (await EnsurePositionsData())
                    await SendPosition(update, session, data.Unique!);
                break;

            case RequestType.ClosePosition:
                // Continue encodes an anonymous object whose o member sets market = true, and the
                // ClosePositionConfirm case reads it back from data.Options. Back returns to the
                // same position through OpenPosition with the same identifier.
                if (await EnsurePositionsData() && TryPosition(data.Unique!, out var closeExchange, out var closeInstrument, out var closeSize, out _, out _))
                    await RedrawAsync(update, $"Close {closeInstrument!.Symbol} position of {Format(closeExchange!, closeInstrument, CalculatePositionQuantity(closeExchange!, closeInstrument!, closeSize))}?", Grid(new TelegramMarkup.Button("Continue", Encode(new { t = nameof(TradeTelegramController), e = RequestType.ClosePositionConfirm, action = Action.None, u = data.Unique, o = new { market = true } })), new TelegramMarkup.Button("Back", Cb(true, nameof(TradeTelegramController), RequestType.OpenPosition, Action.None, data.Unique))));
                break;

            case RequestType.ClosePositionConfirm:
                // Market mode is true only when the option exists and parses as true; a missing or
                // malformed value closes with market = false.
                await ClosePosition(update, session, data.Unique!, data.Options.TryGetValue("market", out var market) && bool.TryParse(market, out var parsedMarket) && parsedMarket);
                break;

            case RequestType.ModifyPosition:
                if (await EnsurePositionsData() && TryPosition(data.Unique!, out _, out var modifyInstrument, out _, out _, out _))
                {
                    // The stop-loss wait flag is shared with the ticket SL prompt. Here
                    // PendingJson carries the position identifier, whereas SetStopLoss sets it to
                    // null, so that field tells the two uses apart.
                    _telegramFlowStore.WaitingForStopLossPrice = true;
                    _telegramFlowStore.WaitingForTakeProfitPrice = false;
                    _telegramFlowStore.PendingJson = data.Unique!;
                    await RedrawAsync(update, $"Send the new SL/TP for {modifyInstrument!.Symbol} as SL,TP to update both values. Send 0,0 to remove both. Open-order TP is separate.", Back(nameof(OpenPosition), data.Unique));
                }
                break;

            case RequestType.ChangeOrderTicket:
                // Any pending ticket wait and pending JSON are dropped before the ticket menu is
                // shown.
                _telegramFlowStore.WaitingForOrderTicket = false;
                _telegramFlowStore.PendingJson = null;
                await RedrawAsync(update, "Choose an order type.", OrderTickets(session));
                break;

            case RequestType.SelectOrderTicket:
                // An option value that does not parse as a TicketType falls back to Limit.
                if (!Enum.TryParse<TicketType>(data.Options[option1], out var ticket))
                    ticket = TicketType.Limit;
                session.SelectedTicket = ticket;
                // Switching tickets clears Hirup and reseeds the step buffer before the exchange
                // page is drawn. Side and quantity changes clear the buffer instead of reseeding
                // it.
                session.Hirup = null;
                SeedTicketStepBuffer(session);
                await SendTradingExchange(update, session, false);
                break;

            case RequestType.SelectExchange:
                // The instrument is derived only after the new exchange is stored, the side is
                // reset to Buy, and the minimum values are fetched for the resulting instrument.
                session.SelectedExchange = data.Unique;
                session.SelectedInstrument = SelectedInstrument(session);
                session.SelectedBuySell = EngineBuySell.Buy;
                await FetchMinValues(session, CurrentMinimalQuantity(session));
                session.Hirup = null;
                SeedTicketStepBuffer(session);
                await SendSelection(update, session, false);
                break;

            case RequestType.BuySell:
                // A missing or unparseable side option falls back to Buy. The quantity is
                // recalculated for the new side before the step buffer is cleared.
                session.SelectedBuySell = data.Options.TryGetValue(option1, out var sideOption) && Enum.TryParse<EngineBuySell>(sideOption, out var buySell) ? buySell : EngineBuySell.Buy;
                await RecalculateTicketQuantityAsync(session, true);
                ClearTicketStepBuffer(session);
                await SendSelection(update, session, false);
                break;

            case RequestType.ChangeOrderTypeOrLimitPrice:
                // Each free-text case sets its own wait flag, clears the other input flags so that
                // one text mode is active at a time, and records itself in PendingRequestType.
                _telegramFlowStore.PendingRequestType = RequestType.ChangeOrderTypeOrLimitPrice;
                _telegramFlowStore.WaitingForOrderTypeOrLimitPrice = true;
                _telegramFlowStore.WaitingForOrderQuantity = false;
                _telegramFlowStore.WaitingForValueInUserCurrency = false;
                _telegramFlowStore.WaitingForOrderTicket = false;
                await RedrawAsync(update, "What would you like to change? Send pr:1950 or price:1950 to update the order price. Send OM, \"Optimistic Maker\", AO or Aggressive Optimistic to switch type, optionally followed by price. Send cancel to restore the buttons.", Back(nameof(RefreshPage), null));
                break;

            case RequestType.ChangeQuantity:
                _telegramFlowStore.PendingRequestType = RequestType.ChangeQuantity;
                _telegramFlowStore.WaitingForOrderQuantity = true;
                _telegramFlowStore.WaitingForValueInUserCurrency = false;
                _telegramFlowStore.WaitingForOrderTypeOrLimitPrice = false;
                _telegramFlowStore.WaitingForOrderTicket = false;
                await RedrawAsync(update, "Send the quantity to update. Send cancel to restore the buttons.", Back(nameof(RefreshPage), null));
                break;

            case RequestType.ChangeValueInUserCurrency:
                // Same pattern as ChangeQuantity, except that the awaited value is in the user
                // currency.
                _telegramFlowStore.PendingRequestType = RequestType.ChangeValueInUserCurrency;
                _telegramFlowStore.WaitingForValueInUserCurrency = true;
                _telegramFlowStore.WaitingForOrderQuantity = false;
                _telegramFlowStore.WaitingForOrderTypeOrLimitPrice = false;
                _telegramFlowStore.WaitingForOrderTicket = false;
                await RedrawAsync(update, "Send the value in your user currency to update. Send cancel to restore the buttons.", Back(nameof(RefreshPage), null));
                break;

            case RequestType.SetStopLoss:
            case RequestType.SetTakeProfit:
                // Only SetStopLoss with a parseable option sets an activator price; SetTakeProfit
                // always clears it. For example, SetStopLoss with option "1900.5" stores 1900.5,
                // while SetTakeProfit stores null.
                session.PendingSlActivatorPrice = data.EventType == RequestType.SetStopLoss && data.Options.TryGetValue(option1, out var slValue) && decimal.TryParse(slValue, out var parsedSlActivatorPrice) ? parsedSlActivatorPrice : (decimal?)null;
                // Both flags come from the event type, so exactly one of stop-loss or take-profit
                // is awaited, and PendingJson is cleared to mark this as a ticket value rather
                // than a position update.
                _telegramFlowStore.WaitingForStopLossPrice = data.EventType == RequestType.SetStopLoss;
                _telegramFlowStore.WaitingForTakeProfitPrice = data.EventType == RequestType.SetTakeProfit;
                _telegramFlowStore.PendingJson = null;
                await RedrawAsync(update, data.EventType == RequestType.SetStopLoss ? $"Send the stop-loss price.{BalanceStopFallbackText(session.PendingSlActivatorPrice)} Send 0 for no stop-loss." : "Send the take-profit price. Send 0 for no take-profit.", Back(nameof(RefreshPage), null));
                break;

            case RequestType.ToggleReduceOnly:
                // On a SmartTWAP ticket the reduce-only button shortens the SmartTWAP duration
                // instead of toggling reduce-only.
                if (session.SelectedTicket == TicketType.SmartTWAP)
                    await ToggleTicketSmartTwapDuration(session, SmartTwapDuration.Reduce);
                else
                    await ToggleReduceOnlyAsync(update, session);
                break;

            case RequestType.ToggleMarginMode:
                // Only exchanges implementing IBinance or IHyperliquid may change margin mode.
                // supportsMarginModeChange then blocks the change when the account has an open
                // position, as the message below states.
                if (session.Exchange is not IBinance && session.Exchange is not IHyperliquid)
                {
                    await RedrawAsync(update, "Margin mode changes are unavailable for this account type.", Back(nameof(RefreshPage), null));
                    break;
                }

                if (!supportsMarginModeChange(session))
                {
                    await RedrawAsync(update, "Margin mode cannot be changed while this account has an open position.", Back(nameof(RefreshPage), null));
                    break;
                }

                // True means cross and false means isolated; a missing or malformed mode option
                // gives isolated. The Confirm button carries the choice under update rather than
                // o, and the confirm case reads it from the raw update.Data.
                var marginMode = data.Options.TryGetValue("mode", out var rawMarginMode) && bool.TryParse(rawMarginMode, out var parsedMarginMode) && parsedMarginMode;
                await RedrawAsync(update, $"Change {session.SelectedInstrument!.Symbol} margin mode to {(marginMode ? "cross" : "isolated")}? The selected trading account will be used.", Grid(new TelegramMarkup.Button("Confirm", Encode(new { t = nameof(TradeTelegramController), e = RequestType.ConfirmMarginModeChange, action = Action.None, update = new { mode = marginMode } })), new TelegramMarkup.Button("Cancel", Cb(true, nameof(TradeTelegramController), RequestType.RefreshPage, Action.None, null))));
                break;

            case RequestType.ConfirmMarginModeChange:
                // Both gates run again on confirm because confirmation is a separate callback, and
                // the session can change between the two presses.
                if (session.Exchange is not IBinance && session.Exchange is not IHyperliquid)
                {
                    await RedrawAsync(update, "Margin mode changes are unavailable for this account type.", Back(nameof(RefreshPage), null));
                    break;
                }

                if (!supportsMarginModeChange(session))
                {
                    await RedrawAsync(update, "Margin mode cannot be changed while this account has an open position.", Back(nameof(RefreshPage), null));
                    break;
                }

                // Fails when no account matches the exchange key, the account is null, or the
                // account has no instrument for the selected SymbolSW.
                if (!TryGetAccount(session.Exchange.SWExchangeInfo.KeyDTO.UniqueId, out var marginAccount) || marginAccount == null || !marginAccount.TryGetAccountInstrument(session.SelectedInstrument!.SymbolSW, out var marginInstrument))
                    await RedrawAsync(update, "The selected account or instrument is unavailable.", Back(nameof(RefreshPage), null));
                else if (!TryReadMarginModeUpdate(update.Data, session, marginAccount, marginInstrument, out var updatedMarginValue, out var marginError))
                    await RedrawAsync(update, marginError ?? "Margin mode could not be updated.", Back(nameof(RefreshPage), null));
                else
                {
                    // On success the session switches to the account's instrument object and drops
                    // cached margin-mode data, so later quantity limits are computed afresh.
                    session.SelectedInstrument = marginInstrument!;
                    ClearMarginModeCache(session);
                    await RedrawAsync(update, $"Margin mode changed to {(updatedMarginValue ? "cross" : "isolated")}. Quantity limits shown in chat are recalculated live; refresh if a position below is still being filtered under the old margin assumption. Review the updated quantity if needed, then confirm the trade again.");
                }
                break;

            case RequestType.ConfirmTrade:
                // SmartTWAP tickets go through the execution-algo controller; every other ticket
                // goes through the order helper further down.
                if (session.SelectedTicket == TicketType.SmartTWAP)
                {
                    var smartTwap = await BuildSmartTwapParametersAsync(session);
                    // The parameters are unusable if any of account, instrument or params is null,
                    // and the builder's error text is shown when present.
                    if (smartTwap.Account == null || smartTwap.Instrument == null || smartTwap.Params == null)
                    {
                        await ConfirmTrade(update, session, "SmartTWAP", smartTwap.Error ?? "The SmartTWAP parameters are invalid.");
                        break;
                    }

                    // The first confirm press stores a snapshot, and ??= keeps it on later
                    // presses. A fresh snapshot is built on every press, and a mismatch shows the
                    // changed values instead of submitting.
                    _telegramFlowStore.PendingConfirmationSnapshot ??= BuildConfirmationSnapshot(session);
                    var currentSmartTwap = BuildConfirmationSnapshot(session);
                    if (!ConfirmationSnapshotMatches(_telegramFlowStore.PendingConfirmationSnapshot, currentSmartTwap))
                    {
                        await RedrawAsync(update, TradeConfirmationChangedText(currentSmartTwap));
                        break;
                    }

                    var smartTwapResult = await _executionAlgosController.CreateExecutionAlgo(ExecutionAlgoName.SmartTWAP, smartTwap.Params);
                    // A single Valid entry counts as success. Otherwise every message is joined
                    // with newlines for the user.
                    var smartTwapText = smartTwapResult.Any(x => x.ValidationFeedbackType == ValidationFeedbackType.Valid)
                        ? "Your SmartTWAP parameters were validated successfully!"
                        : string.Join(Environment.NewLine, smartTwapResult.Select(x => x.Message));
                    if (smartTwapResult.Any(x => x.ValidationFeedbackType == ValidationFeedbackType.Valid))
                    {
                        EngineBuySell? pendingBuySell;
                        decimal? pendingMinValue;
                        // The side and minimum value are saved, the session is reset and the two
                        // values are restored while _chartLock is held, so other code taking that
                        // lock never sees the half-reset session.
                        lock (_chartLock)
                        {
                            pendingBuySell = session.SelectedBuySell;
                            pendingMinValue = session.MinValueInDefaultQuantityCurrency;
                            session.ResetAfterConfirmation();
                            session.ApplySelectedBuySell(pendingBuySell);
                            session.MinValueInDefaultQuantityCurrency = pendingMinValue;
                        }
                        // The snapshot is cleared on both outcomes, so the next confirmation
                        // starts a new comparison.
                        _telegramFlowStore.PendingConfirmationSnapshot = null;
                        await RedrawAsync(update, $"{smartTwapText}{Environment.NewLine}{Environment.NewLine}{TradeAlgorithmStatusPromptText}", Back(nameof(RefreshPage), null));
                    }
                    else
                    {
                        _telegramFlowStore.PendingConfirmationSnapshot = null;
                        await ConfirmTrade(update, session, "SmartTWAP", smartTwapText);
                    }
                    break;
                }
                else if (!TicketIsReady(session, out var message))
                    await ConfirmTrade(update, session, "Order", message);
                else
                {
                    // Same snapshot comparison as the SmartTWAP branch: the stored first-press
                    // state must match the current one.
                    _telegramFlowStore.PendingConfirmationSnapshot ??= BuildConfirmationSnapshot(session);
                    var currentOrderConfirmation = BuildConfirmationSnapshot(session);
                    if (!ConfirmationSnapshotMatches(_telegramFlowStore.PendingConfirmationSnapshot, currentOrderConfirmation))
                    {
                        await RedrawAsync(update, TradeConfirmationChangedText(currentOrderConfirmation));
                        break;
                    }

                    // A null order means parameters could not be assembled; the snapshot is
                    // cleared and the user is sent back to confirmation.
                    var order = await CreateOrderAsync(session);
                    if (order == null)
                    {
                        _telegramFlowStore.PendingConfirmationSnapshot = null;
                        await ConfirmTrade(update, session, "Order", "Order parameters are unavailable for live validation.");
                        break;
                    }

                    // Validation uses a creation source built with false, while the pending order
                    // below passes the ticket's reduce-only flag.
                    var result = await _orderHelper.ValidateOrderParameters(new[] { order }, CreateTradeCreationSource(false), false);
                    if (result.Any(x => x.ValidationFeedbackType == ValidationFeedbackType.Valid))
                    {
                        // These values are captured before the order is sent because
                        // ResetSessionForNewOrder below clears the session, and the summary text
                        // is built after that reset from these locals.
                        var exchange = session.Exchange!;
                        var instrument = session.SelectedInstrument!;
                        var orderType = session.SelectedTicket!.Value;
                        var side = session.SelectedBuySell!.Value;
                        var quantity = session.LimitQuantity!.Value;
                        var reducedOnly = session.ReduceOnly;
                        var hirup = session.Hirup;
                        var pendingBuySell = session.SelectedBuySell;
                        var pendingMinValue = session.MinValueInDefaultQuantityCurrency;

                        var pendingResult = await _orderHelper.CreatePendingOrder(new[] { order }, CreateTradeCreationSource(reducedOnly), false, _telegramOrdersStore);
                        // Both false and null count as failure. On failure transactionId holds
                        // error lines, each shown with a bullet; for example "A\nB" becomes "• A"
                        // and "• B" on separate lines. An empty or blank value shows the generic
                        // retry text.
                        if (pendingResult.hasOutcome != true)
                        {
                            await RedrawAsync(update, (string.IsNullOrWhiteSpace(pendingResult.transactionId) ? "Your order was not recorded. Review it and retry." : string.Join(Environment.NewLine, pendingResult.transactionId.Split(Environment.NewLine).Select(x => "• " + x))) + Environment.NewLine + Environment.NewLine + TradeAlgorithmStatusPromptText, Back(nameof(RefreshPage), null));
                        }
                        else
                        {
                            ResetSessionForNewOrder(session, pendingBuySell, pendingMinValue);
                            var text = "Your order was received!" + Environment.NewLine +
                                       FormatOrderSummary(exchange, instrument, orderType, side, quantity, reducedOnly, hirup) +
                                       Environment.NewLine + "Status: " + (result.Any(x => x.ValidationFeedbackType == ValidationFeedbackType.ValidationPassed || x.ValidationFeedbackType == ValidationFeedbackType.ValidationPendingPatience)
                                           ? "pending live fill/exchange confirmation."
                                           : "accepted by the exchange.");
                            // The extra reduce-only notice is added only when the order is both
                            // reduce-only and still pending.
                            if (reducedOnly && result.Any(x => x.ValidationFeedbackType == ValidationFeedbackType.ValidationPassed || x.ValidationFeedbackType == ValidationFeedbackType.ValidationPendingPatience))
                                text += Environment.NewLine + ReduceOnlyHardwareServerMessage;
                            await RedrawAsync(update, text + Environment.NewLine + Environment.NewLine + TradeAlgorithmStatusPromptText);
                        }
                    }
                    else
                    {
                        _telegramFlowStore.PendingConfirmationSnapshot = null;
                        // The Price ticket is labelled "Stop Run" here, and other tickets use
                        // their enum name.
                        await ConfirmTrade(update, session, session.SelectedTicket == TicketType.Price ? "Stop Run" : session.SelectedTicket!.Value.ToString(), string.Join(Environment.NewLine, result.Select(x => x.Message)));
                    }
                }
                break;

            case RequestType.CancelTrade:
                // Cancelling passes null for side and minimum value, unlike the post-order reset
                // that keeps both.
                ResetSessionForNewOrder(session, null, null);
                await SendSelection(update, session, false);
                break;

            case RequestType.RefreshPage:
                await RedrawAsync(update);
                break;

            case RequestType.SetPxPlus:
                // On scaled tickets this button toggles the price band. SmartTWAP has no special
                // case here, so it falls through to the 0.5 limit step.
                if (session.SelectedTicket == TicketType.ScaledIn || session.SelectedTicket == TicketType.ScaledOut)
                    await ToggleTicketScaledPriceBand(session);
                else
                    await StepLimit(update, session, 0.5m);
                break;

            case RequestType.SetPxMinus:
                // On scaled tickets this toggles the increments, on SmartTWAP it decreases the
                // duration, and otherwise it steps the limit by -0.5.
                if (session.SelectedTicket == TicketType.ScaledIn || session.SelectedTicket == TicketType.ScaledOut)
                    await ToggleTicketScaledIncrements(session);
                else if (session.SelectedTicket == TicketType.SmartTWAP)
                    await ToggleTicketSmartTwapDuration(session, SmartTwapDuration.Decrease);
                else
                    await StepLimit(update, session, -0.5m);
                break;

            case RequestType.SetPxSmall:
                await StepLimit(update, session, 0.01m);
                break;

            case RequestType.SetPxBig:
                await StepLimit(update, session, 0.1m);
                break;

            case RequestType.SetQtyMinus:
                // Quantity buttons adjust the scaled target or the SmartTWAP deviation on those
                // tickets; other tickets step by the value OrderStepValueAsync derives from ±0.5.
                if (session.SelectedTicket == TicketType.ScaledIn || session.SelectedTicket == TicketType.ScaledOut)
                    await ToggleTicketScaledTarget(session, false);
                else if (session.SelectedTicket == TicketType.SmartTWAP)
                    await ToggleTicketSmartTwapDeviation(session, false);
                else
                    await StepQuantity(update, session, await OrderStepValueAsync(session, -0.5m));
                break;

            case RequestType.SetQtyPlus:
                if (session.SelectedTicket == TicketType.ScaledIn || session.SelectedTicket == TicketType.ScaledOut)
                    await ToggleTicketScaledTarget(session, true);
                else if (session.SelectedTicket == TicketType.SmartTWAP)
                    await ToggleTicketSmartTwapDeviation(session, true);
                else
                    await StepQuantity(update, session, await OrderStepValueAsync(session, .5m));
                break;

            // The stop-price buttons pass fixed step factors regardless of ticket type;
            // StepStopPrice decides how each factor is applied.
            case RequestType.SetStopPxMinus:
                await StepStopPrice(update, session, -0.5m);
                break;

            case RequestType.SetStopPxPlus:
                await StepStopPrice(update, session, 0.5m);
                break;

            case RequestType.SetStopPxSmall:
                await StepStopPrice(update, session, 0.01m);
                break;

            case RequestType.SetStopPxBig:
                await StepStopPrice(update, session, 0.1m);
                break;

            case RequestType.NoAction:
                // With NoAction the button path, not the event type, chooses the behaviour.
                switch (path)
                {
                    case "px1":
                        // Sets the same flags as ChangeOrderTypeOrLimitPrice but shows a
                        // price-only prompt.
                        _telegramFlowStore.WaitingForOrderTypeOrLimitPrice = true;
                        _telegramFlowStore.WaitingForOrderQuantity = false;
                        _telegramFlowStore.WaitingForValueInUserCurrency = false;
                        _telegramFlowStore.WaitingForOrderTicket = false;
                        _telegramFlowStore.PendingRequestType = RequestType.ChangeOrderTypeOrLimitPrice;
                        await RedrawAsync(update, "Send pr:1950 or price:1950 to set the live order price. Send cancel to restore the buttons.", Back(nameof(RefreshPage), null));
                        break;
                    case "qty1":
                        // Clears every input wait, cache, step buffer and the selected ticket,
                        // then recalculates the quantity from scratch.
                        _telegramFlowStore.WaitingForValueInUserCurrency = false;
                        _telegramFlowStore.WaitingForOrderTypeOrLimitPrice = false;
                        _telegramFlowStore.WaitingForOrderQuantity = false;
                        _telegramFlowStore.PendingOrderJson = null;
                        _telegramFlowStore.WaitingForOrderTicket = false;
                        ClearReseedCache();
                        ClearMarginModeCache(session);
                        ClearTicketStepBuffer(session);
                        session.SelectedTicket = null;
                        await RecalculateTicketQuantityAsync(session, true);
                        // Moves to bigger instruments until the minimum value fits the target. For
                        // example, with minimum 50 and target 20 it steps up and recalculates
                        // until the minimum is 20 or less, or until no instrument remains. A null
                        // minimum ends the loop because a lifted comparison with null is false,
                        // but TargetValueInUserCurrency must have a value.
                        while (session.SelectedInstrument != null && session.MinValueInDefaultQuantityCurrency > session.TargetValueInUserCurrency!.Value)
                        {
                            session.SelectedInstrument = await NextBiggerInstrumentAsync(session.SelectedInstrument);
                            await RecalculateTicketQuantityAsync(session, true);
                        }
                        await SendTradingExchange(update, session, false);
                        break;
                    case nameof(SelectedBuySell):
                        // Acts only when the requested side differs from the current one; pressing
                        // the already selected side leaves the chat unchanged.
                        if (IsSell(update) != (session.SelectedBuySell == EngineBuySell.Sell))
                        {
                            session.SelectedBuySell = IsSell(update) ? EngineBuySell.Sell : EngineBuySell.Buy;
                            await RecalculateTicketQuantityAsync(session, true);
                            ClearTicketStepBuffer(session);
                            await SendSelection(update, session, false);
                        }
                        break;
                    case nameof(SelectedInstrument):
                        // IsSell serves as a direction flag here: buy moves to a bigger instrument
                        // and sell to a smaller one. The side is saved and restored around the
                        // instrument change.
                        var side = session.SelectedBuySell;
                        session.SelectedInstrument = !IsSell(update) ? await NextBiggerInstrumentAsync(session.SelectedInstrument ?? SelectedInstrument(session)) : await PreviousSmallerInstrumentAsync(session.SelectedInstrument ?? SelectedInstrument(session));
                        session.SelectedBuySell = side;
                        ClearMarginModeCache(session);
                        await RecalculateTicketQuantityAsync(session, true);
                        ClearTicketStepBuffer(session);
                        // After an instrument change the quantity is capped to the wallet for that
                        // instrument when the ticket supports reduce-only.
                        if (TicketReduceOnlySupported(session))
                        {
                            CapQuantityForReduceOnly(session, WalletForSelectedInstrument(session));
                        }
                        await SendSelection(update, session, false);
                        break;
                    case nameof(SelectedExchange):
                        var exchanges = TradeExchanges();
                        var current = Array.IndexOf(exchanges, session.Exchange);
                        // Cycles through the exchanges with wraparound. With 3 exchanges, sell
                        // from index 0 gives (0 - 1 + 3) % 3 = 2, and buy from index 2 gives 0. If
                        // the current exchange is not found, IndexOf returns -1, so buy picks
                        // index 0 and sell picks index 1.
                        session.SelectedExchange = exchanges[(current + (IsSell(update) ? -1 : 1) + exchanges.Length) % exchanges.Length].SWExchangeInfo.KeyDTO.UniqueId;
                        session.SelectedInstrument = SelectedInstrument(session);
                        session.SelectedBuySell = EngineBuySell.Buy;
                        ClearMarginModeCache(session);
                        ClearTicketStepBuffer(session);
                        await SendSelection(update, session, false);
                        break;
                    case "pos":
                        // The positions and open-order JSON views are mutually exclusive: each
                        // button sets its own flag and clears the other before redrawing.
                        _telegramFlowStore.AwaitingJsonPositions = true;
                        _telegramFlowStore.AwaitingJsonOpenOrder = false;
                        await RedrawAsync(update);
                        break;
                    case "opn":
                        _telegramFlowStore.AwaitingJsonOpenOrder = true;
                        _telegramFlowStore.AwaitingJsonPositions = false;
                        await RedrawAsync(update);
                        break;
                    default:
                        await RedrawAsync(update);
                        break;
                }
                break;
        }
    }
}
