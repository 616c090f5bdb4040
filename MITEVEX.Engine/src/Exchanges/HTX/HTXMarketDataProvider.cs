/*
 * Serves the exchange's spot market data. A small socket class opens a stream at a given address,
 * unpacks each gzip frame to text, answers pings, and hands everything else to its callback. The
 * provider loads currencies and symbols over REST in Init, then creates two such sockets: one for
 * tickers, best bid and offer, trades and klines, and one for the order book. Callbacks are kept
 * per symbol, or per symbol and interval for candles. OnMessage splits each frame's channel name
 * to find the topic and symbol, then calls that topic's callbacks.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.HTX
{
    /// <summary>
    /// An HTX market stream: frames come gzip-compressed; {"ping": n} is answered with {"pong": n}.
    /// </summary>
    public class HTXPublicBosSocket : VenueBosSocket
    {
        /// <summary>
        /// Serves as both the test and the live address, so one class covers both streams.
        /// </summary>
        private readonly string _url;

        public HTXPublicBosSocket(string url, string name, ApiKey key, ILogger logger, Func<string, Task> onMessage, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, name, onMessage, exchangeServicePackage, sWFunnel)
        {
            _url = url;
        }

        public override string WsUrlTest => _url;
        public override string WsUrlLive => _url;

        /// <summary>
        /// Binary frames are gzip data; they are unpacked to UTF-8 text and sent through
        /// ProcessMessage, so pings inside them get answered.
        /// </summary>
        protected override async Task ProcessData(byte[] data)
        {
            using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            await ProcessMessage(await reader.ReadToEndAsync());
        }

        protected override async Task ProcessMessage(string message)
        {
            // A frame such as {"ping":123} goes back as {"pong":123} and never reaches the message
            // callback. The ordinal prefix check needs exactly that spelling, with no spaces.
            if (message.StartsWith("{\"ping\":", StringComparison.Ordinal))
            {
                await Send(message.Replace("ping", "pong"));
                return;
            }
            await base.ProcessMessage(message);
        }

        /// <summary>
        /// The channel name is both the subscription key and the request id:
        /// "market.btcusdt.ticker" sends
        /// {"sub":"market.btcusdt.ticker","id":"market.btcusdt.ticker"}.
        /// </summary>
        public Task Channel(SWSubscribeType subscribeType, string channel)
            => Subscribe(subscribeType, channel, JsonSerializer.Serialize(new { sub = channel, id = channel }), JsonSerializer.Serialize(new { unsub = channel, id = channel }));
    }

    /// <summary>
    /// HTX's spot data: symbols, currencies, tickers, klines and market status over REST; tickers,
    /// best bid and offer, trades and klines from the market stream, and the 150-level book from the
    /// feed stream (a requested snapshot, then updates).
    /// </summary>
    public class HTXMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Used in both the book channel and the book request, so snapshots and updates describe
        /// the same depth.
        /// </summary>
        private const int _bookLevels = 150;
        private HTXPublicBosSocket? _marketSocket;
        private HTXPublicBosSocket? _feedSocket;

        /// <summary>
        /// One callback map per topic, keyed by exchange symbol. The Subscribe methods pass these
        /// maps to SubscribeToMarketDataTopic, and OnMessage reads them.
        /// </summary>
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<HTX_Spot_Ticker, Task>>> _tickerSubscribers = new();
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<HTX_Spot_BBO, Task>>> _bboSubscribers = new();
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<HTX_Spot_Trade_Wrapper, Task>>> _tradeSubscribers = new();
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<HTX_Spot_Market_By_Price, Task>>> _bookSubscribers = new();
        private readonly SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<HTX_WS_CandleMessage, Task>>> _candleSubscribers = new();

        public HTXMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public ExchangeSite ExchangeSite => Requestor.Key.Site;

        public SWConcDictionary<string, HTX_Spot_Symbol> SpotSymbols { get; } = new();

        public SWConcDictionary<string, HTX_Spot_Currency> SpotCurrencies { get; } = new();

        /// <summary>
        /// Requestor.Init must finish before the REST calls. Both maps are filled before either
        /// update event fires. ToDictionary throws on a duplicate code or symbol before that map is
        /// touched.
        /// </summary>
        public override async Task Init()
        {
            await Requestor.Init();
            SpotCurrencies.UpdateToOnly((await Get<List<HTX_Spot_Currency>>("/v2/reference/currencies")).ToDictionary(c => c.CurrencyCode));
            SpotSymbols.UpdateToOnly((await Get<List<HTX_Spot_Symbol>>("/v1/common/symbols")).ToDictionary(s => s.Symbol));
            InvokeExchangeCurrenciesUpdated();
            InvokeExchangeInstrumentsUpdated();
            // The socket fields are set only here, and every Subscribe and Request method
            // dereferences them, so none of those may be called before Init.
            _marketSocket = new HTXPublicBosSocket("wss://api.huobi.pro/ws", "HTX market", Requestor.Key, Logger, OnMessage, _exchangeServicePackage, _sWFunnel);
            _feedSocket = new HTXPublicBosSocket("wss://api.huobi.pro/feed", "HTX feed", Requestor.Key, Logger, OnMessage, _exchangeServicePackage, _sWFunnel);
            _marketSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
            _feedSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        }

        #region REST

        /// <summary>
        /// Sends an unsigned GET with the given pairs added as query parameters in order, then
        /// returns the data field of the reply envelope.
        /// </summary>
        private async Task<T> Get<T>(string endPoint, params (string Key, object Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
            foreach (var (key, value) in parameters)
            {
                qp.Parameters.Add(key, value);
            }
            return (await Requestor.Query<HTX_Response<T>>(qp)).Result.Data;
        }

        public Task<List<HTX_Spot_Ticker>> GetAllTickers() => Get<List<HTX_Spot_Ticker>>("/market/tickers");

        /// <summary>
        /// The latest size klines of the period, newest first.
        /// </summary>
        public Task<List<HTX_Candle>> GetKlines(string symbol, string period, int size) => Get<List<HTX_Candle>>("/market/history/kline", ("symbol", symbol), ("period", period), ("size", size));

        public Task<HTX_Market_Status> GetMarketStatus() => Get<HTX_Market_Status>("/v2/market-status");

        #endregion

        #region Streams

        /// <summary>
        /// The lambda builds the channel for the symbol it is given, such as
        /// "market.btcusdt.ticker", and sends it over the market socket.
        /// </summary>
        public Task SubscribeToMarketTicker(SWSubscribeType subscribeType, string symbol, Func<HTX_Spot_Ticker, Task> callBack)
            => SubscribeToMarketDataTopic(_tickerSubscribers, subscribeType, symbol, callBack, (type, s) => _marketSocket!.Channel(type, $"market.{s}.ticker"));

        public Task SubscribeToMarketBBO(SWSubscribeType subscribeType, string symbol, Func<HTX_Spot_BBO, Task> callBack)
            => SubscribeToMarketDataTopic(_bboSubscribers, subscribeType, symbol, callBack, (type, s) => _marketSocket!.Channel(type, $"market.{s}.bbo"));

        public Task SubscribeToTradeDetail(SWSubscribeType subscribeType, string symbol, Func<HTX_Spot_Trade_Wrapper, Task> callBack)
            => SubscribeToMarketDataTopic(_tradeSubscribers, subscribeType, symbol, callBack, (type, s) => _marketSocket!.Channel(type, $"market.{s}.trade.detail"));

        /// <summary>
        /// Only the book channel goes over the feed socket, for example "market.btcusdt.mbp.150".
        /// </summary>
        public Task SubscribeToMarketByPrice(SWSubscribeType subscribeType, string symbol, Func<HTX_Spot_Market_By_Price, Task> callBack)
            => SubscribeToMarketDataTopic(_bookSubscribers, subscribeType, symbol, callBack, (type, s) => _feedSocket!.Channel(type, $"market.{s}.mbp.{_bookLevels}"));

        /// <summary>
        /// The lambda gets the symbol and the exchange's period string, so "1min" gives
        /// "market.btcusdt.kline.1min".
        /// </summary>
        public Task SubscribeToCandles(SWSubscribeType subscribeType, ExchangeCandleSubscription subscription, Func<HTX_WS_CandleMessage, Task> callBack)
            => SubscribeToMarketCandles(_candleSubscribers, subscribeType, subscription, callBack, (type, s, period) => _marketSocket!.Channel(type, $"market.{s}.kline.{period}"));

        /// <summary>
        /// Asks the feed for the whole book; the reply arrives as a snapshot.
        /// </summary>
        public Task RequestMarketByPrice(string symbol) => _feedSocket!.Send(JsonSerializer.Serialize(new { req = $"market.{symbol}.mbp.{_bookLevels}", id = symbol }));

        /// <summary>
        /// The reply to this request comes back through OnMessage with Action set to "snapshot".
        /// </summary>
        public Task RefreshOrderBook(string symbol) => RequestMarketByPrice(symbol);

        /// <summary>
        /// Channels are "market.$symbol.$topic[...]"; updates come as "ch" with a "tick", and a
        /// requested book as "rep" with "data".
        /// </summary>
        private async Task OnMessage(string message)
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            // A reply to a request carries its channel in "rep" and its body in "data"; a pushed
            // update uses "ch" and "tick". A frame with neither channel name, or without the
            // matching body, returns here.
            bool isSnapshot = root.TryGetProperty("rep", out var rep);
            if (!(isSnapshot || root.TryGetProperty("ch", out rep)) || !root.TryGetProperty(isSnapshot ? "data" : "tick", out var tick))
            {
                return;
            }
            // For "market.btcusdt.kline.1min", parts is [market, btcusdt, kline, 1min]: parts[1]
            // is the symbol, parts[2] the topic and parts[3] the period. For
            // "market.btcusdt.trade.detail" the topic is "trade".
            string[] parts = rep.GetString()!.Split('.');
            string symbol = parts[1];
            // The frame's own "ts" in milliseconds is used when present; otherwise the local clock
            // is used.
            long timestamp = root.TryGetProperty("ts", out var ts) ? ts.GetInt64() : TimeUtils.MillisecondsFromDateTimeUTC(DateTime.UtcNow);
            // An unknown topic, or a topic with no callbacks for this symbol, matches no case and
            // the frame is dropped.
            switch (parts[2])
            {
                case "ticker" when _tickerSubscribers.TryGetValue(symbol, out var callbacks):
                    // The pushed body does not carry the symbol, so it is copied from the channel
                    // name.
                    var ticker = tick.Deserialize<HTX_Spot_Ticker>(SWSerializer.DefaultOptions)!;
                    ticker.Symbol = symbol;
                    // ToList takes a fixed copy of the callbacks before any of them is awaited.
                    await NotifyChanged(callbacks.ToList(), ticker);
                    break;
                case "bbo" when _bboSubscribers.TryGetValue(symbol, out var callbacks):
                    var bbo = tick.Deserialize<HTX_Spot_BBO>(SWSerializer.DefaultOptions)!;
                    bbo.Symbol = symbol;
                    await NotifyChanged(callbacks.ToList(), bbo);
                    break;
                case "trade" when _tradeSubscribers.TryGetValue(symbol, out var callbacks):
                    var trades = tick.Deserialize<HTX_Spot_Trade_Wrapper>(SWSerializer.DefaultOptions)!;
                    trades.Symbol = symbol;
                    await NotifyChanged(callbacks.ToList(), trades);
                    break;
                case "mbp" when _bookSubscribers.TryGetValue(symbol, out var callbacks):
                    var book = tick.Deserialize<HTX_Spot_Market_By_Price>(SWSerializer.DefaultOptions)!;
                    book.Symbol = symbol;
                    // Action and Timestamp let subscribers tell a requested snapshot from a pushed
                    // update.
                    book.Action = isSnapshot ? "snapshot" : "update";
                    book.Timestamp = timestamp;
                    await NotifyChanged(callbacks.ToList(), book);
                    break;
                // The key is built from the channel's symbol and period. It finds callbacks only
                // if it equals the key the subscription was stored under.
                case "kline" when _candleSubscribers.TryGetValue(new ExchangeCandleSubscription { SymbolExchange = symbol, ExchangeSpecificInterval = parts[3] }, out var callbacks):
                    await NotifyChanged(callbacks.ToList(), new HTX_WS_CandleMessage { Symbol = symbol, Period = parts[3], Tick = tick.Deserialize<HTX_Candle>(SWSerializer.DefaultOptions) });
                    break;
            }
        }

        #endregion

        /// <summary>
        /// The sockets are null if Init never ran. Each existing one is unhooked from the stability
        /// report before it is disposed.
        /// </summary>
        public override void Dispose()
        {
            foreach (var socket in new[] { _marketSocket, _feedSocket })
            {
                if (socket != null)
                {
                    socket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                    socket.Dispose();
                }
            }
            base.Dispose();
        }
    }
}
