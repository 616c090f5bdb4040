/*
 * Turns Bybit order and execution updates into the engine's order and fill records, and places and
 * cancels orders on Bybit's spot, linear and inverse categories. Order updates are grouped by
 * category and handed to per-category update routines, while executions become SWFill objects that
 * are deduplicated by execution ID in _fills and reported together. Place and cancel requests
 * first run account and state checks, then pick the Bybit category string from the
 * ExchangeInstrumentKind and call _bybitPrivateExchange. After the exchange answers, they confirm
 * the order's state in _orders through the EnsureThisOrder... helpers. Every outcome, success or
 * failure, is reported through ProvideTradingFeedback.
 */
using log4net.Repository.Hierarchy;
using Org.BouncyCastle.Crypto.Parameters;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Bybit.Response;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;
using System.Collections.Concurrent;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    #region classicAccount
    // Have a classic spot account and another with just derivatives.
    // Places orders when triggered with USDC pairs like ETHUSDC.
    // That works fine. Shows in Bybit orders/trades.
    // No USDC acccount to Spot account transfer is possible.

    // There are Unified and Classic UTA accounts. 
    // Right now we cannot trade USDC on classic accounts. (no idea if we ever will also)
    // When your order NEEDS to floor/ceil based on the # of decimals of the price, returns a 400 error. 10001:
    // {"retCode":10001,"retMsg":"Qty invalid","result":{},"retExtInfo":{},"time":1762026974165}
    // When you specify a valid quantity, no errors.

    // If enough balance is not there this ins the 400 response 
    // {"retCode":170131,"retMsg":"Insufficient balance.","result":{},"retExtInfo":{},"time":1762070482957}
    #endregion

    public partial class BybitSWExchange : SWExchangeBase
    {
        /// <summary>
        /// Routes a batch of pushed order updates by category. The category is compared in lower
        /// case, so "Spot" and "spot" both match. Orders whose category is not spot, linear or
        /// inverse are dropped. The three groups are awaited one after another, spot first, so one
        /// group's update finishes before the next starts.
        /// </summary>
        private async Task OnOrders(List<Bybit_Order> orders)
        {
            var spotOrders = orders
                .Where(p => p.Category.ToLower() == "spot").ToList();
            if (spotOrders.Any())
            {
                await UpdateSpotOrders(spotOrders, false);
            }

            var perpOrders = orders
                .Where(p => p.Category.ToLower() == "linear").ToList();
            if (perpOrders.Any())
            {
                await UpdateLinearOrders(perpOrders, false);
            }

            var inverseOrders = orders
                .Where(p => p.Category.ToLower() == "inverse").ToList();
            if (inverseOrders.Any())
            {
                await UpdateInverseOrders(inverseOrders, false);
            }
        }
        /// <summary>
        /// Converts pushed executions into SWFill objects and reports only the fills not seen
        /// before, in one NotifyFills call. An execution is skipped, with a once-only warning, when
        /// its category has no ExchangeInstrumentKind mapping or its symbol and kind resolve to no
        /// instrument. No fill is created for it in that case.
        /// </summary>
        private async Task OnExecutions(List<Bybit_Execution> executions)
        {
            List<SWFill> swFills = [];
            foreach (var execution in executions)
            {
                if (!_accountConfig.BybitCategoryToEikMapping.TryGetValue(execution.Category.ToLower(), out var _eik))
                {
                    await Logger.LogWarningMessageOnce($"Unable to derive ExchangeInstrumentKind from category {execution.Category} on Bybit. This fill will not be shown.", execution);
                    continue;

                }
                // The lookup key is the exchange symbol plus the mapped kind, so the same symbol
                // in two categories resolves to two different instruments.
                var uesPerp = new UniqueExchangeSymbol(execution.Symbol, _eik);
                if (!Bob.GetSWInstrumentFromUniqueExchangeSymbolInternal(uesPerp, out var instrument))
                {
                    await Logger.LogWarningMessageOnce($"Unable to retrieve SWInstrument from UniqueExchangeSymbol {uesPerp} on Bybit. This fill will not be shown.", execution);
                    continue;
                }
                // An execution can arrive before its order is known. In that case a minimal order
                // is built from the instrument, so the fill has a parent order and a SourceGuid to
                // copy.
                if (!_orders.TryGetValue(execution.OrderId, out var order))
                {
                    order = GetNewSWOrder(execution.OrderId);
                    if (!string.IsNullOrEmpty(execution.OrderLinkId))
                    {
                        order.ClientOrderId = execution.OrderLinkId;
                    }
                    if (instrument.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot)
                    {
                        // Only spot orders are forced to NotApplicable. Other kinds keep whatever
                        // PositionSide GetNewSWOrder gave them.
                        order.PositionSide = PositionSide.NotApplicable;
                    }

                    order.SWDisplayBaseCurrency = instrument.SWDisplayBaseCurrency;
                    order.InstrumentHashCode = instrument.HashCode;
                    order.SymbolExchange = execution.Symbol;
                    order.SymbolSW = instrument.SymbolSW;

                    order.BaseCurrency = instrument.BaseCurrency;
                    order.QuoteCurrency = instrument.QuoteCurrency;
                    // The fee currency is assumed to be the quote currency for orders created
                    // here. Updates from OnOrders may set it differently later.
                    order.ExchangeFeeCurrency = order.QuoteCurrency;
                    order.InstrumentKind = instrument.InstrumentKind;
                    order.ExchangeInstrumentKind = instrument.ExchangeInstrumentKind;
                    order.TriggerReferencePrice = TriggerReferencePrice.Last;

                    order.QuantityExchangeUnit = instrument.GetDefaultQuantityCurrency();
                    order.TimeReceivedAsReportedByExchange = TimeUtils.DateTimeFromMilliseconds(execution.ExecTime);
                    order.ExchangeOrPOCOCreationTimeUTC = SWDateTime.UTCNow;

                    order.SettlementCurrency = instrument.SettlementCurrency;
                    order.ExpiryDateTime = instrument.ExpiryDateTime;

                    // This runs before TryAdd and before the fill is built, because the fill
                    // copies order.SourceGuid below.
                    AssignSourceGuidAndCreationSourceIfClientOrderIdExists(order);
                    // If another update added the same ID in the meantime, TryAdd keeps the
                    // existing entry. The local order is still used for this fill's SourceGuid.
                    _orders.TryAdd(order.Id, order);
                }

                // Fills are keyed by ExecId, so a replayed execution produces no second fill and
                // no second notification.
                if (!_fills.TryGetValue(execution.ExecId, out var fillExistingCheck))
                {
                    var swPerpFill = GetNewSWFill(execution.ExecId);
                    swPerpFill.SourceGuid = order.SourceGuid;
                    swPerpFill.ExchangeName = PrivateExchange.ExchangeName;
                    swPerpFill.ExchangeInstrumentKind = _eik;
                    swPerpFill.OrderId = execution.OrderId;
                    swPerpFill.ClientOrderId = execution.OrderLinkId;
                    swPerpFill.SymbolExchange = execution.Symbol;
                    swPerpFill.SymbolSW = instrument.SymbolSW;
                    swPerpFill.QuantityExchangeUnit = instrument.GetDefaultQuantityCurrency();
                    swPerpFill.ExecutionTimeUTC = TimeUtils.DateTimeFromMilliseconds(execution.ExecTime);
                    swPerpFill.IsMaker = execution.IsMaker;
                    swPerpFill.Tag = execution;

                    if (execution.ExecPrice != null) swPerpFill.Price = (decimal)execution.ExecPrice;
                    // The sign of the quantity comes from Side, not from ExecQty. For example,
                    // ExecQty 0.5 with Side "Sell" becomes Abs(0.5) = 0.5 and then -0.5, while
                    // "Buy" stays 0.5. When ExecQty is null, the default from GetNewSWFill is kept
                    // and still negated for sells.
                    if (execution.ExecQty != null) swPerpFill.FilledQuantity = Math.Abs((decimal)execution.ExecQty);
                    if (execution.Side.ToLower() == "sell") swPerpFill.FilledQuantity *= -1;

                    // A second TryAdd guards against a concurrent add between the lookup above and
                    // here. Only the caller that wins the add reports the fill.
                    if (_fills.TryAdd(execution.ExecId, swPerpFill))
                    {
                        swFills.Add(swPerpFill);
                    }
                }
            }
            if (swFills.Count > 0)
            {
                // The above code builds SWFill objects, so notify
                await NotifyFills(swFills);
            }
            return;
        }
        #region Trading

        #region Common methods across Instrument Kinds
        /// <summary>
        /// Generates a client order ID with arguments false and 36 and no 128-bit hex form, and
        /// copies it to the feedback even when it comes back empty. A non-empty ID is mapped to the
        /// order's creation source and SourceGuid, with Guid.Empty when SourceGuid is null. Later
        /// updates carrying this ID can then be traced to where the order came from. An empty ID
        /// only logs a once-only warning, and the caller goes on placing the order.
        /// </summary>
        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = await GetBaseClientOrderId(false, 36, is128BitHexString: false, order.OrderCreationSource);
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            if (!order.ClientOrderId.IsNullOrEmpty())
            {
                _ = _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
            }
            else
            {
                await Logger.LogWarningMessageOnce($"Failed to create client order ID for a {exchangeInstrumentKind} order on exchange {PrivateExchange.ExchangeName}.");
            }
        }
        /// <summary>
        /// Cancels one order after three guards, and each guard reports failed feedback and returns
        /// without calling the exchange. The guards are: the order is unknown in _orders, the
        /// account is classic and the order is quoted in USDC, or the order is already
        /// AllCancelled. The last guard uses Info severity because nothing needs to be done.
        /// </summary>
        public override async Task<SWTradeFeedback> CancelOrder(SWCancelOrder cancelOrder)
        {
            SWCancelOrderFeedback tf = BuildSWCancelOrderFeedback(cancelOrder);
            if (!_orders.TryGetValue(cancelOrder.OrderId, out var swOrder))
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = $"Order not available in Ixnoren on Exchange {Key.ExchangeName}.";
                await ProvideTradingFeedback(tf);
                return tf;
            }

            // The order DTO is attached before the guards that follow, so their failure feedback
            // already carries the order details.
            tf.SetSWOrder(swOrder.GetDTO());

            if (_accountConfig.IsClassicAccount && swOrder.QuoteCurrency == "USDC")
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = "Bybit v5 API does not support USDC instrument trading for Normal accounts at the time of writing. Ixnoren is monitoring this for updates. If you believe the instrument should be available, please log a feature request.";
                await ProvideTradingFeedback(tf);
                return tf;
            }



            if (swOrder.OrderState == OrderState.AllCancelled)
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = "Order has already been cancelled.";
                tf.ErrorSeverity = ErrorSeverity.Info;
                await ProvideTradingFeedback(tf);
                return tf;
            }

            try
            {
                tf.TradeState = TradeState.Requested;
                // The switch reads the kind from the DTO just attached, and maps it to Bybit's
                // category string: "inverse", "spot" or "linear".
                switch (tf.SWOrder.ExchangeInstrumentKind)
                {
                    case ExchangeInstrumentKind.Inverse:
                        await _bybitPrivateExchange.CancelOrder(cancelOrder.OrderId, swOrder.SymbolExchange, category: "inverse");
                        break;
                    case ExchangeInstrumentKind.Spot:
                        await _bybitPrivateExchange.CancelOrder(cancelOrder.OrderId, swOrder.SymbolExchange, category: "spot");
                        break;
                    case ExchangeInstrumentKind.Linear_Perp:
                        await _bybitPrivateExchange.CancelOrder(cancelOrder.OrderId, swOrder.SymbolExchange, category: "linear");
                        break;
                    default:
                        throw new NotImplementedException($"Bybit order cancellation for ExchangeInstrumentKind {tf.SWOrder.ExchangeInstrumentKind} not implemented.");
                }
            }
            catch (ExchangeException exEx)
            {
                // An exchange rejection is turned into failed feedback. Neither the exchange order
                // ID nor the cancelled-state check is set on this path.
                tf.PopulateFailedTradeFeedbackFromExchangeException(exEx);
                await ProvideTradingFeedback(tf);
                return tf;
            }

            tf.TradeState = TradeState.Completed;
            tf.ExchangeOrderId = cancelOrder.OrderId;

            SWEnsureOrderAddedInfo eoai = new()
            {
                ExchangeOrderId = tf.ExchangeOrderId,
                SymbolExchange = swOrder.SymbolExchange,
                ExchangeInstrumentKind = swOrder.ExchangeInstrumentKind
            };
            // Completed only means Bybit accepted the request. The flag records whether the local
            // order was confirmed cancelled by querying the order again.
            tf.OrderStateIsCancelledInSWExchange = await EnsureThisOrderIsCancelled(eoai);
            await ProvideTradingFeedback(tf);
            return tf;
        }
        /// <summary>
        /// Checks one order's cancelled state by handing the generic overload the realtime query
        /// and the update routine for the order's category. Kinds other than inverse, spot and
        /// linear return true after a warning, so callers see them as cancelled. Any exception is
        /// logged, the order is marked for recovery during reconciliation, and false is returned.
        /// </summary>
        protected async Task<bool> EnsureThisOrderIsCancelled(SWEnsureOrderAddedInfo eoai)
        {
            try
            {
                switch (eoai.ExchangeInstrumentKind)
                {
                    case ExchangeInstrumentKind.Inverse:
                        return await EnsureThisOrderIsCancelled<Bybit_Order>(eoai,
                            _bybitPrivateExchange.QueryInverseOrderRealtime, UpdateInverseOrders);
                    case ExchangeInstrumentKind.Spot:
                        return await EnsureThisOrderIsCancelled<Bybit_Order>(eoai,
                            _bybitPrivateExchange.QuerySpotOrderRealtime, UpdateSpotOrders);
                    case ExchangeInstrumentKind.Linear_Perp:
                        return await EnsureThisOrderIsCancelled<Bybit_Order>(eoai,
                            _bybitPrivateExchange.QueryLinearOrderRealtime, UpdateLinearOrders);
                    default:
                        Logger?.Warn($"{PrivateExchange.ExchangeName} EnsureThisOrderIsCancelled received a request for ExchangeInstrumentKind {eoai.ExchangeInstrumentKind} that is doesn't handle. Please send logs for a developer to fix this.");
                        return true;
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, nameof(EnsureThisOrderIsCancelled));
                await EnsureThisOrderIsBroughtBackDuringRecon(eoai);
                return false;
            }
        }
        /// <summary>
        /// Starts a CancelOrder task for every request without waiting in between, so the requests
        /// overlap. Results are returned in the same order as the input list. A guard failure
        /// inside CancelOrder comes back as failed feedback, not as an exception.
        /// </summary>
        public override async Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> cancelOrders)
        {
            List<Task<SWTradeFeedback>> cancelOrderTasks = new();

            cancelOrders.ForEach(cancelOrder =>
            {
                cancelOrderTasks.Add(CancelOrder(cancelOrder));
            });
            await Task.WhenAll(cancelOrderTasks).WithAggregatedExceptions();
            return cancelOrderTasks.Select(t => t.Result).ToList();
        }

        /// <summary>
        /// Sends one cancel-all request for spot, and one for each settlement currency in use for
        /// linear and inverse. It then reports feedback for every order that Bybit lists as
        /// cancelled. With two linear coins and one inverse coin, that is four requests in total.
        /// </summary>
        public override async Task<List<SWTradeFeedback>> CancelAllOrders()
        {
            Dictionary<string, SWCancelOrderFeedback> swTradeFeedback = [];
            List<Task<List<Bybit_PlaceOrCancelOrder_Response>>> cancelOrderTasks = new();

            var linearSettlementCurrencies = GetSettlementCurrenciesForExchangeInstrumentKind(ExchangeInstrumentKind.Linear_Perp);
            var inverseSettlementCurrencies = GetSettlementCurrenciesForExchangeInstrumentKind(ExchangeInstrumentKind.Inverse);
            // Create cancel requests
            List<Bybit_PlaceOrCancelOrder_Response> placeOrCancelOrderResponses = [];

            try
            {
                // Spot is cancelled without a coin argument, while linear and inverse requests are
                // made per settlement currency.
                cancelOrderTasks.Add(_bybitPrivateExchange.CancelAllOrders("spot"));
                linearSettlementCurrencies.ForEach(coin =>
                {
                    cancelOrderTasks.Add(_bybitPrivateExchange.CancelAllOrders("linear", coin));
                });
                foreach (var coin in inverseSettlementCurrencies)
                {
                    cancelOrderTasks.Add(_bybitPrivateExchange.CancelAllOrders("inverse", coin));
                    // Only inverse requests are spaced 100 ms apart, so their start times are
                    // staggered. Linear requests all start at once.
                    await Task.Delay(100);
                }
                // Wait for all cancel requests to get a response
                await Task.WhenAll(cancelOrderTasks).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                string message = ex.InnerException?.Message ?? ex.Message;
                await Logger.Error($"Exception cancelling all orders on {PrivateExchange.ExchangeName}: {message}", nameof(CancelAllOrders));
                // Do not return. Cannot know for sure at this point if the task list completed successfully or with an exception 
                // and there might be cancelled orders in the CompletedTasks collection.
            }

            // Responses are gathered from each task that finished successfully, so one failing
            // request does not discard orders that other requests did cancel.
            placeOrCancelOrderResponses = [];
            foreach (var task in cancelOrderTasks)
            {
                // get those that completed even though the wait threw an exception.
                if (task.IsCompletedSuccessfully)
                {
                    placeOrCancelOrderResponses.AddRange(task.Result);
                }
            }

            foreach (var placeOrCancelOrderResponse in placeOrCancelOrderResponses)
            {
                // A cancel request is built for each cancelled order so that the feedback has the
                // same shape as a single CancelOrder call.
                SWCancelOrder cancelOrder = new()
                {
                    ApiKeyUniqueId = PrivateExchange.Requestor.Key.UniqueId,
                    OrderId = placeOrCancelOrderResponse.OrderId,
                };
                SWCancelOrderFeedback tf = BuildSWCancelOrderFeedback(cancelOrder);
                if (!_orders.TryGetValue(cancelOrder.OrderId, out var swOrder))
                {
                    tf.TradeState = TradeState.Failed;
                    tf.ErrorMessage = $"Order not available in Ixnoren on Exchange {Key.ExchangeName}.";
                    await ProvideTradingFeedback(tf);
                }
                else
                {
                    tf.SetSWOrder(swOrder.GetDTO());

                    cancelOrder.AddOrderCreationSource(swOrder.OrderCreationSource);
                    SWEnsureOrderAddedInfo eoai = new()
                    {
                        ExchangeOrderId = tf.ExchangeOrderId,
                        SymbolExchange = swOrder.SymbolExchange,
                        ExchangeInstrumentKind = swOrder.ExchangeInstrumentKind
                    };
                    tf.OrderStateIsCancelledInSWExchange = await EnsureThisOrderIsCancelled(eoai);
                }

                // TryAdd keeps the first feedback when the same order ID appears in more than one
                // response. The returned list therefore has one entry per order ID, although
                // ProvideTradingFeedback runs for each response.
                swTradeFeedback.TryAdd(cancelOrder.OrderId, tf);
                tf.TradeState = TradeState.Completed;
                await ProvideTradingFeedback(tf);
            }

            return [.. swTradeFeedback.Values];
        }
        #endregion Common methods across Instrument Kinds

        #region Swap (Linear)
        #endregion Swap (Linear)
        #region Shared methods used by Swap and Futures

        #endregion Shared methods used by Swap and Futures

        #region Futures (Inverse)
        #endregion Futures (Inverse)

        #region Spot

        // https://www.bybit.com/en/help-center/article/Order-Price-Deviation-Limit-for-Spot-Trading
        #endregion Spot

        internal override async Task<SWPlaceOrderFeedback> PlaceOrder_Internal(SWPlaceOrder order, AccountInstrument accountInstrument)
        {
            // Places one order. A classic account cannot trade USDC-quoted instruments, so that
            // case fails at once, before any client order ID is generated.
            SWPlaceOrderFeedback tf = BuildSWPlaceOrderFeedback(order);
            if (_accountConfig.IsClassicAccount && accountInstrument.QuoteCurrency == "USDC")
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = "Bybit v5 API does not support USDC instrument trading for Normal accounts at the time of writing. Ixnoren is monitoring this for updates. If you believe the instrument should be available, please log a feature request.";
                await ProvideTradingFeedback(tf);
                return tf;
            }

            // A client order ID set by the caller is kept, and one is generated only when it is
            // empty. The feedback's ClientOrderId is overwritten from the exchange response on
            // success.
            if (string.IsNullOrEmpty(order.ClientOrderId))
            {
                await AssignClientIdToOrder(order, accountInstrument.ExchangeInstrumentKind, tf);
            }

            Bybit_PlaceOrCancelOrder_Response placeOrderResponse;
            try
            {
                tf.TradeState = TradeState.Requested;
                // The category string follows the instrument's kind as in CancelOrder. Kinds other
                // than inverse, spot and linear throw NotImplementedException inside the try.
                switch (accountInstrument.ExchangeInstrumentKind)
                {
                    case ExchangeInstrumentKind.Inverse:
                        placeOrderResponse = await CreateAndPlaceOrder("inverse", order, accountInstrument);
                        break;
                    case ExchangeInstrumentKind.Spot:
                        placeOrderResponse = await CreateAndPlaceOrder("spot", order, accountInstrument);
                        break;
                    case ExchangeInstrumentKind.Linear_Perp:
                        placeOrderResponse = await CreateAndPlaceOrder("linear", order, accountInstrument);
                        break;
                    default:
                        throw new NotImplementedException($"Bybit order placement for ExchangeInstrumentKind {accountInstrument.ExchangeInstrumentKind} not implemented.");
                }
            }
            catch (ExchangeException exEx)
            {
                tf.TradeState = TradeState.Failed;
                // The raw exchange error is always stored. The richer failure fields are filled in
                // only when the error carries a message.
                tf.ExchangeFeedback = exEx.ExchangeError.ToString();
                if (exEx.ExchangeError.ExchangeErrorMessage != null)
                {
                    tf.PopulateFailedTradeFeedbackFromExchangeException(exEx);
                }
                await ProvideTradingFeedback(tf);
                return tf;
            }

            tf.TradeState = TradeState.Completed;
            tf.ClientOrderId = placeOrderResponse.OrderLinkId;
            tf.ExchangeOrderId = placeOrderResponse.OrderId;
            // Without an exchange order ID, the order cannot be looked up to confirm it or record
            // it with the Cashier, so only a warning is logged.
            if (!string.IsNullOrEmpty(tf.ExchangeOrderId))
            {
                tf.OrderAddedToSWExchange = await EnsureThisOrderIsAddedToOrders(new SWEnsureOrderAddedInfo()
                {
                    ExchangeOrderId = tf.ExchangeOrderId,
                    SymbolExchange = accountInstrument.SymbolExchange,
                    ExchangeInstrumentKind = accountInstrument.ExchangeInstrumentKind
                });
                // The Cashier is told about the placement only after the order has been checked in
                // _orders.
                await _exchangeServicePackage.Cashier.NewOrderPlacementFeedback(tf, accountInstrument);
            }
            else
            {
                await Logger.Warn($"{PrivateExchange.ExchangeName} did not return an order Id for symbol: {accountInstrument.SymbolExchange}. This will impact billing.");
            }

            await ProvideTradingFeedback(tf);
            return tf;
        }

        /// <summary>
        /// Settles a batch placement. The swTradeFeedback keys must be the client order IDs that
        /// were sent, because Bybit's OrderLinkId is looked up against them. Entries still waiting
        /// must be in Requested state when this is called. Orders from tasks that completed
        /// successfully mark their entry Completed, confirm it in _orders and log it with the
        /// Cashier. Every entry still in Requested afterwards is marked Failed with errorMessage.
        /// </summary>
        private async Task LoopThroughBatchOrderPlacementTasksAndProvideFeedback(
            Dictionary<string, SWPlaceOrderFeedback> swTradeFeedback,
            List<Task<List<Bybit_Order>>> batchOrderTasks,
            string errorMessage)
        {
            // successful batch order placement tasks will return a list of Bybit_Order objects
            var bybitOrders = batchOrderTasks.Where(x => x.IsCompletedSuccessfully)
                                             .Select(x => x.Result)
                                             .SelectMany(x => x)
                                             .ToList();

            // highest priority - respond with trading feedback for submitted orders
            foreach (var bybitOrder in bybitOrders)
            {
                // Results are matched by OrderLinkId, not by list position, so the order of the
                // returned results does not matter.
                if (swTradeFeedback.TryGetValue(bybitOrder.OrderLinkId, out var swFeedback))
                {
                    swFeedback.TradeState = TradeState.Completed;
                    swFeedback.ClientOrderId = bybitOrder.OrderLinkId;
                    swFeedback.ExchangeOrderId = bybitOrder.OrderId;
                    // The whole returned Bybit order is stored serialized as the exchange feedback
                    // for this entry.
                    swFeedback.ExchangeFeedback = bybitOrder.Serialize();
                    // Without an account instrument there is no symbol and kind to query, so the
                    // order is reported as not added instead of being checked.
                    if (TryGetAccountInstrument(swFeedback.SymbolSW, out var accountInstrument))
                    {
                        SWEnsureOrderAddedInfo eoai = new()
                        {
                            ExchangeOrderId = swFeedback.ExchangeOrderId,
                            SymbolExchange = accountInstrument.SymbolExchange,
                            ExchangeInstrumentKind = accountInstrument.ExchangeInstrumentKind
                        };
                        swFeedback.OrderAddedToSWExchange = await EnsureThisOrderIsAddedToOrders(eoai);
                    }
                    else
                    {
                        swFeedback.OrderAddedToSWExchange = false;
                    }
                    await ProvideTradingFeedback(swFeedback);
                    await LogOrderWithCashier(swFeedback, swFeedback.SymbolSW);
                }
                else
                {
                    // An OrderLinkId that is not among the sent IDs is only logged at Debug level,
                    // and no feedback entry is created for it.
                    await Logger.Debug($"{PrivateExchange.ExchangeName} returned a ClientOrderId: {bybitOrder.OrderLinkId} that ixnoren did not send during batch order placement.");
                }
            }

            // for all in CreatedPendingCompletion, update status to Failed, since it was not completed.
            var unfulfilled = swTradeFeedback.Values.Where(v => v.TradeState == TradeState.Requested).ToList();
            // Entries that were already Completed or Failed before this point keep their state.
            // Only those still in Requested are failed here and reported.
            foreach (var swFeedback in unfulfilled)
            {
                swFeedback.TradeState = TradeState.Failed;
                swFeedback.ErrorMessage = errorMessage;
                await ProvideTradingFeedback(swFeedback);
            }
        }
        #endregion
    }
}
