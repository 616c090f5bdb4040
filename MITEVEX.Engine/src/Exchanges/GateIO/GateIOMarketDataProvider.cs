/*
 * Supplies Gate.io spot market data from two sources: a public WebSocket that pushes tickers,
 * trades and order-book updates, and REST queries for currencies, pairs, lending markets, tickers,
 * trades, order-book snapshots and candles. Init must run first, because it creates the socket
 * with SpotSocketMessageHandler as its callback, initialises the requestor and loads the currency
 * and pair dictionaries. Subscribe calls register per-symbol callbacks through the base
 * SubscribeToMarketDataTopic. The handler routes each socket message by channel to those callbacks
 * and also merges tickers into a per-pair cache. GetCandleStickHistory pages backwards through the
 * candle endpoint so it can cover ranges longer than one request allows.
 */
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Data.Common;
using System.Text.Json;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.GateIO;

internal class GateIOMarketDataProvider : MarketDataProviderBase
{
    /// <summary>
    /// Null until Init runs, so the subscribe methods must only be called after Init.
    /// </summary>
    private GateIOSpotPublicWebSocket? _spotSocket;


    /// <summary>
    /// Number of candles one request window is sized for; it sets the window width in
    /// GetCandleStickHistory.
    /// </summary>
    private const int _maxCandlesPerRequest = 1000;
    /// <summary>
    /// Hard cap on pages per history call, however long the requested range is.
    /// </summary>
    private const int _candleQueryLoopGuard = 500;


    /// <summary>
    /// Keyed by currency code and refilled by UpdateCurrencies.
    /// </summary>
    public SWConcDictionary<string, GateIO_Currency> Currencies = new();
    /// <summary>
    /// Keyed by pair Id and refilled by UpdateCurrencyPairs.
    /// </summary>
    public SWConcDictionary<string, GateIO_Currency_Pair> CurrencyPairs = new();
    /// <summary>
    /// Keyed by CurrencyPair and refilled by UpdateLendingMarkets.
    /// </summary>
    public SWConcDictionary<string, GateIO_Lending_Market> LendingMarkets = new();

    /// <summary>
    /// One callback set per symbol; because each set is a hash set, adding the same delegate twice
    /// keeps only one entry.
    /// </summary>
    private SWConcDictionary<string, ConcurrentCollections.ConcurrentHashSet<Func<GateIOTicker, Task>>> _spotTickerSubscribers = new();
    /// <summary>
    /// Latest merged ticker per pair, written by UpdateSpotTicker and handed to the ticker
    /// subscription as its data dictionary.
    /// </summary>
    private SWConcDictionary<string, GateIOTicker> _spotTickers = new();

    private SWConcDictionary<string, ConcurrentCollections.ConcurrentHashSet<Func<GateIOTrade, Task>>> _spotTradesSubscribers = new();

    private SWConcDictionary<string, ConcurrentCollections.ConcurrentHashSet<Func<GateIOOrderBookUpdate, Task>>> _spotOrderbookSubscribers = new();

    public GateIOMarketDataProvider(
        IEngineHttpRequestorBase requestor,
        IEngineExchangeServicePackage exchangeServicePackage,
        IEngineSubWay subWay,
        ISWFunnel sWFunnel
        )
        : base(requestor, exchangeServicePackage, subWay, sWFunnel)
    {
    }




    public override async Task Init()
    {
        // Spot
        _spotSocket = new GateIOSpotPublicWebSocket(SpotSocketMessageHandler, Requestor.Key!, Logger, "GateIO Public Socket - Spot", "This socket provides market data for Spot instruments.", _exchangeServicePackage, _sWFunnel);
        // The socket is built before the requestor is initialised. Each of the two loads below
        // catches and logs its own errors, so a failed currency load does not stop the pair load.
        await Requestor.Init();

        await UpdateCurrencies().WithAggregatedExceptions();
        await UpdateCurrencyPairs().WithAggregatedExceptions();
        // Stability reports are hooked only after both loads; Dispose unhooks this handler.
        _spotSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
    }

    #region Spot Market
    #region Market Data Subscribers


    public async Task SubscribeToSpotTicker(SWSubscribeType subscribeType, string symbolExchange, Func<GateIOTicker, Task> callBack)
    {
        await SubscribeToMarketDataTopic(_spotTickerSubscribers, subscribeType, symbolExchange, callBack, _spotSocket.SubscribeToTickers, dataDictionary: _spotTickers);
    }

    public async Task SubscribeToSpotTrades(SWSubscribeType subscribeType, string symbolExchange, Func<GateIOTrade, Task> callBack)
    {
        await SubscribeToMarketDataTopic(_spotTradesSubscribers, subscribeType, symbolExchange, callBack, _spotSocket.SubscribeToTrades);
    }


    public async Task SubscribeToSpotOrderbook100ms(SWSubscribeType subscribeType, string symbolExchange, Func<GateIOOrderBookUpdate, Task> callBack)
    {
        await SubscribeToMarketDataTopic(_spotOrderbookSubscribers, subscribeType, symbolExchange, callBack, _spotSocket.SubscribeToOrderBook100ms);
    }
    #endregion


    #region Spot Market Socket Message Handler
    /// <summary>
    /// Dispatches on the channel string. Unknown channels, and payloads that are not the expected
    /// generic type for their channel, fall through without any effect.
    /// </summary>
    private async Task SpotSocketMessageHandler(GateIOSocketMessage message)
    {
        switch (message.Channel)
        {
            case "spot.tickers":
                if (message is GateIOSocketDataMessage<GateIOTicker> tickerMessage)
                {
                    // The cache is updated before subscribers run.
                    UpdateSpotTicker(tickerMessage.Result);
                    if (_spotTickerSubscribers.TryGetValue(tickerMessage.Result.CurrencyPair!, out var tickerSubs))
                    {
                        // Callbacks receive the incoming ticker, not the merged cache entry, so
                        // any field missing from this message is null for them. They are invoked
                        // on a ToList copy of the set, so subscribing or unsubscribing during
                        // notification does not change the list being walked.
                        await NotifyChanged(tickerSubs.ToList(), tickerMessage.Result);
                    }
                }
                break;

            case "spot.trades":
                // Trades are not cached; they are forwarded only when the pair has a subscriber
                // set.
                if (message is GateIOSocketDataMessage<GateIOTrade> tradeMessage && _spotTradesSubscribers.TryGetValue(tradeMessage.Result.CurrencyPair!, out var tradeSubs))
                {
                    await NotifyChanged(tradeSubs.ToList(), tradeMessage.Result);
                }
                break;

            case "spot.order_book_update": 
                if (message is GateIOSocketDataMessage<GateIOOrderBookUpdate> orderbookMessage)
                {
                    if (_spotOrderbookSubscribers.TryGetValue(orderbookMessage.Result.CurrencyPair!, out var orderbookSubs))
                    {
                        await NotifyChanged(orderbookSubs.ToList(), orderbookMessage.Result);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// The first ticker for a pair is stored as the very instance received; later tickers are
    /// merged into that stored object.
    /// </summary>
    private void UpdateSpotTicker(GateIOTicker newTicker)
    {
        if (_spotTickers.TryGetValue(newTicker.CurrencyPair!, out var existingTicker))
        {
            UpdateTicker(existingTicker, newTicker);
        }
        else
        {
            // If another thread adds the pair between the lookup and this call, TryAdd fails and
            // this ticker is not stored.
            _spotTickers.TryAdd(newTicker.CurrencyPair!, newTicker);
        }
    }

    /// <summary>
    /// Any null field in the update keeps the previous value. For example, an existing ticker with
    /// Last 100 and HighestBid 99, updated with Last 101 and HighestBid null, ends with Last 101
    /// and HighestBid 99.
    /// </summary>
    private void UpdateTicker(GateIOTicker existingTicker, GateIOTicker newTicker)
    {
        existingTicker.CurrencyPair = newTicker.CurrencyPair ?? existingTicker.CurrencyPair;
        existingTicker.Last = newTicker.Last ?? existingTicker.Last;
        existingTicker.LowestAsk = newTicker.LowestAsk ?? existingTicker.LowestAsk;
        existingTicker.HighestBid = newTicker.HighestBid ?? existingTicker.HighestBid;
        existingTicker.ChangePercentage = newTicker.ChangePercentage ?? existingTicker.ChangePercentage;
        existingTicker.BaseVolume = newTicker.BaseVolume ?? existingTicker.BaseVolume;
        existingTicker.QuoteVolume = newTicker.QuoteVolume ?? existingTicker.QuoteVolume;
        existingTicker.High24h = newTicker.High24h ?? existingTicker.High24h;
        existingTicker.Low24h = newTicker.Low24h ?? existingTicker.Low24h;
    }
    #endregion
    #endregion

    #region Snapshots
    /// <summary>
    /// Requests the top 100 levels with the book id. The result is stamped with the requested
    /// symbol, and the code assumes a non-null Result.
    /// </summary>
    public async Task<GateIOOrderBookSnapshot> GetSpotOrderbookSnapshot(string symbol)
    {
        var qp = new QueryParameters
        {
            EndPoint = "/spot/order_book",
            Method = HttpMethod.Get
        };
        qp.Parameters.Add("currency_pair", symbol);
        qp.Parameters.Add("limit", 100);
        qp.Parameters.Add("with_id", true);

        var response = await Requestor.Query<GateIOOrderBookSnapshot>(qp);
        response.Result!.CurrencyPair = symbol;
        return response.Result;
    }

    #endregion

    #region Market Data Population
    /// <summary>
    /// The full new dictionary is built before Currencies is touched, so a failed fetch leaves the
    /// existing entries as they were. Errors are logged, not rethrown, so Init carries on.
    /// </summary>
    private async Task UpdateCurrencies()
    {
        try
        {
            var gateIOCurrencies = await GetCurrencies();
            var gateIOCurrenciesInternal = new SWConcDictionary<string, GateIO_Currency>();
            foreach (var gateIOCurrency in gateIOCurrencies)
            {
                // When a code repeats, the first entry is kept, later ones are skipped, and a
                // single warning is logged.
                if (!gateIOCurrenciesInternal.TryAdd(gateIOCurrency.Currency!, gateIOCurrency))
                {
                    await Logger.LogWarningMessageOnce("Duplicate currency " + gateIOCurrency.Currency! + " from exchange " + ExchangeName.ToString() + ". This currency will not be available.", null);
                }
            }

            Currencies.UpdateToOnly(gateIOCurrenciesInternal);

            // Listeners are notified only after the contents have been replaced.
            InvokeExchangeCurrenciesUpdated();
        }
        catch(Exception e)
        {
            await Logger.Error("Error updating currencies. " + e.Message , nameof(UpdateCurrencies));
        }
    }

    private async Task<List<GateIO_Currency>> GetCurrencies()
    {
        var qp = new QueryParameters
        {
            EndPoint = "/spot/currencies",
            Method = HttpMethod.Get
        };

        var response = await Requestor.Query<List<GateIO_Currency>>(qp);
        return response.Result!;
    }

    /// <summary>
    /// Same pattern as UpdateCurrencies, keyed by pair Id, and it raises the instruments-updated
    /// event.
    /// </summary>
    private async Task UpdateCurrencyPairs()
    {
        try
        {
            var gateIOCurrencyPairs = await GetCurrencyPairs();
            var gateIOCurrencyPairsInternal = new SWConcDictionary<string, GateIO_Currency_Pair>();
            foreach (var gateIOCurrencyPair in gateIOCurrencyPairs)
            {
                if (!gateIOCurrencyPairsInternal.TryAdd(gateIOCurrencyPair.Id!, gateIOCurrencyPair))
                {
                    await Logger.LogWarningMessageOnce("Duplicate currency pair " + gateIOCurrencyPair.Id! + " from exchange " + ExchangeName.ToString() + ". This currency pair will not be available.", null);
                }
            }

            CurrencyPairs.UpdateToOnly(gateIOCurrencyPairsInternal);

            InvokeExchangeInstrumentsUpdated();
        }
        catch (Exception e)
        {
            await Logger.Error("Error updating currency pairs. " + e.Message, nameof(UpdateCurrencyPairs));
        }
    }

    private async Task<List<GateIO_Currency_Pair>> GetCurrencyPairs()
    {
        var qp = new QueryParameters
        {
            EndPoint = "/spot/currency_pairs",
            Method = HttpMethod.Get
        };

        var response = await Requestor.Query<List<GateIO_Currency_Pair>>(qp);
        return response.Result!;
    }

    /// <summary>
    /// Same pattern for lending markets, keyed by CurrencyPair; it also raises the
    /// instruments-updated event rather than a separate one.
    /// </summary>
    private async Task UpdateLendingMarkets()
    {
        try
        {
            var gateIOLendingMarkets = await GetLendingMarkets();
            var gateIOLendingMarketsInternal = new SWConcDictionary<string, GateIO_Lending_Market>();
            foreach (var gateIOLendingMarket in gateIOLendingMarkets)
            {
                if (!gateIOLendingMarketsInternal.TryAdd(gateIOLendingMarket.CurrencyPair!, gateIOLendingMarket))
                {
                    await Logger.LogWarningMessageOnce("Duplicate currency pair " + gateIOLendingMarket.CurrencyPair! + " from exchange " + ExchangeName.ToString() + " when populating lending markets. This currency pair will not be available.", null);
                }
            }

            LendingMarkets.UpdateToOnly(gateIOLendingMarketsInternal);

            InvokeExchangeInstrumentsUpdated();
        }
        catch (Exception e)
        {
            await Logger.Error("Error updating lending markets. " + e.Message, nameof(UpdateLendingMarkets));
        }
    }

    private async Task<List<GateIO_Lending_Market>> GetLendingMarkets()
    {
        var qp = new QueryParameters
        {
            EndPoint = "/margin/uni/currency_pairs",
            Method = HttpMethod.Get
        };

        var response = await Requestor.Query<List<GateIO_Lending_Market>>(qp);
        return response.Result!;
    }

    #endregion

    #region HTTP Queries
    /// <summary>
    /// No currency_pair parameter is sent, so the list covers every pair the endpoint returns.
    /// </summary>
    public async Task<List<GateIO_Ticker_Info>> GetAllSpotTickersInfo()
    {
        var qp = new QueryParameters
        {
            EndPoint = "/spot/tickers",
            Method = HttpMethod.Get
        };

        var response = await Requestor.Query<List<GateIO_Ticker_Info>>(qp);
        return response.Result!;
    }

    public async Task<GateIO_Ticker_Info> GetSingleSpotTickerInfo(string currencyPair)
    {
        var qp = new QueryParameters
        {
            EndPoint = "/spot/tickers",
            Method = HttpMethod.Get
        };
        qp.Parameters.Add("currency_pair", currencyPair);

        // The list endpoint answers with a list, here of the one pair asked for.
        var response = await Requestor.Query<List<GateIO_Ticker_Info>>(qp);
        // Single throws unless the list holds exactly one entry.
        return response.Result!.Single();
    }

    public async Task<List<GateIO_Trade>> GetSpotTrades(string currencyPair)
    {
        var qp = new QueryParameters
        {
            EndPoint = "/spot/trades",
            Method = HttpMethod.Get
        };

        qp.Parameters.Add("currency_pair", currencyPair);
        var response = await Requestor.Query<List<GateIO_Trade>>(qp);
        return response.Result!;
    }

    /// <summary>
    /// Returns raw candle rows for [start, end], oldest first, walking backwards from the end one
    /// request window at a time. Example with 1m candles over 1,500 minutes (90,000 s): the page
    /// cap is 1500/1000+2 = 3. Page 0 asks for end−59,940 to end; its earliest candle is above the
    /// start, so the next upper bound is that candle minus one second. Page 1 is clamped to the
    /// start, and its earliest candle is at or below the start, so the loop stops.
    /// </summary>
    internal async Task<List<List<string>>> GetCandleStickHistory(string symbolExchange, string gateIOInterval, Interval swInterval, DateTime startDateTime, DateTime endDateTime)
    {
        // An empty or reversed range returns an empty list without sending any request.
        if (endDateTime <= startDateTime)
        {
            return [];
        }

        var estimatedIntervalTicks = swInterval.GetEstimatedTicks();
        var estimatedIntervalSeconds = estimatedIntervalTicks / TimeSpan.TicksPerSecond;
        // A window of 999 intervals, queried inclusively, spans 1,000 candles; for 1m candles that
        // is 999 × 60 = 59,940 seconds.
        var windowSeconds = (_maxCandlesPerRequest - 1) * estimatedIntervalSeconds;
        var startSeconds = TimeUtils.SecondsFromDateTimeUTC(startDateTime);
        var endSeconds = TimeUtils.SecondsFromDateTimeUTC(endDateTime);
        // Expected count divided by 1,000 plus two pages of slack, capped at 500; for example,
        // 2,500 expected candles allow 4 pages.
        var guardedMaxPages = Math.Min(_candleQueryLoopGuard, swInterval.GetExpectedResultCount(startDateTime, endDateTime) / _maxCandlesPerRequest + 2);
        var candlesByTimestamp = new Dictionary<long, List<string>>();
        var queryToSeconds = endSeconds;
        var page = 0;

        while (page < guardedMaxPages && queryToSeconds >= startSeconds)
        {
            // The window's lower bound is clamped so no page reaches before the start.
            var queryFromSeconds = Math.Max(startSeconds, queryToSeconds - windowSeconds);
            var pageCandles = await GetCandleSticks(symbolExchange, gateIOInterval, queryFromSeconds, queryToSeconds);
            // An empty page means there is nothing more in this direction, so the loop stops.
            if (pageCandles.Count == 0)
            {
                break;
            }

            var earliestSeen = long.MaxValue;
            foreach (var candle in pageCandles)
            {
                // The first column of each row is read as the candle's Unix-seconds timestamp.
                var candleUnixSeconds = ConversionHelper.ParseInto<long>(candle[0]);
                earliestSeen = Math.Min(earliestSeen, candleUnixSeconds);

                // Only candles inside the range are kept. Keying by timestamp merges rows that
                // overlapping pages return twice.
                if (candleUnixSeconds >= startSeconds && candleUnixSeconds <= endSeconds)
                {
                    candlesByTimestamp[candleUnixSeconds] = candle;
                }
            }

            // The start has been reached, so no older page is needed.
            if (earliestSeen <= startSeconds)
            {
                break;
            }

            var nextQueryToSeconds = earliestSeen - 1;
            // Stops if the next upper bound would not move back, which prevents re-querying the
            // same window.
            if (nextQueryToSeconds >= queryToSeconds)
            {
                break;
            }

            queryToSeconds = nextQueryToSeconds;
            page++;
        }

        // Sorted ascending by timestamp, since the pages were collected newest first.
        return candlesByTimestamp.OrderBy(x => x.Key).Select(x => x.Value).ToList();
    }

    /// <summary>
    /// A single request for candles between two Unix-seconds bounds, returned as raw rows of
    /// strings.
    /// </summary>
    internal async Task<List<List<string>>> GetCandleSticks(string symbolExchange, string gateIOInterval, long fromSecondsSinceUnixEpoch, long toSecondsSinceUnixEpoch)
    {
        var qp = new QueryParameters
        {
            EndPoint = "/spot/candlesticks",
            Method = HttpMethod.Get
        };
        qp.Parameters.Add("currency_pair", symbolExchange);
        qp.Parameters.Add("from", fromSecondsSinceUnixEpoch);
        qp.Parameters.Add("to", toSecondsSinceUnixEpoch);
        qp.Parameters.Add("interval", gateIOInterval);

        var response = await Requestor.Query<List<List<string>>>(qp);
        return response.Result!;
    }
    #endregion

    /// <summary>
    /// Does nothing if Init never ran. Otherwise it unhooks the stability handler before disposing
    /// the socket.
    /// </summary>
    public void Dispose()
    {
        if (_spotSocket != null)
        {
            _spotSocket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
            _spotSocket.Dispose();
        }
    }
}

public class GateIO_QueryResponse
{
}



/// <summary>
/// JSON shape of one entry in the currency list; Currency is the key used in the Currencies
/// dictionary.
/// </summary>
internal class GateIO_Currency
{
    [System.Text.Json.Serialization.JsonPropertyName("currency")]
    public string? Currency { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("delisted")]
    public bool Delisted { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("withdraw_disabled")]
    public bool WithdrawDisabled { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("withdraw_delayed")]
    public bool WithdrawDelayed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("deposit_disabled")]
    public bool DepositDisabled { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("trade_disabled")]
    public bool TradeDisabled { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("fixed_rate")]
    public string? FixedRate { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("chain")]
    public string? Chain { get; set; }
}

/// <summary>
/// JSON shape of one spot pair; Id is the key used in the CurrencyPairs dictionary.
/// </summary>
internal class GateIO_Currency_Pair
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string? Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("base")]
    public string? Base { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("quote")]
    public string? Quote { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("fee")]
    public decimal? Fee { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("min_base_amount")]
    public decimal? MinBaseAmount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("min_quote_amount")]
    public decimal? MinQuoteAmount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("max_quote_amount")]
    public decimal? MaxQuoteAmount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("amount_precision")]
    public int AmountPrecision {  get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("precision")]
    public int Precision { get; set; }

    /// <summary>
    /// trade_status is read by enum name through JsonStringEnumConverter, and it stays null when
    /// absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<TradeStatusEnum>))]
    [System.Text.Json.Serialization.JsonPropertyName("trade_status")]
    public TradeStatusEnum? TradeStatus { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sell_start")]
    public long SellStart { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("buy_start")]
    public long BuyStart { get; set; }
}
