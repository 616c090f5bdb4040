/*
 * Public spot websocket for trade, ticker, spread, order book and ohlc feeds, with one
 * subscription per channel and pair. Each subscription is registered under a composite key built
 * from channel, pair and any depth or interval. The subscriptionStatus confirmation rebuilds that
 * key from its echoed fields to find the entry, marks it active and records its numeric channel
 * ID. Data arrays carry only that ID, so they reach the message processor through
 * _krakenSubscriptions. A one-shot timer, rearmed after each run, resends requests for
 * subscriptions marked for unsubscription.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Collections.Generic;
using System.Text.Json;

namespace MITEVEX.Engine.Exchanges.KrakenSpot;

public class PublicKrakenSpotBosSocket : KrakenSpotBosSocketBase
{
    /// <summary>
    /// The values equal the depth numbers, so the enum serves both as the depth parameter through
    /// its int value and as the key suffix through its name: Depth25 sends 25 and appends |Depth25.
    /// </summary>
    private enum BookDepth
    {
        None = 0, Depth10 = 10, Depth25 = 25, Depth100 = 100, Depth500 = 500, Depth1000 = 1000
    }

    public override string WsUrlTest       { get { return "wss://ws.kraken.com/";        } }
    public override string WsUrlLive       { get { return "wss://ws.kraken.com/";        } }

    /// <summary>
    /// Maps channel ID to subscription and is filled from subscribed confirmations; it is the only
    /// route from a data message to its subscription.
    /// </summary>
    private SWConcDictionary<long, KrakenSpotPublicSocketSubscription> _krakenSubscriptions = new SWConcDictionary<long, KrakenSpotPublicSocketSubscription>();
    private Timer _unsubscribeTimer;
    /// <summary>
    /// Milliseconds before the first timer run and between the end of one run and the start of the
    /// next.
    /// </summary>
    private int _unsubscribeTimerInterval = 1000;

    public PublicKrakenSpotBosSocket(ApiKey key, ILogger logger, Func<string, JsonElement?, Task> messageProcessor, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
        : base(key, logger, messageProcessor, "KrakenSpot Public WebSocket", "KrakenSpot Public WebSocket", exchangeServicePackage, sWFunnel)
    {
        base.UseSubscriptionsNew_ACTIVE_mechanism = true;
        // Only the public socket changes this base setting; the private socket keeps the base
        // value.
        base.MaximumMessageProcessDelay = 20 * 1000;

        // A due time of 1000 ms with an infinite period fires the timer once; the callback rearms
        // it in finally, so runs never overlap.
        _unsubscribeTimer = new Timer(UnsubscribeTimer_Callback, null, _unsubscribeTimerInterval, Timeout.Infinite);
    }

    /// <summary>
    /// This is async void, so every exception must be caught here: one that escaped would reach no
    /// caller and would be rethrown on the thread pool, ending the process. Logging the error is
    /// wrapped for the same reason.
    /// </summary>
    private async void UnsubscribeTimer_Callback(object state)
    {
        try
        {
            // Nothing is sent unless the socket is connected, open and _isOnline; otherwise the
            // run does nothing and the next one comes a second later.
            if (this.IsConnected && this.IsOpen && _isOnline)
            {
                var bosSubs = GetBosSocketSubscriptionsInternal();
                foreach (var bosSub in bosSubs)
                {
                    // Only entries flagged by PerformActualSubscription are touched, and the
                    // request sent depends on the entry's IsActive flag.
                    if (bosSub.MarkedForUnsubscription)
                    {
                        if (bosSub.IsActive == false)
                            await Send(bosSub.SubscribeRequest);
                        else
                            await Send(bosSub.UnSubscribeRequest);
                    }
                }
            }
        }
        catch (Exception e)
        {
            try { await Logger.Error(e); } catch (Exception) { }
        }
        finally
        {
            // Rearming in finally keeps the loop alive after an error or an idle run.
            _unsubscribeTimer.Change(_unsubscribeTimerInterval, Timeout.Infinite);
        }
    }

    private void LogMessageCount(string subscriptionKey)
    {
        if (this.TryGetSubscription(subscriptionKey, out BosSocketSubscriptionBase existingSubscription))
            existingSubscription.MessageNoticed();
    }

    protected override async Task ProcessMessage(string message)
    {
        //e.g. Connection Explainer Message
        //{
        //    "api_version": "v2",
        //    "connection_id": 17131329604086023000,
        //    "event": "systemStatus",
        //    "status": "online",
        //    "version": "2.0.4"
        //}
        if (message.Contains("heartbeat"))
            return;

        // Unlike the private socket, a system status here never marks the socket authenticated; a
        // non-online status is only logged.
        if (message.Contains("systemStatus"))
        {
            await WriteToSocketLog(message);
            var systemStatus = DeserializeObject<KrakenSpotSystemStatusMessage>(message);
            if (systemStatus.Status != "online")
                await Logger.Info($"KrakenSpot server is currently in {systemStatus.Status} mode. Websocket connection cannot be made.");

            return;
        }

        //e.g. Subscribe Complete Message
        //{
        //    "channelID": 11253776019191385000, 
        //    "channelName": "spread", 
        //    "event": "subscriptionStatus", 
        //    "pair": "BTC/USD", 
        //    "reqid": 106, 
        //    "status": "subscribed", 
        //    "subscription": 
        //    {     
        //        "name": "spread"     
        //    }, 
        //}
        if (message.Contains("subscriptionStatus"))
        {
            await WriteToSocketLog(message);
            var jsonMessage = DeserializeObject<KrakenSpotSocketEvent>(message);
            // Without a subscription object no key can be built, so the message is logged and
            // ignored.
            if (jsonMessage.Subscription == null)
            {
                await Logger.Error("There is no subscription object on Kraken Un/Subscription confirmation socket message, ChannelName: " + jsonMessage.ChannelName);
                return;
            }

            // The key starts as name|pair, for example trade|XBT/USD. It must equal the
            // SubscriptionId that CreateKrakenSubscription built from the caller's ticker.
            string subscriptionKey = jsonMessage.Subscription.Name + "|" + jsonMessage.Pair;
            if (jsonMessage.Subscription.Name == "book")
            {
                // The depth text is parsed and cast back to BookDepth, so 25 appends |Depth25 and
                // matches the stored key. A depth with no named enum value, such as 50, appends
                // |50 and matches nothing.
                if (!string.IsNullOrEmpty(jsonMessage.Subscription.Depth) && int.TryParse(jsonMessage.Subscription.Depth, out var bookDepthInt))
                    subscriptionKey += $"|{(BookDepth)bookDepthInt}";
                else
                {
                    await Logger.Error("Cannot determine BookDepth on Kraken socket book subscription confirmation , ChannelName: " + jsonMessage.ChannelName);
                    return;
                }
            }
            else if (jsonMessage.Subscription.Name == "ohlc")
            {
                // The interval text is appended as received, so it matches only when it equals the
                // caller's interval string; for example, 60 gives ohlc|XBT/USD|60.
                if (!string.IsNullOrEmpty(jsonMessage.Subscription.Interval))
                    subscriptionKey += "|" + jsonMessage.Subscription.Interval;
                else
                {
                    await Logger.Error("Cannot determine interval on Kraken socket ohlc subscription confirmation, ChannelName: " + jsonMessage.ChannelName);
                    return;
                }
            }

            if (jsonMessage.Status == "subscribed")
            {
                LogMessageCount(subscriptionKey);
                if (this.TryGetSubscription(subscriptionKey, out BosSocketSubscriptionBase existingSubscription))
                {
                    existingSubscription.IsActive = true;
                    var krakenSubscription = existingSubscription as KrakenSpotPublicSocketSubscription;
                    // A confirmation whose channelID does not parse as a long leaves the
                    // subscription active, but data messages cannot reach it.
                    if (krakenSubscription != null && long.TryParse(jsonMessage.ChannelID, out var channelID))
                    {
                        krakenSubscription.ChannelID = channelID;
                        if (!_krakenSubscriptions.ContainsKey(channelID))
                            _krakenSubscriptions.TryAdd(channelID, krakenSubscription);

                        // After TryAdd, the indexer assignment makes this an insert-or-replace, so
                        // a reused channel ID points at the latest subscription.
                        _krakenSubscriptions[channelID] = krakenSubscription;
                    }
                }
            }
            else if (jsonMessage.Status == "unsubscribed")
            {
                if (this.TryGetSubscription(subscriptionKey, out BosSocketSubscriptionBase existingSubscription))
                {
                    existingSubscription.IsActive = false;
                    // Only entries flagged for unsubscription are removed from the registry.
                    if (existingSubscription.MarkedForUnsubscription)
                        await TryRemoveSubscription(subscriptionKey);
                }
            }
            //we don't handle error, maybe you have an existing socket connection that has already been subscribed with kraken but not in our internal list?
            return;
        }

        if (ShowMessagesInLog)
            await WriteToSocketLog(message);

        using (JsonDocument jsonDoc = JsonDocument.Parse(message))
        {
            JsonElement data = jsonDoc.RootElement;

            // Data messages are arrays led by the numeric channel ID; any other shape, or an ID
            // missing from the map, is dropped.
            if (data[0].ValueKind == JsonValueKind.Number)
            {
                var channelId = data[0].GetInt64();

                if (_krakenSubscriptions.TryGetValue(channelId, out var subscription))
                {
                    LogMessageCount(subscription.SubscriptionId);
                    // The processor receives the bare channel name such as book or ohlc, not the
                    // composite key, together with the whole array.
                    await _messageProcessor(subscription.ChannelName, data);
                }
            }
        }
    }

    public async Task SubscribeToTradeFeed(SWSubscribeType subscribeType, string ticker)
    {
        await SubscribeToChannel("trade", subscribeType, ticker);
    }

    public async Task SubscribeToTickerFeed(SWSubscribeType subscribeType, string ticker)
    {
        await SubscribeToChannel("ticker", subscribeType, ticker);
    }

    public async Task SubscribeToSpreadFeed(SWSubscribeType subscribeType, string ticker)
    {
        await SubscribeToChannel("spread", subscribeType, ticker);
    }

    /// <summary>
    /// Only depths 25 and 1000 are exposed; both use the book channel and differ in key suffix and
    /// depth parameter.
    /// </summary>
    public async Task SubscribeToOrderBookFeed25(SWSubscribeType subscribeType, string ticker)
    {
        await SubscribeToChannel("book", subscribeType, ticker, BookDepth.Depth25);
    }

    public async Task SubscribeToOrderBookFeed1000(SWSubscribeType subscribeType, string ticker)
    {
        await SubscribeToChannel("book", subscribeType, ticker, BookDepth.Depth1000);
    }

    /// <summary>
    /// interval must be an integer string. CreateKrakenSubscription parses it with int.Parse, so
    /// other text throws FormatException before anything is registered or sent.
    /// </summary>
    public async Task SubscribeToOhlcFeed(SWSubscribeType subscribeType, string ticker, string interval)
    {
        await SubscribeToChannel("ohlc", subscribeType, ticker, interval: interval);
    }

    private KrakenSpotPublicSocketSubscription CreateKrakenSubscription(string channel, string ticker, BookDepth bookDepth, string interval = null)
    {
        var subRequest = new KrakenSpotPublicSubscriptionRequest(BosSocketRequestType.Subscribe);
        subRequest.Event = "subscribe";
        subRequest.Params.Add("name", channel);

        // BookDepth.None adds no depth parameter and no key suffix.
        if (bookDepth != BookDepth.None)
            subRequest.Params.Add("depth", (int)bookDepth);

        if (interval != null)
            subRequest.Params.Add("interval", int.Parse(interval));

        subRequest.Pair.Add(ticker);

        // The unsubscribe request repeats the subscribe request's name, depth, interval and pair,
        // so it targets the same stream.
        var unSubRequest = new KrakenSpotPublicSubscriptionRequest(BosSocketRequestType.Unsubscribe);
        unSubRequest.Event = "unsubscribe";
        unSubRequest.Params.Add("name", channel);

        if (bookDepth != BookDepth.None)
            unSubRequest.Params.Add("depth", (int)bookDepth);

        if (interval != null)
            unSubRequest.Params.Add("interval", int.Parse(interval));

        unSubRequest.Pair.Add(ticker);

        var krakenSubscriptionPOCO = new KrakenSpotPublicSocketSubscription();
        // Example: book, XBT/USD and Depth1000 give book|XBT/USD|Depth1000; ohlc, XBT/USD and
        // interval 15 give ohlc|XBT/USD|15. ProcessMessage must rebuild exactly this key from the
        // confirmation.
        krakenSubscriptionPOCO.SubscriptionId = channel + "|" + ticker + (bookDepth != BookDepth.None ? $"|{bookDepth}" : "") + (interval != null ? "|" + interval : "");
        krakenSubscriptionPOCO.ChannelName = channel;
        krakenSubscriptionPOCO.IsPrivate = false;
        krakenSubscriptionPOCO.SubscribeRequest = subRequest;
        krakenSubscriptionPOCO.UnSubscribeRequest = unSubRequest;

        return krakenSubscriptionPOCO;
    }

    private async Task SubscribeToChannel(string channel, SWSubscribeType subscribeType, string ticker, BookDepth bookDepth = BookDepth.None, string interval = null)
    {
        var krakenSubscriptionPOCO = CreateKrakenSubscription(channel, ticker, bookDepth, interval);
        await PerformActualSubscription(subscribeType, krakenSubscriptionPOCO);
    }

    protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
    {
        throw new NotImplementedException("Public socket shouldn't have to authenticate");
    }

    public override void Dispose()
    {
        base.Dispose();
    }
}
