/*
 * Fetches and streams UPbit market data. REST queries go through the requestor and load the market
 * list, order-book levels, tickers, trades, order-book snapshots and candle history, while a
 * public socket delivers live ticker, trade, order-book and candle messages. Init must run first:
 * it initializes the requestor, fills Markets and the supported-levels cache, creates and connects
 * the socket, and arms a one-shot timer that refreshes markets and levels every minute. Every
 * socket message arrives at HandleUPbitBaseSocketMessageMessage, which merges tickers into a cache
 * and passes each message to the callbacks that the Subscribe methods registered per market code
 * or per candle subscription. Dispose stops the timer, clears all subscriber sets and releases the
 * socket.
 */
using ConcurrentCollections;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public class UPbitMarketDataProvider : MarketDataProviderBase
    {

        /// <summary>
        /// Typed view of the base Requestor. The cast throws InvalidCastException if another
        /// requestor type was injected, so every query helper that uses this property needs a
        /// UPbitHttpRequestor.
        /// </summary>
        UPbitHttpRequestor _upbitRequestor => (UPbitHttpRequestor)Requestor;
        public UPbitPublicBosSocket BosSocket => _upbitBosSocket;

        /// <summary>
        /// Number of candles asked for on each REST page. GetCandleHistory sends it as count, and
        /// GetMaximumCandleHistoryPageCount divides the expected candle total by it.
        /// </summary>
        private const int _maxCandlesPerRequest = 200;

        /// <summary>
        /// One-shot timer. Its period is Timeout.Infinite and it is re-armed only at the end of
        /// each tick, so a slow refresh never overlaps the next one.
        /// </summary>
        private System.Threading.Timer _publicDataUpdateTimer;
        /// <summary>
        /// Created in Init. Every Subscribe method reads a method from it, so none of them can be
        /// used before Init has run.
        /// </summary>
        private UPbitPublicBosSocket _upbitBosSocket;

        /// <summary>
        /// Market list keyed by market code and replaced from the REST list on each refresh.
        /// GetTickers and UpdateSupportedLevels build their query strings from its values.
        /// </summary>
        public SWConcDictionary<string, UPbitMarket> Markets = new SWConcDictionary<string, UPbitMarket>();
        /// <summary>
        /// Supported order-book levels per market code. UpdateSupportedLevels fills it and
        /// GetSupportedLevels reads it.
        /// </summary>
        private SWConcDictionary<string, UPbitSupportedOBLevels> _orderBookLevelsPerInstrumnet = new SWConcDictionary<string, UPbitSupportedOBLevels>();

        /// <summary>
        /// Latest merged ticker per market code. UpdateTicker maintains it, and it is handed to the
        /// ticker subscription as its data dictionary.
        /// </summary>
        private SWConcDictionary<string, IUPbitTickerSocketMessage> _tickers = new SWConcDictionary<string, IUPbitTickerSocketMessage>();

        /// <summary>
        /// Callback sets keyed by market code, one dictionary per socket topic. The concurrent sets
        /// can be changed while a message is being dispatched.
        /// </summary>
        private SWConcDictionary<string, ConcurrentHashSet<Func<IUPbitTickerSocketMessage, Task>>> _tickerSubscribers = new();
        private SWConcDictionary<string, ConcurrentHashSet<Func<IUPbitTradeSocketMessage, Task>>> _tradeSubscribers = new();

        /// <summary>
        /// Order-book callbacks are split in two: the first dictionary gets only messages at the
        /// smallest supported level, the second gets every order-book message for the market.
        /// </summary>
        private SWConcDictionary<string, ConcurrentHashSet<Func<IUPbitOrderbookSocketMessage, Task>>> _minOrderbookSubscribers = new();
        private SWConcDictionary<string, ConcurrentHashSet<Func<IUPbitOrderbookSocketMessage, Task>>> _fullOrderbookSubscribers = new();

        /// <summary>
        /// Candle callbacks are keyed by symbol plus exchange interval, not by symbol alone, so one
        /// market can have separate callback sets for several intervals.
        /// </summary>
        private SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<IUPbitCandleSocketMessage, Task>>> _candleSubscribers = new();

        public UPbitMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, MITEVEX.Models.Interfaces.ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// Order matters here. The requestor is initialized before any query. Markets are loaded
        /// before supported levels because that query is built from Markets. The socket is created
        /// only after both caches hold data. The first timer tick comes 60 seconds later. The
        /// stability handler is attached after Connect returns, so reports raised during the
        /// connect itself do not reach it.
        /// </summary>
        public override async Task Init()
        {
            await Requestor.Init();

            await UpdateMarkets();
            await UpdateSupportedLevels();

            _upbitBosSocket = new UPbitPublicBosSocket(Requestor.Key, Logger, HandleUPbitBaseSocketMessageMessage, this, _exchangeServicePackage, _sWFunnel);

            _publicDataUpdateTimer = new System.Threading.Timer(PublicDataUpdateTimer_Tick);
            _publicDataUpdateTimer.Change(60000, Timeout.Infinite);

            await _upbitBosSocket.Connect();
            _upbitBosSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        }


        /// <summary>
        /// Runs on a timer thread as async void. An exception escaping an async void method is
        /// rethrown on the thread pool, so every exception is caught here, including one thrown by
        /// the logger.
        /// </summary>
        private async void PublicDataUpdateTimer_Tick(object state)
        {
            try
            {
                // process instruments...
                await UpdateMarkets();
                // process levels...
                await UpdateSupportedLevels();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error($"Error updating public market data for: {ExchangeName}. Details: {ex}", nameof(PublicDataUpdateTimer_Tick));
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Re-arms for exactly one more tick whether or not the refresh failed. The null
                // check matters once Dispose has set the field to null.
                _publicDataUpdateTimer?.Change(60000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// API markets are keyed by their Market code. If the API lists a code twice, the later
        /// entry wins.
        /// </summary>
        private async Task UpdateMarkets()
        {
            List<UPbitMarket> marketsFromAPI = await GetMarkets();

            var marketDictionary = new SWConcDictionary<string, UPbitMarket>();
            marketsFromAPI.ForEach(i =>
            {
                marketDictionary[i.Market] = i;
            });

            // Markets is brought to the fresh set through UpdateToOnly before the instrument and
            // currency events fire, so handlers of those events see the new list.
            Markets.UpdateToOnly(marketDictionary);

            InvokeExchangeInstrumentsUpdated();
            InvokeExchangeCurrenciesUpdated();

        }

        #region Private Market Data
        #region Market Data API Methods

        /// <summary>
        /// Unauthenticated GET of all markets. It returns the Result of the requestor's awaited
        /// response wrapper.
        /// </summary>
        public async Task<List<UPbitMarket>> GetMarkets()
        {
            var qp = new QueryParameters()
            {
                EndPoint = "/v1/market/all",
                Method = HttpMethod.GET,
                PerformAuthentication = false
            };

            return (await _upbitRequestor.Query<List<UPbitMarket>>(qp)).Result;
        }


        /// <summary>
        /// Requests every known market in one call. Codes are joined with commas and the trailing
        /// comma trimmed, so markets A and B give "A,B". Method and PerformAuthentication stay at
        /// the QueryParameters defaults.
        /// </summary>
        public async Task<List<UPbitTickerRest>> GetTickers()
        {
            var marketsForQuery = "";
            foreach (var market in Markets.Values)
            {
                marketsForQuery += market.Market + ",";
            }
            marketsForQuery = marketsForQuery.TrimEnd(',');

            var qp = new QueryParameters()
            {
                EndPoint = "/v1/ticker",
            };
            qp.Parameters.Add("markets", marketsForQuery);

            return (await _upbitRequestor.Query<List<UPbitTickerRest>>(qp)).Result;
        }

        /// <summary>
        /// Queries one market and returns the first entry of the response list. An empty list ends
        /// in an exception naming the symbol.
        /// </summary>
        public async Task<UPbitTickerRest> GetTicker(string symbolExchange)
        {
            var markets = symbolExchange;

            var qp = new QueryParameters()
            {
                EndPoint = "/v1/ticker",
            };
            qp.Parameters.Add("markets", markets);
            var res = (await _upbitRequestor.Query<List<UPbitTickerRest>>(qp)).Result;

            if (res.Count > 0)
            {
                return res[0];
            }
            throw new Exception($"Unable to retrieve ticker '{symbolExchange}' from UpBit");

        }

        /// <summary>
        /// Liveness probe. The response is discarded, so only whether the query completes or throws
        /// carries meaning.
        /// </summary>
        public async Task GetCheapQueryToCheckThatExchangeResponds()
        {
            var qp = new QueryParameters()
            {
                EndPoint = "/v1/ticker/all",
            };
            qp.Parameters.Add("quote_currencies", "USDT");

            await _upbitRequestor.Query<List<UPbitTickerRest>>(qp);
        }
        #endregion
        #endregion

        #region Public Market Data
        #region Market Data API Methods

        /// <summary>
        /// Refreshes the level cache for every market in Markets with one comma-joined query, so it
        /// depends on UpdateMarkets having filled Markets first. Entries are added or overwritten
        /// per returned market and are never removed here.
        /// </summary>
        private async Task UpdateSupportedLevels()
        {
            var marketsForQuery = "";
            foreach (var market in Markets.Values)
            {
                marketsForQuery += market.Market + ",";
            }
            marketsForQuery = marketsForQuery.TrimEnd(',');

            var qp = new QueryParameters()
            {
                EndPoint = "/v1/orderbook/supported_levels",
                Method = HttpMethod.GET,
                PerformAuthentication = false
            };
            qp.Parameters.Add("markets", marketsForQuery);

            var result = (await _upbitRequestor.Query<List<UPbitSupportedOBLevels>>(qp)).Result;

            foreach (var supportedLevel in result)
            {
                _orderBookLevelsPerInstrumnet[supportedLevel.Market] = supportedLevel;
            }
        }


        /// <summary>
        /// Fetches an order-book snapshot, deserialized into the same UPbitBaseSocketMessage type
        /// the socket handler receives.
        /// </summary>
        public async Task<List<UPbitBaseSocketMessage>> GetOrderbookSnapshot(string symbolExchange)
        {
            var qp = new QueryParameters()
            {
                EndPoint = "/v1/orderbook",
                Method = HttpMethod.GET,
                PerformAuthentication = false
            };
            qp.Parameters.Add("markets", symbolExchange);

            return (await _upbitRequestor.Query<List<UPbitBaseSocketMessage>>(qp)).Result;
        }

        /// <summary>
        /// Returns the cached entry unless forceRefresh is set. Otherwise it queries the single
        /// market and returns the first entry, or null when the response list is null or empty. The
        /// fetched value is returned without being stored in _orderBookLevelsPerInstrumnet.
        /// </summary>
        public async Task<UPbitSupportedOBLevels> GetSupportedLevels(string symbolExchange, bool forceRefresh = false)
        {
            if (!forceRefresh && _orderBookLevelsPerInstrumnet.TryGetValue(symbolExchange, out var levels))
            {
                return levels;
            }

            var qp = new QueryParameters()
            {
                EndPoint = "/v1/orderbook/supported_levels",
                Method = HttpMethod.GET,
                PerformAuthentication = false
            };
            qp.Parameters.Add("markets", symbolExchange);

            var achtung = (await _upbitRequestor.Query<List<UPbitSupportedOBLevels>>(qp)).Result;

            return achtung?.FirstOrDefault();
            
        }

        /// <summary>
        /// Recent trades for one market, returned as a list of the IUPbitPublicTrade interface.
        /// </summary>
        public async Task<List<IUPbitPublicTrade>> GetTrades(string symbolExchange)
        {
            var qp = new QueryParameters()
            {
                EndPoint = "/v1/trades/ticks",
            };
            qp.Parameters.Add("market", symbolExchange); 

            var trades = (await _upbitRequestor.Query<List<UPbitTrade>>(qp)).Result;
            return trades.ToList<IUPbitPublicTrade>();
        }

        /// <summary>
        /// Walks backwards from the end of the window with the `to` cursor, up to 200 candles per
        /// page, and keeps candles whose start is at or after startDateTimeUtc. An empty or
        /// inverted window returns an empty list without any request. The walk ends on an empty
        /// page, a page reaching the start, a page with no parseable time, a cursor that does not
        /// move back, or the computed page limit.
        /// </summary>
        public async Task<List<UPbitCandle>> GetCandleHistory(string symbolExchange, UPbitCandleInterval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            if (endDateTimeUtc <= startDateTimeUtc)
            {
                return new List<UPbitCandle>();
            }

            var qp = new QueryParameters()
            {
                EndPoint = GetCandleRestEndpoint(interval),
                Method = HttpMethod.GET,
                PerformAuthentication = false
            };

            qp.Parameters.Add("market", symbolExchange);
            qp.Parameters.Add("count", _maxCandlesPerRequest);

            // DateTime.MaxValue is left unchanged because adding a second to it would throw
            // ArgumentOutOfRangeException.
            var queryToUtc = endDateTimeUtc == DateTime.MaxValue    ?   endDateTimeUtc
                                                                    :   endDateTimeUtc.AddSeconds(1); // The UPbit `to` cursor excludes an exactly matching candle start.
            // rangeExhausted marks a normal end, so the truncation warning after the loop fires
            // only when the page limit alone stopped the walk.
            var allCandles = new List<UPbitCandle>();
            var rangeExhausted = false;

            // Hard safety limit calculated from the requested window. The normal stop is the response
            // reaching startDateTimeUtc, an empty page, or a cursor that cannot move backwards.
            var maximumPageCount = GetMaximumCandleHistoryPageCount(interval, startDateTimeUtc, endDateTimeUtc);
            var page = 0;
            while (page < maximumPageCount && queryToUtc > startDateTimeUtc)
            {
                page++;
                // The cursor is written as UTC with a Z suffix. AddOrOverride replaces the
                // previous page's value on the same QueryParameters instance.
                qp.Parameters.AddOrOverride("to", queryToUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

                // A null result is treated like an empty page.
                var result = (await Requestor.Query<List<UPbitCandle>>(qp)).Result ?? new List<UPbitCandle>();

                if (result.Count == 0)
                {
                    rangeExhausted = true;
                    break;
                }

                DateTime? oldestCandleStartUtc = null;

                foreach (var candle in result)
                {
                    // Candle start times are parsed as UTC. A time that will not parse is skipped
                    // with a warning through LogWarningMessageOnce, and it does not move the
                    // cursor.
                    if (!DateTime.TryParseExact(candle.CandleDateTimeUTC, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var candleStartUtc))
                    {
                        await Logger.LogWarningMessageOnce($"Could not parse UPbit candle time '{candle.CandleDateTimeUTC}' for {symbolExchange}.");
                        continue;
                    }

                    if (oldestCandleStartUtc == null || candleStartUtc < oldestCandleStartUtc)
                    {
                        oldestCandleStartUtc = candleStartUtc;
                    }

                    // The first candle older than the start ends this page, and entries after it
                    // are not examined. Its time has already become oldestCandleStartUtc, so the
                    // check below then ends the walk as exhausted.
                    if (candleStartUtc < startDateTimeUtc)
                    {
                        break;
                    }

                    allCandles.Add(candle);
                }

                // Every examined candle failed to parse, so there is no time to move the cursor
                // to.
                if (oldestCandleStartUtc == null)
                {
                    await Logger.Warn($"UPbit candle history for {symbolExchange} and {interval} stopped because the oldest candle returned could not be parsed.");
                    break;
                }

                // The page reached or passed the start, so the window is complete.
                if (oldestCandleStartUtc <= startDateTimeUtc)
                {
                    rangeExhausted = true;
                    break;
                }

                // If the oldest start is not before the cursor, another request would return the
                // same page, so stopping here prevents an endless loop.
                if (oldestCandleStartUtc >= queryToUtc)
                {
                    await Logger.Warn($"UPbit candle history for {symbolExchange} and {interval} stopped because the pagination cursor did not move before {queryToUtc}.");
                    break;
                }

                // The next page ends at the oldest candle seen, which the exclusive cursor leaves
                // out. Example, one-minute candles from 10:00 to 14:00: the first cursor is
                // 14:00:01; a 200-candle page covers 14:00 back to 10:41, so the cursor becomes
                // 10:41; the next page covers 10:40 back to 10:00 and then an older candle, which
                // ends the walk.
                queryToUtc = oldestCandleStartUtc.Value;
            }

            // Warns only when the page limit cut the walk while older candles inside the window
            // may still remain.
            if (!rangeExhausted && page >= maximumPageCount && queryToUtc > startDateTimeUtc)
            {
                await Logger.Warn($"UPbit candle history for {symbolExchange} and {interval} reached its calculated page limit ({maximumPageCount}). The returned history may be truncated.");
            }

            return allCandles;
        }

        /// <summary>
        /// Returns the single one-minute candle the API gives for a `to` of beforeUtc, or null when
        /// none comes back. beforeUtc is formatted as it is with a Z suffix, so the caller must
        /// pass a UTC value.
        /// </summary>
        internal async Task<UPbitCandle> GetLastMinuteCandleBefore(string symbolExchange, DateTime beforeUtc)
        {
            var qp = new QueryParameters()
            {
                EndPoint = GetCandleRestEndpoint(UPbitCandleInterval.OneMinute),
                Method = HttpMethod.GET,
                PerformAuthentication = false
            };

            qp.Parameters.Add("market", symbolExchange);
            qp.Parameters.Add("count", 1);
            qp.Parameters.Add("to", beforeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

            var result = (await Requestor.Query<List<UPbitCandle>>(qp)).Result;

            return result?.FirstOrDefault();
        }

        /// <summary>
        /// Maps each interval to its REST path. Minute-based intervals up to four hours share the
        /// minutes path with the length in minutes, and any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string GetCandleRestEndpoint(UPbitCandleInterval interval)
        {

            switch (interval)
            {
                case UPbitCandleInterval.OneSecond:
                    return "/v1/candles/seconds";
                case UPbitCandleInterval.OneMinute:
                    return "/v1/candles/minutes/1";
                case UPbitCandleInterval.ThreeMinutes:
                    return "/v1/candles/minutes/3";
                case UPbitCandleInterval.FiveMinutes:
                    return "/v1/candles/minutes/5";
                case UPbitCandleInterval.TenMinutes:
                    return "/v1/candles/minutes/10";
                case UPbitCandleInterval.FifteenMinutes:
                    return "/v1/candles/minutes/15";
                case UPbitCandleInterval.ThirtyMinutes:
                    return "/v1/candles/minutes/30";
                case UPbitCandleInterval.OneHour:
                    return "/v1/candles/minutes/60";
                case UPbitCandleInterval.FourHours:
                    return "/v1/candles/minutes/240";
                case UPbitCandleInterval.OneDay:
                    return "/v1/candles/days";
                case UPbitCandleInterval.OneWeek:
                    return "/v1/candles/weeks";
                case UPbitCandleInterval.OneMonth:
                    return "/v1/candles/months";
                case UPbitCandleInterval.OneYear:
                    return "/v1/candles/years";
                default:
                    throw new ArgumentOutOfRangeException(nameof(interval), interval, "Unsupported UPbit candle interval.");
            }
        }

        /// <summary>
        /// Upper bound on pages for a window, used only as a safety stop. It takes the number of
        /// candles that fit in the span at the interval's shortest length, adds two for the edges,
        /// divides by 200, rounds up and adds one. Months count as 28 days and years as 365, so the
        /// bound leans toward more pages.
        /// </summary>
        private static int GetMaximumCandleHistoryPageCount(UPbitCandleInterval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            if (startDateTimeUtc > endDateTimeUtc)
            {
                throw new ArgumentException("Start date must be less than or equal to end date.", nameof(startDateTimeUtc));
            }

            var minimumInterval = interval switch
            {
                UPbitCandleInterval.OneSecond => TimeSpan.FromSeconds(1),
                UPbitCandleInterval.OneMinute => TimeSpan.FromMinutes(1),
                UPbitCandleInterval.ThreeMinutes => TimeSpan.FromMinutes(3),
                UPbitCandleInterval.FiveMinutes => TimeSpan.FromMinutes(5),
                UPbitCandleInterval.TenMinutes => TimeSpan.FromMinutes(10),
                UPbitCandleInterval.FifteenMinutes => TimeSpan.FromMinutes(15),
                UPbitCandleInterval.ThirtyMinutes => TimeSpan.FromMinutes(30),
                UPbitCandleInterval.OneHour => TimeSpan.FromHours(1),
                UPbitCandleInterval.FourHours => TimeSpan.FromHours(4),
                UPbitCandleInterval.OneDay => TimeSpan.FromDays(1),
                UPbitCandleInterval.OneWeek => TimeSpan.FromDays(7),
                UPbitCandleInterval.OneMonth => TimeSpan.FromDays(28),
                UPbitCandleInterval.OneYear => TimeSpan.FromDays(365),
                _ => throw new ArgumentOutOfRangeException(nameof(interval), interval, "Unsupported UPbit candle interval.")
            };

            if (minimumInterval == TimeSpan.Zero)
            {
                throw new ArgumentException("Minimum interval ticks is equal to zero. Cannot determine maximum candle history page count.", nameof(minimumInterval));
            }

            var historySpan = endDateTimeUtc - startDateTimeUtc;

            // Example, one-minute candles over ten hours: 600 candles, plus 2 gives 602, divided
            // by 200 gives 3.01, rounded up to 4, plus one gives 5 pages. The 14:00 example above
            // gives 242 / 200, rounded up to 2, plus one gives 3.
            decimal maximumNumberOfPages = (decimal)Math.Ceiling(((decimal)(Math.Ceiling((double)historySpan.Ticks / minimumInterval.Ticks) + 2) / _maxCandlesPerRequest)) + 1;

            // Counts at or above int.MaxValue are capped before the cast. Math.Max below
            // guarantees at least one page.
            if (maximumNumberOfPages >= int.MaxValue)
            {
                return int.MaxValue;
            }
            return Math.Max(1, (int)maximumNumberOfPages);
        }
        #endregion
        #endregion

        /// <summary>
        /// Passes the ticker callback set, the socket's ticker feed method and the _tickers cache
        /// to the base SubscribeToMarketDataTopic. This is the only topic given a data dictionary,
        /// and no topic here passes a REST snapshot method.
        /// </summary>
        public async Task SubscribeToTicker(SWSubscribeType subscribeType, string symbolExchange, Func<IUPbitTickerSocketMessage, Task> callBack)
        {
            await SubscribeToMarketDataTopic(
                subscriberDictionary: _tickerSubscribers,
                subscribeType: subscribeType,
                symbolExchange: symbolExchange,
                callBack: callBack,
                websocketSubscriptionMethod: _upbitBosSocket.SubscribeToTickerFeed,
                restSnapshotMethod: null,
                dataDictionary: _tickers
                );
        }

        /// <summary>
        /// Same routing for trades, but with no data dictionary, so trade messages are only
        /// forwarded to callbacks and never cached here.
        /// </summary>
        public async Task SubscribeToTrades(SWSubscribeType subscribeType, string symbolExchange, Func<IUPbitTradeSocketMessage, Task> handleTradesMessage)
        {
            await SubscribeToMarketDataTopic(
                subscriberDictionary: _tradeSubscribers,
                subscribeType: subscribeType,
                symbolExchange: symbolExchange,
                callBack: handleTradesMessage,
                websocketSubscriptionMethod: _upbitBosSocket.SubscribeToTradeFeed,
                restSnapshotMethod: null,
                dataDictionary: null
                );
        }

        /// <summary>
        /// The socket's smallest-level order-book feed pairs with _minOrderbookSubscribers. The
        /// message handler also filters these messages by level.
        /// </summary>
        public async Task SubscribeToOrderbookSmallestLevel(SWSubscribeType subscribeType, string symbolExchange, Func<IUPbitOrderbookSocketMessage, Task> handleOrderBookMessage)
        {
            await SubscribeToMarketDataTopic(
                subscriberDictionary: _minOrderbookSubscribers,
                subscribeType: subscribeType,
                symbolExchange: symbolExchange,
                callBack: handleOrderBookMessage,
                websocketSubscriptionMethod: _upbitBosSocket.SubscribeToOrderbookSmallestLevel,
                restSnapshotMethod: null,
                dataDictionary: null
                );
        }

        /// <summary>
        /// The all-levels feed pairs with _fullOrderbookSubscribers, whose callbacks get every
        /// order-book message for the market.
        /// </summary>
        public async Task SubscribeToOrderbookAllLevels(SWSubscribeType subscribeType, string symbolExchange, Func<IUPbitOrderbookSocketMessage, Task> handleOrderBookMessage)
        {
            await SubscribeToMarketDataTopic(
                subscriberDictionary: _fullOrderbookSubscribers,
                subscribeType: subscribeType,
                symbolExchange: symbolExchange,
                callBack: handleOrderBookMessage,
                websocketSubscriptionMethod: _upbitBosSocket.SubscribeToOrderbookAllLevels,
                restSnapshotMethod: null,
                dataDictionary: null
                );
        }

        /// <summary>
        /// Candles go through SubscribeToMarketCandles, keyed by the whole
        /// ExchangeCandleSubscription.
        /// </summary>
        public async Task SubscribeToCandles(SWSubscribeType subscribeType, ExchangeCandleSubscription exchangeCandleSubscription, Func<IUPbitCandleSocketMessage, Task> callBack)
        {
            await SubscribeToMarketCandles(
                subscriberDictionary: _candleSubscribers,
                subscribeType: subscribeType,
                exchangeCandleSubscription: exchangeCandleSubscription,
                callBack: callBack,
                websocketSubscriptionMethod: _upbitBosSocket.SubscribeToCandleFeed
                );
        }

        /// <summary>
        /// Dispatches every socket message by its Type. Each callback set is copied with ToList
        /// before notifying, so callbacks added or removed during notification do not change the
        /// current pass. Messages for markets without subscribers are dropped, except tickers,
        /// which are cached first.
        /// </summary>
        public async Task HandleUPbitBaseSocketMessageMessage(UPbitBaseSocketMessage baseMessage)
        {
            switch (baseMessage.Type)
            {
                case "ticker":
                    UpdateTicker(baseMessage);
                    if (_tickerSubscribers.TryGetValue(baseMessage.Code, out var tickerSubscribers))
                    {
                        await NotifyChanged(tickerSubscribers.ToList(), baseMessage);
                    }

                    break;
                case "trade":
                    if (_tradeSubscribers.TryGetValue(baseMessage.Code, out var tradeSubscribers))
                    {
                        await NotifyChanged(tradeSubscribers.ToList(), baseMessage);
                    }
                    break;
                case "orderbook":
                    if (_minOrderbookSubscribers.TryGetValue(baseMessage.Code, out var minOrderbookSubscribers))
                    {
                        // Smallest-level subscribers get a message only when its Level equals the
                        // minimum supported level for the market. With supported levels {1, 5,
                        // 10}, only a Level 1 message passes. If no levels are found, nothing is
                        // sent to them.
                        var levels = await GetSupportedLevels(baseMessage.Code);

                        if (levels != null && baseMessage.Level == levels.SupportedLevels.Min())
                            await NotifyChanged(minOrderbookSubscribers.ToList(), baseMessage);
                    }
                    // Full-book subscribers get every order-book message regardless of level,
                    // including those also sent to the smallest-level set.
                    if (_fullOrderbookSubscribers.TryGetValue(baseMessage.Code, out var fullOrderbookSubscribers))
                    {
                        await NotifyChanged(fullOrderbookSubscribers.ToList(), baseMessage);
                    }
                    break;
                default:
                    if (baseMessage.Type != null && baseMessage.Type.StartsWith("candle.", StringComparison.Ordinal))
                    {
                        // Everything after the "candle." prefix is taken as the interval, so type
                        // "candle.X" with code C is looked up as symbol C with interval X. The
                        // lookup only matches if ExchangeCandleSubscription compares equal on
                        // these two values.
                        var exchangeSpecificInterval = baseMessage.Type["candle.".Length..];
                        var candleSubscription = new ExchangeCandleSubscription()
                        {
                            SymbolExchange = baseMessage.Code,
                            ExchangeSpecificInterval = exchangeSpecificInterval
                        };

                        if (_candleSubscribers.TryGetValue(candleSubscription, out var candleSubscribers))
                        {
                            await NotifyChanged(candleSubscribers.ToList(), baseMessage);
                        }
                    }
                    else
                    {
                        // Any other type, including a null one, is reported through
                        // LogWarningMessageOnce.
                        await Logger.LogWarningMessageOnce($"{ExchangeName} received unhandled message from type: '{baseMessage.Type}' with method: '{baseMessage.Method}'");
                    }
                    break;
            }
        }

        /// <summary>
        /// The first message for a market is stored as the cached object itself, so later merges
        /// change that instance. After that, each nullable field takes the new value only when it
        /// is not null, so a partial message keeps the older values.
        /// </summary>
        private void UpdateTicker(IUPbitTickerSocketMessage newTicker)
        {
            if (!_tickers.TryGetValue(newTicker.Code, out IUPbitTickerSocketMessage oldTicker))
            {
                _tickers.TryAdd(newTicker.Code, newTicker);
                return;
            }

            oldTicker.OpeningPrice          = newTicker.OpeningPrice            ?? oldTicker.OpeningPrice;
            oldTicker.HighPrice             = newTicker.HighPrice               ?? oldTicker.HighPrice;
            oldTicker.LowPrice              = newTicker.LowPrice                ?? oldTicker.LowPrice;
            oldTicker.TradePrice            = newTicker.TradePrice              ?? oldTicker.TradePrice;
            oldTicker.PrevClosingPrice      = newTicker.PrevClosingPrice        ?? oldTicker.PrevClosingPrice;
            oldTicker.Change                = newTicker.Change                  ?? oldTicker.Change;
            oldTicker.ChangePrice           = newTicker.ChangePrice             ?? oldTicker.ChangePrice;
            oldTicker.SignedChangePrice     = newTicker.SignedChangePrice       ?? oldTicker.SignedChangePrice;
            oldTicker.ChangeRate = newTicker.ChangeRate ?? oldTicker.ChangeRate;
            oldTicker.SignedChangeRate = newTicker.SignedChangeRate ?? oldTicker.SignedChangeRate;
            oldTicker.TradeVolume           = newTicker.TradeVolume             ?? oldTicker.TradeVolume;
            oldTicker.AccTradeVolume        = newTicker.AccTradeVolume          ?? oldTicker.AccTradeVolume;
            oldTicker.AccTradeVolume24h     = newTicker.AccTradeVolume24h       ?? oldTicker.AccTradeVolume24h;
            oldTicker.AccTradePrice         = newTicker.AccTradePrice           ?? oldTicker.AccTradePrice;
            oldTicker.AccTradePrice24h      = newTicker.AccTradePrice24h        ?? oldTicker.AccTradePrice24h;
            oldTicker.TradeDateUTC          = newTicker.TradeDateUTC            ?? oldTicker.TradeDateUTC;
            oldTicker.TradeTimeUTC          = newTicker.TradeTimeUTC            ?? oldTicker.TradeTimeUTC;
            oldTicker.TradeTimestamp        = newTicker.TradeTimestamp          ?? oldTicker.TradeTimestamp;
            oldTicker.AskBid                = newTicker.AskBid                  ?? oldTicker.AskBid;
            oldTicker.AccAskVolume          = newTicker.AccAskVolume            ?? oldTicker.AccAskVolume;
            oldTicker.AccBidVolume          = newTicker.AccBidVolume            ?? oldTicker.AccBidVolume;
            oldTicker.Highest52WeekPrice    = newTicker.Highest52WeekPrice      ?? oldTicker.Highest52WeekPrice;
            oldTicker.Highest52WeekDate     = newTicker.Highest52WeekDate       ?? oldTicker.Highest52WeekDate;
            oldTicker.Lowest52WeekPrice     = newTicker.Lowest52WeekPrice       ?? oldTicker.Lowest52WeekPrice;
            oldTicker.Lowest52WeekDate      = newTicker.Lowest52WeekDate        ?? oldTicker.Lowest52WeekDate;
            oldTicker.MarketState           = newTicker.MarketState             ?? oldTicker.MarketState;
            // IsTradingSuspended, Timestamp and StreamType are copied without a null fallback, so
            // every message overwrites them.
            oldTicker.IsTradingSuspended    = newTicker.IsTradingSuspended;
            oldTicker.DelistingDate = newTicker.DelistingDate ?? oldTicker.DelistingDate;
            oldTicker.MarketWarning = newTicker.MarketWarning ?? oldTicker.MarketWarning;
            oldTicker.Timestamp             = newTicker.Timestamp;
            oldTicker.StreamType            = newTicker.StreamType;
        }

        /// <summary>
        /// The timer is disposed and set to null, which makes a tick still running skip re-arming
        /// through its null-conditional call. The stability handler is detached before the socket
        /// is disposed, and the socket field is then cleared.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _publicDataUpdateTimer?.Dispose();
            _publicDataUpdateTimer = null;

            _candleSubscribers?.Clear();
            _tickerSubscribers?.Clear();
            _tradeSubscribers?.Clear();
            _minOrderbookSubscribers?.Clear();
            _fullOrderbookSubscribers?.Clear();

            if (_upbitBosSocket != null)
            {
                _upbitBosSocket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                _upbitBosSocket.Dispose();
            }
            _upbitBosSocket = null;
        }
    }
}
