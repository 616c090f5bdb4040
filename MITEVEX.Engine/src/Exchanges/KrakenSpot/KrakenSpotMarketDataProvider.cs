/*
 * Keeps public Kraken spot market data for the engine. Init first readies the requestor, then
 * loads assets and asset pairs over REST, which also fills the two maps between REST and websocket
 * pair names. It then sets up a token bucket on the shared rate limit topic, starts a one-shot
 * refresh timer that re-arms itself every 60 seconds, and connects a public socket whose frames
 * come back through HandleMessage. The Subscribe methods register callbacks in per-feed maps keyed
 * by websocket pair name, or by pair plus interval for candles. HandleMessage routes each frame by
 * channel to a handler, which parses it and notifies the callbacks stored under the message's
 * pair. The lookups must be filled before the snapshot getters are used, since every getter that
 * takes a socket pair throws when the pair is unknown.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    public class KrakenSpotMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Assets keyed by the key in the Assets response, replaced as a whole on each refresh by
        /// UpdateCurrencies.
        /// </summary>
        public SWConcDictionary<string, KrakenSpotAsset> ExchangeCurrencies { get; } = new();
        /// <summary>
        /// Tradeable pairs keyed by the key in the AssetPairs response, replaced as a whole on each
        /// refresh by UpdateInstruments.
        /// </summary>
        public SWConcDictionary<string, KrakenSpotTradeableAsset> ExchangeInstruments = new();

        /// <summary>
        /// Maps a pair's REST alternate name to its websocket name, for example XBTUSD to XBT/USD,
        /// and is filled only by UpdateInstruments.
        /// </summary>
        public SWConcDictionary<string, string> KrakenRestToSocketSymbolExchangeLookup { get; private set; } = new();

        /// <summary>
        /// Reverse of the previous map, from websocket name back to REST alternate name; the REST
        /// getters use it to turn the socket pair a caller passes into the pair the REST endpoints
        /// expect.
        /// </summary>
        public SWConcDictionary<string, string> KrakenSocketToRestSymbolExchangeLookup { get; private set; } = new();

        /// <summary>
        /// One-shot timer that is re-armed at the end of each tick, so refreshes never overlap and
        /// start 60 seconds after the previous one ends.
        /// </summary>
        private Timer? _publicDataUpdateTimer;
        private PublicKrakenSpotBosSocket _krakenSpotBosSocket;
        /// <summary>
        /// Callback sets per websocket pair name; the feed handlers look them up with the Pair of
        /// each parsed message, so keys must use the socket spelling.
        /// </summary>
        private SWConcDictionary<string, ConcurrentHashSet<Func<KrakenSpotTickerMessageSocket, Task>>> _tickerSubscribers = new();
        private SWConcDictionary<string, ConcurrentHashSet<Func<KrakenSpotSpreadMessageSocket, Task>>> _spreadSubscribers = new();
        private SWConcDictionary<string, ConcurrentHashSet<Func<KrakenSpotTradesMessage, Task>>> _tradeSubscribers = new();
        private SWConcDictionary<string, ConcurrentHashSet<Func<KrakenSpotOrderBookUpdate, Task>>> _orderbookSubscribers = new();
        private SWConcDictionary<string, ConcurrentHashSet<Func<KrakenSpotOrderBookUpdate, Task>>> _fullOrderbookSubscribers = new();
        /// <summary>
        /// Candle callbacks are keyed by pair plus interval, so a lookup only matches when
        /// HandleOhlcFeedMessage builds a key that compares equal to the one used when subscribing.
        /// </summary>
        private SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<KrakenSpotCandleMessageSocket, Task>>> _candleSubscribers = new();

        /// <summary>
        /// Latest ticker per websocket pair; the first message for a pair is stored as is and later
        /// ones are copied into that same object by UpdateTicker.
        /// </summary>
        private SWConcDictionary<string, KrakenSpotTickerMessageSocket> _tickers = new SWConcDictionary<string, KrakenSpotTickerMessageSocket>();

        /// <summary>
        /// Together with FullOrderBookDepth this builds the channel names book-25 and book-1000
        /// that the book handlers compare against, so changing either value changes which frames
        /// are routed.
        /// </summary>
        public int OrderBookDepth = 25;

        public int FullOrderBookDepth = 1000;

        public KrakenSpotMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// The cast throws InvalidCastException if the requestor was built with a different sync
        /// context type.
        /// </summary>
        private KrakenSpotSyncContext KrakenSpotSyncContext => (KrakenSpotSyncContext)Requestor.SyncContext;

        public override async Task Init()
        {
            // The requestor must be ready before the REST queries below can run.
            await Requestor.Init();

            await UpdateCurrencies();
            await UpdateInstruments();
            // Set up after the first two queries, which therefore run before this bucket exists.
            SetupPublicRateLimitModel();

            // The constructor that takes only a callback leaves the timer stopped; the Change call
            // below schedules the single first run.
            _publicDataUpdateTimer = new Timer(PublicDataUpdateTimer_Tick);
            _publicDataUpdateTimer.Change(60000, Timeout.Infinite);

            _krakenSpotBosSocket = new PublicKrakenSpotBosSocket(Requestor.Key, Logger, HandleMessage, _exchangeServicePackage, _sWFunnel);
            // The socket is connected only after the lookups are filled, so snapshot getters
            // called during subscription can resolve pairs.
            await _krakenSpotBosSocket.Connect();
            _krakenSpotBosSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        }

        /// <summary>
        /// Runs as async void on a timer thread, so every exception is caught here; an exception
        /// escaping an async void method would go unhandled.
        /// </summary>
        private async void PublicDataUpdateTimer_Tick(object? state)
        {
            try
            {
                await UpdateCurrencies();
                await UpdateInstruments();
            }
            catch (Exception ex)
            {
                // A failure while logging is swallowed as well, so the finally block still re-arms
                // the timer.
                try { await Logger.Error($"Error updating public market data for: {ExchangeName}. Details: {ex}", nameof(PublicDataUpdateTimer_Tick)); } catch (Exception) { }
            }
            finally
            {
                // Re-arming in finally keeps the refresh cycle alive after a failed query; once
                // Dispose has set the field to null, the null-conditional call skips this and the
                // cycle ends.
                _publicDataUpdateTimer?.Change(60000, Timeout.Infinite);
            }
        }

        private void SetupPublicRateLimitModel()
        {
            // public endpoints are negligable and will go through no issues on the shared model
            Requestor.SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.Partition, ((ApiKeyDTO)Requestor.Key).UniqueId, Requestor.HttpRequestorId, KrakenSpotSyncContext.SharedRateLimitTopic, 1, 15, 1200, KrakenSpotSyncContext.DefaultPercentageQueueLengthToNotify);
        }

        /// <summary>
        /// Also called from outside, so currencies can be refreshed between timer ticks.
        /// </summary>
        public async Task UpdateCurrencies()
        {
            var endpoint = "/0/public/Assets";
            var qp = new QueryParameters
            {
                EndPoint = endpoint,
                Method = MITEVEX.Models.EngineModels.HttpMethod.Get,
                PerformAuthentication = false
            };

            var response = await Requestor.Query<KrakenSpotResponse<Dictionary<string, KrakenSpotAssetInfo>>>(qp);
            var exchangeCurrencies = response.Result.Result;
            // The new map is built locally and only applied to ExchangeCurrencies when complete,
            // so readers never see a half-filled set while the loop runs.
            SWConcDictionary<string, KrakenSpotAsset> _exchangeCurrencies = new();
            foreach (var exchangeCurrency in exchangeCurrencies.Keys)
            {
                KrakenSpotAsset spotAsset = new();
                if (exchangeCurrencies.TryGetValue(exchangeCurrency, out var krakenSpotAsset))
                {
                    spotAsset.AssetName = exchangeCurrency;
                    spotAsset.AssetClass = exchangeCurrencies[exchangeCurrency].AssetClass;
                    spotAsset.AlternateName = exchangeCurrencies[exchangeCurrency].AlternateName;
                    spotAsset.Decimals = exchangeCurrencies[exchangeCurrency].Decimals;
                    spotAsset.DisplayDecimals = exchangeCurrencies[exchangeCurrency].DisplayDecimals;
                    _exchangeCurrencies.TryAdd(spotAsset.AssetName, spotAsset);
                }
            }
            // ExchangeCurrencies is brought into line with the fresh map before the update event
            // fires, so handlers of the event read the new data.
            ExchangeCurrencies.UpdateToOnly(_exchangeCurrencies);
            InvokeExchangeCurrenciesUpdated();
        }

        private async Task UpdateInstruments()
        {
            var endpoint = "/0/public/AssetPairs";
            var qp = new QueryParameters
            {
                EndPoint = endpoint,
                Method = MITEVEX.Models.EngineModels.HttpMethod.Get,
                PerformAuthentication = false
            };

            var response = await Requestor.Query<KrakenSpotResponse<Dictionary<string, KrakenSpotTradeableAssetInfo>>>(qp);
            var exchangeInstruments = response.Result.Result;
            // Built locally for the same reason as in UpdateCurrencies: ExchangeInstruments only
            // changes once, after the loop.
            SWConcDictionary<string, KrakenSpotTradeableAsset> _exchangeInstruments = new();
            foreach (var exchangeInstrument in exchangeInstruments.Keys)
            {
                KrakenSpotTradeableAsset tradeableAsset = new();
                if (exchangeInstruments.TryGetValue(exchangeInstrument, out var krakenSpotAsset))
                {
                    tradeableAsset.AssetName = exchangeInstrument;
                    tradeableAsset.AlternateName = exchangeInstruments[exchangeInstrument].AlternateName;
                    tradeableAsset.WebSocketPairName = exchangeInstruments[exchangeInstrument].WebSocketPairName;
                    tradeableAsset.AssetClassBase = exchangeInstruments[exchangeInstrument].AssetClassBase;
                    tradeableAsset.Base = exchangeInstruments[exchangeInstrument].Base;
                    tradeableAsset.AssetClassQuote = exchangeInstruments[exchangeInstrument].AssetClassQuote;
                    tradeableAsset.Quote = exchangeInstruments[exchangeInstrument].Quote;
                    tradeableAsset.PairDecimals = exchangeInstruments[exchangeInstrument].PairDecimals;
                    tradeableAsset.LotDecimals = exchangeInstruments[exchangeInstrument].LotDecimals;
                    tradeableAsset.LotMultiplier = exchangeInstruments[exchangeInstrument].LotMultiplier;
                    tradeableAsset.LeverageBuy = exchangeInstruments[exchangeInstrument].LeverageBuy;
                    tradeableAsset.LeverageSell = exchangeInstruments[exchangeInstrument].LeverageSell;
                    tradeableAsset.FeeVolumeCurrency = exchangeInstruments[exchangeInstrument].FeeVolumeCurrency;
                    tradeableAsset.MarginCall = exchangeInstruments[exchangeInstrument].MarginCall;
                    tradeableAsset.MarginStop = exchangeInstruments[exchangeInstrument].MarginStop;
                    tradeableAsset.OrderMin = exchangeInstruments[exchangeInstrument].OrderMin;
                    tradeableAsset.Fees = exchangeInstruments[exchangeInstrument].Fees;
                    tradeableAsset.FeesMaker = exchangeInstruments[exchangeInstrument].FeesMaker;
                    _exchangeInstruments.TryAdd(tradeableAsset.AssetName, tradeableAsset);
                }

                // Both lookups are filled with TryAdd and never cleared here, so on a later
                // refresh an existing key keeps the value it was first given.
                KrakenRestToSocketSymbolExchangeLookup.TryAdd(tradeableAsset.AlternateName, tradeableAsset.WebSocketPairName);
                KrakenSocketToRestSymbolExchangeLookup.TryAdd(tradeableAsset.WebSocketPairName, tradeableAsset.AlternateName);
            }
            ExchangeInstruments.UpdateToOnly(_exchangeInstruments);
            InvokeExchangeInstrumentsUpdated();
        }

        public async Task<KrakenSpotTickerMessageRest> GetTickerInformation(string socket_pair)
        {
            // The caller passes the websocket name, which is converted to the REST alternate name
            // the Ticker endpoint expects.
            if (!KrakenSocketToRestSymbolExchangeLookup.TryGetValue(socket_pair, out var rest_pair))
            {
                throw new Exception($"Could not retrieve rest_pair from socket_pair {socket_pair} on Exchange {ExchangeName.ToString()}");
            }
            var endpoint = "/0/public/Ticker";
            var qp = new QueryParameters
            {
                EndPoint = endpoint,
                Method = MITEVEX.Models.EngineModels.HttpMethod.Get,
                PerformAuthentication = false,
            };
            // Only one pair is requested, so the first entry of the result is taken as that pair's
            // ticker.
            qp.Parameters.Add("pair", rest_pair);
            var response = await Requestor.Query<KrakenSpotResponse<Dictionary<string, KrakenSpotTickerMessageRestDTO>>>(qp);
            var dict = response.Result.Result;
            // The key of this entry is the REST-side pair name; the snapshot wrappers below
            // overwrite Pair with the socket name.
            var latestTick = dict.FirstOrDefault();
            return new KrakenSpotTickerMessageRest
            {
                Pair = latestTick.Key,

                AskBestPrice = Convert.ToDecimal(latestTick.Value.A[0], CultureInfo.InvariantCulture),
                AskWholeLotVolume = Convert.ToDecimal(latestTick.Value.A[1], CultureInfo.InvariantCulture),
                AskLotVolume = Convert.ToDecimal(latestTick.Value.A[2], CultureInfo.InvariantCulture),

                BidBestPrice = Convert.ToDecimal(latestTick.Value.B[0], CultureInfo.InvariantCulture),
                BidWholeLotVolume = Convert.ToDecimal(latestTick.Value.B[1], CultureInfo.InvariantCulture),
                BidLotVolume = Convert.ToDecimal(latestTick.Value.B[2], CultureInfo.InvariantCulture),

                LastClosePrice = Convert.ToDecimal(latestTick.Value.C[0], CultureInfo.InvariantCulture),
                LastCloseLotVolume = Convert.ToDecimal(latestTick.Value.C[1], CultureInfo.InvariantCulture),

                VolumeToday = Convert.ToDecimal(latestTick.Value.V[0], CultureInfo.InvariantCulture),
                VolumeLast24Hours = Convert.ToDecimal(latestTick.Value.V[1], CultureInfo.InvariantCulture),

                PriceToday = Convert.ToDecimal(latestTick.Value.P[0], CultureInfo.InvariantCulture),
                PriceLast24Hours = Convert.ToDecimal(latestTick.Value.P[1], CultureInfo.InvariantCulture),

                NumTradesToday = Convert.ToInt64(latestTick.Value.T[0]),
                NumTradesLast24Hours = Convert.ToInt64(latestTick.Value.T[1]),

                LowToday = Convert.ToDecimal(latestTick.Value.L[0], CultureInfo.InvariantCulture),
                LowLast24Hours = Convert.ToDecimal(latestTick.Value.L[1], CultureInfo.InvariantCulture),

                HighToday = Convert.ToDecimal(latestTick.Value.H[0], CultureInfo.InvariantCulture),
                HighLast24Hours = Convert.ToDecimal(latestTick.Value.H[1], CultureInfo.InvariantCulture),

                OpenToday = Convert.ToDecimal(latestTick.Value.O, CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Builds a spread message from a REST ticker so a new spread subscriber can get an initial
        /// value before socket updates arrive.
        /// </summary>
        public async Task<KrakenSpotSpreadMessageSocket?> GetSpreadSnapshot(string socket_pair)
        {
            var response = await GetTickerInformation(socket_pair);
            // Setting Pair to the socket name makes the snapshot carry the same key as later
            // socket messages for the same pair.
            response.Pair = socket_pair;
            return new KrakenSpotSpreadMessageSocket(response);
        }

        public async Task<KrakenSpotTickerMessageSocket?> GetTickerSnapshot(string socket_pair)
        {
            var response = await GetTickerInformation(socket_pair);
            // Same reason as in GetSpreadSnapshot: the snapshot must carry the socket name that
            // the ticker callbacks and cache are keyed by.
            response.Pair = socket_pair;
            return new KrakenSpotTickerMessageSocket(response);
        }

        /// <summary>
        /// Returns a single-element trade message holding the latest trade, shaped like a socket
        /// trade message so it can serve as a snapshot.
        /// </summary>
        public async Task<KrakenSpotTradesMessage?> GetTradeSnapshot(string socket_pair)
        {
            if (!KrakenSocketToRestSymbolExchangeLookup.TryGetValue(socket_pair, out var rest_pair))
            {
                throw new Exception($"Could not retrieve rest_pair from socket_pair {socket_pair} on Exchange {ExchangeName.ToString()}");
            }
            var endpoint = "/0/public/Trades";
            var qp = new QueryParameters
            {
                EndPoint = endpoint,
                Method = MITEVEX.Models.EngineModels.HttpMethod.Get,
                PerformAuthentication = false,
            };
            qp.Parameters.Add("pair", rest_pair);
            // Asks for only the newest trade.
            qp.Parameters.Add("count", "1");

            // The result is read as object because its entries do not share one shape; the pair's
            // entry is turned back into JSON text below and parsed as rows of strings.
            var response = await Requestor.Query<KrakenSpotResponse<Dictionary<string, object>>>(qp);
            var dict = response.Result.Result;
            var first = dict.FirstOrDefault();

            // Deserialize list of lists of strings
            var v = SWSerializer.Deserialize<List<List<string>>>(first.Value.ToString()!)?.FirstOrDefault();
            if (v is null)
            {
                // Fills the response's exchange error from the query before the message is set, so
                // the thrown ExchangeException carries the request details.
                Requestor.PopulateExchangeErrorFromQueryParameters(qp, response, "GetTradeSnapshot");
                response.ExchangeError.ExchangeErrorMessage = $"No latest trade found for pair {socket_pair}.";
                throw new ExchangeException(response.ExchangeError);
            }
            // [<price>, <volume>, <time>, <buy/sell>, <market/limit>, <miscellaneous>, <trade_id>] — if requested with optional last parameter
            KrakenSpotTradesMessage result = new()
            {
                Pair = socket_pair,
                Trades = new KrakenSpotTradeValues[1]
            };
            // Fields are read by position following the row layout in the comment above; Time
            // stays a decimal because it has a fractional part in seconds.
            result.Trades[0] = new KrakenSpotTradeValues
            {
                Price = Convert.ToDecimal(v[0], CultureInfo.InvariantCulture),
                Volume = Convert.ToDecimal(v[1], CultureInfo.InvariantCulture),
                Time = Convert.ToDecimal(v[2], CultureInfo.InvariantCulture),
                Side = v[3],
                OrderType = v[4],
                Misc = v[5],
                TradeId = v[6]
            };
            return result;
        }

        public async Task<KrakenSpotSystemStatus> GetSystemStatus()
        {
            var endpoint = "/0/public/SystemStatus";
            var qp = new QueryParameters
            {
                EndPoint = endpoint,
                Method = MITEVEX.Models.EngineModels.HttpMethod.Get,
                PerformAuthentication = false,
            };
            var response = await Requestor.Query<KrakenSpotResponse<KrakenSpotSystemStatus>>(qp);
            return response.Result.Result;
        }

        /// <summary>
        /// Returns candles for the socket pair whose open time lies in the closed range from start
        /// to end, sorted by time ascending.
        /// </summary>
        public async Task<List<KrakenSpotCandleRest>> GetCandles(string socket_pair, string interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            // An empty or reversed range returns an empty list without any request.
            if (endDateTimeUtc <= startDateTimeUtc)
            {
                return new List<KrakenSpotCandleRest>();
            }

            if (!KrakenSocketToRestSymbolExchangeLookup.TryGetValue(socket_pair, out var rest_pair))
            {
                throw new Exception($"Could not retrieve rest_pair from socket_pair {socket_pair} on Exchange {ExchangeName.ToString()}");
            }

            // Both bounds are turned into seconds, the same unit as candle times, so the filter
            // below compares like with like.
            var startTime = TimeUtils.SecondsFromDateTimeUTC(startDateTimeUtc);
            var endTime = TimeUtils.SecondsFromDateTimeUTC(endDateTimeUtc);

            // interval is in minutes, convert to seconds
            var intervalSeconds = int.Parse(interval) * 60L;
            // Build query: KrakenSpot OHLC supports 'since' parameter
            var endpoint = "/0/public/OHLC";
            var qp = new QueryParameters
            {
                EndPoint = endpoint,
                Method = MITEVEX.Models.EngineModels.HttpMethod.Get,
            };
            qp.Parameters.Add("pair", rest_pair);
            qp.Parameters.Add("interval", interval);
            // The exchange returns data from this point onward, so the end of the range is
            // enforced only by the filter below.
            qp.Parameters.Add("since", startTime.ToString());

            var response = await Requestor.Query<KrakenSpotResponse<Dictionary<string, JsonElement>>>(qp);

            var result = new List<KrakenSpotCandleRest>();

            // The result object holds one entry per pair plus the last field, which is skipped.
            foreach (var kv in response.Result.Result)
            {
                // skip the special 'last' field
                if (kv.Key == "last") continue;
                var pair = kv.Key;
                var value = kv.Value;
                // value should be an array of arrays: [time,open,high,low,close,vwap,volume,count]
                if (value.ValueKind != JsonValueKind.Array)
                {
                    // Any entry other than last that is not an array stops the whole call with an
                    // ExchangeException naming the key and the kind received.
                    Requestor.PopulateExchangeErrorFromQueryParameters(qp, response, "GetCandles");
                    response.ExchangeError.ExchangeErrorMessage = $"Unexpected OHLC response for pair {socket_pair}: expected an array for key \"{kv.Key}\" but received {kv.Value.ValueKind}.";
                    throw new ExchangeException(response.ExchangeError);
                }

                foreach (var candle in value.EnumerateArray())
                {
                    var k = new KrakenSpotCandleRest(candle);

                    // Filter by the requested time range
                    if (k.Time >= startTime && k.Time <= endTime)
                    {
                        result.Add(k);
                    }
                }
            }

            // Sort by time ascending
            result.Sort((a, b) => a.Time.CompareTo(b.Time));

            // KrakenSpot's OHLC API only returns candles beginning with the candle that contains our 'since' timestamp.
            // If the earliest returned candle falls more than one candle period after our requested start time, the
            // server appears to have truncated the OLDEST candles and only kept the most recent 720 – emit a warning
            // so that callers know the history is incomplete.
            if (result.Count > 0 && (result[0].Time - startTime) > intervalSeconds)
            {
                await Logger.LogWarningMessageOnce($"KrakenSpot only provides the most recent 720 candles. The requested history for {socket_pair} with interval {interval} was truncated.", null);
            }

            return result;
        }

        public async Task SubscribeToSpreadFeed(SWSubscribeType subscribeType, string symbolExchange, Func<KrakenSpotSpreadMessageSocket, Task> callBack)
        {
            // Hands the base the spread map, the socket subscribe call and GetSpreadSnapshot for
            // this feed.
            await SubscribeToMarketDataTopic(_spreadSubscribers, subscribeType, symbolExchange, callBack, _krakenSpotBosSocket.SubscribeToSpreadFeed, GetSpreadSnapshot);
        }

        public async Task SubscribeToTickerFeed(SWSubscribeType subscribeType, string symbolExchange, Func<KrakenSpotTickerMessageSocket, Task> callBack)
        {
            // Passes the ticker cache as well, which HandleTickerFeedMessage keeps current through
            // UpdateTicker.
            await SubscribeToMarketDataTopic(_tickerSubscribers, subscribeType, symbolExchange, callBack, _krakenSpotBosSocket.SubscribeToTickerFeed, GetTickerSnapshot, _tickers);
        }

        public async Task SubscribeToTickerFeedForCurrencyConverter(SWSubscribeType subscribeType, string symbolExchange, Func<KrakenSpotTickerMessageSocket, Task> callBack)
        {
            // Same as SubscribeToTickerFeed but passes no snapshot getter, while sharing the same
            // callback map and ticker cache.
            await SubscribeToMarketDataTopic(_tickerSubscribers, subscribeType, symbolExchange, callBack, _krakenSpotBosSocket.SubscribeToTickerFeed, null, _tickers);
        }

        public async Task SubscribeToTradeFeed(SWSubscribeType subscribeType, string symbolExchange, Func<KrakenSpotTradesMessage, Task> callBack)
        {
            // Passes the trade snapshot getter but no cache.
            await SubscribeToMarketDataTopic(_tradeSubscribers, subscribeType, symbolExchange, callBack, _krakenSpotBosSocket.SubscribeToTradeFeed, GetTradeSnapshot, null);
        }

        public async Task SubscribeToOrderbook25(SWSubscribeType subscribeType, string symbolExchange, Func<KrakenSpotOrderBookUpdate, Task> callBack)
        {
            // Orderbook subscriptions pass neither a snapshot getter nor a cache; the socket's own
            // book snapshot is delivered through HandleOrderBookSnapshot.
            await SubscribeToMarketDataTopic(_orderbookSubscribers, subscribeType, symbolExchange, callBack, _krakenSpotBosSocket.SubscribeToOrderBookFeed25);
        }

        public async Task SubscribeToOrderbook1000(SWSubscribeType subscribeType, string symbolExchange, Func<KrakenSpotOrderBookUpdate, Task> callBack)
        {
            await SubscribeToMarketDataTopic(_fullOrderbookSubscribers, subscribeType, symbolExchange, callBack, _krakenSpotBosSocket.SubscribeToOrderBookFeed1000);
        }

        public async Task SubscribeToCandles(SWSubscribeType subscribeType, ExchangeCandleSubscription exchangeCandleSubscription, Func<KrakenSpotCandleMessageSocket, Task> callBack)
        {
            // Candle subscriptions go through the base candle helper, keyed by pair plus interval.
            await SubscribeToMarketCandles(_candleSubscribers, subscribeType, exchangeCandleSubscription, callBack, _krakenSpotBosSocket.SubscribeToOhlcFeed);
        }

        // METHODS TO POPULATE FEEDS

        public async Task HandleMessage(string channel, JsonElement? tokenArray)
        {
            // A missing frame or one that is not a JSON array is logged once and dropped.
            if (tokenArray is null || tokenArray.Value.ValueKind != JsonValueKind.Array)
            {
                await Logger.LogWarningMessageOnce("KrakenSpot received an invalid token array.", tokenArray?.ToString() ?? "null");
                return;
            }

            var arrayElement = tokenArray.Value;

            switch (channel)
            {
                case "ticker":
                    await HandleTickerFeedMessage(arrayElement);
                    break;
                case "trade":
                    await HandleTradeFeedMessage(arrayElement);
                    break;
                case "spread":
                    await HandleSpreadFeedMessage(arrayElement);
                    break;
                case "ohlc":
                    await HandleOhlcFeedMessage(arrayElement);
                    break;
                case "book":
                    // Book frames are told apart by the first property name of the object at index
                    // 1: as or bs marks a snapshot, a or b an update.
                    if (arrayElement[1].ValueKind == JsonValueKind.Object)
                    {
                        JsonElement bookSnapEvent = arrayElement[1];
                        if (bookSnapEvent.EnumerateObject().Any())
                        {
                            switch (bookSnapEvent.EnumerateObject().First().Name)
                            {
                                case "as":
                                case "bs":
                                    await HandleOrderBookSnapshot(arrayElement);
                                    return;
                                case "a":
                                case "b":
                                    await HandleOrderBookUpdate(arrayElement);
                                    return;
                            }
                        }
                    }
                    // Reached when index 1 is not an object, the object is empty, or its first
                    // name is none of the four known ones.
                    await Logger.LogWarningMessageOnce("KrakenSpot has received an unhandled message type inside MarketDataProvider.", arrayElement.ToString()!);
                    break;
                default:
                    await Logger.LogWarningMessageOnce("KrakenSpot has received an unhandled message type inside MarketDataProvider.", arrayElement.ToString()!);
                    break;
            }
        }

        private async Task HandleTickerFeedMessage(JsonElement? tokenArray)
        {
            KrakenSpotTickerMessageSocket kt = new KrakenSpotTickerMessageSocket(tokenArray);
            // The cache is updated before callbacks run, so a callback that reads the cache sees
            // this message's values.
            UpdateTicker(kt);

            List<ExchangeInstrumentKind> validInstrumentKinds = [ExchangeInstrumentKind.Spot, ExchangeInstrumentKind.Margin];
            foreach (ExchangeInstrumentKind kind in validInstrumentKinds)
            {
                // The kind is not part of the lookup, and the break stops the loop after the first
                // notification, so the pair's callbacks get this message once.
                if (_tickerSubscribers.TryGetValue(kt.Pair, out var callbacks))
                {
                    // Callbacks receive the newly parsed object, not the cached one; ToList takes
                    // a copy so callbacks added or removed during notification do not disturb the
                    // loop.
                    await NotifyChanged(callbacks.ToList(), kt);
                    break;
                }
            }
        }

        private async Task HandleTradeFeedMessage(JsonElement? tokenArray)
        {
            KrakenSpotTradesMessage kst = new KrakenSpotTradesMessage(tokenArray);
            if (_tradeSubscribers.TryGetValue(kst.Pair, out var callbacks))
            {
                // Copying the set with ToList keeps notification stable if subscribers change
                // while callbacks run.
                await NotifyChanged(callbacks.ToList(), kst);
            }
        }

        private async Task HandleSpreadFeedMessage(JsonElement? tokenArray)
        {
            KrakenSpotSpreadMessageSocket kss = new KrakenSpotSpreadMessageSocket(tokenArray);
            if (_spreadSubscribers.TryGetValue(kss.Pair, out var callbacks))
            {
                await NotifyChanged(callbacks.ToList(), kss);
            }
        }

        private async Task HandleOhlcFeedMessage(JsonElement? tokenArray)
        {
            KrakenSpotCandleMessageSocket kco = new KrakenSpotCandleMessageSocket(tokenArray);
            // Rebuilds the subscription key from the message's pair and interval to find the
            // matching candle callbacks.
            ExchangeCandleSubscription exchangeCandleSubscription = new()
            {
                SymbolExchange = kco.Pair,
                ExchangeSpecificInterval = kco.Interval
            };
            if (_candleSubscribers.TryGetValue(exchangeCandleSubscription, out var callbacks))
            {
                await NotifyChanged(callbacks.ToList(), kco);
            }
        }

        private async Task HandleOrderBookSnapshot(JsonElement? tokenArray)
        {
            KrakenSpotBookSnapshotMessage kbs = new KrakenSpotBookSnapshotMessage(tokenArray);
            string kbsDepth = kbs.ChannelName;
            // The channel name decides which map is used: book-1000 goes to full book subscribers
            // and book-25 to the depth 25 ones, while any other depth is dropped without a
            // warning.
            if (kbsDepth == $"book-{FullOrderBookDepth}")
            {
                if (_fullOrderbookSubscribers.TryGetValue(kbs.Pair, out var callbacks))
                {
                    await NotifyChanged(callbacks.ToList(), kbs);
                }
            }
            else if (kbsDepth == $"book-{OrderBookDepth}")
            {
                if (_orderbookSubscribers.TryGetValue(kbs.Pair, out var callbacks))
                {
                    await NotifyChanged(callbacks.ToList(), kbs);
                }
            }
        }

        private async Task HandleOrderBookUpdate(JsonElement? tokenArray)
        {
            KrakenSpotBookUpdateMessage kbu = new KrakenSpotBookUpdateMessage(tokenArray);
            string kbuDepth = kbu.ChannelName;
            // Routed by channel name exactly as in HandleOrderBookSnapshot, so updates reach the
            // same callbacks as the snapshot that came before them.
            if (kbuDepth == $"book-{FullOrderBookDepth}")
            {
                if (_fullOrderbookSubscribers.TryGetValue(kbu.Pair, out var callbacks))
                {
                    await NotifyChanged(callbacks.ToList(), kbu);
                }
            }
            else if (kbuDepth == $"book-{OrderBookDepth}")
            {
                if (_orderbookSubscribers.TryGetValue(kbu.Pair, out var callbacks))
                {
                    await NotifyChanged(callbacks.ToList(), kbu);
                }
            }
        }

        /// <summary>
        /// Copies into the existing object instead of replacing it, so anything holding the cached
        /// reference sees the new values.
        /// </summary>
        private void UpdateTicker(KrakenSpotTickerMessageSocket newTicker)
        {
            if (!_tickers.TryGetValue(newTicker.Pair, out var existingTicker))
            {
                _tickers.TryAdd(newTicker.Pair, newTicker);
                return;
            }
            UpdateBestPriceVolume(existingTicker.Ask, newTicker.Ask);
            UpdateBestPriceVolume(existingTicker.Bid, newTicker.Bid);
            UpdateClosePriceVolume(existingTicker.Close, newTicker.Close);
            UpdateTodayAnd24HourValue(existingTicker.Volume, newTicker.Volume);
            UpdateTodayAnd24HourValue(existingTicker.VolumeWeightedAveragePrice, newTicker.VolumeWeightedAveragePrice);
            UpdateTodayAnd24HourValue(existingTicker.Trades, newTicker.Trades);
            UpdateTodayAnd24HourValue(existingTicker.LowPrice, newTicker.LowPrice);
            UpdateTodayAnd24HourValue(existingTicker.HighPrice, newTicker.HighPrice);
            UpdateTodayAnd24HourValue(existingTicker.OpenPrice, newTicker.OpenPrice);
        }

        private void UpdateBestPriceVolume(BestPriceVolume existingVolume, BestPriceVolume newVolume)
        {
            existingVolume.BestPrice = newVolume.BestPrice;
            existingVolume.WholeLotVolume = newVolume.WholeLotVolume;
            existingVolume.LotVolume = newVolume.LotVolume;
        }

        private void UpdateClosePriceVolume(ClosePriceVolume existingClose, ClosePriceVolume newClose)
        {
            existingClose.Price = newClose.Price;
            existingClose.LotVolume = newClose.LotVolume;
        }

        /// <summary>
        /// Works for the decimal and integer today and last 24 hours pairs alike, since only the
        /// two fields are copied.
        /// </summary>
        private void UpdateTodayAnd24HourValue<TValue>(TodayAnd24HourValue<TValue> existingValue, TodayAnd24HourValue<TValue> newValue)
        {
            existingValue.Today = newValue.Today;
            existingValue.Last24Hours = newValue.Last24Hours;
        }

        // OTHER GOOD-TO-HAVE METHODS

        /// <summary>
        /// Refresh the stored OrderBook by unsubscribing and resubscribing
        /// </summary>
        public async Task RefreshOrderBook(string symbolExchange)
        {
            // Subscriber maps are left untouched; the new subscription yields a fresh book
            // snapshot that HandleOrderBookSnapshot delivers to the same callbacks.
            await _krakenSpotBosSocket.SubscribeToOrderBookFeed25(SWSubscribeType.Unsubscribe, symbolExchange);
            await Logger.Warn($"Refreshing KrakenSpot OrderBook for symbolExchange {symbolExchange}");
            await _krakenSpotBosSocket.SubscribeToOrderBookFeed25(SWSubscribeType.Subscribe, symbolExchange);
        }

        public async Task RefreshFullOrderBook(string symbolExchange)
        {
            // Same sequence as RefreshOrderBook for the 1000 level book, using the full book
            // socket subscription.
            await _krakenSpotBosSocket.SubscribeToOrderBookFeed1000(SWSubscribeType.Unsubscribe, symbolExchange);
            await Logger.Warn($"Refreshing KrakenSpot FullOrderBook for symbolExchange {symbolExchange}");
            await _krakenSpotBosSocket.SubscribeToOrderBookFeed1000(SWSubscribeType.Subscribe, symbolExchange);
        }

        public override void Dispose()
        {
            // Setting the field to null also stops a tick already running from re-arming the timer
            // in its finally block.
            _publicDataUpdateTimer?.Dispose();
            _publicDataUpdateTimer = null;
            if (_krakenSpotBosSocket != null)
            {
                // The handler is detached before the socket is disposed so no stability report
                // reaches this object during or after teardown.
                _krakenSpotBosSocket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                _krakenSpotBosSocket.Dispose();
            }
            _tickerSubscribers.Clear();
            _orderbookSubscribers.Clear();
            _fullOrderbookSubscribers.Clear();
            _candleSubscribers.Clear();
            // The base is disposed last, after this class has released its timer, socket and
            // callback maps.
            base.Dispose();
        }
    }
}
