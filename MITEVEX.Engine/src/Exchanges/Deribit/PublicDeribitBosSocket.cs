/*
 * Deribit's public websocket feed. Each Subscribe method builds one channel name, and Channel
 * turns it into JSON-RPC subscribe and unsubscribe requests for the base socket. ProcessMessage
 * parses every incoming message. Only messages whose method is "subscription" reach the
 * constructor's callback, passed as the raw text of their params; the base socket's own handler is
 * a no-op.
 */
using System.Text.Json;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.Deribit
{
    /// <summary>
    /// The v2 public stream (JSON-RPC): one channel per subscription. Subscription messages are
    /// handed on as their params (channel and data); replies to requests are not.
    /// </summary>
    public class PublicDeribitBosSocket : VenueBosSocket
    {
        /// <summary>
        /// Increased with Interlocked, so request ids stay unique across threads; the first id is
        /// 1.
        /// </summary>
        private long _requestId;
        private readonly Func<string, Task> _onSubscriptionMessage;

        /// <summary>
        /// The base is given a handler that does nothing, because messages are routed through
        /// ProcessMessage instead.
        /// </summary>
        public PublicDeribitBosSocket(ApiKey key, ILogger logger, Func<string, Task> onSubscriptionMessage, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, "Deribit public", message => Task.CompletedTask, exchangeServicePackage, sWFunnel)
        {
            _onSubscriptionMessage = onSubscriptionMessage;
        }

        public override string WsUrlTest => "wss://test.deribit.com/ws/api/v2";
        public override string WsUrlLive => "wss://www.deribit.com/ws/api/v2";

        protected override async Task ProcessMessage(string message)
        {
            // The raw text is copied out before the document is disposed. Text that is not JSON
            // makes Parse throw.
            using var document = JsonDocument.Parse(message);
            // Replies to requests carry no "subscription" method, so they are dropped here.
            if (document.RootElement.TryGetProperty("method", out var method) && method.GetString() == "subscription"
                && document.RootElement.TryGetProperty("params", out var parameters))
            {
                await _onSubscriptionMessage(parameters.GetRawText());
            }
        }

        private Task Channel(SWSubscribeType subscribeType, string channel)
        {
            // For a channel C this gives
            // {"jsonrpc":"2.0","id":n,"method":"public/subscribe","params":{"channels":["C"]}}.
            // The unsubscribe text is built now as well, so each call uses two ids.
            string Request(string method) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id = Interlocked.Increment(ref _requestId), method, @params = new { channels = new[] { channel } } });
            return Subscribe(subscribeType, channel, Request("public/subscribe"), Request("public/unsubscribe"));
        }

        /// <summary>
        /// The ticker and trade channels are requested at 100ms intervals.
        /// </summary>
        public Task SubscribeToTickerIntervalFeed(SWSubscribeType subscribeType, string instrumentName) => Channel(subscribeType, $"ticker.{instrumentName}.100ms");
        public Task SubscribeToTradeFeed(SWSubscribeType subscribeType, string instrumentName) => Channel(subscribeType, $"trades.{instrumentName}.100ms");
        /// <summary>The grouped top of the book: ten levels, no grouping.</summary>
        public Task SubscribeToOrderbookFeed(SWSubscribeType subscribeType, string instrumentName) => Channel(subscribeType, $"book.{instrumentName}.none.10.100ms");
        /// <summary>The whole book: a snapshot, then changes.</summary>
        public Task SubscribeToFullOrderbookFeed(SWSubscribeType subscribeType, string instrumentName) => Channel(subscribeType, $"book.{instrumentName}.100ms");
        /// <summary>
        /// Index channels take an index name and no interval.
        /// </summary>
        public Task SubscribeToIndexPriceFeed(SWSubscribeType subscribeType, string indexName) => Channel(subscribeType, $"deribit_price_index.{indexName}");
        /// <summary>
        /// The resolution goes into the channel name just as it is given.
        /// </summary>
        public Task SubscribeToChartTradesFeed(SWSubscribeType subscribeType, string instrumentName, string resolution) => Channel(subscribeType, $"chart.trades.{instrumentName}.{resolution}");
    }
}
