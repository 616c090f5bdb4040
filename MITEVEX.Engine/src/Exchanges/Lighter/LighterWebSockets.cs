/*
 * Carries one account's or the market's stream from this venue to a single handler: the subscribe
 * methods build a channel path and pass it to Channel, which serializes matching subscribe and
 * unsubscribe frames for the base's Subscribe. Each incoming frame is read as a
 * LighterWebSocketMessageBase, its channel is split into parts, and the first part is the name the
 * handler receives along with the raw text and the parsed message. The public socket subscribes
 * market channels by market index; the private socket adds an auth token from
 * LighterAuthTokenProvider to every account channel frame.
 */
using System.Text.Json;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    /// <summary>
    /// Lighter's stream: channels are subscribed as "name/param/..." and come back as
    /// "name:param:...". Each message goes to the handler with its channel's name.
    /// </summary>
    public abstract class LighterWebSocketBase : VenueBosSocket
    {
        /// <summary>
        /// Receives the channel name (the first part of the split channel), the raw frame text and
        /// the parsed message.
        /// </summary>
        private readonly Func<string, string, LighterWebSocketMessageBase, Task> _handler;

        /// <summary>
        /// The base is given a no-op message callback, because every frame is routed through the
        /// ProcessMessage override to _handler instead.
        /// </summary>
        protected LighterWebSocketBase(string name, Func<string, string, LighterWebSocketMessageBase, Task> handler, ApiKey key, ILogger logger, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, name, _ => Task.CompletedTask, exchangeServicePackage, sWFunnel)
        {
            _handler = handler;
        }

        public override string WsUrlTest => "wss://testnet.zklighter.elliot.ai/stream";
        public override string WsUrlLive => "wss://mainnet.zklighter.elliot.ai/stream";

        protected override async Task ProcessMessage(string message)
        {
            // Frames that fail to parse or carry no channel are dropped silently, as are replies
            // without a "channel" field.
            var lwb = SWSerializer.Deserialize<LighterWebSocketMessageBase>(message);
            if (lwb?.Channel == null)
            {
                return;
            }
            // Splitting on both ':' and '/' puts the name first whichever form arrives: "trade:3"
            // and "trade/3" both give ["trade","3"], and the handler is called with "trade".
            lwb.SplitChannel = lwb.Channel.Split(':', '/');
            await _handler(lwb.SplitChannel[0], message, lwb);
        }

        protected Task Channel(SWSubscribeType subscribeType, string channel, string? auth = null)
        {
            // auth is included only when given, so public frames hold just type and channel, for
            // example {"type":"subscribe","channel":"trade/3"}.
            string Message(string type) => JsonSerializer.Serialize(auth == null ? new { type, channel } : (object)new { type, channel, auth });
            // Both frames are built now, so a later unsubscribe sends the same channel (and the
            // same token) that was used to subscribe.
            return Subscribe(subscribeType, channel, Message("subscribe"), Message("unsubscribe"));
        }
    }

    public class LighterMarketDataWebSocket : LighterWebSocketBase
    {
        public LighterMarketDataWebSocket(Func<string, string, LighterWebSocketMessageBase, Task> handler, ApiKey key, ILogger logger, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base("Lighter public", handler, key, logger, exchangeServicePackage, sWFunnel)
        {
        }

        public async Task SubscribeToAllMarketStatsForCurrencyConverterPrices()
        {
            // The two "all" channels are subscribed one after the other; the second is not
            // requested until the first call completes.
            await Channel(SWSubscribeType.Subscribe, "market_stats/all");
            await Channel(SWSubscribeType.Subscribe, "spot_market_stats/all");
        }

        public Task SubscribeToTrades(SWSubscribeType subscribeType, string marketIndex) => Channel(subscribeType, "trade/" + marketIndex);
        public Task SubscribeToTicker(SWSubscribeType subscribeType, string marketIndex) => Channel(subscribeType, "ticker/" + marketIndex);
        public Task SubscribeToOrderbook(SWSubscribeType subscribeType, string marketIndex) => Channel(subscribeType, "order_book/" + marketIndex);
        /// <summary>
        /// The path carries two parameters, for example "candle/3/{resolution}", and its reply's
        /// channel splits into three parts.
        /// </summary>
        public Task SubscribeToCandles(SWSubscribeType subscribeType, string marketIndex, string resolution) => Channel(subscribeType, $"candle/{marketIndex}/{resolution}");
    }

    /// <summary>
    /// The account's channels, each subscribed with a fresh auth token.
    /// </summary>
    public class LighterPrivateDataWebSocket : LighterWebSocketBase
    {
        private readonly LighterAuthTokenProvider _authTokenProvider;

        internal LighterPrivateDataWebSocket(Func<string, string, LighterWebSocketMessageBase, Task> handler, LighterAuthTokenProvider authTokenProvider, ApiKey key, ILogger logger, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base("Lighter private", handler, key, logger, exchangeServicePackage, sWFunnel)
        {
            _authTokenProvider = authTokenProvider;
        }

        /// <summary>
        /// A new token is requested on every call, unsubscribe included, before the frame is built;
        /// if RequestAuthToken throws, nothing is sent.
        /// </summary>
        private async Task Account(SWSubscribeType subscribeType, string name, string accountIndex)
            => await Channel(subscribeType, $"{name}/{accountIndex}", await _authTokenProvider.RequestAuthToken());

        public Task SubscribeToAccountAllAssets(SWSubscribeType subscribeType, string accountIndex) => Account(subscribeType, "account_all_assets", accountIndex);
        public Task SubscribeToAccountAllOrders(SWSubscribeType subscribeType, string accountIndex) => Account(subscribeType, "account_all_orders", accountIndex);
        public Task SubscribeToAccountAllPositions(SWSubscribeType subscribeType, string accountIndex) => Account(subscribeType, "account_all_positions", accountIndex);
        public Task SubscribeToAccountAllTrades(SWSubscribeType subscribeType, string accountIndex) => Account(subscribeType, "account_all_trades", accountIndex);
        public Task SubscribeToAccountAllTxs(SWSubscribeType subscribeType, string accountIndex) => Account(subscribeType, "account_all_txs", accountIndex);
        public Task SubscribeToUserStats(SWSubscribeType subscribeType, string accountIndex) => Account(subscribeType, "user_stats", accountIndex);
    }
}
