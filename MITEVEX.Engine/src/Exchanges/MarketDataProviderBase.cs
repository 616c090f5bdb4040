/*
 * Manages shared market-data subscriptions. Each symbol key, or candle symbol-and-interval key,
 * holds a set of async callbacks. Only the first callback to join a key triggers a REST snapshot
 * and a websocket subscribe, and only the last one to leave triggers the websocket unsubscribe and
 * drops any cached value. A callback that joins a key already in use gets the value cached in the
 * optional data dictionary instead of a new snapshot. JoinSubscribers and LeaveSubscribers lock
 * the per-key set, so a join that races with the last leave is retried against a fresh set rather
 * than added to one already removed.
 */
using ConcurrentCollections;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Derived providers supply Init and the websocket and REST delegates; this class only keeps
    /// count of subscribers around those calls.
    /// </summary>
    public abstract class MarketDataProviderBase : NativeWebBase, IEngineMarketDataProviderBase
    {
        /// <summary>
        /// Held for derived classes; nothing in this class reads these two fields.
        /// </summary>
        protected readonly IEngineSubWay _subWay;
        protected readonly ISWFunnel _sWFunnel;
        public MarketDataProviderBase(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel) 
            : base(requestor, exchangeServicePackage)
        {
            _subWay = subWay;
            _sWFunnel = sWFunnel;
        }
        public abstract Task Init();
        public event EventHandler ExchangeCurrenciesUpdated;
        public event EventHandler ExchangeInstrumentsUpdated;
        /// <summary>
        /// Raised synchronously on the caller's thread with an empty EventArgs, and not raised at
        /// all once the provider is disposed.
        /// </summary>
        protected void InvokeExchangeCurrenciesUpdated()
        {
            if (_disposed)
                return;

            ExchangeCurrenciesUpdated?.Invoke(this, new EventArgs());
        }
        protected void InvokeExchangeInstrumentsUpdated()
        {
            if (_disposed)
                return;

            ExchangeInstrumentsUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Trace for one key: A subscribes and creates the set, so a snapshot is fetched and sent,
        /// then the websocket subscribes. B subscribes, joins the existing set and only gets the
        /// cached value, if any. A unsubscribes, B remains, so nothing else happens. B
        /// unsubscribes, the set empties and the key is removed, so the websocket unsubscribes and
        /// the cache entry is removed.
        /// </summary>
        public virtual async Task SubscribeToMarketDataTopic<T>(SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>> subscriberDictionary, // [SymbolExchange]>>[CallBack]
                                                               SWSubscribeType subscribeType,
                                                               string symbolExchange,
                                                               Func<T, Task> callBack,
                                                               Func<SWSubscribeType, string, Task> websocketSubscriptionMethod,
                                                               Func<string, Task<T>> restSnapshotMethod = null,
                                                               SWConcDictionary<string, T> dataDictionary = null)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // Candidate set for the case where this call is the first subscriber;
                // JoinSubscribers returns this exact instance only when it was the one inserted.
                var newCallBacks = new ConcurrentHashSet<Func<T, Task>>() { callBack };
                var callBacks = JoinSubscribers(subscriberDictionary, symbolExchange, newCallBacks, callBack);

                // A different instance means the key already had subscribers, so the websocket
                // stream is already running.
                if (newCallBacks != callBacks)
                {
                    if (dataDictionary != null)
                    {
                        // With no cached value yet, the new callback simply waits for the next
                        // streamed update.
                        if (dataDictionary.TryGetValue(symbolExchange, out var data))
                        {
                            // New subs notified right away with already available data, after all there is no snap shut while resubscribing
                            await NotifyChanged(new List<Func<T, Task>> { callBack }, data);
                        }
                    }
                    return; // We don need ws sub, it is already in
                }

                // The snapshot goes to every callback now in the set, which can include callbacks
                // that joined after this call created it. A failed snapshot is only logged, so the
                // websocket subscribe below still happens.
                if (restSnapshotMethod != null)
                {
                    try
                    {
                        var dataSnapShut = await restSnapshotMethod.Invoke(symbolExchange);
                        await NotifyChanged(callBacks.ToList(), dataSnapShut);
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(SubscribeToMarketDataTopic));
                    }
                }
                // The websocket is subscribed only after the snapshot attempt has finished,
                // whether it succeeded or not.
                if (websocketSubscriptionMethod != null)
                {
                    await websocketSubscriptionMethod(subscribeType, symbolExchange);
                }
            }
            else // Unsubscribe
            {
                // Unsubscribing a key with no set, or a callback that is not in its set, changes
                // nothing.
                if (!subscriberDictionary.TryGetValue(symbolExchange, out var callBacks))
                    return; // Maybe a bug, tried unsubscribe a subscription that was not there

                if (callBacks.Contains(callBack))
                {
                    // True only when this removal left the set empty; while other callbacks
                    // remain, the stream and the cache are kept.
                    if (LeaveSubscribers(subscriberDictionary, symbolExchange, callBacks, callBack))
                    {
                        if (websocketSubscriptionMethod != null)
                        {
                            await websocketSubscriptionMethod(subscribeType, symbolExchange);
                        }
                        if (dataDictionary != null)
                        {
                            // Dropping the cached value with the last subscriber means nothing
                            // from this stream is replayed to subscribers of a later one.
                            dataDictionary.TryRemove(symbolExchange, out var dummy);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same flow as the single-item overload, but for callbacks that take a list: the cached
        /// value and the snapshot are each wrapped in a one-element list, so a snapshot of type T
        /// arrives as a List&lt;T&gt; with Count 1.
        /// </summary>
        public virtual async Task SubscribeToMarketDataTopic<T>(SWConcDictionary<string, ConcurrentHashSet<Func<List<T>, Task>>> subscriberDictionary, // [SymbolExchange]>>[CallBack]
                                                                SWSubscribeType subscribeType,
                                                                string symbolExchange,
                                                                Func<List<T>, Task> callBack,
                                                                Func<SWSubscribeType, string, Task> websocketSubscriptionMethod,
                                                                Func<string, Task<T>> restSnapshotMethod = null,
                                                                SWConcDictionary<string, T> dataDictionary = null)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                var newCallBacks = new ConcurrentHashSet<Func<List<T>, Task>>() { callBack };
                var callBacks = JoinSubscribers(subscriberDictionary, symbolExchange, newCallBacks, callBack);

                if (newCallBacks != callBacks)
                {
                    if (dataDictionary != null)
                    {
                        if (dataDictionary.TryGetValue(symbolExchange, out var data))
                        {
                            // New subs notified right away with already available data, after all there is no snap shut while resubscribing
                            await NotifyChanged(new List<Func<List<T>, Task>> { callBack }, new List<T>(1) { data });
                        }
                    }
                    return; // We don need ws sub, it is already in
                }

                if (restSnapshotMethod != null)
                {
                    try
                    {
                        var dataSnapShut = await restSnapshotMethod.Invoke(symbolExchange);
                        await NotifyChanged(callBacks.ToList(), new List<T>(1) { dataSnapShut });
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(SubscribeToMarketDataTopic));
                    }
                }
                if (websocketSubscriptionMethod != null)
                {
                    await websocketSubscriptionMethod(subscribeType, symbolExchange);
                }
            }
            else // Unsubscribe
            {
                if (!subscriberDictionary.TryGetValue(symbolExchange, out var callBacks))
                    return; // Maybe a bug, tried unsubscribe a subscription that was not there

                if (callBacks.Contains(callBack))
                {
                    if (LeaveSubscribers(subscriberDictionary, symbolExchange, callBacks, callBack))
                    {
                        if (websocketSubscriptionMethod != null)
                        {
                            await websocketSubscriptionMethod(subscribeType, symbolExchange);
                        }
                        if (dataDictionary != null)
                        {
                            dataDictionary.TryRemove(symbolExchange, out var dummy);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Candle variant keyed by ExchangeCandleSubscription, so each symbol and exchange-specific
        /// interval pair is its own stream with its own subscriber set. There is no data cache, so
        /// a callback that joins an existing stream gets nothing until the next streamed update.
        /// </summary>
        public virtual async Task SubscribeToMarketCandles<T>(SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<T, Task>>> subscriberDictionary,
                                                               SWSubscribeType subscribeType,
                                                               ExchangeCandleSubscription exchangeCandleSubscription,
                                                               Func<T, Task> callBack,
                                                               Func<SWSubscribeType, string, string, Task> websocketSubscriptionMethod,
                                                               Func<string, string, Task<T>> restSnapshotMethod = null)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                var newCallBacks = new ConcurrentHashSet<Func<T, Task>>() { callBack };
                var callBacks = JoinSubscribers(subscriberDictionary, exchangeCandleSubscription, newCallBacks, callBack);

                if (newCallBacks != callBacks)
                {
                    return; // We don need ws sub, it is already in
                }

                if (restSnapshotMethod != null)
                {
                    try
                    {
                        // The snapshot delegate and the websocket delegate both take the symbol
                        // and the interval from the subscription key.
                        var dataSnapShut = await restSnapshotMethod(exchangeCandleSubscription.SymbolExchange,
                                                                    exchangeCandleSubscription.ExchangeSpecificInterval);
                        await NotifyChanged(callBacks.ToList(), dataSnapShut);
                    }
                    catch (Exception ex)
                    {
                        await Logger.Error(ex, nameof(SubscribeToMarketCandles));
                    }
                }
                if (websocketSubscriptionMethod != null)
                {
                    await websocketSubscriptionMethod(subscribeType, 
                                                      exchangeCandleSubscription.SymbolExchange,
                                                      exchangeCandleSubscription.ExchangeSpecificInterval);
                }
            }
            else // Unsubscribe
            {
                if (!subscriberDictionary.TryGetValue(exchangeCandleSubscription, out var callBacks))
                    return; // Maybe a bug, tried unsubscribe a subscription that was not there

                if (callBacks.Contains(callBack))
                {
                    if (LeaveSubscribers(subscriberDictionary, exchangeCandleSubscription, callBacks, callBack))
                    {
                        if (websocketSubscriptionMethod != null)
                        {
                            await websocketSubscriptionMethod(subscribeType, 
                                                              exchangeCandleSubscription.SymbolExchange,
                                                              exchangeCandleSubscription.ExchangeSpecificInterval);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds the callback to the key's set and returns that set, or the new set itself when
        /// this call created the key. A set that an unsubscribe has emptied and removed is not
        /// joined; the key is looked up again. ConcurrentHashSet ignores duplicates, so subscribing
        /// the same delegate twice leaves one entry, and one unsubscribe then removes it.
        /// </summary>
        private static ConcurrentHashSet<TCallBack> JoinSubscribers<TKey, TCallBack>(SWConcDictionary<TKey, ConcurrentHashSet<TCallBack>> subscriberDictionary,
                                                                                     TKey key,
                                                                                     ConcurrentHashSet<TCallBack> newCallBacks,
                                                                                     TCallBack callBack) where TKey : notnull
        {
            // GetOrAdd either inserts newCallBacks, which ends the loop at once, or returns the
            // set already stored for the key.
            var callBacks = subscriberDictionary.GetOrAdd(key, newCallBacks);
            while (newCallBacks != callBacks)
            {
                // Locking the same set that LeaveSubscribers locks means a concurrent last leave
                // either finishes removing the key before this check or waits until the callback
                // has been added.
                lock (callBacks)
                {
                    // If the key was removed or replaced after GetOrAdd, a callback added to this
                    // set would be lost, so the loop fetches or inserts again. When it inserts,
                    // the caller sees its own set and subscribes the websocket again.
                    if (subscriberDictionary.TryGetValue(key, out var current) && current == callBacks)
                    {
                        callBacks.Add(callBack);
                        break;
                    }
                }
                callBacks = subscriberDictionary.GetOrAdd(key, newCallBacks);
            }
            return callBacks;
        }

        /// <summary>
        /// Removes the callback from the key's set; true only for the removal that empties the set,
        /// which also drops the key.
        /// </summary>
        private static bool LeaveSubscribers<TKey, TCallBack>(SWConcDictionary<TKey, ConcurrentHashSet<TCallBack>> subscriberDictionary,
                                                              TKey key,
                                                              ConcurrentHashSet<TCallBack> callBacks,
                                                              TCallBack callBack) where TKey : notnull
        {
            // The emptiness check and the key removal happen under the same lock that
            // JoinSubscribers takes, so no joiner can add to the set between them.
            lock (callBacks)
            {
                // A callback that is not in the set makes TryRemove return false, so nothing
                // changes and false is returned.
                if (callBacks.TryRemove(callBack) && callBacks.Count == 0)
                {
                    subscriberDictionary.TryRemove(key, out _);
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// The flag is set first so the Invoke methods above stop raising events before the base
        /// class tears down the requestor and the timer.
        /// </summary>
        public override void Dispose()
        {
            _disposed = true;
            base.Dispose();
        }
    }
}
