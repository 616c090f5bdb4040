/*
 * Connects to Binance's spot, USDⓈ-M and COIN-M markets through unauthenticated REST GETs for
 * listings, tickers, prices, funding and depth, and one combined-stream socket per market. Init
 * loads each market's exchangeInfo into Symbols, raises the update events and creates the three
 * sockets, so streams work only after Init. SubscribeToStream counts handlers per
 * market-and-stream key, sending SUBSCRIBE on the first and UNSUBSCRIBE on the last. Incoming
 * frames are routed by the same key to each handler, which deserializes the event data into its
 * callback's type.
 */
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

namespace MITEVEX.Engine.Exchanges.Binance;

/// <summary>
/// One of Binance's combined streams: frames carry the stream's name and its event; a stream is
/// opened with SUBSCRIBE and closed with UNSUBSCRIBE.
/// </summary>
public class BinanceBosSocket : VenueBosSocket
{
    private readonly string _urlLive;
    private readonly string _urlTest;
    /// <summary>
    /// Request ids for the SUBSCRIBE and UNSUBSCRIBE frames. They are incremented atomically, so
    /// concurrent calls get distinct ids.
    /// </summary>
    private int _requestId;

    public BinanceBosSocket(string urlLive, string urlTest, string name, ApiKey key, ILogger logger, Func<string, Task> onMessage, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
        : base(key, logger, name, onMessage, exchangeServicePackage, sWFunnel)
    {
        _urlLive = urlLive;
        _urlTest = urlTest;
    }

    public override string WsUrlTest => _urlTest;
    public override string WsUrlLive => _urlLive;

    /// <summary>
    /// Both frames are serialized on every call, so each call uses up two ids.
    /// </summary>
    public Task Stream(SWSubscribeType subscribeType, string stream)
        => Subscribe(subscribeType, stream,
            JsonSerializer.Serialize(new { method = "SUBSCRIBE", @params = new[] { stream }, id = Interlocked.Increment(ref _requestId) }),
            JsonSerializer.Serialize(new { method = "UNSUBSCRIBE", @params = new[] { stream }, id = Interlocked.Increment(ref _requestId) }));
}

/// <summary>
/// Binance's listings, tickers, prices, funding and books over REST for spot, USDⓈ-M and COIN-M,
/// and their combined streams, whose events go to each stream's subscribers.
/// </summary>
public class BinanceMarketDataProvider : MarketDataProviderBase
{
    /// <summary>
    /// One socket per market, filled at the end of Init. A stream call before that throws on the
    /// dictionary lookup.
    /// </summary>
    private readonly Dictionary<Binance_Market, BinanceBosSocket> _sockets = new();
    /// <summary>
    /// The key is the market, a '|' and the stream name, for example "Spot|btcusdt@ticker". The
    /// value holds the handlers wired to that stream.
    /// </summary>
    private readonly SWConcDictionary<string, ConcurrentHashSet<Func<JsonElement, Task>>> _streamSubscribers = new();

    public BinanceMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
        : base(requestor, exchangeServicePackage, subWay, sWFunnel)
    {
    }

    /// <summary>
    /// Each market's symbols by name.
    /// </summary>
    public SWConcDictionary<Binance_Market, Dictionary<string, Binance_Symbol>> Symbols { get; } = new();

    /// <summary>
    /// Spot, the only unmatched market, uses the spot API prefix.
    /// </summary>
    public static string PathPrefix(Binance_Market market) => market switch
    {
        Binance_Market.UsdtFutures => "/fapi/v1",
        Binance_Market.CoinFutures => "/dapi/v1",
        _ => "/api/v3",
    };

    public override async Task Init()
    {
        await Requestor.Init();
        foreach (var market in Enum.GetValues<Binance_Market>())
        {
            // A failing market is logged and skipped, so Symbols lacks it while the others still
            // load.
            try
            {
                Symbols[market] = (await Get<Binance_ExchangeInfo>(PathPrefix(market) + "/exchangeInfo")).Symbols.ToDictionary(s => s.Symbol);
            }
            catch (Exception e)
            {
                await Logger.Error(e, $"{nameof(Init)} {market}");
            }
        }
        // The update events fire even if some or all markets failed to load.
        InvokeExchangeCurrenciesUpdated();
        InvokeExchangeInstrumentsUpdated();
        _sockets[Binance_Market.Spot] = NewSocket(Binance_Market.Spot, "wss://stream.binance.com:9443/stream", "wss://stream.testnet.binance.vision/stream", "Binance spot");
        _sockets[Binance_Market.UsdtFutures] = NewSocket(Binance_Market.UsdtFutures, "wss://fstream.binance.com/stream", "wss://stream.binancefuture.com/stream", "Binance USDⓈ-M");
        _sockets[Binance_Market.CoinFutures] = NewSocket(Binance_Market.CoinFutures, "wss://dstream.binance.com/stream", "wss://dstream.binancefuture.com/stream", "Binance COIN-M");
    }

    private BinanceBosSocket NewSocket(Binance_Market market, string urlLive, string urlTest, string name)
    {
        var socket = new BinanceBosSocket(urlLive, urlTest, name, Requestor.Key, Logger, message => OnMessage(market, message), _exchangeServicePackage, _sWFunnel);
        // Each socket's stability reports go to the provider's handler.
        socket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        return socket;
    }

    private async Task<T> Get<T>(string endPoint, params (string Key, object Value)[] parameters)
    {
        // Every call is a public, unauthenticated GET, and parameters are added in the order
        // given.
        var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
        foreach (var (key, value) in parameters)
        {
            qp.Parameters.Add(key, value);
        }
        // Only the query's Result is returned.
        return (await Requestor.Query<T>(qp)).Result;
    }

    public Task<List<Binance_Ticker>> GetTickers(Binance_Market market) => Get<List<Binance_Ticker>>(PathPrefix(market) + "/ticker/24hr");

    /// <summary>
    /// COIN-M answers a single-symbol ticker query with a list, so its one element is taken. Single
    /// throws unless the list has exactly one element.
    /// </summary>
    public async Task<Binance_Ticker> GetTicker(Binance_Market market, string symbol)
        => market == Binance_Market.CoinFutures
            ? (await Get<List<Binance_Ticker>>(PathPrefix(market) + "/ticker/24hr", ("symbol", symbol))).Single()
            : await Get<Binance_Ticker>(PathPrefix(market) + "/ticker/24hr", ("symbol", symbol));

    /// <summary>
    /// Always asks for the top 20 levels, the same depth the bob's book stream carries.
    /// </summary>
    public Task<Binance_Depth> GetDepth(Binance_Market market, string symbol) => Get<Binance_Depth>(PathPrefix(market) + "/depth", ("symbol", symbol), ("limit", 20));

    public Task<List<Binance_PriceTicker>> GetAllSpotSymbolPriceTickers() => Get<List<Binance_PriceTicker>>("/api/v3/ticker/price");

    public Task<List<Binance_PriceTicker>> GetAllUSDTSymbolPriceTickers() => Get<List<Binance_PriceTicker>>("/fapi/v1/ticker/price");

    public Task<List<Binance_PriceTicker>> GetAllCoinMarginedSymbolPriceTickers() => Get<List<Binance_PriceTicker>>("/dapi/v1/ticker/price");

    /// <summary>
    /// The dates are taken as UTC whatever their Kind and sent in epoch milliseconds. For example,
    /// a local 10:00 is sent as 10:00 UTC.
    /// </summary>
    public Task<List<Binance_FundingRate>> GetUSDTFundingRateHistory(string symbol, DateTime fromDate, DateTime toDate)
        => Get<List<Binance_FundingRate>>("/fapi/v1/fundingRate", ("symbol", symbol),
            ("startTime", new DateTimeOffset(DateTime.SpecifyKind(fromDate, DateTimeKind.Utc)).ToUnixTimeMilliseconds()),
            ("endTime", new DateTimeOffset(DateTime.SpecifyKind(toDate, DateTimeKind.Utc)).ToUnixTimeMilliseconds()));

    /// <summary>
    /// The stream (e.g. "btcusdt@ticker") of the market, each event given to the callback as T. It
    /// is opened with its first callback and closed with its last.
    /// </summary>
    public async Task SubscribeToStream<T>(SWSubscribeType subscribeType, Binance_Market market, string stream, Func<T, Task> callBack)
    {
        // OnMessage rebuilds this same key format to route frames.
        var key = market + "|" + stream;
        // The cached wrapper is returned, so one callback maps to the same set entry on subscribe
        // and on unsubscribe.
        var handler = Handler(callBack);
        var set = _streamSubscribers.GetOrAdd(key, _ => new ConcurrentHashSet<Func<JsonElement, Task>>());
        if (subscribeType == SWSubscribeType.Unsubscribe)
        {
            // Removing the last handler closes the socket stream; removing a handler not in the
            // set sends nothing.
            if (set.TryRemove(handler) && set.IsEmpty)
            {
                await _sockets[market].Stream(SWSubscribeType.Unsubscribe, stream);
            }
            return;
        }
        // The socket stream opens only when the set goes from empty to one handler, and duplicate
        // adds send nothing.
        if (set.Add(handler) && set.Count == 1)
        {
            await _sockets[market].Stream(SWSubscribeType.Subscribe, stream);
        }
    }

    /// <summary>
    /// Wrappers cached by callback delegate. A wrapper whose data deserializes to null returns a
    /// completed task without calling the callback.
    /// </summary>
    private readonly SWConcDictionary<Delegate, Func<JsonElement, Task>> _handlers = new();

    /// <summary>
    /// One callback always gets the same handler, so it can be unsubscribed.
    /// </summary>
    private Func<JsonElement, Task> Handler<T>(Func<T, Task> callBack)
        => _handlers.GetOrAdd(callBack, _ => data => SWSerializer.Deserialize<T>(data.GetRawText()) is { } item ? callBack(item) : Task.CompletedTask);

    private async Task OnMessage(Binance_Market market, string message)
    {
        var frame = SWSerializer.Deserialize<Binance_StreamMessage>(message);
        // Frames with no stream name, such as replies to SUBSCRIBE, and frames for streams with no
        // handlers are dropped.
        if (frame?.Stream != null && _streamSubscribers.TryGetValue(market + "|" + frame.Stream, out var set) && !set.IsEmpty)
        {
            // Notifies a copy of the set, so handlers added or removed meanwhile do not disturb
            // the loop.
            await NotifyChanged(set.ToList(), frame.Data);
        }
    }

    public override void Dispose()
    {
        // The sockets are disposed before the base provider.
        foreach (var socket in _sockets.Values)
        {
            socket.Dispose();
        }
        base.Dispose();
    }
}
