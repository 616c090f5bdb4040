/*
 * Authenticated spot websocket for the private ownTrades and openOrders channels. Each
 * subscription is keyed by its bare channel name. Both its subscribe and unsubscribe requests
 * carry a token fetched from KrakenSpotPrivateExchange when they are built, so the socket skips
 * the base authentication request and marks itself authenticated when an online systemStatus
 * arrives. ProcessMessage sorts incoming text by substring into system status, subscription status
 * or data. Status events update IsActive and the registry, and data arrays go to the message
 * processor when their second element names a registered channel.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Text.Json;

namespace MITEVEX.Engine.Exchanges.KrakenSpot;

public class PrivateKrakenSpotBosSocket : KrakenSpotBosSocketBase
{
    public override string WsUrlTest       { get { return "wss://ws-auth.kraken.com/";        } }
    public override string WsUrlLive       { get { return "wss://ws-auth.kraken.com/";        } }

    /// <summary>
    /// Supplies websocket tokens and builds the rate-limit model; Dispose clears it.
    /// </summary>
    private KrakenSpotPrivateExchange _krakenSpotPrivateExchange;

    public PrivateKrakenSpotBosSocket(ApiKey key, ILogger logger, Func<string, JsonElement?, Task> messageProcessor, KrakenSpotPrivateExchange krakenSpotPrivateExchange, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
        : base(key, logger, messageProcessor, "KrakenSpot Private WebSocket", "KrakenSpot Private WebSocket", exchangeServicePackage, sWFunnel)
    {
        _krakenSpotPrivateExchange = krakenSpotPrivateExchange;
        base.UseSubscriptionsNew_ACTIVE_mechanism = true;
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

        // These checks test substrings of the raw text, so their order matters. Anything
        // containing heartbeat is already dropped, and the JsonDocument indexing further down
        // works only on arrays, so these early returns keep event objects away from it.
        if (message.Contains("systemStatus"))
        {
            await WriteToSocketLog(message);
            var systemStatus = DeserializeObject<KrakenSpotSystemStatusMessage>(message);
            // Any status other than online is only logged. An online status is the one place this
            // socket becomes authenticated, since NeedsAuthentication returns false.
            if (systemStatus.Status != "online")
                await Logger.Info($"KrakenSpot server is currently in {systemStatus.Status} mode. Websocket connection cannot be made.");
            else
                await this.SetAsAuthenticated();

            return;
        }

        //e.g. Subscribe Complete Message
        //{
        //    "event": "subscriptionStatus", 
        //    "pair": "XBT/USD", 
        //    "reqid": 106, 
        //    "status": "subscribed", 
        //    "subscription": 
        //    {     
        //        "name": "openOrders", 
        //        "token": "<websocket-token>", 
        //        "ratecounter": true, 
        //    }
        //}
        if (message.Contains("subscriptionStatus"))
        {
            await WriteToSocketLog(message);
            var jsonMessage = DeserializeObject<KrakenSpotSocketEvent>(message);
            // Private subscriptions are registered under the channel name alone, so
            // Subscription.Name serves as the registry key for every lookup below.
            var channelName = jsonMessage.Subscription.Name;
            if (jsonMessage.Status == "subscribed")
            {
                // The confirmation itself counts as a message for the subscription before the
                // entry is flagged active.
                LogMessageCount(channelName);
                if (this.TryGetSubscription(channelName, out BosSocketSubscriptionBase existingSubscription))
                    existingSubscription.IsActive = true;

                // Only the openOrders confirmation goes to CreateRateLimitModel; that is the
                // channel CreateKrakenSubscription subscribes with ratecounter set.
                if (channelName == "openOrders")
                    await _krakenSpotPrivateExchange.CreateRateLimitModel(jsonMessage);
            }
            else if (jsonMessage.Status == "unsubscribed")
            {
                if (this.TryGetSubscription(channelName, out BosSocketSubscriptionBase existingSubscription))
                {
                    existingSubscription.IsActive = false;
                    // An unsubscribe confirmation for an entry not flagged by
                    // PerformActualSubscription leaves it registered but inactive.
                    if (existingSubscription.MarkedForUnsubscription)
                        await TryRemoveSubscription(channelName);
                }
            }
            else if (jsonMessage.Status == "error")
            {
                // On an error text containing ESession, the entry is removed first. That way
                // SubscribeToChannel registers a fresh entry built with a newly fetched token,
                // instead of reviving the old entry whose unsubscribe request holds the old token.
                if (jsonMessage.ErrorMessage.Contains("ESession"))
                {
                    await TryRemoveSubscription(channelName);
                    await SubscribeToChannel(channelName, SWSubscribeType.Subscribe);
                }
                else if (jsonMessage.ErrorMessage == "Already subscribed")
                {
                    // Already subscribed is handled like a subscribed confirmation; error texts
                    // matching neither branch are ignored.
                    LogMessageCount(channelName);
                    if (this.TryGetSubscription(channelName, out BosSocketSubscriptionBase existingSubscription))
                        existingSubscription.IsActive = true;
                }
            }

            return;
        }

        if (ShowMessagesInLog)
            await WriteToSocketLog(message);

        using (JsonDocument jsonDoc = JsonDocument.Parse(message))
        {
            JsonElement data = jsonDoc.RootElement;
            //e.g. Private message with data
            //[609637935236531, "openOrders"]
            var channelName = $"{data[1]}";
            if (TryGetSubscription(channelName, out var subscription))
            {
                LogMessageCount(subscription.SubscriptionId);
                // This is awaited inside the using block, so the document stays alive while the
                // processor reads data.
                await _messageProcessor(channelName, data);
            }
        }
    }

    public async Task SubscribeToOwnTrades(SWSubscribeType subscribeType)
    {
        await SubscribeToChannel("ownTrades", subscribeType);
    }

    public async Task SubscribeToOpenOrders(SWSubscribeType subscribeType)
    {
        await SubscribeToChannel("openOrders", subscribeType);
    }

    private async Task<KrakenSpotPublicSocketSubscription> CreateKrakenSubscription(string channel)
    {
        // A token is fetched on every call, so each resubscribe carries a current token in both
        // requests.
        var authToken = await _krakenSpotPrivateExchange.GetToken();
        if (authToken == null)
            throw new Exception("Unable to retrieve websocket token on KrakenSpot. Your ApiKey is likely invalid. Please validate and generate new keys if necessary.");

        var subRequest = new KrakenSpotPrivateSubscriptionRequest(BosSocketRequestType.Subscribe);
        subRequest.Event = "subscribe";
        subRequest.Params.Add("name", channel);
        subRequest.Params.Add("token", authToken.Token);

        switch (channel)
        {
            // openOrders asks for ratecounter and ownTrades asks for no snapshot; any other
            // channel name gets only name and token.
            case "openOrders": subRequest.Params.Add("ratecounter", true); break;
            case "ownTrades": subRequest.Params.Add("snapshot", false); break;
        }

        var unSubRequest = new KrakenSpotPrivateSubscriptionRequest(BosSocketRequestType.Unsubscribe);
        unSubRequest.Event = "unsubscribe";
        unSubRequest.Params.Add("name", channel);
        unSubRequest.Params.Add("token", authToken.Token);

        // SubscriptionId and ChannelName are both the bare channel, matching the keys
        // ProcessMessage takes from subscriptionStatus names and from the data array.
        return new KrakenSpotPublicSocketSubscription()
        {
            SubscriptionId = channel,
            ChannelName = channel,
            IsPrivate = true,
            SubscribeRequest = subRequest,
            UnSubscribeRequest = unSubRequest
        };
    }

    private async Task SubscribeToChannel(string channel, SWSubscribeType subscribeType)
    {
        var krakenSubscriptionPOCO = await CreateKrakenSubscription(channel);
        await PerformActualSubscription(subscribeType, krakenSubscriptionPOCO);
    }

    protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
    {
        throw new NotImplementedException("KrakenSpot makes use of auth tokens - should not be authenticated in the bossocket sense");
    }

    protected override bool NeedsAuthentication()
    {
        return false;
    }

    public override void Dispose()
    {
        // Drops the exchange reference before the base class disposes the socket.
        _krakenSpotPrivateExchange = null;
        base.Dispose();
    }
}
