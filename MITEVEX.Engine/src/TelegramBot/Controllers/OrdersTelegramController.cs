/*
 * Shows a chat's open exchange orders as a sorted, paged list inside one bot message, and lets the
 * user open an order, cancel it, or cancel every order in the list after confirming. Callback data
 * from the buttons goes through HandleCallbackQuery, which redraws through ShowListAsync,
 * ShowDetailAsync or the result screens. All of these share per-chat dictionaries that hold the
 * current list snapshot and at most one pending details, bulk-cancel or result session. A list is
 * built once by CreateSnapshot and reused for paging, detail numbers and bulk targets until it is
 * rebuilt. Each cancellation first checks the order against the live active orders.
 */
using MITEVEX.Engine.TelegramBot.UI;
using MITEVEX.Engine.TelegramBot.Telemetry;
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.TelegramBot;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using Telegram.BotAPI.AvailableTypes;

namespace MITEVEX.Engine.TelegramBot.Controllers
{
    public class OrdersTelegramController : BaseTelegramController
    {
        /// <summary>
        /// Orders per page; it sets the displayed numbering, the valid range of "d:" numbers and
        /// the page count.
        /// </summary>
        private const int PageSize = 4;
        private readonly ITradeEntrySessionStore _tradeEntrySessionStore;

        /// <summary>
        /// Holds the id of the bot message each chat is working in; this class never writes it
        /// itself, it only passes it to BaseSendOrUpdate and reads it to reject callbacks from
        /// older messages.
        /// </summary>
        private readonly SWConcDictionary<long, int> _chatIdToMessageId = new SWConcDictionary<long, int>();
        /// <summary>
        /// Per-chat list state, keyed by chat id; the list stays as built until a new snapshot
        /// replaces it, so paging and numbering stay fixed while orders change.
        /// </summary>
        private readonly SWConcDictionary<long, OrderSnapshot> _snapshots = new SWConcDictionary<long, OrderSnapshot>();
        private readonly SWConcDictionary<long, DetailsSession> _detailsSessions = new SWConcDictionary<long, DetailsSession>();
        private readonly SWConcDictionary<long, BulkCancellationSession> _bulkCancellationSessions = new SWConcDictionary<long, BulkCancellationSession>();
        private readonly SWConcDictionary<long, ResultSession> _resultSessions = new SWConcDictionary<long, ResultSession>();

        public OrdersTelegramController(ILogger logger,
            ISubWay subWay,
            ISWFunnel swFunnel,
            IEngineSettingsService engineSettingsService,
            ITelegramSettingsService telegramSettingsService,
            ITradeEntrySessionStore tradeEntrySessionStore,
            ITelegramUsageTelemetry usageTelemetry = null)
            : base(logger, subWay, swFunnel, engineSettingsService, telegramSettingsService, usageTelemetry)
        {
            _tradeEntrySessionStore = tradeEntrySessionStore;
        }

        /// <summary>
        /// Routes each button press by its data string; every branch ends with a return, so at most
        /// one action runs per callback.
        /// </summary>
        public override async Task HandleCallbackQuery(CallbackQuery update, string path, CallbackQueryCallbackData data)
        {
            // Callbacks without a message or chat have no chat id to key the state by, so they are
            // ignored.
            if (update.Message?.Chat == null)
            {
                return;
            }

            long chatId = update.Message.Chat.Id;
            // Presses on any message other than the stored one for this chat are dropped, so stale
            // keyboards cannot act on current state.
            if (!_chatIdToMessageId.TryGetValue(chatId, out int sessionMessageId) || sessionMessageId != update.Message.MessageId)
            {
                return;
            }

            // Only valid while a result screen is showing; TryRemove consumes the session, then a
            // fresh list sorted by symbol ascending is built.
            if (data.Data == "result:orders" && _resultSessions.TryRemove(chatId, out _))
            {
                await ShowListAsync(chatId, CreateSnapshot(OrderSort.Symbol, false));
                return;
            }

            // Targets come from every item in the snapshot, not only the visible page; an empty
            // list does nothing, and a new press replaces any earlier pending bulk session.
            if (data.Data == "bulk" && _snapshots.TryGetValue(chatId, out OrderSnapshot bulkSnapshot)
                && bulkSnapshot.Items.Count > 0)
            {
                List<OrderCancellationTarget> targets = bulkSnapshot.Items.Select(x =>
                    new OrderCancellationTarget(x.ApiKeyUniqueId, x.OrderId, x.OrderCreationSource)).ToList();
                _bulkCancellationSessions.AddOrUpdate(chatId,
                    new BulkCancellationSession { OriginatingSnapshot = bulkSnapshot, Targets = targets },
                    (_, _) => new BulkCancellationSession { OriginatingSnapshot = bulkSnapshot, Targets = targets });
                await ShowBulkCancellationConfirmationAsync(chatId, targets.Count);
                return;
            }

            // Backing out returns to the exact snapshot the bulk action started from, keeping its
            // sort and page.
            if (data.Data == "bulk:cancel" && _bulkCancellationSessions.TryRemove(chatId, out BulkCancellationSession bulkSession))
            {
                await ShowListAsync(chatId, bulkSession.OriginatingSnapshot);
                return;
            }

            // TryRemove makes confirmation one-shot: a second tap finds no session, matches no
            // other branch, and does nothing.
            if (data.Data == "bulk:confirm" && _bulkCancellationSessions.TryRemove(chatId, out BulkCancellationSession confirmedBulkSession))
            {
                await CancelAllOrdersAsync(chatId, confirmedBulkSession);
                return;
            }

            // Flips the saved ShowAlgoOrders setting and rebuilds the list with the same sort; the
            // new snapshot starts on page 0.
            if (data.Data == "algo" && _snapshots.TryGetValue(chatId, out OrderSnapshot toggleSnapshot))
            {
                TelegramSettingsDTO settings = _telegramSettingsService.GetTelegramSettingsClone();
                settings.ShowAlgoOrders = !settings.ShowAlgoOrders;
                _telegramSettingsService.UpdateTo(settings);
                await ShowListAsync(chatId, CreateSnapshot(toggleSnapshot.Sort, toggleSnapshot.Descending));
                return;
            }

            // "d:" carries the displayed order number, which counts across pages. With PageSize 4
            // on the second page (Page 1), firstNumber is 5, and with 3 items shown only 5 to 7
            // are accepted; "d:7" picks Items[6].
            if (data.Data.StartsWith("d:") && int.TryParse(data.Data.Substring(2), out int selectedNumber)
                && _snapshots.TryGetValue(chatId, out OrderSnapshot detailSnapshot))
            {
                int firstNumber = detailSnapshot.Page * PageSize + 1;
                if (selectedNumber >= firstNumber && selectedNumber < firstNumber + GetCurrentPage(detailSnapshot).Count)
                {
                    TelegramOrder order = detailSnapshot.Items[selectedNumber - 1];
                    _detailsSessions.AddOrUpdate(chatId, new DetailsSession { Order = order, OriginatingSnapshot = detailSnapshot },
                        (_, _) => new DetailsSession { Order = order, OriginatingSnapshot = detailSnapshot });
                    await ShowDetailAsync(chatId, order);
                }
                return;
            }

            // Returns to the snapshot saved with the details session, so the user lands on the
            // same page and sort.
            if (data.Data == "back")
            {
                if (_detailsSessions.TryRemove(chatId, out DetailsSession detailsSession))
                {
                    await ShowListAsync(chatId, detailsSession.OriginatingSnapshot);
                }
                return;
            }

            // Sort names are parsed case-insensitively. A different sort, or no snapshot yet,
            // starts from DefaultDescending. Tapping the active sort reverses it: Value descending
            // becomes ascending.
            if (data.Data.StartsWith("s:") && Enum.TryParse<OrderSort>(data.Data.Substring(2), true, out OrderSort sort))
            {
                bool descending = !_snapshots.TryGetValue(chatId, out OrderSnapshot currentSnapshot) || currentSnapshot.Sort != sort
                    ? DefaultDescending(sort)
                    : !currentSnapshot.Descending;
                await ShowListAsync(chatId, CreateSnapshot(sort, descending));
                return;
            }

            // The list is only redrawn when TryMovePage reports a move; the page is changed on the
            // stored snapshot object itself.
            if (data.Data is "p:n" or "p:p")
            {
                if (_snapshots.TryGetValue(chatId, out OrderSnapshot pagedSnapshot)
                    && TelegramPagination.TryMovePage(pagedSnapshot, PageSize, data.Data == "p:n" ? 1 : -1))
                {
                    await ShowListAsync(chatId, pagedSnapshot);
                }
                return;
            }

            // The details session is read, not removed, here; ShowCancellationResultAsync removes
            // it once the outcome is known.
            if (data.Data == "cancel" && _detailsSessions.TryGetValue(chatId, out DetailsSession activeDetailsSession))
            {
                await CancelOrderAsync(chatId, activeDetailsSession);
                return;
            }
        }

        /// <summary>
        /// This controller has no text input, so every message is reported as not handled.
        /// </summary>
        public override Task<bool> HandleMessage(Message update)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// The first view is always sorted by symbol ascending, starting at page 0.
        /// </summary>
        public override Task RunInitCommand(long chatId)
        {
            return ShowListAsync(chatId, CreateSnapshot(OrderSort.Symbol, false));
        }

        /// <summary>
        /// Drops all per-chat list and session state; the stored message id in _chatIdToMessageId
        /// is left in place.
        /// </summary>
        public override Task CleanUp(long chatId)
        {
            _snapshots.TryRemove(chatId, out _);
            _detailsSessions.TryRemove(chatId, out _);
            _bulkCancellationSessions.TryRemove(chatId, out _);
            _resultSessions.TryRemove(chatId, out _);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the active orders at call time and freezes them into a list. Null keys (no price,
        /// or zero quantity) sort before any value ascending and after every value descending. Any
        /// sort other than Value or Symbol falls to the fill-percent branch.
        /// </summary>
        private OrderSnapshot CreateSnapshot(OrderSort sort, bool descending)
        {
            IEnumerable<TelegramOrder> orders = GetActiveOrders();
            IOrderedEnumerable<TelegramOrder> items = sort switch
            {
                OrderSort.Value => descending ? orders.OrderByDescending(Value) : orders.OrderBy(Value),
                OrderSort.Symbol => descending ? orders.OrderByDescending(x => x.SymbolDisplay) : orders.OrderBy(x => x.SymbolDisplay),
                _ => descending ? orders.OrderByDescending(FillPercent) : orders.OrderBy(FillPercent)
            };

            return new OrderSnapshot
            {
                Items = items.ToList(),
                Sort = sort,
                Descending = descending,
                Page = 0
            };
        }

        /// <summary>
        /// Clears every other session first, so after a list is drawn only list actions (and
        /// "bulk") find state to act on.
        /// </summary>
        private async Task ShowListAsync(long chatId, OrderSnapshot snapshot)
        {
            _detailsSessions.TryRemove(chatId, out _);
            _bulkCancellationSessions.TryRemove(chatId, out _);
            _resultSessions.TryRemove(chatId, out _);
            _snapshots.AddOrUpdate(chatId, snapshot, (_, _) => snapshot);
            // The page count is taken before ClampPage, and both use the same snapshot and
            // PageSize.
            int pages = TelegramPagination.PageCount(snapshot, PageSize);
            TelegramPagination.ClampPage(snapshot, PageSize);
            // Each order's number is Page * PageSize + index + 1, e.g. the second item on page 1
            // is 1*4+1+1 = 6, matching the "d:" numbers the detail buttons send.
            string text = snapshot.Items.Count == 0
                ? GetHeaderText("🛒 Orders (0)", "") + Environment.NewLine + Environment.NewLine +
                    "No open orders." + Environment.NewLine + Environment.NewLine +
                    "Use the arrow keys to navigate"
                : GetHeaderText($"🛒 Orders ({snapshot.Items.Count})", "") + Environment.NewLine +
                    "Sort by one of the options below" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine + Environment.NewLine,
                        GetCurrentPage(snapshot).Select((order, index) => FormatOrder(order, snapshot.Page * PageSize + index + 1))) +
                    Environment.NewLine + Environment.NewLine +
                    "Use the arrow keys to navigate";
            await BaseSendOrUpdate(_chatIdToMessageId, chatId, text, ListButtons(snapshot, pages));
        }

        /// <summary>
        /// Detail view for one order. Cancel and Back go back to this controller under "orders",
        /// while Trade sends a "trade/direct" callback carrying whatever value
        /// _tradeEntrySessionStore.Create returns for the order's key and symbol.
        /// </summary>
        private Task ShowDetailAsync(long chatId, TelegramOrder order)
        {
            return BaseSendOrUpdate(_chatIdToMessageId, chatId, FormatOrder(order), new List<List<InlineKeyboardButton>>
            {
                new List<InlineKeyboardButton>
                {
                    new InlineKeyboardButton("👨‍🚀 Trade")
                    {
                        CallbackData = new CallbackQueryCallbackData(
                            "trade/direct",
                            _tradeEntrySessionStore.Create(order.ApiKeyUniqueId, order.SymbolSW)).ToString()
                    },
                    new InlineKeyboardButton("❌ Cancel Order")
                    {
                        CallbackData = new CallbackQueryCallbackData("orders", "cancel").ToString()
                    }
                },
                new List<InlineKeyboardButton>
                {
                    TelegramUi.BackButton("Orders", new CallbackQueryCallbackData("orders", "back").ToString())
                },
                HomeButtonRow
            });
        }

        /// <summary>
        /// Builds the list keyboard: sort row, detail row, optional cancel-all row, algo toggle,
        /// pager and home.
        /// </summary>
        private List<List<InlineKeyboardButton>> ListButtons(OrderSnapshot snapshot, int pages)
        {
            List<List<InlineKeyboardButton>> rows = new List<List<InlineKeyboardButton>>
            {
                new List<InlineKeyboardButton>
                {
                    new InlineKeyboardButton("Sort By:")
                    {
                        // The "Sort By:" label and the page indicator both send "p:x", which no
                        // branch of HandleCallbackQuery matches, so tapping them does nothing.
                        CallbackData = new CallbackQueryCallbackData("orders", "p:x").ToString()
                    },
                    SortButton("Symbol", OrderSort.Symbol, snapshot),
                    SortButton("Value", OrderSort.Value, snapshot),
                    SortButton("Fill %", OrderSort.Fill, snapshot)
                }
            };
            List<InlineKeyboardButton> detailButtons = TelegramUi.DetailButtons(snapshot, PageSize, "orders",
                (_, number) => $"d:{number}");
            // The detail row is added only when the helper returns buttons, so an empty page adds
            // no empty row.
            if (detailButtons.Count > 0)
            {
                rows.Add(detailButtons);
            }

            // Cancel-all appears only when the snapshot has orders; HandleCallbackQuery checks the
            // same condition again before acting.
            if (snapshot.Items.Count > 0)
            {
                rows.Add(new List<InlineKeyboardButton>
                {
                    new InlineKeyboardButton("❌ Cancel All Orders")
                    {
                        CallbackData = new CallbackQueryCallbackData("orders", "bulk").ToString()
                    }
                });
            }

            rows.Add(new List<InlineKeyboardButton>
            {
                new InlineKeyboardButton((_telegramSettingsService.GetTelegramSettingsClone().ShowAlgoOrders ? "✓ " : string.Empty) + "Show Algo Orders")
                {
                    CallbackData = new CallbackQueryCallbackData("orders", "algo").ToString()
                }
            });
            // The pager row is always shown, even with no orders; going past the first or last
            // page is left to TryMovePage.
            rows.Add(new List<InlineKeyboardButton>
            {
                new InlineKeyboardButton("‹ Prev")
                {
                    CallbackData = new CallbackQueryCallbackData("orders", "p:p").ToString()
                },
                new InlineKeyboardButton($"Page {snapshot.Page + 1} of {pages}")
                {
                    CallbackData = new CallbackQueryCallbackData("orders", "p:x").ToString()
                },
                new InlineKeyboardButton("Next ›")
                {
                    CallbackData = new CallbackQueryCallbackData("orders", "p:n").ToString()
                }
            });
            rows.Add(HomeButtonRow);
            return rows;
        }

        /// <summary>
        /// With a number the text is a list entry marked by a keycap digit; without one it is the
        /// detail view marked by a cart.
        /// </summary>
        private string FormatOrder(TelegramOrder order, int? number = null)
        {
            int marginRate = 100;
            string fiatSymbol = EngineUtils.ConvertToSymbolWherePossible(_engineSettingsService.GetUserBaseCurrency());
            decimal? orderValue = Value(order);
            // Same formula as FillPercent. The absolute quantity keeps sell-side signs from
            // flipping the percentage: filled 0.5 of quantity -2 gives 0.5/2*100 = 25.
            decimal? marginPerc = order.QuantityExchange == 0 ? null : order.FilledQuantity / Math.Abs(order.QuantityExchange) * marginRate;
            string prefix = number.HasValue ? KeycapNumber(number.Value) + " " : "🛒 ";
            // The Qty to Fill lines sit inside one Markdown code span opened at Qty and closed
            // after Fill, which is why the units inside it go through EscapeCodeText.
            return $"{prefix}*{TelegramInstrumentFormatter.FormatTitleMarkdown(order.SymbolDisplay, order.ExchangeName)}*{Environment.NewLine}" +
                $"{order.OrderType} · {order.OrderSide} · {(order.IsActive ? "Active" : "Inactive")}{Environment.NewLine}{Environment.NewLine}" +
                $"`Qty  : {FormatMagnitude(order.QuantityExchange)} {TelegramHelper.EscapeCodeText(order.QuantityExchangeUnit)}{Environment.NewLine}" +
                $"Val  : {TelegramUtils.FormatCurrency(orderValue, fiatSymbol, TelegramFormatting.Abbreviated)}{Environment.NewLine}" +
                $"Px   : {FormatPrice(order.Price)} {TelegramHelper.EscapeCodeText(order.QuoteCurrency)}{Environment.NewLine}" +
                $"Fill : {FormatPercent(marginPerc)}`";
        }

        /// <summary>
        /// Works through a failure string: null means success, and any text becomes the message on
        /// the result screen. Every path, including exceptions, ends at the result screen.
        /// </summary>
        private async Task CancelOrderAsync(long chatId, DetailsSession detailsSession)
        {
            string failure = null;
            try
            {
                // Looks the order up again in live data by key and order id, so an order that
                // filled or was cancelled since the snapshot is reported instead of sent.
                TelegramOrder currentOrder = TelegramDataProvider.GetOrders(_sWFunnel).FirstOrDefault(x =>
                    x.IsActive
                    && x.ApiKeyUniqueId == detailsSession.Order.ApiKeyUniqueId
                    && x.OrderId == detailsSession.Order.OrderId);
                if (currentOrder == null)
                {
                    failure = "The order is no longer active.";
                }
                else
                {
                    SWCancelOrder cancelOrder = new SWCancelOrder
                    {
                        ApiKeyUniqueId = currentOrder.ApiKeyUniqueId,
                        OrderId = currentOrder.OrderId
                    };
                    cancelOrder.AddOrderCreationSource(OrderCreationSource.telegramBot);
                    List<SWTradeFeedback> feedbacks = await _sWFunnel.CancelOrders(new List<SWCancelOrder> { cancelOrder });
                    // Success requires exactly one feedback, and it must be successful. Otherwise
                    // the first unsuccessful feedback's error is shown, or a fixed message when
                    // there is none, e.g. when no feedback came back.
                    if (feedbacks.Count != 1 || feedbacks[0].TradeState != TradeState.successful)
                    {
                        failure = feedbacks.FirstOrDefault(x => x.TradeState != TradeState.successful)?.ErrorMessage
                            ?? "The exchange did not confirm the cancellation.";
                    }
                }
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(CancelOrderAsync));
                failure = "An unexpected error occurred while cancelling the order.";
            }

            await ShowCancellationResultAsync(chatId, detailsSession.Order, failure);
        }

        /// <summary>
        /// Records the outcome for telemetry, then swaps the details session for a result session,
        /// so from here only "result:orders" (and the buttons outside this controller) can act.
        /// </summary>
        private Task ShowCancellationResultAsync(long chatId, TelegramOrder order, string failure)
        {
            RecordActionOutcome("orders.cancel", failure == null);
            _detailsSessions.TryRemove(chatId, out _);
            _resultSessions.AddOrUpdate(chatId, new ResultSession(), (_, _) => new ResultSession());
            string state = failure == null ? "Cancelled" : "Failed";
            string message = failure == null ? "Order cancelled successfully." : $"Order cancellation failed: {failure}";
            string text = $"🛒 *{TelegramInstrumentFormatter.FormatTitleMarkdown(order.SymbolDisplay, order.ExchangeName)}*{Environment.NewLine}" +
                $"{order.OrderType} · {order.OrderSide} · {state}{Environment.NewLine}{Environment.NewLine}" +
                TelegramHelper.EscapeDynamicText(message);
            return BaseSendOrUpdate(_chatIdToMessageId, chatId, text, new List<List<InlineKeyboardButton>>
            {
                new List<InlineKeyboardButton>
                {
                    CountedOrdersButton(new CallbackQueryCallbackData("orders", "result:orders").ToString()),
                    CountedPositionsButton("/positions")
                },
                HomeButtonRow
            });
        }

        /// <summary>
        /// Confirmation screen; the count it shows is the number of snapshot targets, which may be
        /// more than are still active when Confirm is pressed.
        /// </summary>
        private Task ShowBulkCancellationConfirmationAsync(long chatId, int orderCount)
        {
            return BaseSendOrUpdate(_chatIdToMessageId, chatId, $"🛒 *Orders*" + Environment.NewLine + Environment.NewLine +
                $"Confirm cancel {orderCount} orders",
                new List<List<InlineKeyboardButton>>
                {
                    new List<InlineKeyboardButton>
                    {
                        new InlineKeyboardButton("Confirm")
                        {
                            CallbackData = new CallbackQueryCallbackData("orders", "bulk:confirm").ToString()
                        },
                        new InlineKeyboardButton("Cancel")
                        {
                            CallbackData = new CallbackQueryCallbackData("orders", "bulk:cancel").ToString()
                        }
                    },
                    HomeButtonRow
                });
        }

        /// <summary>
        /// Keeps only targets that are still active now and counts the rest as skipped: 5 targets
        /// with 3 still live gives skippedCount 2. With no live orders nothing is sent.
        /// </summary>
        private async Task CancelAllOrdersAsync(long chatId, BulkCancellationSession session)
        {
            HashSet<(string ApiKeyUniqueId, string OrderId)> targetIds = session.Targets
                .Select(x => (x.ApiKeyUniqueId, x.OrderId)).ToHashSet();
            // GetActiveOrders applies the current algo-order setting, so only orders it still
            // returns are cancelled.
            List<TelegramOrder> liveOrders = GetActiveOrders()
                .Where(x => targetIds.Contains((x.ApiKeyUniqueId, x.OrderId)))
                .ToList();
            int skippedCount = session.Targets.Count - liveOrders.Count;
            if (liveOrders.Count == 0)
            {
                await ShowBulkCancellationResultAsync(chatId, "No snapshot orders remained to cancel.");
                return;
            }

            int failedCount;
            try
            {
                Dictionary<(string ApiKeyUniqueId, string OrderId), OrderCancellationTarget> originalTargets =
                    session.Targets.ToDictionary(x => (x.ApiKeyUniqueId, x.OrderId));
                List<SWCancelOrder> cancelOrders = liveOrders.Select(order =>
                {
                    SWCancelOrder cancelOrder = new SWCancelOrder
                    {
                        ApiKeyUniqueId = order.ApiKeyUniqueId,
                        OrderId = order.OrderId
                    };
                    cancelOrder.AddOrderCreationSource(OrderCreationSource.telegramBot);
                    return cancelOrder;
                }).ToList();
                List<SWTradeFeedback> feedbacks = await _sWFunnel.CancelOrders(cancelOrders);
                // Unsuccessful feedbacks plus any missing ones count as failures: 3 sent with 2
                // successful feedbacks gives 0 + 1 = 1.
                failedCount = feedbacks.Count(item => item.TradeState != TradeState.successful)
                    + Math.Max(0, cancelOrders.Count - feedbacks.Count);
                // A count mismatch that produced no failures (more feedbacks than requests) is
                // still shown as a failure.
                if (feedbacks.Count != cancelOrders.Count && failedCount == 0)
                {
                    failedCount = 1;
                }
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(CancelAllOrdersAsync));
                // If the call throws, every live order is reported as failed, since their outcome
                // is unknown.
                failedCount = liveOrders.Count;
            }

            string message = failedCount == 0
                ? $"All {liveOrders.Count} orders cancelled"
                : $"{failedCount} order cancellations failed";
            if (skippedCount > 0)
            {
                message += $". {skippedCount} orders were no longer active.";
            }

            await ShowBulkCancellationResultAsync(chatId, message);
        }

        private Task ShowBulkCancellationResultAsync(long chatId, string message)
        {
            // Success is judged by the message text: only the all-cancelled message starts with
            // "All ", so both the no-orders message and any failure message count as unsuccessful.
            RecordActionOutcome("orders.cancel_all", message.StartsWith("All ", StringComparison.Ordinal));
            _detailsSessions.TryRemove(chatId, out _);
            _bulkCancellationSessions.TryRemove(chatId, out _);
            _resultSessions.AddOrUpdate(chatId, new ResultSession(), (_, _) => new ResultSession());
            return BaseSendOrUpdate(_chatIdToMessageId, chatId, $"🛒 *Orders*{Environment.NewLine}{Environment.NewLine}{message}",
                new List<List<InlineKeyboardButton>>
                {
                    new List<InlineKeyboardButton>
                    {
                        CountedOrdersButton(new CallbackQueryCallbackData("orders", "result:orders").ToString()),
                        CountedPositionsButton("/positions")
                    },
                    HomeButtonRow
                });
        }

        /// <summary>
        /// Orders with no algo flag set are treated as non-algo, so they show even when algo orders
        /// are hidden.
        /// </summary>
        private IEnumerable<TelegramOrder> GetActiveOrders()
        {
            bool showAlgoOrders = _telegramSettingsService.GetTelegramSettingsClone().ShowAlgoOrders;
            return TelegramDataProvider.GetOrders(_sWFunnel)
                .Where(x => x.IsActive && (showAlgoOrders || !x.ExecutionAlgoOrder.GetValueOrDefault()));
        }

        /// <summary>
        /// Order value in quote terms, quantity times price, e.g. 2 × 30000 = 60000; the quantity's
        /// sign is kept, and it is null when there is no price.
        /// </summary>
        private static decimal? Value(TelegramOrder order)
        {
            return order.Price.HasValue ? order.QuantityExchange * order.Price.Value : null;
        }

        /// <summary>
        /// Null for zero quantity, which avoids dividing by zero; that order then sorts as a
        /// missing value.
        /// </summary>
        private static decimal? FillPercent(TelegramOrder order)
        {
            return order.QuantityExchange == 0 ? null : order.FilledQuantity / Math.Abs(order.QuantityExchange) * 100;
        }

        private static IReadOnlyList<TelegramOrder> GetCurrentPage(OrderSnapshot snapshot)
        {
            return TelegramPagination.CurrentPage(snapshot, PageSize);
        }

        /// <summary>
        /// Symbol starts ascending (A to Z); Value and Fill start descending so the largest come
        /// first.
        /// </summary>
        private static bool DefaultDescending(OrderSort sort)
        {
            return sort != OrderSort.Symbol;
        }

        private static InlineKeyboardButton SortButton(string label, OrderSort sort, OrderSnapshot snapshot)
        {
            return new InlineKeyboardButton((snapshot.Sort == sort ? (snapshot.Descending ? "↓ " : "↑ ") : "") + label)
            {
                CallbackData = new CallbackQueryCallbackData("orders", $"s:{sort}").ToString()
            };
        }

        private static string KeycapNumber(int number) => TelegramUi.KeycapNumber(number);
        /// <summary>
        /// Null input, or a null result from the formatter, both show as an em dash.
        /// </summary>
        private static string FormatMagnitude(decimal? value) => value == null ? "—" : TelegramUtils.FormatValue(value.Value, TelegramFormatting.Magnitude)?.ToString() ?? "—";
        private static string FormatPrice(decimal? value) => value == null ? "—" : TelegramUtils.FormatValue(value.Value, TelegramFormatting.RemoveTrailingZeros)?.ToString() ?? "—";
        private static string FormatTwoDecimals(decimal? value) => value == null ? "—" : TelegramUtils.FormatValue(value.Value, TelegramFormatting.TwoDecimals)?.ToString() ?? "—";
        private static string FormatPercent(decimal? value) => value == null ? "—" : FormatTwoDecimals(value) + "%";

        /// <summary>
        /// Concrete snapshot type shared by the list state and the sessions, so "back" and
        /// "bulk:cancel" can restore it directly.
        /// </summary>
        private sealed class OrderSnapshot : TelegramPagedSnapshot<TelegramOrder, OrderSort>
        {
        }

        /// <summary>
        /// Keeps the order as shown when it was opened, plus the list to return to; the cancel path
        /// uses only its key and id to look up live data.
        /// </summary>
        private sealed class DetailsSession
        {
            public required TelegramOrder Order { get; init; }
            public required OrderSnapshot OriginatingSnapshot { get; init; }
        }

        /// <summary>
        /// Empty marker: its presence in _resultSessions is the only state the result screen needs.
        /// </summary>
        private sealed class ResultSession
        {
        }

        /// <summary>
        /// Holds the targets frozen at the moment "bulk" was pressed and the list that
        /// "bulk:cancel" restores.
        /// </summary>
        private sealed class BulkCancellationSession
        {
            public required OrderSnapshot OriginatingSnapshot { get; init; }
            public required List<OrderCancellationTarget> Targets { get; init; }
        }

        /// <summary>
        /// A record, so targets compare by value.
        /// </summary>
        private sealed record OrderCancellationTarget(
            string ApiKeyUniqueId,
            string OrderId,
            OrderCreationSource OrderCreationSource);

        /// <summary>
        /// Member names travel in callback data as "s:{name}", so renaming a member changes the
        /// data its sort button sends.
        /// </summary>
        private enum OrderSort
        {
            Value,
            Symbol,
            Fill
        }
    }
}
