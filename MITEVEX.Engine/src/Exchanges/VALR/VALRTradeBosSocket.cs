/*
 * Socket for VALR public data that subscribes single symbols to four event streams: trade buckets,
 * market summaries, trades and the aggregated orderbook. Each public method builds a subscribe and
 * unsubscribe request pair for its event and symbol, stores the pair in the inherited wish list,
 * sends it, then pauses for a second. The base class registers the subscription when VALR confirms
 * it. Unsubscribing sends only when the base reports the event as subscribed, and it also drops
 * the symbol from a per-event set of symbols that GetAllEventSubscribers fills and reads.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.VALR;

public class VALRTradeBosSocket : VALRBosSocketBase
{
    public override string WsUrlLive => "wss://api.valr.com/ws/trade";

    /// <summary>
    /// Maps an event name to its listening symbols; GetAllEventSubscribers writes it and the
    /// unsubscribe paths trim it.
    /// </summary>
    SWConcDictionary<string, ConcurrentHashSet<string>> _tradeEventSubscriptions = new SWConcDictionary<string, ConcurrentHashSet<string>>();
    
    public VALRTradeBosSocket(ApiKey key, ILogger logger, Func<VALR_Base_Socket_Message<object>, Task> messageProcessor, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, messageProcessor, "VALR Trade BosSocket", "Socket connection for VALR public data.", exchangeServicePackage, sWFunnel)
    {
    }

    /// <summary>
    /// Any subscribeType other than Subscribe takes the unsubscribe path. The next three methods
    /// repeat these steps with their own event name.
    /// </summary>
    public async Task SubscribeToTradeBuckets(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbol)
    {
        var subscriptionKey = _newTradeBucket;
        var socketSub = GetSubscriptionPOCOForCurrentSubscriptions(_newTradeBucket, symbol);
        if (subscribeType == MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe)
        {
            // Stored before sending so that the SUBSCRIBED reply handled in the base class finds
            // it.
            _subScriptionWishList.TryAdd(subscriptionKey, socketSub);
            await Send(socketSub.SubscribeRequest, nameof(SubscribeToTradeBuckets));
            // Callers that await each call therefore send subscribe requests at least a second
            // apart.
            await Task.Delay(1000);
        }
        else
        {
            // Checks by event name only, not by symbol, and the entry exists once a SUBSCRIBED
            // reply for this event has been processed.
            if (TryGetSubscription(subscriptionKey, out var val))
            {
                // Sends the unsubscribe request built for the given symbol, not anything taken
                // from the stored val.
                await Send(socketSub.UnSubscribeRequest, nameof(SubscribeToTradeBuckets));
                // The inherited subscription entry stays until the UNSUBSCRIBED reply removes it
                // in the base class.
                if (_tradeEventSubscriptions.TryGetValue(subscriptionKey, out var tradeEventListeners))
                    tradeEventListeners.TryRemove(symbol);
            }
        }
    }

    /// <summary>
    /// Same steps as SubscribeToTradeBuckets, for MARKET_SUMMARY_UPDATE.
    /// </summary>
    public async Task SubscribeToMarketSummaryUpdates(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbol)
    {
        var subscriptionKey = _marketSummaryUpdate;
        var socketSub = GetSubscriptionPOCOForCurrentSubscriptions(_marketSummaryUpdate, symbol);
        if (subscribeType == MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe)
        {
            _subScriptionWishList.TryAdd(subscriptionKey, socketSub);
            await Send(socketSub.SubscribeRequest, nameof(SubscribeToMarketSummaryUpdates));
            await Task.Delay(1000);
        }
        else
        {
            if (TryGetSubscription(subscriptionKey, out var val))
            {
                await Send(socketSub.UnSubscribeRequest, nameof(SubscribeToMarketSummaryUpdates));
                if (_tradeEventSubscriptions.TryGetValue(subscriptionKey, out var tradeEventListeners))
                    tradeEventListeners.TryRemove(symbol);
            }
        }
    }

    /// <summary>
    /// Same steps as SubscribeToTradeBuckets, for NEW_TRADE.
    /// </summary>
    public async Task SubscribeToTrades(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbol)
    {
        var subscriptionKey = _newTrade;
        var socketSub = GetSubscriptionPOCOForCurrentSubscriptions(_newTrade, symbol);
        if (subscribeType == MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe)
        {
            _subScriptionWishList.TryAdd(subscriptionKey, socketSub);
            await Send(socketSub.SubscribeRequest, nameof(SubscribeToTrades));
            await Task.Delay(1000);
        }
        else
        {
            if (TryGetSubscription(subscriptionKey, out var val))
            {
                await Send(socketSub.UnSubscribeRequest, nameof(SubscribeToTrades));
                if (_tradeEventSubscriptions.TryGetValue(subscriptionKey, out var tradeEventListeners))
                    tradeEventListeners.TryRemove(symbol);
            }
        }
    }

    /// <summary>
    /// Same steps as SubscribeToTradeBuckets, for AGGREGATED_ORDERBOOK_UPDATE.
    /// </summary>
    public async Task SubscribeToAggregatedOrderbook(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbol)
    {
        var subscriptionKey = _aggregatedOrderbookUpdate;
        var socketSub = GetSubscriptionPOCOForCurrentSubscriptions(_aggregatedOrderbookUpdate, symbol);
        if (subscribeType == MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe)
        {
            _subScriptionWishList.TryAdd(subscriptionKey, socketSub);
            await Send(socketSub.SubscribeRequest, nameof(SubscribeToAggregatedOrderbook));
            await Task.Delay(1000);
        }
        else
        {
            if (TryGetSubscription(subscriptionKey, out var val))
            {
                await Send(socketSub.UnSubscribeRequest, nameof(SubscribeToAggregatedOrderbook));
                if (_tradeEventSubscriptions.TryGetValue(subscriptionKey, out var tradeEventListeners))
                    tradeEventListeners.TryRemove(symbol);
            }
        }
    }

    /// <summary>
    /// Return a list of subscribers to be processed.
    /// </summary>
    /// <param name="eventName">Name of event topic</param>
    /// <param name="symbolToAdd">Optional parameter. Adds <see cref="string" />symbol to the subscribers of <see cref="string" />eventName.</param>
    /// <param name="symbolToRemove">Optional parameter. Leaves <see cref="string" />symbol out of the returned list.</param>
    /// <returns></returns>
    public List<string> GetAllEventSubscribers(string eventName, string symbolToAdd, string symbolToRemove)
    {
        // For an event not seen before, a new set is created, given symbolToAdd when it is not
        // null or empty, and stored.
        if (!_tradeEventSubscriptions.TryGetValue(eventName, out var subscribers))
        {
            subscribers = new ConcurrentHashSet<string>();
            if (!String.IsNullOrEmpty(symbolToAdd))
                subscribers.Add(symbolToAdd);
            _tradeEventSubscriptions.TryAdd(eventName, subscribers);

            // symbolToRemove filters only the returned list, and the stored set keeps that symbol.
            if (!String.IsNullOrEmpty(symbolToRemove))
                return subscribers.Where(p => p != symbolToRemove).ToList();
            
            return subscribers.ToList();
        }
        else
        {
            // The set ignores duplicates. Example: stored {A}, symbolToAdd B and symbolToRemove A
            // return [B], while the set becomes {A, B}.
            if (!String.IsNullOrEmpty(symbolToAdd))
                subscribers.Add(symbolToAdd);

            if (!String.IsNullOrEmpty(symbolToRemove))
                return subscribers.Where(p => p != symbolToRemove).ToList();

            return subscribers.ToList();
        }
    }

    /// <summary>
    /// Builds the subscribe and unsubscribe requests for one event and symbol. They differ in
    /// BosSocketRequestType and in which VALR_Subscription constructor argument receives the
    /// symbol.
    /// </summary>
    BosSocketSubscriptionBase GetSubscriptionPOCOForCurrentSubscriptions(string valr_event, string symbol)
    {
        var addSubscriptionRequest = new VALR_Subscription_Request(BosSocketRequestType.Subscribe);
        addSubscriptionRequest.Type = "SUBSCRIBE";
        var addSubscription = new VALR_Subscription(this, symbol, null);
        addSubscription.Event = valr_event;
        addSubscriptionRequest.Subscriptions.Add(addSubscription);


        var removeSubscriptionRequest = new VALR_Subscription_Request(BosSocketRequestType.Unsubscribe);
        removeSubscriptionRequest.Type = "SUBSCRIBE";
        var removeSubscription = new VALR_Subscription(this, null, symbol);
        removeSubscription.Event = valr_event;
        removeSubscriptionRequest.Subscriptions.Add(removeSubscription);

        return new BosSocketSubscriptionBase
        {
            SubscribeRequest = addSubscriptionRequest,
            UnSubscribeRequest = removeSubscriptionRequest,
        };
    }
}
