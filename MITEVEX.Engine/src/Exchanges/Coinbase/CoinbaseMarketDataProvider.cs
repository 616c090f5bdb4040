/*
 * Serves Coinbase public market data in two ways: REST reads through the shared requestor, each an
 * unauthenticated GET, and a single public stream socket that Init opens after loading the
 * products. Subscriptions keep callback sets in four maps, one for each kind of data, keyed by
 * product or, for candles, by subscription. The subscribe methods register through the base
 * helpers and send stream requests keyed by channel and product. Every stream message passes
 * through OnSocketMessage, which reads its channel, turns each event into the matching model and
 * hands it to the callbacks for its product. The socket methods need Init to have run, because
 * they use the socket it creates.
 */
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Coinbase
{
    /// <summary>
    /// Coinbase Advanced Trade public data: products, trades, books and candles over the public
    /// market REST paths, and tickers, trades, level-2 books and candles from the public stream.
    /// </summary>
    public class CoinbaseMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Null until Init; the subscribe methods and OnSocketMessage assert that it is set.
        /// </summary>
        private CoinbasePublicSocket? _socket;
        /// <summary>
        /// Maps a product id to its ticker callbacks. The trade and book maps below work the same
        /// way, and each set ignores a callback added twice.
        /// </summary>
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<CoinbaseSocketTicker, Task>>> _tickerSubscribers = new();
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<CoinbaseSocketTrade, Task>>> _tradeSubscribers = new();
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<CoinbaseSocketEvent, Task>>> _bookSubscribers = new();
        /// <summary>
        /// Keyed by the whole subscription, so two subscriptions on one product each get that
        /// product's candles.
        /// </summary>
        private readonly SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<CoinbaseWebSocketCandle, Task>>> _candleSubscribers = new();

        public CoinbaseMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public SWConcDictionary<string, CoinbaseInstrument> Instruments { get; } = new();
        public SWConcDictionary<string, CoinbaseLookup> CoinbaseLookups { get; } = new();

        public override async Task Init()
        {
            await Requestor.Init();
            var instruments = await GetCoinbaseInstruments();
            // Product ids must be unique, or ToDictionary throws and Init fails.
            Instruments.UpdateToOnly(instruments.ToDictionary(i => i.ProductId));
            InvokeExchangeCurrenciesUpdated();
            InvokeExchangeInstrumentsUpdated();
            // The socket is made only after the products are known and the update events are
            // raised. The stability handler is attached before Connect, so reports from the first
            // connection reach it.
            _socket = new CoinbasePublicSocket(Requestor.Key, Logger, OnSocketMessage, _exchangeServicePackage, _sWFunnel);
            _socket.BosSocketStabilityReport += OnBosSocketStabilityReport;
            await _socket.Connect();
        }

        /// <summary>
        /// Replaces the lookups with the given set as a whole.
        /// </summary>
        public void UpdateCoinbaseLookupsToOnly(SWConcDictionary<string, CoinbaseLookup> lookups) => CoinbaseLookups.UpdateToOnly(lookups);

        #region REST

        /// <summary>
        /// Gets all products in one request and returns the wrapper's Products list.
        /// </summary>
        public async Task<List<CoinbaseInstrument>> GetCoinbaseInstruments() => (await Get<CoinbaseInstruments>(CoinbasePublicEndpoints.GetProductInformation)).Products;

        public Task<CoinbaseInstrument> GetSingleCoinbaseInstrument(string productId) => Get<CoinbaseInstrument>(CoinbasePublicEndpoints.GetProductInformation + "/" + productId);

        /// <summary>
        /// At most ten trades per call; the limit is fixed.
        /// </summary>
        public Task<CoinbaseTrades> GetPublicMarketTrades(string productId)
            => Get<CoinbaseTrades>(CoinbasePublicEndpoints.GetPublicMarketTrades.Replace("{product_id}", productId), ("limit", 10));

        public Task<CoinbaseOrderbookRest> GetInstrumentOrderbook(string productId, int limit)
            => Get<CoinbaseOrderbookRest>(CoinbasePublicEndpoints.GetProductOrderbook, ("product_id", productId), ("limit", limit));

        public Task<CoinbaseServerTime> GetServerTime() => Get<CoinbaseServerTime>(CoinbasePublicEndpoints.GetServerTime);

        /// <summary>
        /// Candles of the granularity between the two times, oldest first.
        /// </summary>
        public async Task<List<CoinbaseCandle>> GetCandleHistory(string productId, string granularity, Interval interval, DateTime startUTC, DateTime endUTC)
        {
            // Start and end are sent as Unix seconds, and the granularity is sent as the caller's
            // string.
            var candles = await Get<CoinbaseCandles>(CoinbasePublicEndpoints.GetProductCandles.Replace("{product_id}", productId),
                ("start", TimeUtils.SecondsFromDateTimeUTC(startUTC)), ("end", TimeUtils.SecondsFromDateTimeUTC(endUTC)), ("granularity", granularity));
            // Sorting by start makes the result oldest first, whatever order the reply has.
            return candles.Candles.OrderBy(c => c.Start).ToList();
        }

        /// <summary>
        /// Every REST read here has the same request shape: an unauthenticated GET with its
        /// parameters in the order given.
        /// </summary>
        private async Task<T> Get<T>(string endPoint, params (string Key, object Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
            foreach (var (key, value) in parameters)
            {
                qp.Parameters.Add(key, value);
            }
            return (await Requestor.Query<T>(qp)).Result;
        }

        #endregion

        #region Socket

        /// <summary>
        /// Each subscribe method hands its map and a lambda to the shared base helper. The lambda
        /// sends the stream request for its channel and product and assumes that Init has created
        /// the socket.
        /// </summary>
        public Task SubscribeToSpotTickers(SWSubscribeType subscribeType, string productId, Func<CoinbaseSocketTicker, Task> callBack)
            => SubscribeToMarketDataTopic(_tickerSubscribers, subscribeType, productId, callBack, (type, id) => _socket!.Subscribe(type, CoinbasePublicRequestSocketTopics.Ticker, id));

        public Task SubscribeToTrades(SWSubscribeType subscribeType, string productId, Func<CoinbaseSocketTrade, Task> callBack)
            => SubscribeToMarketDataTopic(_tradeSubscribers, subscribeType, productId, callBack, (type, id) => _socket!.Subscribe(type, CoinbasePublicRequestSocketTopics.Trades, id));

        /// <summary>
        /// Books come from the level-2 batch channel.
        /// </summary>
        public Task SubscribeToFullOrderbook(SWSubscribeType subscribeType, string productId, Func<CoinbaseSocketEvent, Task> callBack)
            => SubscribeToMarketDataTopic(_bookSubscribers, subscribeType, productId, callBack, (type, id) => _socket!.Subscribe(type, CoinbasePublicRequestSocketTopics.Level2Batch, id));

        /// <summary>
        /// The lambda ignores its third argument, so the stream request names only the product,
        /// whatever the subscription's other fields hold.
        /// </summary>
        public Task SubscribeToCandles(SWSubscribeType subscribeType, ExchangeCandleSubscription subscription, Func<CoinbaseWebSocketCandle, Task> callBack)
            => SubscribeToMarketCandles(_candleSubscribers, subscribeType, subscription, callBack, (type, id, _) => _socket!.Subscribe(type, CoinbasePublicRequestSocketTopics.Candles, id));

        /// <summary>
        /// The stream sends the book again as a snapshot when the product is subscribed anew.
        /// </summary>
        public async Task RefreshSpotFullOrderBook(string productId)
        {
            // Unsubscribing first makes the second call a fresh subscription, and a fresh
            // subscription is what brings the snapshot.
            await _socket!.Subscribe(SWSubscribeType.Unsubscribe, CoinbasePublicRequestSocketTopics.Level2Batch, productId);
            await _socket.Subscribe(SWSubscribeType.Subscribe, CoinbasePublicRequestSocketTopics.Level2Batch, productId);
        }

        private async Task OnSocketMessage(string text)
        {
            // Each raw stream text is read as one message on one channel, holding a list of
            // events.
            var message = _socket!.DeserializeObject<CoinbaseSocketMessage>(text);
            // Messages that arrive after Dispose, or that do not parse, are dropped.
            if (_disposed || message == null)
            {
                return;
            }
            foreach (var e in message.Events)
            {
                switch (message.Channel)
                {
                    // Ticker, trade and candle events carry their items in an array; an event
                    // without that array matches no case and is skipped.
                    case CoinbaseResponseSocketTopics.Ticker when e.TryGetProperty("tickers", out var tickers):
                        foreach (var ticker in tickers.Deserialize<List<CoinbaseSocketTicker>>(SWSerializer.DefaultOptions)!)
                        {
                            // Each ticker is stamped with the message's timestamp.
                            ticker.EventDateTimeUTC = message.Timestamp;
                            // Callbacks are copied with ToList before the awaits, so a subscribe
                            // or unsubscribe in the meantime does not change the set being walked.
                            // A product without subscribers is ignored.
                            if (_tickerSubscribers.TryGetValue(ticker.ProductId, out var callbacks)) await NotifyChanged(callbacks.ToList(), ticker);
                        }
                        break;
                    case CoinbaseResponseSocketTopics.Trades when e.TryGetProperty("trades", out var trades):
                        foreach (var trade in trades.Deserialize<List<CoinbaseSocketTrade>>(SWSerializer.DefaultOptions)!)
                        {
                            if (_tradeSubscribers.TryGetValue(trade.ProductId, out var callbacks)) await NotifyChanged(callbacks.ToList(), trade);
                        }
                        break;
                    case CoinbaseResponseSocketTopics.OrderbookUpdateMessage:
                        // A book event is itself the update, so the whole event is read and
                        // stamped with the message time.
                        var book = e.Deserialize<CoinbaseSocketEvent>(SWSerializer.DefaultOptions)!;
                        book.EventTimestamp = message.Timestamp;
                        if (_bookSubscribers.TryGetValue(book.ProductId, out var bookCallbacks)) await NotifyChanged(bookCallbacks.ToList(), book);
                        break;
                    case CoinbaseResponseSocketTopics.Candles when e.TryGetProperty("candles", out var candles):
                        foreach (var candle in candles.Deserialize<List<CoinbaseWebSocketCandle>>(SWSerializer.DefaultOptions)!)
                        {
                            // A candle goes to every subscription whose symbol equals the candle's
                            // product id.
                            foreach (var (subscription, callbacks) in _candleSubscribers.Where(s => s.Key.SymbolExchange == candle.ProductId))
                            {
                                await NotifyChanged(callbacks.ToList(), candle);
                            }
                        }
                        break;
                }
            }
        }

        #endregion

        public override void Dispose()
        {
            // _socket is null if Init never ran. Otherwise the handler is detached before the
            // socket is disposed.
            if (_socket != null)
            {
                _socket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                _socket.Dispose();
            }
            base.Dispose();
        }
    }

    /// <summary>
    /// The Advanced Trade public stream: one channel and product per subscription.
    /// </summary>
    public class CoinbasePublicSocket : VenueBosSocket
    {
        public CoinbasePublicSocket(ApiKey key, ILogger logger, Func<string, Task> onMessage, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, "Coinbase public", onMessage, exchangeServicePackage, sWFunnel)
        {
        }

        /// <summary>
        /// Test and live use the same address.
        /// </summary>
        public override string WsUrlTest => "wss://advanced-trade-ws.coinbase.com";
        public override string WsUrlLive => "wss://advanced-trade-ws.coinbase.com";

        public Task Subscribe(SWSubscribeType subscribeType, string channel, string productId)
        {
            // For product BTC-USD this yields
            // {"type":"subscribe","product_ids":["BTC-USD"],"channel":…}, with type set to
            // "unsubscribe" for the other message.
            string Message(string type) => JsonSerializer.Serialize(new { type, product_ids = new[] { productId }, channel });
            // The key joins channel and product with "|", so each channel and product pair is
            // tracked on its own.
            return Subscribe(subscribeType, channel + "|" + productId, Message("subscribe"), Message("unsubscribe"));
        }
    }
}
