/*
 * Loads Bybit's public listings over REST and delivers book, trade, ticker and kline stream
 * updates to callbacks registered per category and symbol. Init must run first: it prepares the
 * requestor, loads every category's listings, then builds and connects one public socket per
 * category, each passing its messages to OnSocketMessage tagged with its category. The Subscribe
 * methods hand SubscribeToMarketDataTopic or SubscribeToMarketCandles the callback map, the socket
 * call and, for books and tickers, a REST fetch. OnSocketMessage splits the topic, finds the
 * matching callbacks and sends them deserialized models. The ticker cache is written both by the
 * REST fetch and by the stream.
 */
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// Bybit's public data in its three categories (spot, linear, inverse): the listings over REST,
    /// and books, trades, tickers and klines from a REST snapshot followed by the category's public
    /// stream. The same symbol can be listed in several categories, so every subscription is kept
    /// per category.
    /// </summary>
    public class BybitMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Every per-category map below is keyed by exactly these strings, so a category outside
        /// the list makes the Subscribe methods throw KeyNotFoundException from the dictionary
        /// indexer.
        /// </summary>
        public static readonly string[] Categories = ["spot", "linear", "inverse"];

        /// <summary>
        /// Empty until Init fills it; the socket lambdas in the Subscribe methods read it only when
        /// invoked, so they need Init to have run.
        /// </summary>
        private readonly Dictionary<string, BybitPublicSocketBase> _sockets = new();
        /// <summary>
        /// Category, then symbol, then a set of callbacks; adding the same delegate twice keeps one
        /// entry, and OnSocketMessage ignores symbols that have no entry here.
        /// </summary>
        private readonly Dictionary<string, SWConcDictionary<string, ConcurrentHashSet<Func<Bybit_OrderBook, Task>>>> _bookSubscribers = NewPerCategory<Bybit_OrderBook>();
        private readonly Dictionary<string, SWConcDictionary<string, ConcurrentHashSet<Func<Bybit_PublicTrade, Task>>>> _tradeSubscribers = NewPerCategory<Bybit_PublicTrade>();
        private readonly Dictionary<string, SWConcDictionary<string, ConcurrentHashSet<Func<Bybit_Ticker, Task>>>> _tickerSubscribers = NewPerCategory<Bybit_Ticker>();

        /// <summary>
        /// Each subscribed symbol's latest ticker, which a later subscriber gets at once.
        /// </summary>
        private readonly Dictionary<string, SWConcDictionary<string, Bybit_Ticker>> _tickers = Categories.ToDictionary(c => c, _ => new SWConcDictionary<string, Bybit_Ticker>());
        /// <summary>
        /// OnSocketMessage looks klines up with a new ExchangeCandleSubscription holding only
        /// SymbolExchange and ExchangeSpecificInterval, so a match depends on that type comparing
        /// by those values.
        /// </summary>
        private readonly Dictionary<string, SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<Bybit_Kline, Task>>>> _klineSubscribers =
            Categories.ToDictionary(c => c, _ => new SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<Bybit_Kline, Task>>>());

        public BybitMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// Listings by category, then symbol.
        /// </summary>
        public Dictionary<string, SWConcDictionary<string, Bybit_Instrument>> Instruments { get; } = Categories.ToDictionary(c => c, _ => new SWConcDictionary<string, Bybit_Instrument>());

        /// <summary>
        /// Builds one empty symbol map for each of the three categories.
        /// </summary>
        private static Dictionary<string, SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>>> NewPerCategory<T>()
            => Categories.ToDictionary(c => c, _ => new SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>>());

        public override async Task Init()
        {
            // The requestor is initialised before UpdateInstruments, which queries through it, and
            // its Key is read only afterwards.
            await Requestor.Init();
            await UpdateInstruments();

            var key = Requestor.Key;
            // Each lambda captures a literal category, so a socket's messages are always filed
            // under its own category.
            _sockets["spot"] = new BybitSpotPublicSocket(r => OnSocketMessage("spot", r), key, Logger, "Bybit spot", "Spot public data", _exchangeServicePackage, _sWFunnel);
            _sockets["linear"] = new BybitLinearPublicSocket(r => OnSocketMessage("linear", r), key, Logger, "Bybit linear", "Linear public data", _exchangeServicePackage, _sWFunnel);
            _sockets["inverse"] = new BybitInversePublicSocket(r => OnSocketMessage("inverse", r), key, Logger, "Bybit inverse", "Inverse public data", _exchangeServicePackage, _sWFunnel);
            foreach (var socket in _sockets.Values)
            {
                // The handler is attached before Connect so reports raised while connecting are
                // seen; Dispose detaches the same handler.
                socket.BosSocketStabilityReport += OnBosSocketStabilityReport;
                await socket.Connect();
            }
        }

        public async Task UpdateInstruments()
        {
            // Categories are fetched one after another; if one request throws, earlier categories
            // keep their new listings and neither event below is raised.
            foreach (var category in Categories)
            {
                var instruments = await GetInstruments(category);
                // ToDictionary throws ArgumentException if a category's listing repeats a symbol.
                Instruments[category].UpdateToOnly(instruments.ToDictionary(i => i.Symbol));
            }
            InvokeExchangeCurrenciesUpdated();
            InvokeExchangeInstrumentsUpdated();
        }

        #region REST

        /// <summary>
        /// Every page of the category's listing.
        /// </summary>
        public async Task<List<Bybit_Instrument>> GetInstruments(string category)
        {
            var instruments = new List<Bybit_Instrument>();
            // Starts null so the first request has no cursor, because Get drops parameters whose
            // value is null.
            string? cursor = null;
            do
            {
                var page = await Get<Bybit_List<Bybit_Instrument>>(BybitPublicEndpoints.GetInstrumentInfo, ("category", category), ("limit", 1000), ("cursor", cursor));
                instruments.AddRange(page.List);
                cursor = page.NextPageCursor;
            } while (!string.IsNullOrEmpty(cursor));
            return instruments;
        }

        /// <summary>
        /// With symbolExchange null the symbol parameter is omitted from the query.
        /// </summary>
        public async Task<List<Bybit_Ticker>> GetTickers(string category, string? symbolExchange = null)
            => (await Get<Bybit_List<Bybit_Ticker>>(BybitPublicEndpoints.GetTickerInfo, ("category", category), ("symbol", symbolExchange))).List;

        public Task<List<Bybit_Ticker>> GetSpotTickers() => GetTickers("spot");

        /// <summary>
        /// An empty list becomes an exception rather than a null ticker.
        /// </summary>
        public async Task<Bybit_Ticker> GetTicker(string category, string symbolExchange)
            => (await GetTickers(category, symbolExchange)).FirstOrDefault() ?? throw new Exception($"Bybit returned no {category} ticker for {symbolExchange}.");

        public Task<Bybit_Ticker> GetLinearTickerInfo(string symbolExchange) => GetTicker("linear", symbolExchange);

        public async Task<Bybit_OrderBook> GetOrderBook(string category, string symbolExchange)
        {
            // Spot books are requested 200 levels deep, linear and inverse 500.
            int limit = category == "spot" ? 200 : 500;
            return await Get<Bybit_OrderBook>(BybitPublicEndpoints.GetOrderBook, ("category", category), ("symbol", symbolExchange), ("limit", limit));
        }

        public async Task<List<Bybit_PublicTrade>> GetRecentTrades(string category, string symbolExchange)
        {
            // Rows stay raw JsonElements because Bybit_PublicTrade has no JSON mapping and is
            // built by FromRest.
            var trades = await Get<Bybit_List<JsonElement>>(BybitPublicEndpoints.GetRecentTrade, ("category", category), ("symbol", symbolExchange));
            return trades.List.Select(Bybit_PublicTrade.FromRest).ToList();
        }

        /// <summary>
        /// Klines between the two times, oldest first; the exchange sends the newest first.
        /// </summary>
        public async Task<List<Bybit_Kline>> GetKlines(string category, string symbolExchange, string interval, DateTime startUTC, DateTime endUTC)
        {
            // One request capped at 1000 rows; the range is not paged.
            var rows = await Get<Bybit_List<List<string>>>(BybitPublicEndpoints.GetKlines, ("category", category), ("symbol", symbolExchange), ("interval", interval),
                ("start", TimeUtils.MillisecondsFromDateTimeUTC(startUTC)), ("end", TimeUtils.MillisecondsFromDateTimeUTC(endUTC)), ("limit", 1000));
            // Rows are mapped then sorted by Start ascending, so a reply of starts 300, 200, 100
            // comes back as 100, 200, 300.
            return rows.List.Select(r => Bybit_Kline.FromRest(symbolExchange, interval, r)).OrderBy(k => k.Start).ToList();
        }

        public async Task<List<Bybit_FundingRate>> GetFundingRateHistory(string category, string symbolExchange, DateTime startUTC, DateTime endUTC)
        {
            return (await Get<Bybit_List<Bybit_FundingRate>>(BybitPublicEndpoints.GetFundingRateHistory, ("category", category), ("symbol", symbolExchange),
                ("startTime", TimeUtils.MillisecondsFromDateTimeUTC(startUTC)), ("endTime", TimeUtils.MillisecondsFromDateTimeUTC(endUTC)))).List;
        }

        /// <summary>
        /// Shared by every REST call: unauthenticated GET with the given parameters.
        /// </summary>
        private async Task<T> Get<T>(string endPoint, params (string Key, object? Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
            foreach (var (key, value) in parameters)
            {
                // Skipping nulls is how optional parameters such as cursor and symbol are left
                // out.
                if (value != null)
                {
                    qp.Parameters.Add(key, value);
                }
            }
            // The requestor's result wraps Bybit's envelope, whose Result holds the payload of
            // type T.
            return (await Requestor.Query<Bybit_RestResponseJson<T>>(qp)).Result.Result!;
        }

        #endregion

        #region Socket

        /// <summary>
        /// The REST book starts the book; the stream's own snapshot and deltas follow.
        /// </summary>
        public Task SubscribeToOrderBook(SWSubscribeType subscribeType, string category, string symbolExchange, Func<Bybit_OrderBook, Task> callBack)
        {
            // The socket side subscribes to the 1000-level book; GetOrderBook provides the REST
            // snapshot the summary mentions.
            return SubscribeToMarketDataTopic(_bookSubscribers[category], subscribeType, symbolExchange, callBack,
                (type, symbol) => _sockets[category].SubscribeToOrderBook_L1000(type, symbol), symbol => GetOrderBook(category, symbol));
        }

        public Task SubscribeToTrades(SWSubscribeType subscribeType, string category, string symbolExchange, Func<Bybit_PublicTrade, Task> callBack)
        {
            return SubscribeToMarketDataTopic(_tradeSubscribers[category], subscribeType, symbolExchange, callBack,
                (type, symbol) => _sockets[category].SubscribeToTrades(type, symbol));
        }

        public Task SubscribeToTicker(SWSubscribeType subscribeType, string category, string symbolExchange, Func<Bybit_Ticker, Task> callBack)
        {
            // The REST fetch stores its ticker in _tickers, and the same cache is passed on so a
            // later subscriber can be given the stored ticker.
            return SubscribeToMarketDataTopic(_tickerSubscribers[category], subscribeType, symbolExchange, callBack,
                (type, symbol) => _sockets[category].SubscribeToTickers(type, symbol), async symbol => _tickers[category][symbol] = await GetTicker(category, symbol), _tickers[category]);
        }

        public Task SubscribeToKlines(SWSubscribeType subscribeType, string category, ExchangeCandleSubscription subscription, Func<Bybit_Kline, Task> callBack)
        {
            // Klines have no REST fetch here; only the socket subscription is passed.
            return SubscribeToMarketCandles(_klineSubscribers[category], subscribeType, subscription, callBack,
                (type, symbol, interval) => _sockets[category].SubscribeToKline(type, symbol, interval));
        }

        /// <summary>
        /// Topics are "orderbook.1000.SYMBOL", "publicTrade.SYMBOL", "tickers.SYMBOL" and
        /// "kline.INTERVAL.SYMBOL"; each category has its own socket.
        /// </summary>
        private async Task OnSocketMessage(string category, BybitSocketResponse response)
        {
            // Drops messages after disposal, without a topic, or whose Data is not a JsonElement.
            if (_disposed || response.Topic == null || response.Data is not JsonElement data)
            {
                return;
            }
            string[] parts = response.Topic.Split('.');
            // The symbol is the last topic segment: "kline.5.BTCUSDT" gives parts[0] "kline",
            // parts[1] "5" and symbol "BTCUSDT".
            string symbol = parts[^1];
            // Each case is matched by the topic name and applies only when the category and symbol
            // have callbacks; any other message leaves the switch untouched.
            switch (parts[0])
            {
                case nameof(Bybit_Public_Socket_Topics.orderbook) when _bookSubscribers.TryGetValue(category, out var books) && books.TryGetValue(symbol, out var callbacks):
                    var book = data.Deserialize<Bybit_OrderBook>(SWSerializer.DefaultOptions)!;
                    // Type and Timestamp come from the envelope, not the data; a missing type
                    // counts as "delta".
                    book.Type = response.Type ?? "delta";
                    book.Timestamp = response.Timestamp;
                    // ToList copies the set, so callbacks added or removed while this awaits do
                    // not disturb the loop.
                    await NotifyChanged(callbacks.ToList(), book);
                    break;
                case nameof(Bybit_Public_Socket_Topics.publicTrade) when _tradeSubscribers.TryGetValue(category, out var trades) && trades.TryGetValue(symbol, out var callbacks):
                    // The data is an array; each trade goes to the callbacks separately, in array
                    // order.
                    foreach (var trade in data.EnumerateArray().Select(Bybit_PublicTrade.FromStream))
                    {
                        await NotifyChanged(callbacks.ToList(), trade);
                    }
                    break;
                case nameof(Bybit_Public_Socket_Topics.tickers) when _tickerSubscribers.TryGetValue(category, out var tickers) && tickers.TryGetValue(symbol, out var callbacks):
                    var ticker = data.Deserialize<Bybit_Ticker>(SWSerializer.DefaultOptions)!;
                    // The cache is written before the callbacks run, so a subscriber arriving
                    // meanwhile gets this ticker.
                    _tickers[category][symbol] = ticker;
                    await NotifyChanged(callbacks.ToList(), ticker);
                    break;
                // The length check guards parts[1], which is read as the interval.
                case nameof(Bybit_Public_Socket_Topics.kline) when parts.Length == 3 && _klineSubscribers.TryGetValue(category, out var klines)
                        && klines.TryGetValue(new ExchangeCandleSubscription { SymbolExchange = symbol, ExchangeSpecificInterval = parts[1] }, out var callbacks):
                    foreach (var kline in data.Deserialize<List<Bybit_Kline>>(SWSerializer.DefaultOptions)!)
                    {
                        // Symbol is ignored by JSON, so it is filled from the topic.
                        kline.Symbol = symbol;
                        await NotifyChanged(callbacks.ToList(), kline);
                    }
                    break;
            }
        }

        #endregion

        public override void Dispose()
        {
            // Detaches the handler and disposes each socket before the base class is disposed.
            foreach (var socket in _sockets.Values)
            {
                socket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                socket.Dispose();
            }
            base.Dispose();
        }
    }
}
