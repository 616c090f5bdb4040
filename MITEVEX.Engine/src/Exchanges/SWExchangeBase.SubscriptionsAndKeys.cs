using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using log4net;
using Microsoft.Extensions.Logging.Abstractions;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Engine.Components;
using Log = log4net.Repository.Hierarchy.Logger;
using System;
using MITEVEX.Engine.Time;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Services;
using System.Collections.Immutable;

namespace MITEVEX.Engine.Exchanges
{
    public abstract partial class SWExchangeBase : ISWExchange
    {
        public List<SWSubscription> GetSWSubscriptions()
        {
            var subs = new List<SWSubscription>();
            if (!_balanceDeltaSubscribers.IsEmpty)
            {
                // The callbacks are copied into a new set before they are handed on, so the list
                // is built from a fixed snapshot.
                var tempBalance = new ConcurrentHashSet<Func<SWBalanceNotification, Task>>(_balanceDeltaSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.BalanceDelta.ToString(), tempBalance));
            }
            if (!_positionDeltasSubscribers.IsEmpty)
            {
                var temPosition = new ConcurrentHashSet<Func<SWPositionNotification, Task>>(_positionDeltasSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.PositionDelta.ToString(), temPosition));
            }
            if (!_orderDeltaSubscribers.IsEmpty)
            {
                var tempOrder = new ConcurrentHashSet<Func<SWOrderNotification, Task>>(_orderDeltaSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.OrderDelta.ToString(), tempOrder));
            }
            if (!_fillDeltaSubscribers.IsEmpty)
            {
                var tempFill = new ConcurrentHashSet<Func<SWFillNotification, Task>>(_fillDeltaSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.FillDelta.ToString(), tempFill));
            }
            if (!_reconFeedbackSubscribers.IsEmpty)
            {
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.BPOServiceFailureSuccessPostRecon.ToString(), _reconFeedbackSubscribers));
            }
            if (!_accountInstrumentsSubscribers.IsEmpty)
            {
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.AccountInstruments.ToString(), _accountInstrumentsSubscribers));
            }
            // These four feeds are added without an emptiness check, unlike the dictionaries
            // above.
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.RateLimit.ToString(), _rateLimitFeed.GetSubscriberCallbacks()));
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.SWExchangeInfo.ToString(), _swExchangeInfoFeed.GetSubscriberCallbacks()));
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.RequestorHealth.ToString(), _requestorHealthFeed.GetSubscriberCallbacks()));
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.RestRequestFeedback.ToString(), _restRequestFeedbackFeed.GetSubscriberCallbacks()));
            return subs;
        }
        /// <summary>
        /// This mirrors the overload above channel for channel, passing invocationTargetClass to
        /// each call.
        /// </summary>
        public List<SWSubscription> GetSWSubscriptions(object invocationTargetClass)
        {
            var subs = new List<SWSubscription>();
            // A null target yields an empty list, not every subscription.
            if (invocationTargetClass == null)
            {
                return subs;
            }
            if (!_balanceDeltaSubscribers.IsEmpty)
            {
                var tempBalance = new ConcurrentHashSet<Func<SWBalanceNotification, Task>>(_balanceDeltaSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.BalanceDelta.ToString(), tempBalance, invocationTargetClass));
            }
            if (!_positionDeltasSubscribers.IsEmpty)
            {
                var temPosition = new ConcurrentHashSet<Func<SWPositionNotification, Task>>(_positionDeltasSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.PositionDelta.ToString(), temPosition, invocationTargetClass));
            }
            if (!_orderDeltaSubscribers.IsEmpty)
            {
                var tempOrder = new ConcurrentHashSet<Func<SWOrderNotification, Task>>(_orderDeltaSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.OrderDelta.ToString(), tempOrder, invocationTargetClass));
            }
            if (!_fillDeltaSubscribers.IsEmpty)
            {
                var tempFill = new ConcurrentHashSet<Func<SWFillNotification, Task>>(_fillDeltaSubscribers.Keys);
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.FillDelta.ToString(), tempFill, invocationTargetClass));
            }
            if (!_reconFeedbackSubscribers.IsEmpty)
            {
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.BPOServiceFailureSuccessPostRecon.ToString(), _reconFeedbackSubscribers, invocationTargetClass));
            }
            if (!_accountInstrumentsSubscribers.IsEmpty)
            {
                subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(MITEVEX.Models.EngineModels.SWChannel.AccountInstruments.ToString(), _accountInstrumentsSubscribers, invocationTargetClass));
            }
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.RateLimit.ToString(), _rateLimitFeed.GetSubscriberCallbacks(), invocationTargetClass));
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.SWExchangeInfo.ToString(), _swExchangeInfoFeed.GetSubscriberCallbacks(), invocationTargetClass));
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.RequestorHealth.ToString(), _requestorHealthFeed.GetSubscriberCallbacks(), invocationTargetClass));
            subs.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.RestRequestFeedback.ToString(), _restRequestFeedbackFeed.GetSubscriberCallbacks(), invocationTargetClass));
            return subs;
        }
        public Task<bool> SubscribeToSWExchangeInfo(SWSubscribeType subscribeType, Func<SWExchangeInfoDTO, Task> callback, SWOriginScope originScope)
        {
            return _swExchangeInfoFeed.Subscribe(subscribeType, callback, originScope);
        }
        protected virtual Task SubscribeToSWExchangeInfoUpstream(SWSubscribeType subscribeType)
        {
            // This does nothing by default; derived classes override it to subscribe upstream.
            return Task.CompletedTask;
        }
        private Task<List<SWExchangeInfoDTO>> GetSWExchangeInfoSnapshot()
        {
            // The snapshot is always a single-item list holding the current exchange info.
            return Task.FromResult(new List<SWExchangeInfoDTO> { SWExchangeInfo });
        }
        internal async Task UpdateLoadingStatus(SWExchangeLoadingStatus loadingStatus)
        {
            _swExchangeInfo.LoadingStatus = loadingStatus;
            // The publish below happens only if the info is marked dirty.
            await NotifySWExchangeInfoChanged();
        }
        protected async Task NotifySWExchangeInfoChanged()
        {
            // Publishing happens only when the info is marked dirty. The flag is cleared after
            // Publish completes, so if Publish throws the flag stays set and the next call
            // publishes again.
            if (_swExchangeInfo.IsDirty)
            {
                await _swExchangeInfoFeed.Publish(SWExchangeInfo);
                _swExchangeInfo.IsDirty = false;
            }
        }
        protected void SetBaseCurrencyOnSWBalance(MITEVEX.Engine.Models.Private.SWBalance balance, string baseCurrency)
        {
            balance.BaseCurrency = baseCurrency;
            // The classification is always derived from the same base currency that was just set.
            balance.Classification = _classificationHelper.GetCoinClassification(baseCurrency);
        }
#if OLDER_VERSION
        protected async Task<decimal?> GetSizeForQuantityInQuote(MITEVEX.Models.EngineModels.SWPlaceOrder order, SWInstrument swInstrument)
        {
            // Note that for extra accuracy currency conversions should be performed with order book snapshots but that is simpler and would be significantly more expensive to do when placing orders. 
            // Instead we connect to our own mid-price subscription to the exchange since that is free and will be updated when the order book changes.

            // We take the midprice and convert the quote to the account currency before multiplying the mid price by the quantity.

            decimal? size = null;
            // get the midprice of the asset
            var c = new SWOrderBookSubscription();
            // Only the first bid and first ask of this snapshot are read below.
            var orderBookSnapshot = await Bob.GetSWOrderBook(c, swInstrument, 1).ConfigureAwait(false);

#pragma warning disable CS8602

            // The mid price is the mean of the best bid and best ask, so a bid of 100 and an ask
            // of 102 give 101. First() throws if either side of the book is empty, so an empty
            // book fails the call rather than returning null.
            var midPrice = (orderBookSnapshot.Bids.First().Price + orderBookSnapshot.Asks.First().Price) / 2;

#pragma warning restore CS8602

            // The rate converts between the account currency and the instrument's quote currency,
            // with rounding forced.
            var accountCurrencyRates = await _exchangeServicePackage.CurrencyConverter.GetConversionRate(
                MITEVEX.EventPipeline.Services.CurrencyService.CurrencyConverter.CreateConvertParams(
                    new List<string>() { MITEVEX.Models.Constants.Constant.ACCOUNT_CURRENCY },
                    new List<string>() { swInstrument.QuoteCurrency },
                    new List<string>() { QuoteClassification.Fiat.ToString() },
                    _swExchangeInfo.HouseClassification.ToString(),
                    MITEVEX.Models.EngineModels.SWCurrencyRoundingBehavior.Force
                ));

            // Only the first rate is used, since exactly one from/to pair was requested. An empty
            // result makes First() throw.
            var accountCurrencyConversionRate = accountCurrencyRates.First();

            // The order value in quote currency is divided by the conversion rate. With a mid of
            // 101, a quantity of 2 and a rate of 0.5, this gives 202 / 0.5 = 404. The nullable
            // return never comes back null here; the method either returns a value or throws.
            size = (1 / accountCurrencyConversionRate) * (midPrice * order.Quantity);
            return size;
        }
#endif
        private async Task NotifyBPOFRemovedAndClearSubscriberDictionaries()
        {
            // The four removal notices run concurrently and are all awaited before any subscriber
            // buffer is disposed below.
            await MITEVEX.Core.Utilities.Extensions.WithAggregatedExceptions(Task.WhenAll(new List<Task>()
                {
                    NotifyAllBalancesRemoved(),
                    NotifyAllOrdersRemoved(),
                    NotifyAllPositionsRemoved(),
                    NotifyAllFillsRemoved()
                }));

            DisposeOfSubscriberDictionary(_balanceDeltaSubscribers);
            DisposeOfSubscriberDictionary(_positionDeltasSubscribers);
            DisposeOfSubscriberDictionary(_orderDeltaSubscribers);
            DisposeOfSubscriberDictionary(_fillDeltaSubscribers);
        }
        /// <summary>
        /// Removes each subscriber, disposes of its buffer, then clears the dictionary.
        /// </summary>
        private void DisposeOfSubscriberDictionary<T1, T2>(SWConcDictionary<T1, SWBuffer<T2>> subscribers)
        {
            // Keys are copied with ToList before removing, so entries are not removed from the
            // collection being enumerated. When TryRemove returns false, another caller already
            // took that entry, and its buffer is not disposed a second time here.
            foreach (var key in subscribers.Keys.ToList())
            {
                if (subscribers.TryRemove(key, out var buffer))
                {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(buffer);
                }
            }
            // Clear empties anything still present after the loop.
            subscribers.Clear();
        }
        /// <summary>
        /// returns the unique key for a balance entry for dictionary references
        /// </summary>
        internal string GetBalanceKey(ExchangeInstrumentKind exchangeInstrumentKind, string baseCurrency, string house = "")
        {
            // The key is the three parts joined by '|'. With baseCurrency "BTC" and no house, it
            // ends in "|BTC|". Lookups must build the key the same way.
            return $"{exchangeInstrumentKind}|{baseCurrency}|{house}";
        }
        /// <summary>
        /// Returns the unique key for a position entry of a given symbol and position side. Used for dictionary references.
        /// </summary>  
        internal string GetPositionKey(AccountInstrument ai, PositionSide positionSide, MarginMode marginMode)
        {
            return GetPositionKey(ai.SymbolSW, ai.ExchangeInstrumentKind, positionSide, marginMode);
        }
        /// <summary>
        /// returns the unique key for a position entry of a given combination for dictionary references
        /// </summary>
        internal string GetPositionKey(string symbolSW, ExchangeInstrumentKind exhangeInstrumentKind, PositionSide positionSide, MarginMode marginMode)
        {
            // The part order here must match every other key built for _positions. The
            // AccountInstrument overload routes through this method so both forms produce
            // identical keys.
            return $"{symbolSW}|{exhangeInstrumentKind}|{positionSide}|{marginMode}";
        }
        protected List<SWPosition> GetPositionsForSymbolAndKind(string symbolSW, ExchangeInstrumentKind exchangeInstrumentKind)
        {
            var positions = new List<SWPosition>();
            // All 3 × 2 = 6 side and margin-mode combinations are probed. Only those present in
            // _positions are returned, ordered by side and then by mode. The result is empty when
            // none exist.
            var positionSides = new[] { PositionSide.Neutral, PositionSide.Long, PositionSide.Short };
            var marginModes = new[] { MarginMode.Cross, MarginMode.Isolated };

            foreach (var positionSide in positionSides)
            {
                foreach (var marginMode in marginModes)
                {
                    var key = GetPositionKey(symbolSW, exchangeInstrumentKind, positionSide, marginMode);

                    if (_positions.TryGetValue(key, out var position))
                    {
                        positions.Add(position);
                    }
                }
            }

            return positions;
        }
        protected List<SWPosition> GetPositionsForSymbolAndKind(AccountInstrument ai)
        {
            var positions = new List<SWPosition>();
            var positionSides = new[] { PositionSide.Neutral, PositionSide.Long, PositionSide.Short };
            var marginModes = new[] { MarginMode.Cross, MarginMode.Isolated };

            foreach (var positionSide in positionSides)
            {
                foreach (var marginMode in marginModes)
                {
                    var key = GetPositionKey(ai, positionSide, marginMode);

                    if (_positions.TryGetValue(key, out var position))
                    {
                        positions.Add(position);
                    }
                }
            }

            return positions;
        }
        protected void UnsubscribeFromAllSWPricesInTheBackground(Func<SWPriceDTO, Task> callBack)
        {
            // The task is started and not awaited, so the caller returns at once. Exceptions are
            // logged, and a failure while logging is swallowed so that nothing escapes the task.
            var t = Task.Run(async () =>
           {
               try
               {
                   if (Bob == null)
                       return;

                   foreach (var kvp in _positions)
                   {
                       // One Remove is sent per position entry, so a symbol held under several
                       // sides or margin modes gets several Remove calls.
                       await Bob.SubscribeToSWPrices(SWSubscribeType.Remove, kvp.Value.SymbolSW, callBack);
                   }

               }
               catch (Exception ex)
               {
                   try { await Logger.Error(ex, "UnsubscribeFromAllSWPricesInTheBackground"); }
                   catch (Exception) { }
               }

           });
        }
        protected void UnsubscribeFromAllSWPricesInTheBackground(ExchangeInstrumentKind exchangeInstrumentKind, Func<SWPriceDTO, Task> callBack)
        {
            var t = Task.Run(async () =>
            {
                try
                {

                    foreach (var kvp in _positions)
                    {
                        // Only positions of the requested kind are unsubscribed.
                        if (kvp.Value.ExchangeInstrumentKind == exchangeInstrumentKind)
                        {
                            if (Bob != null)
                                await Bob.SubscribeToSWPrices(SWSubscribeType.Remove, kvp.Value.SymbolSW, callBack);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { await Logger.Error(ex, "UnsubscribeFromAllSWPricesInTheBackground"); }
                    catch (Exception) { }
                }

            });
        }
        
        public async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            var validationresult = new SWApiKeyValidationResultInfo();
            try
            {
                validationresult = await PrivateExchange.ValidateApiKey(validationParameter);
                // The validity flag is published before any error text is recorded.
                _swExchangeInfo.KeyValid = validationresult.Valid;
                await NotifySWExchangeInfoChanged();
                if (!validationresult.Valid)
                {
                    if (!string.IsNullOrEmpty(validationresult.Error))
                    {                        
                        _accountInitializationErrors.Add(validationresult.Error);
                    }
                    else
                    {                        
                        // This fallback text is used when the exchange gives an invalid result
                        // with no error text.
                        _accountInitializationErrors.Add("The key is not valid. There is no further information from the exchange. Please refresh API keys on the exchange website and try again.");
                    }
                }
                // A missing expiry is treated as never expiring. An expired key is marked invalid
                // even when the exchange reported it as valid. The expiry message is set on the
                // returned result.
                if ((validationresult.Expiry ?? DateTime.MaxValue) < SWDateTime.UTCNow)
                {
                    validationresult.Valid = false;
                    _swExchangeInfo.KeyValid = validationresult.Valid;
                    await NotifySWExchangeInfoChanged();
                    validationresult.Error = "Key expired for account: " + Key.AccountName + ". The account will not be loaded. Please refresh API keys on the exchange website and try again.";
                }
            }
            catch (Exception ex)
            {
                validationresult.Valid = false;
                // The exception message becomes the error reported to the caller and stored for
                // display.
                validationresult.Error = ex.Message;
                _swExchangeInfo.KeyValid = validationresult.Valid;
                if (!string.IsNullOrEmpty(validationresult.Error))
                {                    
                    _accountInitializationErrors.Add(validationresult.Error);
                }
                else
                {                    
                    _accountInitializationErrors.Add("The key is not valid. There is no further information from the exchange. Please refresh API keys on the exchange website and try again.");
                }
                await NotifySWExchangeInfoChanged();
            }
            finally
            {

                // check if the error has to be changed for the display. 

                for (int i = 0; i < _accountInitializationErrors.Count; i++)
                {
                    var error = _accountInitializationErrors[i];
                    if (_exchangeServicePackage.ExchangeErrorHelper.TryGetExchangeErrorOverrideContainingMessage(Key.ExchangeName, error, out var e))
                    {
                        if (!string.IsNullOrEmpty(e.NewTextMessage))
                        {
                            // valid override
                            _accountInitializationErrors[i] = e.NewTextMessage;
                        }
                    }
                }
            }

            return validationresult;
        }

        public async Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            return await PrivateExchange.GetHistoricalTrades(historicalTradesParams);
        }
        public override string ToString()
        {
            return $"{Key.ExchangeName} - {Key.AccountName}";
        }
        public virtual void Dispose()
        {
            // The disposed flag is set first, before any background cleanup starts.
            _swExchangeInfo.IsDisposed = true;

            // This task is not awaited, so the removal notices and subscriber cleanup may still be
            // running after Dispose returns and alongside the teardown below.
            var t = Task.Run(async () =>
            {
                try
                {
                    await NotifyBPOFRemovedAndClearSubscriberDictionaries();
                }
                catch (Exception ex)
                {
                    try { await Logger.Error(ex, "Dispose"); }
                    catch (Exception) { }
                }

            });

            // The handlers are detached so the private exchange no longer calls back into this
            // instance.
            PrivateExchange.OnRestRequestFeedback -= PrivateExchange_OnRestRequestFeedback;
            PrivateExchange.OnRequestorHealthUpdate -= PrivateExchange_OnRequestorHealthUpdate;
            PrivateExchange.Requestor.SyncContext.OnRateLimitChanged -= SyncContext_OnRateLimitChanged;
            // Each timer is nulled after disposal, so a second Dispose call finds null and skips
            // it.
            _bpoReconTimer?.Dispose();
            _bpoReconTimer = null;
            _balancesTimer?.Dispose();
            _balancesTimer = null;
            _slowChangingDataPushingTimer?.Dispose();
            _slowChangingDataPushingTimer = null;
            if (Bob != null)
            {
                Bob.SubscribeToSWInstrumentDeltas(SWSubscribeType.Remove, this.Bob_SWInstrumentsUpdated);
            }
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_accountInstrumentsNotificationBuffer);
            _rateLimitFeed.Dispose();
            _requestorHealthFeed.Dispose();
            _restRequestFeedbackFeed.Dispose();
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_reconFeedbackBuffer);
            _swExchangeInfoFeed.Dispose();
            _accountInstruments.Clear();
            // The private exchange is disposed last, after its events were detached above.
            PrivateExchange?.Dispose();
        }

    }
}
