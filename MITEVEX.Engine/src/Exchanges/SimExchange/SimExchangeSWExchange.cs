/*
 * Adapts SimExchangePrivateExchange to SWExchangeBase. Init subscribes OnOrderUpdate before the
 * first RefreshAccount, so no update is lost between the read and the subscription. Duplicates are
 * absorbed by ApplyOrder's staleness test and ApplyFill's trade-id check. Trading calls build the
 * exchange request, call Sim, and pass the reply through ApplyOrderUpdate, the same path socket
 * updates take. Order and fill changes are made under _accountLock. RefreshBalancesAndPositions
 * then reads the wallets and positions, applies them under the same lock, and subscribes
 * OnMarketPrice for every symbol held. Exchange symbols are mapped to engine instruments by
 * TryGetInstrument, and anything it cannot resolve is skipped.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.SimExchange
{
    /// <summary>
    /// One account on the simulated exchange as the engine trades it. Orders, fills, balances and
    /// positions are loaded when the account starts and then follow the exchange's order stream:
    /// each order update brings its fills, and the balances and positions the fills changed are read
    /// again, as they are on each price of an instrument the account holds. The replies to placing,
    /// amending and cancelling are applied at once as well, so the account is current when a trading
    /// call returns. The exchange keeps one wallet per currency for spot and perpetuals alike.
    /// </summary>
    public class SimExchangeSWExchange : SWExchangeBase
    {
        /// <summary>
        /// Serialises every change to orders, fills, balances and positions coming from socket
        /// updates, trading replies and price refreshes. SemaphoreSlim is not reentrant, so code
        /// holding it never calls ApplyOrderUpdate or RefreshBalancesAndPositions; each refresh
        /// runs after the release.
        /// </summary>
        private readonly SemaphoreSlim _accountLock = new(1, 1);
        /// <summary>
        /// The leverage last confirmed by the exchange, by engine symbol. Only AdjustLeverage fills
        /// it, so an instrument set up before any adjustment gets
        /// SimExchangeAccount.DefaultLeverage.
        /// </summary>
        private readonly SWConcDictionary<string, decimal> _leverages = new();

        public SimExchangeSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
            : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
        }

        /// <summary>
        /// Throws InvalidCastException if the base was built with another private exchange type.
        /// </summary>
        private SimExchangePrivateExchange Sim => (SimExchangePrivateExchange)PrivateExchange;

        /// <summary>
        /// The order here is also the order in which TryGetInstrument tries the kinds, spot first.
        /// </summary>
        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => new() { ExchangeInstrumentKind.Spot, ExchangeInstrumentKind.Perpetual };

        #region Start-up

        protected override async Task Init_Internal()
        {
            await Init_Internal_Common();
            // Subscribed before the first read, so changes made after this point are covered by
            // the stream.
            await Sim.SubscribeToOrders(SWSubscribeType.Subscribe, OnOrderUpdate);
            // If this throws, none of the loaded flags below are set.
            await RefreshAccount();

            _swExchangeInfo.BalancesLoaded = true;
            _swExchangeInfo.PositionsLoaded = true;
            _swExchangeInfo.OrdersLoaded = true;
            _swExchangeInfo.FillsLoaded = true;
            _swExchangeInfo.KeyValid = true;
            await NotifySWExchangeInfoChanged();
        }

        /// <summary>
        /// Reads the account's orders, fills, balances and positions and applies them.
        /// </summary>
        private async Task RefreshAccount()
        {
            // Both reads run outside the lock so it is never held across network calls. If they
            // return an order older than a socket update already applied, ApplyOrder rejects it.
            var orders = await Sim.GetOrders();
            var fills = await Sim.GetFills();
            await _accountLock.WaitAsync();
            try
            {
                foreach (var order in orders)
                {
                    ApplyOrder(order);
                }
                // ApplyFill returns null for fills already held or with an unknown symbol, so only
                // new fills are notified.
                var newFills = fills.Select(ApplyFill).Where(f => f != null).Select(f => f!).ToList();
                await NotifyOrdersChanged();
                await NotifyFills(newFills);
            }
            finally
            {
                _accountLock.Release();
            }
            // Called after the release because it takes the lock itself.
            await RefreshBalancesAndPositions();
        }

        /// <summary>
        /// Every instrument is tradeable for the account; perpetuals trade in cross margin at the
        /// exchange's leverage for the account.
        /// </summary>
        protected internal override AccountInstrument SetupDefaultAccountInstrumentsValues(ISWInstrument swi)
        {
            // Every account instrument is tradeable; spot instruments keep the remaining defaults.
            var accountInstrument = new AccountInstrument(Key.UniqueId) { AccountInstrumentTradeable = true };
            if (swi.InstrumentKind == InstrumentKind.Perpetual)
            {
                // After AdjustLeverage has confirmed 5 for a symbol, a newly set-up account
                // instrument gets 5; before that it gets the default.
                decimal leverage = _leverages.TryGetValue(swi.SymbolSW, out var known) ? known : SimExchangeAccount.DefaultLeverage;
                accountInstrument.MarginMode = MarginMode.Cross;
                accountInstrument.CrossMarginLeverage = leverage;
                // Cross and isolated leverage are set alike so either field reads the exchange's
                // value.
                accountInstrument.IsolatedMarginLeverage = leverage;
            }
            return accountInstrument;
        }

        /// <summary>
        /// One wallet per currency serves every instrument kind.
        /// </summary>
        protected override SWBalance GetBalanceForCurrency(string currency, ExchangeInstrumentKind? instrumentKind) => base.GetBalanceForCurrency(currency, null);

        #endregion

        #region Trading

        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = await GetBaseClientOrderId(false, 32, false, order.OrderCreationSource);
            // The assigned id goes into the feedback even when it turns out empty.
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            if (!string.IsNullOrEmpty(order.ClientOrderId))
            {
                // Recorded only for a non-empty id; TryAdd keeps the first entry if the id is
                // already present.
                _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
            }
        }

        internal override async Task<SWPlaceOrderFeedback> PlaceOrder_Internal(SWPlaceOrder order, AccountInstrument accountInstrument)
        {
            var tf = BuildSWPlaceOrderFeedback(order);
            tf.SymbolSW = order.SymbolSW;
            // Zero is refused locally before any client id is assigned or request sent; otherwise
            // the sign of Quantity is the side.
            if (order.Quantity == 0)
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = "Cannot place an order with quantity 0.";
                await ProvideTradingFeedback(tf);
                return tf;
            }
            if (string.IsNullOrEmpty(order.ClientOrderId))
            {
                // An id given by the caller is kept as it is.
                await AssignClientIdToOrder(order, accountInstrument.ExchangeInstrumentKind, tf);
            }
            tf.ClientOrderId = order.ClientOrderId;

            // A quantity of -0.5 becomes IsBuy false with a Quantity of 0.5.
            var request = new SimExchangeOrderRequest
            {
                Symbol = accountInstrument.SymbolExchange,
                IsBuy = order.Quantity > 0,
                Quantity = Math.Abs(order.Quantity),
                ReduceOnly = order.ReduceOnly,
                ClientOrderId = order.ClientOrderId ?? string.Empty,
            };
            switch (order)
            {
                case SWPlaceLimitOrder limit:
                    request.OrderType = OrderType.Limit;
                    request.Price = limit.Price;
                    // A post-only time in force is the post-only flag on a good-till-cancel order here.
                    request.PostOnly = limit.PostOnly || limit.TimeInForce == TimeInForce.PostOnly;
                    // A PostOnly time in force becomes GoodTillCancel with the post-only flag set,
                    // and Unknown becomes GoodTillCancel.
                    request.TimeInForce = limit.TimeInForce is TimeInForce.Unknown or TimeInForce.PostOnly ? TimeInForce.GoodTillCancel : limit.TimeInForce;
                    request.ExpiryDateTimeUTC = limit.ExpiryDateTimeUTC;
                    break;
                case SWPlaceMarketOrder:
                    request.OrderType = OrderType.Market;
                    // Market orders always go as immediate-or-cancel, and their Price stays 0.
                    request.TimeInForce = TimeInForce.ImmediateOrCancel;
                    break;
                // Any other order type fails with feedback and no request reaches the exchange.
                default:
                    tf.TradeState = TradeState.Failed;
                    tf.ErrorMessage = $"{order.GetType().Name} orders are not supported on {Key.ExchangeName}.";
                    await ProvideTradingFeedback(tf);
                    return tf;
            }

            SimExchangeOrderMessage reply;
            try
            {
                tf.TradeState = TradeState.Requested;
                reply = await Sim.PlaceOrder(request);
            }
            catch (ExchangeException ex)
            {
                tf.TradeState = TradeState.Failed;
                // Copies the exchange error into the failed feedback.
                tf.PopulateFailedTradeFeedbackFromExchangeException(ex);
                await ProvideTradingFeedback(tf);
                return tf;
            }

            tf.ExchangeOrderId = reply.OrderId;
            // Applied at once, so the account is current when this returns. A later socket copy of
            // the same state is either reapplied as it stands or rejected as older, and its fills
            // are dropped by trade id.
            await ApplyOrderUpdate(reply);
            // False when the symbol could not be resolved, since ApplyOrder then stores nothing.
            tf.OrderAddedToSWExchange = _orders.ContainsKey(reply.OrderId);
            // A rejection comes back as a normal reply rather than an exception. It is stored with
            // state Rejected and reported as a failure.
            if (reply.State == OrderState.Rejected)
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = reply.RejectReason ?? "The order was rejected.";
            }
            else
            {
                tf.TradeState = TradeState.Completed;
            }
            await ProvideTradingFeedback(tf);
            return tf;
        }

        public override async Task<SWTradeFeedback> CancelOrder(SWCancelOrder cancelOrder)
        {
            var tf = BuildSWCancelOrderFeedback(cancelOrder);
            // The id is checked against the locally known orders, so an order the account has not
            // yet seen cannot be cancelled here.
            if (!_orders.TryGetValue(cancelOrder.OrderId, out var swOrder))
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = $"Order not available in Ixnoren on Exchange {Key.ExchangeName}.";
                await ProvideTradingFeedback(tf);
                return tf;
            }
            tf.SetSWOrder(swOrder.GetDTO());
            tf.SymbolSW = swOrder.SymbolSW;
            tf.ExchangeOrderId = swOrder.Id;
            tf.ClientOrderId = swOrder.ClientOrderId;
            // No request is sent for an order already inactive; this is reported at Info severity.
            if (!swOrder.IsActive())
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = "Order is no longer active.";
                tf.ErrorSeverity = ErrorSeverity.Info;
                await ProvideTradingFeedback(tf);
                return tf;
            }

            try
            {
                tf.TradeState = TradeState.Requested;
                var reply = await Sim.CancelOrder(cancelOrder.OrderId);
                // The reply goes through the same path as socket updates before the state is
                // checked below.
                await ApplyOrderUpdate(reply);
            }
            catch (ExchangeException ex)
            {
                tf.PopulateFailedTradeFeedbackFromExchangeException(ex);
                tf.TradeState = TradeState.Failed;
                await ProvideTradingFeedback(tf);
                return tf;
            }

            // Read from local state after the reply is applied. An order that filled before the
            // cancel arrived comes back not Cancelled, so this is false while TradeState is still
            // Completed.
            tf.OrderStateIsCancelledInSWExchange = _orders.TryGetValue(cancelOrder.OrderId, out var cancelled) && cancelled.OrderState == OrderState.Cancelled;
            tf.TradeState = TradeState.Completed;
            await ProvideTradingFeedback(tf);
            return tf;
        }

        public override async Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> orders)
        {
            var feedback = new List<SWTradeFeedback>();
            // One request at a time, and the feedback keeps the order of the input list.
            foreach (var order in orders)
            {
                feedback.Add(await CancelOrder(order));
            }
            return feedback;
        }

        /// <summary>
        /// The exchange amends in place: the order keeps its id, and a new price or a larger size
        /// sends it to the back of the queue, where it can also trade at once.
        /// </summary>
        public override async Task<SWTradeFeedback> AmendOrder(SWAmendOrder amendOrder)
        {
            var tf = BuildSWNativeAmendOrderFeedback(amendOrder);
            // Only known orders are amended; there is no active check here, so the exchange
            // decides.
            if (!_orders.TryGetValue(amendOrder.OrderId, out var swOrder))
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = $"Order not available in Ixnoren on Exchange {Key.ExchangeName}.";
                await ProvideTradingFeedback(tf);
                return tf;
            }
            tf.SetOriginalOrder(swOrder.GetDTO());
            tf.SymbolSW = swOrder.SymbolSW;
            tf.ExchangeOrderId = swOrder.Id;
            tf.ClientOrderId = swOrder.ClientOrderId;

            try
            {
                // Stays in this state if the call throws something other than ExchangeException.
                tf.TradeState = TradeState.TradeIssuedNoConfirmationFromExchange;
                var reply = await Sim.AmendOrder(new SimExchangeAmendRequest
                {
                    OrderId = amendOrder.OrderId,
                    Price = amendOrder.Price,
                    Quantity = amendOrder.Quantity is decimal quantity ? Math.Abs(quantity) : null,
                });
                await ApplyOrderUpdate(reply);
            }
            catch (ExchangeException ex)
            {
                tf.TradeState = TradeState.Failed;
                tf.PopulateFailedTradeFeedbackFromExchangeException(ex);
                await ProvideTradingFeedback(tf);
                return tf;
            }

            tf.TradeState = TradeState.TradeIssuedWithSuccessfulAcknowledgmentFromExchange;
            await ProvideTradingFeedback(tf);
            return tf;
        }

        public override Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentLeverage(string symbolSW, decimal leverage) => AdjustLeverage(symbolSW, leverage);

        public override async Task<SWMarginAndLeverageFeedback> AdjustPositionLeverage(string positionId, decimal leverage)
        {
            // Linear search by Id, which ApplyPositions builds as the exchange symbol, a bar and
            // the key's unique id.
            var position = _positions.Values.FirstOrDefault(p => p.Id == positionId);
            if (position == null)
            {
                // Success is left at its default, and the request never reaches the exchange.
                var feedback = new SWMarginAndLeverageFeedback { ExchangeName = Key.ExchangeName, ExchangeSite = Key.Site, Leverage = leverage, ErrorMessage = $"Position {positionId} not found." };
                await ProvideMarginAndLeverageFeedback(feedback);
                return feedback;
            }
            return await AdjustLeverage(position.SymbolSW, leverage);
        }

        private async Task<SWMarginAndLeverageFeedback> AdjustLeverage(string symbolSW, decimal leverage)
        {
            var feedback = new SWMarginAndLeverageFeedback { ExchangeName = Key.ExchangeName, ExchangeSite = Key.Site, SymbolSW = symbolSW, Leverage = leverage, MarginMode = MarginMode.Unknown };
            // The account instrument is needed for the exchange symbol of the request.
            if (!_accountInstruments.TryGetValue(symbolSW, out var accountInstrument))
            {
                feedback.ErrorMessage = $"Could not retrieve AccountInstrument from symbolSW {symbolSW} on Exchange {Key.ExchangeName}";
                await ProvideMarginAndLeverageFeedback(feedback);
                return feedback;
            }
            try
            {
                var reply = await Sim.SetLeverage(accountInstrument.SymbolExchange, leverage);
                // The reply's leverage is stored and reported, not the requested one, since the
                // exchange may return another value.
                _leverages[symbolSW] = reply.Leverage;
                accountInstrument.CrossMarginLeverage = reply.Leverage;
                accountInstrument.IsolatedMarginLeverage = reply.Leverage;
                InvokeAccountInstrumentsUpdatedAndCleanDirtyPOCOs();
                // Leverage changes the margin figures, so wallets and positions are read again
                // before reporting.
                await RefreshBalancesAndPositions();
                feedback.Success = true;
                feedback.Leverage = reply.Leverage;
                // Looked up under the net, cross key that ApplyPositions uses for every position.
                if (_positions.TryGetValue(GetPositionKey(accountInstrument, PositionSide.Net, MarginMode.Cross), out var updated))
                {
                    feedback.Position = updated.GetDTO();
                }
            }
            catch (ExchangeException ex)
            {
                // On failure neither _leverages nor the account instrument is touched.
                feedback.Success = false;
                feedback.ErrorMessage = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message;
                feedback.ExchangeFeedback = ex.ExchangeError?.ToString();
            }
            await ProvideMarginAndLeverageFeedback(feedback);
            return feedback;
        }

        #endregion

        #region Account updates

        private async Task OnOrderUpdate(SimExchangeOrderMessage message)
        {
            try
            {
                // A socket callback must not throw into the stream, so errors are logged here.
                await ApplyOrderUpdate(message);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(OnOrderUpdate));
            }
        }

        /// <summary>
        /// Applies an order and the fills it reports, then reads the balances and positions again
        /// when something traded.
        /// </summary>
        private async Task ApplyOrderUpdate(SimExchangeOrderMessage message)
        {
            List<SWFill> newFills;
            await _accountLock.WaitAsync();
            try
            {
                // The order is applied before its fills, so ApplyFill can take the order type from
                // the stored order.
                ApplyOrder(message);
                newFills = message.Fills.Select(ApplyFill).Where(f => f != null).Select(f => f!).ToList();
                await NotifyOrdersChanged();
                await NotifyFills(newFills);
            }
            finally
            {
                _accountLock.Release();
            }
            // Runs after every update, outside the lock, because it takes the lock itself.
            await RefreshBalancesAndPositions();
        }

        /// <summary>
        /// An update older than what the account already shows is ignored, so a late socket message
        /// cannot undo a later reply.
        /// </summary>
        private void ApplyOrder(SimExchangeOrderMessage message)
        {
            // An order whose symbol cannot be resolved is neither stored nor updated.
            if (!TryGetInstrument(message.Symbol, out var swInstrument))
            {
                return;
            }
            if (_orders.TryGetValue(message.OrderId, out var existing))
            {
                // For example, a stored sell filled 2 is held as -2 and compared by its absolute
                // value, so a message reporting 1.5 filled is older. A message showing Open for an
                // order stored as Cancelled is older too. An equal UpdatedUTC is not older, so the
                // message is applied.
                bool older = message.UpdatedUTC < existing.LastUpdateTimeUTC
                    || message.FilledQuantity < Math.Abs(existing.FilledQuantity ?? 0)
                    || (!existing.IsActive() && IsActive(message.State));
                if (older)
                {
                    return;
                }
            }
            else
            {
                // A new order's creation time is the exchange's, not the engine's.
                existing = new SWOrder(_exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency())
                {
                    ApiKeyUniqueId = Key.UniqueId,
                    AccountName = Key.AccountName,
                    ExchangeName = Key.ExchangeName,
                    ExchangeSite = Key.Site,
                    Id = message.OrderId,
                    ExchangeOrPOCOCreationTimeUTC = message.CreatedUTC,
                };
                existing.SetOrderHash();
                _orders.TryAdd(message.OrderId, existing);
            }

            // Sells are stored negative. A sell of 3 with 1 filled at 100 gives QuantityExchange
            // -3, FilledQuantity -1 and FilledQuantityQuote -100.
            decimal sign = message.IsBuy ? 1 : -1;
            existing.SymbolSW = swInstrument.SymbolSW;
            existing.SymbolExchange = swInstrument.SymbolExchange;
            existing.SWDisplayBaseCurrency = swInstrument.SWDisplayBaseCurrency;
            existing.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
            existing.InstrumentKind = swInstrument.InstrumentKind;
            existing.InstrumentHashCode = swInstrument.HashCode;
            existing.BaseCurrency = swInstrument.BaseCurrency;
            existing.QuoteCurrency = swInstrument.QuoteCurrency;
            existing.SettlementCurrency = swInstrument.SettlementCurrency;
            existing.ClientOrderId = message.ClientOrderId;
            existing.BuySell = message.IsBuy ? BuySell.Buy : BuySell.Sell;
            existing.OrderSide = message.IsBuy ? OrderSide.Buy : OrderSide.Sell;
            existing.PositionSide = PositionSide.Net;
            existing.OrderType = message.OrderType;
            existing.OrderState = message.State;
            existing.TimeInForce = message.TimeInForce;
            existing.QuantityExchange = sign * message.Quantity;
            existing.QuantityExchangeUnit = swInstrument.BaseCurrency;
            // Market orders carry no price.
            existing.Price = message.OrderType == OrderType.Market ? null : message.Price;
            // Null until the first fill, since the exchange's average is zero then.
            existing.AveragePrice = message.FilledQuantity > 0 ? message.AverageFillPrice : null;
            existing.FilledQuantity = sign * message.FilledQuantity;
            existing.FilledQuantityQuote = sign * message.FilledQuantity * message.AverageFillPrice;
            existing.PostOnly = message.PostOnly;
            existing.ReduceOnly = message.ReduceOnly;
            // Untriggered counts as amendable as well.
            existing.CanAmendOrder = IsActive(message.State);
            existing.LastUpdateTimeUTC = message.UpdatedUTC;
            // Stamped once, with the engine clock, the first time the order is seen inactive.
            if (!IsActive(message.State) && existing.OrderCompletionTimeSWUTC == null)
            {
                existing.OrderCompletionTimeSWUTC = SWDateTime.UTCNow;
            }
            // Rewritten only when the total changes, so FeeToBeConverted is raised once per
            // change. Buys and perpetual orders pay in the settlement currency, or the quote
            // currency if it is null; spot sells pay in the quote currency.
            if (existing.ExchangeFee != message.Fees)
            {
                existing.ExchangeFee = message.Fees;
                existing.ExchangeFeeCurrency = message.IsBuy || swInstrument.InstrumentKind == InstrumentKind.Perpetual ? (swInstrument.SettlementCurrency ?? swInstrument.QuoteCurrency) : swInstrument.QuoteCurrency;
                existing.FeeToBeConverted = true;
            }
            (existing.ExecutionAlgoOrder, existing.BotOrder) = ExtractAlgoAndBotOrderFromClientOrderId(message.ClientOrderId) is var (algo, bot) ? (algo ?? false, bot ?? false) : (false, false);
            // Runs last, after the client order id has been set.
            AssignSourceGuidAndCreationSourceIfClientOrderIdExists(existing);
        }

        /// <summary>
        /// Counts Untriggered as active, unlike SimExchangeOrder.IsActive.
        /// </summary>
        private static bool IsActive(OrderState state) => state is OrderState.Received or OrderState.Open or OrderState.PartFilled or OrderState.Untriggered;

        /// <summary>
        /// The new fill, or null when the account already has it.
        /// </summary>
        private SWFill? ApplyFill(SimExchangeFillMessage message)
        {
            // Fills are deduplicated by trade id, so a fill carried by both the REST reply and the
            // socket is added once.
            if (_fills.ContainsKey(message.TradeId) || !TryGetInstrument(message.Symbol, out var swInstrument))
            {
                return null;
            }
            decimal sign = message.IsBuy ? 1 : -1;
            // The order type and source guid come from the stored order, or Unknown and null if
            // the order is not yet held.
            var fill = new SWFill(_exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency())
            {
                ApiKeyUniqueId = Key.UniqueId,
                AccountName = Key.AccountName,
                ExchangeName = Key.ExchangeName,
                ExchangeSite = Key.Site,
                ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                SymbolExchange = swInstrument.SymbolExchange,
                SymbolSW = swInstrument.SymbolSW,
                Id = message.TradeId,
                OrderId = message.OrderId,
                ClientOrderId = message.ClientOrderId,
                BuySell = message.IsBuy ? BuySell.Buy : BuySell.Sell,
                OrderType = _orders.TryGetValue(message.OrderId, out var order) ? order.OrderType : OrderType.Unknown,
                SourceGuid = order?.SourceGuid,
                Price = message.Price,
                FilledQuantity = sign * message.Quantity,
                FilledQuantityQuote = sign * message.Quantity * message.Price,
                QuantityExchangeUnit = swInstrument.BaseCurrency,
                IsMaker = message.IsMaker,
                ExecutionTimeUTC = message.ExecutedUTC,
                IsDirty = true,
            };
            fill.SetFillHash();
            fill.IsDirty = true;
            // Returns the fill only when this call added it.
            return _fills.TryAdd(message.TradeId, fill) ? fill : null;
        }

        /// <summary>
        /// Reads the wallets and positions again; a currency or position the exchange no longer
        /// reports is set to zero.
        /// </summary>
        private async Task RefreshBalancesAndPositions()
        {
            // Read outside the lock, like the order and fill reads.
            var balances = await Sim.GetBalances();
            var positions = await Sim.GetPositions();
            await _accountLock.WaitAsync();
            try
            {
                ApplyBalances(balances);
                ApplyPositions(positions);
            }
            finally
            {
                _accountLock.Release();
            }
            // Notified after the release.
            await NotifyBalancesChanged();
            await NotifyPositionsChanged();
            // Positions set to zero stay in _positions, so their symbols keep being subscribed on
            // each refresh.
            foreach (var symbolSW in _positions.Values.Select(p => p.SymbolSW).Distinct())
            {
                await Bob.SubscribeToSWPrices(SWSubscribeType.Subscribe, symbolSW, OnMarketPrice);
            }
        }

        /// <summary>
        /// The market moves the mark, unrealised PnL and value of the account's positions as a
        /// venue's position stream does: each price of an instrument held reads them again.
        /// </summary>
        private Task OnMarketPrice(SWPriceDTO price) => RefreshBalancesAndPositions();

        /// <summary>
        /// Every wallet is one unified balance keyed by currency, whatever the instrument kind.
        /// </summary>
        private void ApplyBalances(List<SimExchangeBalanceMessage> balances)
        {
            foreach (var message in balances)
            {
                if (!_balances.TryGetValue(message.Currency, out var balance))
                {
                    balance = new SWBalance
                    {
                        ApiKeyUniqueId = Key.UniqueId,
                        AccountName = Key.AccountName,
                        ExchangeName = Key.ExchangeName,
                        ExchangeSite = Key.Site,
                        ExchangeInstrumentKind = ExchangeInstrumentKind.Unified,
                        ExchangeBalanceKey = message.Currency,
                        SWDisplayBaseCurrency = message.Currency,
                        UserCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency(),
                    };
                    SetBaseCurrencyOnSWBalance(balance, message.Currency);
                    balance.SetBalanceHash();
                    _balances.TryAdd(message.Currency, balance);
                }
                balance.BaseCurrency_WalletBalance = message.Total;
                balance.BaseCurrency_Available = message.Available;
                balance.BaseCurrency_UPnl = message.UnrealisedPnl;
                // Net asset value is wallet plus unrealised result: a Total of 1000 with -50 gives
                // 950. Locked is not read.
                balance.BaseCurrency_NAV = message.Total + message.UnrealisedPnl;
                balance.LastUpdateTimeUTC = message.UpdatedUTC;
                // Only a balance already marked dirty is flagged for currency conversion.
                if (balance.IsDirty)
                {
                    balance.IsDirtyForCurrencyConversion = true;
                }
            }
            // A currency missing from the reply is zeroed but kept.
            foreach (var gone in _balances.Where(kvp => balances.All(b => b.Currency != kvp.Key)).Select(kvp => kvp.Value))
            {
                gone.SetToZero();
            }
        }

        private void ApplyPositions(List<SimExchangePositionMessage> positions)
        {
            // Keys of the positions in this reply, used below to zero the rest.
            var seen = new HashSet<string>();
            foreach (var message in positions)
            {
                if (!TryGetInstrument(message.Symbol, out var swInstrument))
                {
                    continue;
                }
                // Every position is stored as net and cross, the same key AdjustLeverage looks up.
                string key = GetPositionKey(swInstrument.SymbolSW, swInstrument.ExchangeInstrumentKind, PositionSide.Net, MarginMode.Cross);
                seen.Add(key);
                if (!_positions.TryGetValue(key, out var position))
                {
                    // Created on the first reply that reports the symbol; later replies only
                    // update the figures.
                    position = new SWPosition
                    {
                        ApiKeyUniqueId = Key.UniqueId,
                        AccountName = Key.AccountName,
                        ExchangeName = Key.ExchangeName,
                        ExchangeSite = Key.Site,
                        Id = $"{message.Symbol}|{Key.UniqueId}",
                        SymbolSW = swInstrument.SymbolSW,
                        SymbolExchange = swInstrument.SymbolExchange,
                        SWDisplayBaseCurrency = swInstrument.SWDisplayBaseCurrency,
                        ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                        InstrumentKind = swInstrument.InstrumentKind,
                        InstrumentHashCode = swInstrument.HashCode,
                        BaseCurrency = swInstrument.BaseCurrency,
                        QuoteCurrency = swInstrument.QuoteCurrency,
                        SettlementCurrency = swInstrument.SettlementCurrency,
                        PositionSide = PositionSide.Net,
                        MarginMode = MarginMode.Cross,
                        QuantityExchangeUnit = swInstrument.BaseCurrency,
                        ExposureCurrency = swInstrument.BaseCurrency,
                        CanCloseAtMarket = true,
                        UserCurrency = _exchangeServicePackage.EngineSettingsService.GetUserBaseCurrency(),
                    };
                    position.SetPositionHash();
                    _positions.TryAdd(key, position);
                }
                position.QuantityExchange = message.Quantity;
                position.Delta = message.Quantity;
                position.Leverage = message.Leverage;
                position.EntryPriceQuoteCurrency = message.EntryPrice;
                position.MarkPriceQuoteCurrency = message.MarkPrice;
                position.LastPriceQuoteCurrency = message.MarkPrice;
                position.LiquidationPriceQuoteCurrency = message.LiquidationPrice;
                // A liquidation price of 90 with a mark of 100 gives -0.1. The result is null when
                // there is no liquidation price or the mark is zero.
                position.LiquidationPercentageFromMark = message.LiquidationPrice is decimal liquidation && message.MarkPrice != 0 ? (liquidation - message.MarkPrice) / message.MarkPrice : null;
                position.EntryQuantityBaseCurrency = message.Quantity;
                // Signed like the quantity, so a short's entry value is negative.
                position.EntryQuantityQuoteCurrency = message.Quantity * message.EntryPrice;
                position.ExposureBaseCurrency = message.Quantity;
                position.ExposureQuoteCurrency = message.Quantity * message.MarkPrice;
                position.UnrealisedPnLSettlementCurrency = message.UnrealisedPnl;
                // PnL and margin figures are copied unchanged into both the settlement and the
                // quote fields.
                position.UnrealisedPnLQuoteCurrency = message.UnrealisedPnl;
                position.RealisedPnLSettlementCurrency = message.RealisedPnl;
                position.RealisedPnLQuoteCurrency = message.RealisedPnl;
                position.TotalPnLSettlementCurrency = message.UnrealisedPnl + message.RealisedPnl;
                position.TotalPnLQuoteCurrency = message.UnrealisedPnl + message.RealisedPnl;
                position.MarginInitialSettlementCurrency = message.InitialMargin;
                position.MarginInitialQuoteCurrency = message.InitialMargin;
                position.MarginTotalSettlementCurrency = message.InitialMargin;
                position.MarginTotalQuoteCurrency = message.InitialMargin;
                // An unrealised result of 20 on a margin of 200 gives 0.1; the result is null for
                // zero margin.
                position.ROIExchange = message.InitialMargin == 0 ? null : message.UnrealisedPnl / message.InitialMargin;
                position.LastUpdateTimeUTC = message.UpdatedUTC;
            }
            // A position missing from the reply is zeroed but kept, unlike a removal.
            foreach (var gone in _positions.Where(kvp => !seen.Contains(kvp.Key)).Select(kvp => kvp.Value))
            {
                gone.SetToZero();
            }
        }

        private bool TryGetInstrument(string symbolExchange, out SWInstrument swInstrument)
        {
            swInstrument = null!;
            // Kinds are tried in the order SupportedExchangeInstrumentKinds lists them, and the
            // first match wins.
            foreach (var kind in SupportedExchangeInstrumentKinds())
            {
                if (Bob.GetSWInstrumentFromUniqueExchangeSymbolInternal(new UniqueExchangeSymbol(symbolExchange, kind), out var found) && found != null)
                {
                    swInstrument = found;
                    return true;
                }
            }
            // On false, swInstrument stays null.
            return false;
        }

        #endregion

        public override void Dispose()
        {
            // Dispose is synchronous, so the unsubscribe tasks are discarded rather than awaited.
            _ = Sim.SubscribeToOrders(SWSubscribeType.Unsubscribe, OnOrderUpdate);
            foreach (var symbolSW in _positions.Values.Select(p => p.SymbolSW).Distinct())
            {
                _ = Bob.SubscribeToSWPrices(SWSubscribeType.Unsubscribe, symbolSW, OnMarketPrice);
            }
            base.Dispose();
        }
    }
}
