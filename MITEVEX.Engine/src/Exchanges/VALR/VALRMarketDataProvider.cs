/*
 * Loads VALR's pair list over unsigned REST, opens the trade stream and relays its market summary,
 * aggregated book and trade messages to callbacks registered per pair. Init must run before any
 * Subscribe method, since those dereference the socket it creates. Each event kind has its own map
 * from pair symbol to a set of callbacks. Subscribe keeps the stream's subscription for a pair in
 * step with whether that set is empty. OnMessage routes each incoming message by its type to the
 * matching map, where Notify deserializes the data once and passes it to a copy of the set.
 */
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.VALR;

/// <summary>
/// VALR's pairs, market summaries, books and trades over REST, and the trade stream's market
/// summaries, aggregated books and trades fanned out to each pair's subscribers.
/// </summary>
public class VALRMarketDataProvider : MarketDataProviderBase
{
    /// <summary>
    /// Null until Init; the Subscribe methods use it with the null-forgiving operator, so calling
    /// them earlier throws a NullReferenceException.
    /// </summary>
    private VALRTradeBosSocket? _tradeSocket;
    /// <summary>
    /// Keyed by pair symbol; an entry is created on the first subscribe or unsubscribe for a pair
    /// and is never removed here, so an emptied set stays in the map.
    /// </summary>
    private readonly SWConcDictionary<string, ConcurrentHashSet<Func<VALR_MarketSummary, Task>>> _summarySubscribers = new();
    private readonly SWConcDictionary<string, ConcurrentHashSet<Func<VALR_OrderBook, Task>>> _bookSubscribers = new();
    private readonly SWConcDictionary<string, ConcurrentHashSet<Func<VALR_Trade, Task>>> _tradeSubscribers = new();

    public VALRMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
        : base(requestor, exchangeServicePackage, subWay, sWFunnel)
    {
    }

    /// <summary>
    /// Init replaces its contents with the public pair list keyed by Symbol; a repeated Symbol in
    /// the reply would make ToDictionary throw.
    /// </summary>
    public SWConcDictionary<string, VALR_Pair> Pairs { get; } = new();

    public override async Task Init()
    {
        // The requestor is made ready before the pair list is fetched through it.
        await Requestor.Init();
        Pairs.UpdateToOnly((await Get<List<VALR_Pair>>("/v1/public/pairs")).ToDictionary(p => p.Symbol));
        // Raised only once Pairs holds the new list.
        InvokeExchangeCurrenciesUpdated();
        InvokeExchangeInstrumentsUpdated();
        _tradeSocket = new VALRTradeBosSocket(Requestor.Key, Logger, OnMessage, _exchangeServicePackage, _sWFunnel);
        // Without a secret the stream connects with no signed headers.
        if (!string.IsNullOrEmpty(Requestor.Key.Secret))
        {
            // A callback rather than fixed headers, so each request for headers gets a new
            // millisecond timestamp and signature over GET /ws/trade with an empty body.
            _tradeSocket.GetCustomHeaders = () => ((VALRHttpRequestor)Requestor).GetAuthenticationHeaders("GET", "/ws/trade", "");
        }
        _tradeSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        await _tradeSocket.Init();
    }

    private async Task<T> Get<T>(string endPoint)
    {
        // Public endpoints, so no signature headers are added.
        var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
        // Only the deserialized Result of the query response is returned.
        return (await Requestor.Query<T>(qp)).Result;
    }

    public Task<List<VALR_MarketSummary>> GetMarketSummaries() => Get<List<VALR_MarketSummary>>("/v1/public/marketsummary");

    public Task<VALR_MarketSummary> GetMarketSummary(string pair) => Get<VALR_MarketSummary>($"/v1/public/{pair}/marketsummary");

    public Task<VALR_OrderBook> GetOrderBook(string pair) => Get<VALR_OrderBook>($"/v1/public/{pair}/orderbook");

    public Task<List<VALR_Trade>> GetTrades(string pair) => Get<List<VALR_Trade>>($"/v1/public/{pair}/trades");

    public Task SubscribeToMarketSummaries(SWSubscribeType subscribeType, string pair, Func<VALR_MarketSummary, Task> callBack)
        => Subscribe(_summarySubscribers, subscribeType, pair, callBack, _tradeSocket!.SubscribeToMarketSummaryUpdates);

    public Task SubscribeToAggregatedOrderBook(SWSubscribeType subscribeType, string pair, Func<VALR_OrderBook, Task> callBack)
        => Subscribe(_bookSubscribers, subscribeType, pair, callBack, _tradeSocket!.SubscribeToAggregatedOrderbook);

    public Task SubscribeToTrades(SWSubscribeType subscribeType, string pair, Func<VALR_Trade, Task> callBack)
        => Subscribe(_tradeSubscribers, subscribeType, pair, callBack, _tradeSocket!.SubscribeToTrades);

    /// <summary>
    /// The pair is subscribed on the stream with its first callback and unsubscribed with its last.
    /// </summary>
    private static async Task Subscribe<T>(SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>> subscribers, SWSubscribeType subscribeType, string pair, Func<T, Task> callBack, Func<SWSubscribeType, string, Task> subscribe)
    {
        // GetOrAdd also runs for an unsubscribe, so unsubscribing from an unknown pair leaves an
        // empty set behind.
        var set = subscribers.GetOrAdd(pair, _ => new ConcurrentHashSet<Func<T, Task>>());
        if (subscribeType == SWSubscribeType.Unsubscribe)
        {
            // The stream is told to unsubscribe only when this removal empties the set. With two
            // callbacks on a pair, removing one sends nothing and removing the second sends
            // Unsubscribe. Removing a callback that was never added does nothing.
            if (set.TryRemove(callBack) && set.IsEmpty)
            {
                await subscribe(SWSubscribeType.Unsubscribe, pair);
            }
            return;
        }
        // Add is false for a callback already present, so a repeated subscribe sends nothing; only
        // the callback that makes the set's count 1 sends Subscribe.
        if (set.Add(callBack) && set.Count == 1)
        {
            await subscribe(SWSubscribeType.Subscribe, pair);
        }
    }

    private async Task OnMessage(VALR_Base_Socket_Message<object> message)
    {
        // Messages whose data is not a JsonElement, or that name no pair, are ignored.
        if (message.Data is not JsonElement data || message.CurrencyPairSymbol is not { } pair)
        {
            return;
        }
        // Message types other than these three are ignored.
        switch (message.Type)
        {
            case "MARKET_SUMMARY_UPDATE":
                await Notify(_summarySubscribers, pair, data);
                break;
            case "AGGREGATED_ORDERBOOK_UPDATE":
                await Notify(_bookSubscribers, pair, data);
                break;
            case "NEW_TRADE":
                await Notify(_tradeSubscribers, pair, data);
                break;
        }
    }

    private async Task Notify<T>(SWConcDictionary<string, ConcurrentHashSet<Func<T, Task>>> subscribers, string pair, JsonElement data)
    {
        // The data is deserialized only when the pair has callbacks, and a null result is dropped.
        if (subscribers.TryGetValue(pair, out var set) && !set.IsEmpty && SWSerializer.Deserialize<T>(data.GetRawText()) is { } item)
        {
            // A copy of the set is passed, so callbacks added or removed during delivery don't
            // change this round.
            await NotifyChanged(set.ToList(), item);
        }
    }

    public override void Dispose()
    {
        // The stream is disposed before the base.
        _tradeSocket?.Dispose();
        base.Dispose();
    }
}
