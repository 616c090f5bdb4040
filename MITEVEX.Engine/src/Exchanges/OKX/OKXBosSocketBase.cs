/*
 * Keeps a v5 stream's subscriptions and sorts its incoming frames. SubscribeToChannel identifies
 * each subscription by channel, instrument id and instrument type, builds matching subscribe and
 * unsubscribe requests, and sends the subscribe request, holding back private ones until the
 * socket is authenticated. ProcessMessage reads each frame's event: a login confirms
 * authentication, a subscribe acknowledgement marks the subscription with the same key as active,
 * errors go to the socket log, and data frames are passed to the message processor. The public
 * socket needs no login and subscribes only tickers.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// An OKX v5 stream: subscriptions are {"op":"subscribe","args":[{channel, instId, instType}]};
    /// data frames carry their "arg" and go to the handler with their channel. The text "ping" is
    /// answered with "pong" and keeps the connection open.
    /// </summary>
    public abstract class OKXBosSocketBase : BosSocketBase
    {
        /// <summary>
        /// Gets the channel name from the frame's "arg" and the raw frame text; the frame is parsed
        /// a second time downstream.
        /// </summary>
        private readonly Func<string, string, Task> _messageProcessor;

        protected OKXBosSocketBase(ApiKey key, ILogger logger, Func<string, string, Task> messageProcessor, string name, string description,
                                   IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
            _messageProcessor = messageProcessor;
        }

        /// <summary>
        /// A ping request is sent every 20 seconds; its text "pong" reply is dropped in
        /// ProcessMessage.
        /// </summary>
        protected override TimeSpan? PingInterval => TimeSpan.FromSeconds(20);

        protected override BosSocketRequestBase CreatePingRequest() => new OKX_Ping(BosSocketRequestType.Ping);

        protected async Task SubscribeToChannel(string channel, SWSubscribeType subscribeType, string? instrumentId, string? instrumentType, bool isPrivate)
        {
            // A null part becomes empty text, so tickers for BTC-USDT with no type give
            // "tickers|BTC-USDT|". ProcessMessage rebuilds the same key from the acknowledgement.
            string subscriptionId = $"{channel}|{instrumentId}|{instrumentType}";
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                // Unsubscribing an unknown key does nothing. A known one is removed first, then
                // its stored unsubscribe request is sent.
                if (TryGetSubscription(subscriptionId, out var existing))
                {
                    await TryRemoveSubscription(subscriptionId);
                    await Send(existing.UnSubscribeRequest!);
                }
                return;
            }
            var argument = new OKX_WebSocket_Subscription { Channel = channel, InstrumentId = instrumentId, InstrumentType = instrumentType };
            // The subscribe and unsubscribe requests share one argument object, so they always
            // name the same channel and instrument.
            var subscription = new BosSocketSubscriptionBase
            {
                SubscriptionId = subscriptionId,
                IsPrivate = isPrivate,
                SubscribeRequest = new OKX_WebSocket_Request_Base<OKX_WebSocket_Subscription>(BosSocketRequestType.Subscribe) { Operation = "subscribe", Arguments = { argument } },
                UnSubscribeRequest = new OKX_WebSocket_Request_Base<OKX_WebSocket_Subscription>(BosSocketRequestType.Unsubscribe) { Operation = "unsubscribe", Arguments = { argument } },
            };
            // The subscription is recorded even when it is not sent now, that is, when
            // TryAddSubscription reports it added for a private channel before login.
            if (await TryAddSubscription(subscriptionId, subscription) && (!isPrivate || _isAuthenticated))
            {
                await Send(subscription.SubscribeRequest);
            }
        }

        protected override async Task ProcessMessage(string message)
        {
            if (message == "pong")
            {
                return;
            }
            var response = DeserializeObject<OKX_WebSocket_Response_Base>(message);
            if (response == null)
            {
                return;
            }
            switch (response.Event)
            {
                case "login":
                    // Any nonzero login code leaves the socket unauthenticated; the frame is not
                    // logged.
                    if (response.Code == 0) await SetAsAuthenticated();
                    return;
                case "subscribe":
                    if (TryGetSubscription($"{response.Argument?.Channel}|{response.Argument?.InstrumentId}|{response.Argument?.InstrumentType}", out var subscription))
                    {
                        subscription.IsActive = true;
                    }
                    return;
                case "error":
                    await WriteToSocketLog($"Socket Error {response.Code}: {response.Message}");
                    return;
                // A data frame has no "event", and only frames that name a channel are passed on;
                // any other event is ignored.
                case null when response.Argument?.Channel != null:
                    await _messageProcessor(response.Argument.Channel, message);
                    return;
            }
        }
    }

    public class OKXPublicBosSocket : OKXBosSocketBase
    {
        public override string WsUrlTest => "wss://wspap.okx.com/ws/v5/public?brokerId=9999";

        public override string WsUrlLive => "wss://ws.okx.com/ws/v5/public";

        public OKXPublicBosSocket(ApiKey key, ILogger logger, Func<string, string, Task> messageProcessor, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, messageProcessor, "OKX Public WebSocket", "OKX Public WebSocket", exchangeServicePackage, sWFunnel) { }

        protected override bool NeedsAuthentication() => false;

        /// <summary>
        /// Never requested, because NeedsAuthentication is false.
        /// </summary>
        protected override Task<BosSocketRequestBase> GetAuthenticationRequest() => Task.FromResult<BosSocketRequestBase>(null!);

        /// <summary>
        /// Subscribes the ticker channel for one instrument id, with no instrument type and marked
        /// public.
        /// </summary>
        public Task SubscribeToTickers(SWSubscribeType subscribeType, string instrumentId) => SubscribeToChannel("tickers", subscribeType, instrumentId, null, false);
    }
}
