/*
 * Tracks order cancellations, prunes finished unfilled orders, relays rate-limit, requestor-health
 * and REST-feedback events to subscribers, keeps the account instrument map in step with
 * instrument notifications, and checks orders before handing them to exchange-specific placement.
 * State shared across these paths lives in `_orders`, `_accountInstruments`,
 * `_accountInstrumentsSubscribers` and `_accountInstrumentsNotificationBuffer`. Instrument changes
 * flow from `Bob_SWInstrumentsUpdated` into `UpdateAccountInstruments`, which queues one
 * `AccountInstrumentsNotification` per batch of changes. Placement runs `PlaceOrder` or
 * `PlaceBatchOrder` validation first, converts max-slippage orders to limit orders, and then calls
 * `PlaceOrder_Internal` or `PlaceBatchOrder_Internal`, which derived exchanges supply.
 */
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Enums;
using MITEVEX.Utilities.Buffers;
using ConcurrentCollections;
using MITEVEX.Core;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.Models.Public;
using PrivatePOCO = MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges
{
    public abstract partial class SWExchangeBase : ISWExchange
    {
        /// <summary>
        /// Confirms a cancellation in three stages. It polls the local order up to 10 times, then
        /// asks the exchange through `orderQueryMethod`, then pushes that answer through
        /// `orderUpdateMethod`. It returns true once the order is seen inactive or the queried
        /// state has been pushed. It returns false when the order is not tracked or anything
        /// throws.
        /// </summary>
        protected virtual async Task<bool> EnsureThisOrderIsCancelled<T>(SWEnsureOrderAddedInfo eoai, Func<string, Task<T>> orderQueryMethod, Func<List<T>, bool, Task> orderUpdateMethod)
        {
            try
            {
                // The exchange-specific wait time is split into ten slices, so the polling loop
                // waits about the whole wait time in total. For example, 2000 ms gives 200 ms per
                // delay and about 2 s before the exchange is queried.
                var waitTimeMilliseconds = (decimal)await _exchangeServicePackage.OnlineMonitor.GetExchangeSpecificWaitTimeMilliseconds(Bob.ExchangeName);
                // `Convert.ToInt32` on a decimal rounds to the nearest integer, with ties going to
                // even. For example, a wait of 1005 ms gives 100.5, which becomes 100.
                int averageDelayMilliseconds = Convert.ToInt32(waitTimeMilliseconds / 10);

                // An order missing from `_orders` is never confirmed here, so the caller gets
                // false rather than true.
                if (_orders.TryGetValue(eoai.ExchangeOrderId, out var order) == false)
                {
                    // Order wasn't added. Since we are trying to make sure it is cancelled, we don't need to take any follow up action.
                    return false;
                }

                // The check runs before each delay, so an order that is already inactive returns
                // at once without waiting.
                for (int i = 0; i < 10; i++)
                {
                    if (order.IsActive() == false)
                    {
                        // The order was cancelled.
                        return true;
                    }

                    await Task.Delay(averageDelayMilliseconds);
                }

                // If we got here it means we were not able to see from "order" that the order was cancelled.
                var latestOrderState = await orderQueryMethod.Invoke(eoai.ExchangeOrderId);

                // Check the order again, maybe our update paths got it in the meantime
                if (_orders.TryGetValue(eoai.ExchangeOrderId, out order) == false)
                {
                    // Order wasn't added. Since we are trying to make sure it is cancelled, we don't need to take any follow up action.
                    return false;
                }

                // Re-read after the query because another update path may have marked the order
                // inactive while the query ran. In that case the queried state is not pushed.
                if (order.IsActive() == false)
                {
                    return true;
                }

                // The queried state is wrapped in a one-item list to fit the batch update
                // signature. The method returns true after this call without checking the order
                // again.
                await orderUpdateMethod.Invoke(new List<T> { latestOrderState }, false);

                Logger?.Info("Ixnoren ensured order with ExchangeOrderId " + eoai.ExchangeOrderId + " for SymbolExchange " + eoai.SymbolExchange + " on " + PrivateExchange.ExchangeName + " " + eoai.ExchangeInstrumentKind + " was cancelled through the MITEVEX 'EnsureThisOrderIsCancelled' mechanism.");

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the query or update callbacks, ends here. The
                // order is then handed to the reconciliation path so it is picked up later.
                Logger?.Error(ex, "EnsureThisOrderIsCancelled");
                await EnsureThisOrderIsBroughtBackDuringRecon(eoai);
                return false;
            }
        }

        /// <summary>
        /// Same flow as the overload above. The only difference is that the exchange query takes
        /// `SymbolExchange` as well as `ExchangeOrderId`.
        /// </summary>
        protected virtual async Task<bool> EnsureThisOrderIsCancelled<T>(SWEnsureOrderAddedInfo eoai, Func<string, string, Task<T>> orderQueryMethod, Func<List<T>, bool, Task> orderUpdateMethod)
        {
            try
            {
                var waitTimeMilliseconds = (decimal)await _exchangeServicePackage.OnlineMonitor.GetExchangeSpecificWaitTimeMilliseconds(Bob.ExchangeName);
                int averageDelayMilliseconds = Convert.ToInt32(waitTimeMilliseconds / 10);

                if (_orders.TryGetValue(eoai.ExchangeOrderId, out var order) == false)
                {
                    // Order wasn't added. Since we are trying to make sure it is cancelled, we don't need to take any follow up action.
                    return false;
                }

                for (int i = 0; i < 10; i++)
                {
                    if (order.IsActive() == false)
                    {
                        // The order was cancelled.
                        return true;
                    }

                    await Task.Delay(averageDelayMilliseconds);
                }

                // If we got here it means we were not able to see from "order" that the order was cancelled.
                var latestOrderState = await orderQueryMethod.Invoke(eoai.SymbolExchange, eoai.ExchangeOrderId);

                // Check the order again, maybe our update paths got it in the meantime
                if (_orders.TryGetValue(eoai.ExchangeOrderId, out order) == false)
                {
                    // Order wasn't added. Since we are trying to make sure it is cancelled, we don't need to take any follow up action.
                    return false;
                }

                if (order.IsActive() == false)
                {
                    return true;
                }

                await orderUpdateMethod.Invoke(new List<T> { latestOrderState }, false);

                Logger?.Info("Ixnoren ensured order with ExchangeOrderId " + eoai.ExchangeOrderId + " for SymbolExchange " + eoai.SymbolExchange + " on " + PrivateExchange.ExchangeName + " " + eoai.ExchangeInstrumentKind + " was cancelled through the MITEVEX 'EnsureThisOrderIsCancelled' mechanism.");

                return true;
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "EnsureThisOrderIsCancelled");
                await EnsureThisOrderIsBroughtBackDuringRecon(eoai);
                return false;
            }
        }

        /// <summary>
        /// Drops orders that are inactive, have zero filled quantity and were last updated at least
        /// 30 minutes ago. For example, an order last updated at 10:00 becomes eligible at 10:30.
        /// </summary>
        protected async Task RemoveCompletedUnfilledOrdersIfNecessary()
        {
            var removedIds = new List<SWOrderDTO>();

            foreach (var kvp in _orders.ValuesList)
            {
                if (kvp.IsActive() == false && kvp.FilledQuantity == 0m && kvp.LastUpdateTimeUTC.AddMinutes(30) <= SWDateTime.UTCNow)
                {
                    // `TryRemove` may fail if another path removed the order first. Only orders
                    // removed by this call are recorded and reported.
                    if (_orders.TryRemove(kvp.Id, out var order))
                    {
                        // Keeps a `ClientOrderId` to `Id` mapping for removed orders. `TryAdd`
                        // leaves an existing entry unchanged if the same client id appears again.
                        _removedCompletedUnfilledOrderIds.TryAdd(order.ClientOrderId, order.Id);
                        removedIds.Add(order.GetDTO());
                    }
                }
            }

            // Called even when nothing was removed, so `NotifyOrdersRemoved` can receive an empty
            // list.
            await NotifyOrdersRemoved(removedIds);
        }

        /// <summary>
        /// Subscription is delegated entirely to the rate-limit feed. The return value is the
        /// feed's own success flag.
        /// </summary>
        public Task<bool> SubscribeToRateLimitUpdates(SWSubscribeType subscribeType, Func<RateLimitSnapshotDTO, Task> callback, SWOriginScope originScope)
        {
            return _rateLimitFeed.Subscribe(subscribeType, callback, originScope);
        }

        /// <summary>
        /// The upstream hooks in this file are no-ops by default. Derived exchanges may override
        /// them.
        /// </summary>
        protected virtual Task SubscribeToRateLimitUpdatesUpstream(SWSubscribeType subscribeType)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// As an `async void` event handler, this method catches all its own exceptions. An
        /// exception that escaped would not reach the event raiser. The logging call is wrapped
        /// again so that a failing logger cannot throw out of the handler either.
        /// </summary>
        private async void SyncContext_OnRateLimitChanged(object sender, RateLimitSnapshotDTO e)
        {
            try
            {
                // Snapshots with no scope carry nothing to publish and are dropped.
                if (e == null || e.Scope == RateLimitScope.NotSet)
                {
                    return;
                }

                // Filter: only re-raise snapshots that describe this exchange's own API key.
                if (PrivateExchange.Requestor.SyncContext.IsRateLimitForApiKey(e, Key.UniqueId) == false)
                {
                    return;
                }

                // The published snapshot is the key-specific view built by `RateLimitHelper`, not
                // the raw event.
                var reported = RateLimitHelper.ReportedForApiKey(e, Key.UniqueId);
                await _rateLimitFeed.Publish(reported);
            }
            catch (Exception ex)
            {
                try { await Logger.Error(ex, nameof(SyncContext_OnRateLimitChanged)); } catch (Exception) { }
            }
        }

        public Task<bool> SubscribeToRequestorHealthUpdate(SWSubscribeType subscribeType, Func<RequestorHealthDTO, Task> callback, SWOriginScope originScope)
        {
            return _requestorHealthFeed.Subscribe(subscribeType, callback, originScope);
        }

        protected virtual Task SubscribeToRequestorHealthUpdateUpstream(SWSubscribeType subscribeType)
        {
            return Task.CompletedTask;
        }

        public Task<bool> SubscribeToRestRequestFeedback(SWSubscribeType subscribeType, Func<RestRequestFeedbackDTO, Task> callback, SWOriginScope originScope)
        {
            return _restRequestFeedbackFeed.Subscribe(subscribeType, callback, originScope);
        }

        protected virtual Task SubscribeToRestRequestFeedbackUpstream(SWSubscribeType subscribeType)
        {
            return Task.CompletedTask;
        }

        private async void PrivateExchange_OnRestRequestFeedback(object sender, RestRequestFeedbackDTO e)
        {
            try
            {
                // Stamps this exchange's API key onto the incoming event object itself before
                // publishing. Subscribers can then tell which key produced the feedback.
                e.ApiKeyUniqueId = Key.UniqueId;
                await _restRequestFeedbackFeed.Publish(e);
            }
            catch (Exception ex)
            {
                try { await Logger.Error(ex, nameof(PrivateExchange_OnRestRequestFeedback)); } catch (Exception) { }
            }
        }

        private async void PrivateExchange_OnRequestorHealthUpdate(object sender, RequestorHealthDTO e)
        {
            try
            {
                // Same stamping as for REST feedback, so health updates are attributed to this API
                // key.
                e.ApiKeyUniqueId = Key.UniqueId;
                await _requestorHealthFeed.Publish(e);
            }
            catch (Exception ex)
            {
                try { await Logger.Error(ex, nameof(PrivateExchange_OnRequestorHealthUpdate)); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The public getter returns `GetDTO` results. The internal one returns the stored
        /// instances, so changes made through it act on the map's own objects.
        /// </summary>
        public List<AccountInstrumentDTO> GetAccountInstruments() => _accountInstruments.Select(kvp => kvp.Value.GetDTO()).ToList();
        protected internal List<PrivatePOCO.AccountInstrument> GetAccountInstrumentsInternal() => _accountInstruments.Select(kvp => kvp.Value).ToList();

        public bool TryGetAccountInstrument(string symbolSW, out AccountInstrumentDTO accountInstrument)
        {
            if (_accountInstruments.TryGetValue(symbolSW, out var ai))
            {
                // Callers receive `GetDTO` output rather than the stored instance.
                accountInstrument = ai.GetDTO();
                return true;
            }

            accountInstrument = null;
            return false;
        }

        protected internal bool TryGetAccountInstrumentInternal(string symbolSW, out PrivatePOCO.AccountInstrument accountInstrument) => _accountInstruments.TryGetValue(symbolSW, out accountInstrument);

        /// <summary>
        /// Two-step lookup: unique exchange symbol to MITEVEX instrument, then SymbolSW to account
        /// instrument. Returns false, with accountInstrument null, if either step fails.
        /// </summary>
        internal bool GetAccountInstrumentFromUniqueExchangeSymbolInternal(UniqueExchangeSymbol ues, out PrivatePOCO.AccountInstrument accountInstrument)
        {
            accountInstrument = null;
            if (Bob.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out var swi))
            {
                if (TryGetAccountInstrumentInternal(swi.SymbolSW, out accountInstrument))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps the update so that an exception is logged instead of reaching the instrument
        /// notification source.
        /// </summary>
        protected async Task Bob_SWInstrumentsUpdated(SWInstrumentsNotification notification)
        {
            try
            {
                await UpdateAccountInstruments(notification);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(Bob_SWInstrumentsUpdated));
            }
        }

        protected async Task UpdateAccountInstruments(SWInstrumentsNotification notification)
        {
            var ain = new AccountInstrumentsNotification();

            // Captured before the loop. On the first notification into an empty map, the new
            // instruments skip the hedge-mode and leverage setup; instruments added by later
            // notifications get it.
            bool initialAccountLoad = _accountInstruments.IsEmpty;

            foreach (var swi in notification.AddedOrUpdated)
            {
                bool wasAdded = false;
                if (_accountInstruments.TryGetValue(swi.SymbolSW, out var ai) == false)
                {
                    ai = SetupDefaultAccountInstrumentsValues(swi);
                    // `wasAdded` is set only when this call actually inserted the key.
                    if (_accountInstruments.TryAdd(swi.SymbolSW, ai))
                    {
                        wasAdded = true;

                        if (initialAccountLoad == false)
                        {
                            // If we get a new account instrument after the initial account load, set up everything for hedge mode margin and leverage on exchanges where it isn't default
                            await UpdateHedgeModeMarginAndLeverageForAccountInstrument(ai);
                        }
                    }
                }

                // `Update` runs for new and existing instruments alike, and exchange-specific
                // adjustments follow it. Any of a new entry, a reported change or the dirty flag
                // puts the instrument into the notification.
                ai.Update(swi);
                bool resultedInChanges = await PerformAdditionalChangesToAccountInstrument(ai);
                if (wasAdded || resultedInChanges || ai.IsDirty)
                {
                    ain.AddedOrUpdated.Add(ai.GetDTO());
                    ai.IsDirty = false; // Reset the flag since we sent a copy to subscribers and the AccountInstruments is the property holding the same instance
                }

            }

            // `Deleted` may be null or empty. Only instruments actually present and removed are
            // reported.
            if (notification.Deleted.IsNullOrEmpty() == false)
            {
                foreach (var swi in notification.Deleted)
                {
                    if (_accountInstruments.TryRemove(swi.SymbolSW, out var poco))
                    {
                        ain.Deleted.Add(poco.GetDTO());
                    }
                }
            }

            if (ain.AddedOrUpdated.Count > 0 || ain.Deleted.Count > 0)
            {
                // Since dozens of classes subscribe to the SWInstruments notification, firing a notification on every SWI notification would queue the same hundreds of notifications for hedge mode and leverage update attempts across hundreds to thousands of handlers.
                await _accountInstrumentsNotificationBuffer.Enqueue(ain);
            }
        }

        /// <summary>
        /// Default does nothing. It is awaited only for instruments added after the initial load.
        /// </summary>
        protected internal virtual Task UpdateHedgeModeMarginAndLeverageForAccountInstrument(ISWInstrument ai)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Method can be used by exchanges to apply additional changes to AccountInstruments. Return value is used to evaluate if the POCO needs to be updated to subscribers (sent as part of AccountInstrumentsNotification).
        /// </summary>
        protected internal virtual Task<bool> PerformAdditionalChangesToAccountInstrument(PrivatePOCO.AccountInstrument ai)
        {
            // Returning false means the instrument is included in the notification only if it was
            // newly added or is dirty.
            return Task.FromResult(false);
        }

        protected internal virtual PrivatePOCO.AccountInstrument SetupDefaultAccountInstrumentsValues(ISWInstrument swi)
        {
            // The default instance carries only the requestor key's `UniqueId`. The instrument
            // data arrives later through `ai.Update(swi)` in `UpdateAccountInstruments`.
            return new PrivatePOCO.AccountInstrument(PrivateExchange.Requestor.Key.UniqueId);
        }

        /// <summary>
        /// Collects every dirty instrument, clears its flag and queues one notification. The
        /// notification is queued even when no instrument was dirty.
        /// </summary>
        internal void InvokeAccountInstrumentsUpdatedAndCleanDirtyPOCOs()
        {
            var ain = new AccountInstrumentsNotification();
            foreach (var accountInstrument in _accountInstruments.Values)
            {
                if (accountInstrument.IsDirty)
                {
                    ain.AddedOrUpdated.Add(accountInstrument.GetDTO());
                    accountInstrument.IsDirty = false;
                }
            }
            _accountInstrumentsNotificationBuffer.Enqueue(ain);
        }

        /// <summary>
        /// A callback already in the set is not added again, so the call returns false and no
        /// snapshot is sent. A newly added callback causes a full snapshot of all instruments to be
        /// queued through the shared notification buffer.
        /// </summary>
        public virtual async Task<bool> SubscribeToAccountInstrumentsUpdated(SWSubscribeType subscribeType, Func<AccountInstrumentsNotification, Task> callback, bool includeSnapshot = false)
        {
            bool success = false;
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                if (_accountInstrumentsSubscribers.Add(callback))
                {
                    success = true;

                    var ain = new AccountInstrumentsNotification();
                    ain.AddedOrUpdated = _accountInstruments.Values.Select(ai => ai.GetDTO()).ToList();
                    await _accountInstrumentsNotificationBuffer.Enqueue(ain);
                }
            }
            else
            {
                // Unsubscribing returns true only if the callback was present.
                if (_accountInstrumentsSubscribers.TryRemove(callback))
                {
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Awaits each subscriber in turn. An exception from one callback ends the loop, so later
        /// subscribers do not receive that notification.
        /// </summary>
        private async Task PassAlongAccountInstrumentsNotification(AccountInstrumentsNotification notification)
        {
            foreach (var callback in _accountInstrumentsSubscribers)
            {
                await callback(notification);
            }
        }

        /// <summary>
        /// Polls every 100 ms for at most `maxWaitSeconds` × 10 tries. For example, 5 seconds gives
        /// 50 tries, about 5 s in total. On timeout it returns without signalling. Zero or a
        /// negative value returns at once.
        /// </summary>
        protected async Task WaitForSWInstruments(int maxWaitSeconds)
        {
            int delayMs = 100;
            int maxTries = maxWaitSeconds * 10;
            int tries = 0;
            while (tries < maxTries && Bob.HasSWInstruments == false)
            {
                await Task.Delay(delayMs);
                tries++;
            }
        }

        /// <summary>
        /// Default cancellation throws. Exchanges that support cancelling override these methods.
        /// </summary>
        public virtual Task<SWTradeFeedback> CancelOrder(SWCancelOrder order)
        {
            throw new NotImplementedException("Order cancellation not yet implemented for this exchange.");
        }

        public virtual Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> orders)
        {
            throw new NotImplementedException("Bulk order cancellation not yet implemented for this exchange.");
        }

        public virtual Task<List<SWTradeFeedback>> CancelAllOrders()
        {
            List<SWCancelOrder> ordersToCancel = new List<SWCancelOrder>();

            // Only active orders are cancelled. Each request carries the order's API key id, order
            // id and creation source.
            foreach (var order in GetOrdersInternal().Where(o => o.IsActive()))
            {
                var cancelOrder = new SWCancelOrder
                {
                    ApiKeyUniqueId = order.ApiKeyUniqueId,
                    OrderId = order.Id
                };
                cancelOrder.AddOrderCreationSource(order.OrderCreationSource);
                ordersToCancel.Add(cancelOrder);
            }

            // With no active orders, this returns an empty list without calling `CancelOrders`.
            if (ordersToCancel.IsNullOrEmpty())
            {
                return Task.FromResult(new List<SWTradeFeedback>());
            }
            else
            {
                return CancelOrders(ordersToCancel);
            }
        }

        /// <summary>
        /// Orders for an unknown `SymbolSW` fail at once and the failure is reported through
        /// `ProvideTradingFeedback`. A non-tradeable instrument only produces a warning, and the
        /// order still proceeds.
        /// </summary>
        public async Task<SWPlaceOrderFeedback> PlaceOrder(SWPlaceOrder order)
        {
            PrivatePOCO.AccountInstrument accountInstrument = null;
            if (_accountInstruments.TryGetValue(order.SymbolSW, out accountInstrument))
            {
                if (accountInstrument.AccountInstrumentTradeable == false || accountInstrument.SWInstrumentTradeable == false)
                {
                    await Logger.Warn($"Attempting to place order for non-tradeable Account Instrument {order.SymbolSW} on Exchange {PrivateExchange.Requestor.Key.ExchangeName}");
                }
            }
            else
            {
                var tf = BuildSWPlaceOrderFeedback(order);
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = $"Could not retrieve AccountInstrument from symbolSW {order.SymbolSW} on Exchange {PrivateExchange.ExchangeName}";
                await ProvideTradingFeedback(tf);
                return tf;
            }

            if (order is SWPlaceLimitOrder slo)
            {
                // Limit orders with an invalid PostOnly and TimeInForce combination fail before
                // reaching the exchange.
                if (TimeInForceAndPostOnlyValid(slo) == false)
                {
                    var tf = BuildSWPlaceOrderFeedback(order);
                    tf.TradeState = TradeState.Failed;
                    tf.ErrorMessage = $"Invalid PostOnly \"{slo.PostOnly}\" and Time in Force \"{slo.TimeInForce}\" combination for order with symbolSW {order.SymbolSW} on Exchange {PrivateExchange.ExchangeName}";
                    await ProvideTradingFeedback(tf);
                    return tf;
                }
            }

            if (order is SWPlaceMaxPercentSlippageIOCLimitOrder swp)
            {
                try
                {
                    // The max-slippage order is replaced by the converted limit order, which is
                    // what `PlaceOrder_Internal` receives. A conversion exception is returned
                    // directly as feedback carrying its message.
                    order = await CreateSWPlaceLimitOrderFrom(swp, accountInstrument);
                }
                catch (Exception ex)
                {
                    return new SWPlaceOrderFeedback(order, Key.ExchangeName, Key.Site) { ErrorMessage = ex.Message };
                }
            }
            
            return await PlaceOrder_Internal(order, accountInstrument);
        }

        internal virtual Task<SWPlaceOrderFeedback> PlaceOrder_Internal(SWPlaceOrder order, PrivatePOCO.AccountInstrument accountInstrument)
        {
            throw new NotImplementedException("Order placement not implemented for this exchange yet.");
        }

        /// <summary>
        /// Applies the same per-order checks as `PlaceOrder`, except that the tradeability warning
        /// looks only at `AccountInstrumentTradeable`. Failures are added to the result as they
        /// happen. The result therefore lists validation failures first, then conversion failures,
        /// then the internal batch results, not the input order.
        /// </summary>
        public async Task<List<SWPlaceOrderFeedback>> PlaceBatchOrder(List<SWPlaceOrder> orders)
        {
            var result = new List<SWPlaceOrderFeedback>();
            var ordersToSendToInternalBatchPlacement = new List<(SWPlaceOrder swpo, PrivatePOCO.AccountInstrument ai)>();

            // We treat SWPlaceMaxPercentSlippageIOCLimitOrder separately because we need to convert them to SWPlaceLimitOrders for internal processing, which may involve an async task. We then await these tasks first and include the converted orders in the main ordersToSendToInternalBatchPlacement list for the main batch placement process.
            var tasks = new Dictionary<SWPlaceOrder, (Task<SWPlaceLimitOrder> task, PrivatePOCO.AccountInstrument ai)>();

            foreach (var order in orders)
            {
                PrivatePOCO.AccountInstrument accountInstrument = null;
                if (_accountInstruments.TryGetValue(order.SymbolSW, out accountInstrument))
                {
                    if (accountInstrument.AccountInstrumentTradeable == false)
                    {
                        await Logger.Warn($"Attempting to place order for non-tradeable Account Instrument {order.SymbolSW} on Exchange {PrivateExchange.Requestor.Key.ExchangeName}");
                    }
                }
                else
                {
                    var tf = BuildSWPlaceOrderFeedback(order);
                    tf.TradeState = TradeState.Failed;
                    tf.ErrorMessage = $"Could not retrieve AccountInstrument from symbolSW {order.SymbolSW} on Exchange {PrivateExchange.ExchangeName}";
                    await ProvideTradingFeedback(tf);
                    result.Add(tf);
                    continue;
                }

                if (order is SWPlaceLimitOrder slo)
                {
                    if (TimeInForceAndPostOnlyValid(slo) == false)
                    {
                        var tf = BuildSWPlaceOrderFeedback(order);
                        tf.TradeState = TradeState.Failed;
                        tf.ErrorMessage = $"Invalid PostOnly \"{slo.PostOnly}\" and Time in Force \"{slo.TimeInForce}\" combination for order with symbolSW {order.SymbolSW} on Exchange {PrivateExchange.ExchangeName}";
                        await ProvideTradingFeedback(tf);
                        result.Add(tf);
                        continue;
                    }
                }

                if (order is SWPlaceMaxPercentSlippageIOCLimitOrder swp)
                {
                    try
                    {
                        // Conversions start here and run concurrently until the `WhenAll` below.
                        // The catch handles synchronous exceptions from starting a conversion, and
                        // the duplicate-key exception raised when the same order instance appears
                        // twice in the input.
                        tasks.Add(order, (CreateSWPlaceLimitOrderFrom(swp, accountInstrument), accountInstrument));
                        continue;
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SWPlaceOrderFeedback(order, Key.ExchangeName, Key.Site) { ErrorMessage = ex.Message });
                        continue;
                    }
                }

                ordersToSendToInternalBatchPlacement.Add((order, accountInstrument));
            }

            try
            {
                // `WhenAll` rethrows one failure. The exception is caught so every task can be
                // inspected on its own below.
                await Task.WhenAll(tasks.Values.Select(x => x.task));
            }
            catch (Exception)
            {
                // Failed conversions are reported per order below.
            }

            foreach (var kvp in tasks)
            {
                // A task that completes with a null result counts as failed and gets the default
                // error message.
                if (kvp.Value.task.IsCompletedSuccessfully && kvp.Value.task.Exception == null && kvp.Value.task.Result != null)
                {
                    ordersToSendToInternalBatchPlacement.Add((kvp.Value.task.Result, kvp.Value.ai));
                }
                else
                {
                    result.Add(new SWPlaceOrderFeedback(kvp.Key, Key.ExchangeName, Key.Site) { ErrorMessage = kvp.Value.task.Exception?.Message ?? "Failed to convert market order with max slippage to IOC limit order and there was no exception from the task." });
                }
            }

            // Plain and converted orders go to the exchange together in one internal batch call.
            // The call is made even when no order passed the checks.
            result.AddRange(await PlaceBatchOrder_Internal(ordersToSendToInternalBatchPlacement));

            return result;
        }
    }
}
