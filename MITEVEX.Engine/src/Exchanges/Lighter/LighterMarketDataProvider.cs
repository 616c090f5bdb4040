/*
 * Supplies market data for the Lighter exchange. It loads the market list and asset details over
 * REST at startup and again on a one-minute timer, and keeps lookup tables from symbol exchange to
 * market and from market index to symbol exchange. It also answers REST queries for candles, order
 * books, recent trades and funding history. Live data comes over one websocket:
 * ProcessWebSocketMessage routes each frame by channel to a handler that caches the newest value
 * where one is kept and notifies registered callbacks. Init must finish before any Subscribe call,
 * since subscriptions resolve symbols through the market tables filled there.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    public class LighterMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Built from the constructor's requestor; GetLighterMarkets is its only query here.
        /// </summary>
        private LighterExplorerHttpRequestor _exporerRequestor;
		/// <summary>
		/// Shares the key and sync context of the explorer requestor and serves every other REST
		/// query in this class.
		/// </summary>
		private LighterMainnetHttpRequestor _mainNetRequestor;

		/// <summary>
		/// Casts the shared sync context on each access, so it throws InvalidCastException if that
		/// context is not a LighterSyncContext.
		/// </summary>
		private LighterSyncContext _syncContext => (LighterSyncContext)Requestor.SyncContext;

		private LighterMarketDataWebSocket _lighterBosSocket;
		/// <summary>
		/// One-shot timer that each tick re-arms in its finally block, so two ticks never run at
		/// once.
		/// </summary>
		private Timer? _publicDataUpdateTimer;
		/// <summary>
		/// Callbacks here receive the whole batch of perp stats from one frame, including markets
		/// missing from LighterMarketIdToSymbolExchange.
		/// </summary>
		private ConcurrentHashSet<Func<List<LighterPerpMarketStat>, Task>> _allPerpMarketStatsSubscribers = new();
		/// <summary>
		/// Per-symbol callbacks, keyed by symbol exchange; the trade, BBO and order book maps below
		/// are keyed by market index text instead.
		/// </summary>
		private SWConcDictionary<string, ConcurrentHashSet<Func<LighterPerpMarketStat, Task>>> _perpMarketStatsSubscribersBySymbolExchange = new();
		/// <summary>
		/// Newest perp stat per symbol exchange; LookupLighterPerpMarketStat reads it to give a new
		/// subscriber its first value.
		/// </summary>
		private SWConcDictionary<string, LighterPerpMarketStat> _perpMarketStats = new();

		private ConcurrentHashSet<Func<List<LighterSpotMarketStat>, Task>> _allSpotMarketStatsSubscribers = new();
		private SWConcDictionary<string, ConcurrentHashSet<Func<LighterSpotMarketStat, Task>>> _spotMarketStatsSubscribersBySymbolExchange = new();
		private SWConcDictionary<string, LighterSpotMarketStat> _spotMarketStats = new();

		/// <summary>
		/// Keyed by the market index as text, the same value that arrives as channel parameter 1 in
		/// ProcessWebSocketMessage.
		/// </summary>
		private SWConcDictionary<string, ConcurrentHashSet<Func<List<LighterTrade>, Task>>> _tradeSubscribers = new();
		private SWConcDictionary<string, ConcurrentHashSet<Func<LighterBBO, Task>>> _bboSubscribers = new();
		/// <summary>
		/// Newest accepted BBO per market index text; ProcessBBO compares nonces against it to drop
		/// stale ticks.
		/// </summary>
		private SWConcDictionary<string, LighterBBO> _latestBBOs = new();

		private SWConcDictionary<string, ConcurrentHashSet<Func<LighterOrderBookMessage, Task>>> _orderBookSubscribers = new();

		private SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<LighterWebSocketCandleMessage, Task>>> _candleSubscribers = new();

		/// <summary>
		/// Rebuilt together with LighterMarketIdToSymbolExchange from one market list on each
		/// refresh.
		/// </summary>
		internal SWConcDictionary<string, LighterMarket> LighterMarketsBySymbol = new();
		internal SWConcDictionary<long, string> LighterMarketIdToSymbolExchange = new();

		/// <summary>
		/// Entries are only added or overwritten by UpdateAssets, never removed.
		/// </summary>
		internal SWConcDictionary<string, LighterAssetDetail> LighterAssets = new();
		internal SWConcDictionary<int, string> LighterAssetIdToAssetString = new();

		public LighterMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
            // Throws InvalidCastException unless the requestor passed in is a
            // LighterExplorerHttpRequestor.
            _exporerRequestor = (LighterExplorerHttpRequestor) requestor;
			_mainNetRequestor = new LighterMainnetHttpRequestor(Requestor.Key, Requestor.SyncContext, requestor.RestLogger, _exchangeServicePackage);
		}

		public override async Task Init()
        {
			await _exporerRequestor.Init();
			await _mainNetRequestor.Init();
			// Registers the rate-limit models before the first REST calls below are made.
			SetupPublicRateLimitModel();


			// Markets must be loaded before the websocket work and before any subscription, since
			// those resolve symbols through the market tables.
			await UpdateExchangeCurrenciesAndSymbols();
			await UpdateAssets();


			_publicDataUpdateTimer = new Timer(_publicDataUpdateTimer_Tick);
            // First refresh fires after 60000 ms; a period of -1 disables repeats, and each tick
            // re-arms the timer itself.
            _publicDataUpdateTimer.Change(1000 * 60, -1);

			_lighterBosSocket = new LighterMarketDataWebSocket(ProcessWebSocketMessage, Requestor.Key, Logger, _exchangeServicePackage, _sWFunnel);
			await _lighterBosSocket.Connect();
			_lighterBosSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;

			// This all-market stats stream feeds both stats caches, which is why the per-symbol
			// stats subscriptions pass no socket subscribe function.
			await _lighterBosSocket.SubscribeToAllMarketStatsForCurrencyConverterPrices();
		}

		private void SetupPublicRateLimitModel()
		{
			// Explorer requests share one global bucket with the values 90 and 90 over a 60000 ms
			// window; the mainnet requestor gets its own bucket with 60 and 60 below.
			Requestor.SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.Global, "", Requestor.HttpRequestorId, "ExplorerTopic", 90, 90, 1000 * 60, _syncContext.DefaultPercentageQueueLengthToNotify);
			Requestor.SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.Global, "", _mainNetRequestor.HttpRequestorId, "MainNetStandardTopic", 60, 60, 1000 * 60, _syncContext.DefaultPercentageQueueLengthToNotify);
		}

		/// <summary>
		/// async void means any exception that escapes is not observed by a caller, so the whole
		/// body is wrapped and the re-arm sits in finally.
		/// </summary>
		private async void _publicDataUpdateTimer_Tick(object? state)
		{
			try
			{
				// The early return still passes through finally, so the timer keeps checking each
				// minute while offline.
				if (_exchangeServicePackage.OnlineMonitor.OnlineAtLastCheck == false) return;//avoid rate limit instantly back to back to back while offline

				await UpdateExchangeCurrenciesAndSymbols();
				await UpdateAssets();
			}
			catch (Exception ex)
			{
				// A failure while logging is swallowed so that control still reaches the re-arm in
				// finally.
				try
				{
					await Logger.Error(ex, nameof(_publicDataUpdateTimer_Tick));
				}
				catch
				{

				}
			}
			finally
			{
				// Dispose sets the field to null first, so a tick that finishes after disposal
				// does not re-arm the timer.
				_publicDataUpdateTimer?.Change(1000 * 60, -1);
			}
		}

		private async Task UpdateExchangeCurrenciesAndSymbols()
		{
			var lighterSymbols = await GetLighterMarkets();
			// Sorted by Symbol before both lookup tables are built from the same list, so every
			// market index in the second table maps to a key in the first.
			lighterSymbols = lighterSymbols.OrderBy(x => x.Symbol).ToList();

			LighterMarketsBySymbol.UpdateToOnly(new SWConcDictionary<string, LighterMarket>(lighterSymbols.Select(x => new KeyValuePair<string, LighterMarket>(x.GetSymbolExchange(), x))));
			LighterMarketIdToSymbolExchange.UpdateToOnly(new SWConcDictionary<long, string>(lighterSymbols.Select(x => new KeyValuePair<long, string>(x.MarketIndex, x.GetSymbolExchange()))));

			// Raised only after both tables are replaced, so listeners see a market list and index
			// map that agree.
			InvokeExchangeCurrenciesUpdated();
			InvokeExchangeInstrumentsUpdated();
		}

		private async Task UpdateAssets()
		{
			var lighterAssets = await GetLighterAssetDetails();

			foreach (var asset in lighterAssets.AssetDetails)
			{
				// When two assets share an id or symbol, the later entry in the response wins.
				LighterAssetIdToAssetString[asset.AssetId] = asset.Symbol;

				LighterAssets[asset.Symbol] = asset;
			}
		}

		internal async Task<LighterMainetStatus> GetMainNetStatus()
		{
			var query = new QueryParameters();
			query.EndPoint = " ";
			query.Method = HttpMethod.GET;

			var response = await _mainNetRequestor.Query<LighterMainetStatus>(query);

			return response.Result;
		}

		/// <summary>
		/// The only query sent through the explorer requestor; every other query in this class uses
		/// the mainnet requestor.
		/// </summary>
		internal async Task<List<LighterMarket>> GetLighterMarkets()
		{
			var query = new QueryParameters();
			query.EndPoint = "api/markets";
			query.Method = HttpMethod.GET;

			var response = await _exporerRequestor.Query<List<LighterMarket>>(query);

			return response.Result;
		}

		internal async Task<LighterAssetDetails> GetLighterAssetDetails()
		{
			var query = new QueryParameters();
			query.EndPoint = "/api/v1/assetDetails";
			query.Method = HttpMethod.GET;

			var response = await _mainNetRequestor.Query<LighterAssetDetails>(query);

			return response.Result;
		}

		/// <summary>
		/// Also used to give a new trade subscriber its first value; long.Parse throws
		/// FormatException when marketIndex is not numeric text.
		/// </summary>
		internal async Task<List<LighterTrade>> GetLastTrade(string marketIndex)
		{			
			var query = new QueryParameters();
			query.EndPoint = "/api/v1/recentTrades";
			query.Parameters.Add("market_id", long.Parse(marketIndex));
			query.Parameters.Add("limit", 1);
			query.Method = HttpMethod.GET;

			var response = await _mainNetRequestor.Query<LighterRestTrades>(query);

			return response.Result.Trades;
		}

		/// <summary>
		/// Passes no market id, so the request asks for the details of every market.
		/// </summary>
		internal async Task<LighterOrderBookDetails> GetAllOrderBookDetails()
		{
			return await GetOrderBookDetails();
		}

		/// <summary>
		/// Pages backward from endTimestamp. Example: start 1000, end 5000, first page of 500
		/// candles whose oldest is 3000; the next request ends at 3000, and the candle at 3000 that
		/// comes back again is merged by timestamp. The loop stops on an empty page, a page shorter
		/// than 500, a page that reaches start, a page that does not move the end back, or after
		/// 200 pages.
		/// </summary>
		internal async Task<List<LighterRestCandle>> GetCandles(long marketId, long startTimestamp, long endTimestamp, string resolution)
		{
			var query = new QueryParameters();
			query.EndPoint = "api/v1/candles";
			query.Parameters.Add("market_id", marketId);
			query.Parameters.Add("resolution", resolution);
			query.Parameters.Add("start_timestamp", startTimestamp);
			query.Parameters.Add("end_timestamp", endTimestamp);
			// The 500 requested here is the full-page size that the reachedStart check below
			// compares against.
			query.Parameters.Add("count_back", 500);
			query.Parameters.Add("set_timestamp_to_end", false);
			query.Method = HttpMethod.GET;

			// Keyed by timestamp so candles repeated across overlapping pages are kept once.
			var lighterCandlesByTimestamp = new Dictionary<long, LighterRestCandle>();
			var queryEndTimestamp = endTimestamp;
			var page = 0;
			const int loopGuard = 200;

			while (page < loopGuard && queryEndTimestamp >= startTimestamp)
			{
				page++;
				query.Parameters.AddOrOverride("end_timestamp", queryEndTimestamp);

				var response = await _mainNetRequestor.Query<LighterRestCandles>(query);
				var candles = response.Result.Candles;
				if (candles.Count == 0)
				{
					break;
				}

				foreach (var candle in candles)
				{
					// Pages can hold candles outside the asked range, so only those inside start
					// and end are kept.
					if (candle.Timestamp >= startTimestamp && candle.Timestamp <= endTimestamp)
					{
						lighterCandlesByTimestamp[candle.Timestamp] = candle;
					}
				}

				var oldestTimestampInPage = candles.Min(x => x.Timestamp);
				// A page with fewer than 500 candles is taken to mean there is no older data left.
				var reachedStart = candles.Count < 500 || oldestTimestampInPage <= startTimestamp;
				if (reachedStart)
				{
					break;
				}

				var nextQueryEnd = oldestTimestampInPage;
				// Stops when the next end would not be earlier than the current one, so the same
				// page is not fetched again and again.
				if (nextQueryEnd >= queryEndTimestamp)
				{
					break;
				}

				queryEndTimestamp = nextQueryEnd;
			}

			// Warns only when the page limit stopped the loop while part of the range was still
			// unread.
			if (page >= loopGuard && queryEndTimestamp >= startTimestamp)
			{
				await Logger.Warn($"[LighterCandlesHistory] interval={resolution} marketId={marketId} reached loop guard ({loopGuard}) before exhausting range.");
			}

			// Returned in ascending timestamp order, whatever order the pages arrived in.
			return lighterCandlesByTimestamp
				.OrderBy(x => x.Key)
				.Select(x => x.Value)
				.ToList();
		}

		internal async Task<LighterOrderBookDetails> GetOrderBookDetails(long? marketId = null)
		{
			var query = new QueryParameters();
			query.EndPoint = "/api/v1/orderBookDetails";
			if (marketId.HasValue)
			{
				query.Parameters.Add("market_id", marketId);
			}
			query.Parameters.Add("filter", "all");
			query.Method = HttpMethod.GET;

			var response = await _mainNetRequestor.Query<LighterOrderBookDetails>(query);

			return response.Result;
		}

		/// <summary>
		/// Returns null when the symbol is unknown or the response holds neither exactly one perp
		/// detail nor exactly one spot detail; perp is checked first.
		/// </summary>
		internal async Task<LighterOrderbookDetail?> GetOrderbookDetailFromSymbolExchange(string symbolExchange)
		{
			if (LighterMarketsBySymbol.TryGetValue(symbolExchange, out var lighterMarket) == false) return null;

			var lom = await GetOrderBookDetails(lighterMarket.MarketIndex);

			if (lom.PerpOrderBookDetails.Count == 1)
				return lom.PerpOrderBookDetails.First();

			if (lom.SpotOrderBookDetails.Count == 1)
				return lom.SpotOrderBookDetails.First();

			return null;
		}

		/// <summary>
		/// Returns null for an unknown symbol; a limit of 1 gives only the top order on each side.
		/// </summary>
		internal async Task<LighterRestOrderBookResponse> GetBBOViaRest(string symbolExhange)
		{
			if (LighterMarketsBySymbol.TryGetValue(symbolExhange, out var lm))
			{
				return await GetRestOrderbook(lm.MarketIndex, 1);
			}
			return null;
		}

		internal async Task<LighterRestOrderBookResponse> GetRestOrderbook(long marketId, int numResults)
		{
			var query = new QueryParameters();
			query.EndPoint = "/api/v1/orderBookOrders";
			query.Parameters.Add("market_id", marketId);
			query.Parameters.Add("limit", numResults);
			query.Method = HttpMethod.GET;

			var response = await _mainNetRequestor.Query<LighterRestOrderBookResponse>(query);

			return response.Result;
		}

		/// <summary>
		/// Pages backward: after each page the end moves to one below the timestamp of the page's
		/// first entry. Example: start 100, end 500, first entry 300 sets the next end to 299; a
		/// later page whose first entry is 100 ends the loop because 100 &lt;= 100. Entries keep
		/// page order and are not sorted, and an empty or null page also ends the loop.
		/// </summary>
		internal async Task<List<LighterHistoricalFundingRate>> GetHistoricalFundingRates(long marketIndex, long startTimeStamp, long endTimeStamp)
		{
			var historicalFundingRates = new List<LighterHistoricalFundingRate>();
			var query = new QueryParameters();
			query.EndPoint = "/api/v1/fundings";
			query.Parameters.Add("market_id", marketIndex);
			query.Parameters.Add("resolution", "1h");
			query.Parameters.Add("start_timestamp", startTimeStamp);
			query.Parameters.Add("end_timestamp", endTimeStamp);
			query.Parameters.Add("count_back", 1000);
			query.Method = HttpMethod.GET;

			while (true)
			{
				var response = await _mainNetRequestor.Query<LighterHistoricalFundingResponse>(query);
				if (response.Result.Fundings == null || response.Result.Fundings.Count == 0)
				{
					break;
				}

				historicalFundingRates.AddRange(response.Result.Fundings);

				endTimeStamp = response.Result.Fundings.First().Timestamp;
				query.Parameters.AddOrOverride("end_timestamp", endTimeStamp - 1);

				if (endTimeStamp <= startTimeStamp) break;
			}

			return historicalFundingRates;
		}

		/// <summary>
		/// Keeps callbacks in a set, so adding the same delegate twice stores it once; there is
		/// nothing to await.
		/// </summary>
		internal Task SubscribeToAllLighterPerpMarketStats(SWSubscribeType subscribeType, Func<List<LighterPerpMarketStat>, Task> callback)
		{
			if (subscribeType == SWSubscribeType.Subscribe)
			{
				_allPerpMarketStatsSubscribers.Add(callback);
			}
			else
			{
				_allPerpMarketStatsSubscribers.TryRemove(callback);
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Ensures a subscriber set exists for the symbol before handing the map to the base
		/// method; the first value comes from the cache, and the lookup throws when no stat is
		/// cached for that symbol yet.
		/// </summary>
		internal async Task SubscribeToLighterPerpMarketStats(SWSubscribeType subscribeType, string symbolExchange, Func<LighterPerpMarketStat, Task> callback)
		{
			_perpMarketStatsSubscribersBySymbolExchange.TryGetValue(symbolExchange, out var subs);

			if (subs == null)
			{
				subs = new ConcurrentHashSet<Func<LighterPerpMarketStat, Task>>();
				// If another caller adds a set first, TryAdd leaves that set in place.
				_perpMarketStatsSubscribersBySymbolExchange.TryAdd(symbolExchange, subs);
			}

			await SubscribeToMarketDataTopic<LighterPerpMarketStat>(_perpMarketStatsSubscribersBySymbolExchange, subscribeType, symbolExchange, callback, null,
				LookupLighterPerpMarketStat, _perpMarketStats);
		}

		internal Task SubscribeToAllLighterSpotMarketStats(SWSubscribeType subscribeType, Func<List<LighterSpotMarketStat>, Task> callback)
		{
			if (subscribeType == SWSubscribeType.Subscribe)
			{
				_allSpotMarketStatsSubscribers.Add(callback);
			}
			else
			{
				_allSpotMarketStatsSubscribers.TryRemove(callback);
			}
			return Task.CompletedTask;
		}

		internal async Task SubscribeToLighterSpotMarketStats(SWSubscribeType subscribeType, string symbolExchange, Func<LighterSpotMarketStat, Task> callback)
		{
			_spotMarketStatsSubscribersBySymbolExchange.TryGetValue(symbolExchange, out var subs);

			if (subs == null)
			{
				subs = new ConcurrentHashSet<Func<LighterSpotMarketStat, Task>>();
				_spotMarketStatsSubscribersBySymbolExchange.TryAdd(symbolExchange, subs);
			}

			await SubscribeToMarketDataTopic<LighterSpotMarketStat>(_spotMarketStatsSubscribersBySymbolExchange, subscribeType, symbolExchange, callback, null,
				LookupLighterSpotMarketStat, _spotMarketStats);
		}


		/// <summary>
		/// Symbols missing from LighterMarketsBySymbol are ignored silently; the first value is the
		/// latest trade fetched over REST.
		/// </summary>
		internal async Task SubscribeToTrades(SWSubscribeType subscribeType, string symbolExchange, Func<List<LighterTrade>, Task> callBack)
		{
			if (LighterMarketsBySymbol.TryGetValue(symbolExchange, out var lm))
			{
				await SubscribeToMarketDataTopic(_tradeSubscribers, subscribeType, lm.MarketIndex.ToString(), callBack, _lighterBosSocket.SubscribeToTrades, GetLastTrade, null);
			}
		}

		internal async Task SubscribeToBBO(SWSubscribeType subscribeType, string symbolExchange, Func<LighterBBO, Task> callBack)
		{
			if (LighterMarketsBySymbol.TryGetValue(symbolExchange, out var lm))
			{
				// CreateBBO supplies a REST snapshot as the first value, and _latestBBOs is handed
				// over as the cache for this topic.
				await SubscribeToMarketDataTopic(_bboSubscribers, subscribeType, lm.MarketIndex.ToString(), callBack, _lighterBosSocket.SubscribeToTicker, CreateBBO, _latestBBOs);
			}
		}

		internal async Task SubscribeToOrderBook(SWSubscribeType subscribeType, string symbolExchange, Func<LighterOrderBookMessage, Task> callBack)
		{
			if (LighterMarketsBySymbol.TryGetValue(symbolExchange, out var lm))
			{
				// Order book subscribers get no first snapshot and no cache here; they receive
				// only websocket frames.
				await SubscribeToMarketDataTopic(_orderBookSubscribers, subscribeType, lm.MarketIndex.ToString(), callBack, _lighterBosSocket.SubscribeToOrderbook, null, null);
			}
		}

		/// <summary>
		/// Accepts either a symbol exchange or market index text, then overwrites the caller's
		/// SymbolExchange with the market index so the key matches the one ProcessCandleMessage
		/// builds.
		/// </summary>
		internal async Task SubscribeToCandles(SWSubscribeType subscribeType, ExchangeCandleSubscription exchangeCandleSubscription, Func<LighterWebSocketCandleMessage, Task> callBack)
		{
			if (LighterMarketsBySymbol.TryGetValue(exchangeCandleSubscription.SymbolExchange, out var lm)
				|| (long.TryParse(exchangeCandleSubscription.SymbolExchange, out var existingMarketIndex)
					&& LighterMarketIdToSymbolExchange.TryGetValue(existingMarketIndex, out var existingSymbolExchange)
					&& LighterMarketsBySymbol.TryGetValue(existingSymbolExchange, out lm)))
			{
				exchangeCandleSubscription.SymbolExchange = lm.MarketIndex.ToString();

				await this.SubscribeToMarketCandles(_candleSubscribers, subscribeType, exchangeCandleSubscription, callBack, _lighterBosSocket.SubscribeToCandles, null);
			}
		}

		/// <summary>
		/// pureChannel picks the handler, message is the raw JSON, and lwb supplies the split
		/// channel and its parameters, where index 1 carries the market id.
		/// </summary>
		async Task ProcessWebSocketMessage(string pureChannel, string message, LighterWebSocketMessageBase lwb)
		{
			switch (pureChannel)
			{
				case "market_stats":
					var lighterPerpMarketStats = SWSerializer.Deserialize<LighterPerpMarketStats>(message);
					if (lighterPerpMarketStats == null)
					{
						// Logged once, so a repeating bad frame does not flood the log.
						await Logger.LogWarningMessageOnce("LighterBosSocket deserialized a Perp Market Stats message to null. Please ask a developer to follow up on this: " + message, null);
						return;
					}

					await ProcessPerpMarketStats(lighterPerpMarketStats);
					break;

				case "spot_market_stats":
					var lighterSpotMarketStats = SWSerializer.Deserialize<LighterSpotMarketStats>(message);
					if (lighterSpotMarketStats == null)
					{
						await Logger.LogWarningMessageOnce("LighterBosSocket deserialized a Spot Market Stats message to null. Please ask a developer to follow up on this: " + message, null);
						return;
					}

					await ProcessSpotMarketStats(lighterSpotMarketStats);
					break;

				case "trade":
					var lighterTrades = SWSerializer.Deserialize<LighterWebSocketTrades>(message);
					if (lighterTrades == null)
					{
						await Logger.LogWarningMessageOnce("LighterBosSocket deserialized a Trades message to null. Please ask a developer to follow up on this: " + message, null);
						return;
					}

					// Carries the split channel onto the payload for subscribers.
					lighterTrades.SplitChannel = lwb.SplitChannel;
					await ProcessTrades(lighterTrades, lwb.TryGetParameterAtIndex(1));
					break;

				case "ticker":
					var lbbo = SWSerializer.Deserialize<LighterBBO>(message);
					if (lbbo == null)
					{
						await Logger.LogWarningMessageOnce("LighterBosSocket deserialized a BBO message to null. Please ask a developer to follow up on this: " + message, null);
						return;
					}

					lbbo.SplitChannel = lwb.SplitChannel;
					var marketId = lwb.TryGetParameterAtIndex(1);
					// The BBO needs a numeric market id for its MarketId field, while the text
					// form is still the key for its subscribers and cache.
					if (long.TryParse(marketId, out var marketIdLong) == false)
					{
						await Logger.LogWarningMessageOnce($"Failed to process BBO on Exchange: {ExchangeName} due to invalid market id: {marketId}.", null);
						return;
					}
					lbbo.MarketId = marketIdLong;

					await ProcessBBO(lbbo, marketId);
					break;

				case "order_book":
					var lighterOrderBookMessage = SWSerializer.Deserialize<LighterOrderBookMessage>(message);
					if (lighterOrderBookMessage == null)
					{
						await Logger.LogWarningMessageOnce("LighterBosSocket deserialized an OrderBook message to null. Please ask a developer to follow up on this: " + message, null);
						return;
					}

					lighterOrderBookMessage.SplitChannel = lwb.SplitChannel;
					await ProcessOrderBookMessage(lighterOrderBookMessage, lwb.TryGetParameterAtIndex(1));
					break;

				case "candle":
					var candleMessage = SWSerializer.Deserialize<LighterWebSocketCandleMessage>(message);
					if (candleMessage == null || candleMessage.Candles == null || candleMessage.Candles.Count == 0)
					{
						// Drop malformed/empty frames so downstream logic only receives actionable payloads.
						return;
					}
					candleMessage.SplitChannel = lwb.SplitChannel;
					await ProcessCandleMessage(candleMessage);
					break;

				default:
					// Unknown channels are logged once and otherwise ignored.
					await Logger.LogWarningMessageOnce("Lighter MarketDataProvider does not know how to process a websocket message from channel " + pureChannel + " yet. Please log a request for a developer to fix this.", null);
					break;
			}
		}

		/// <summary>
		/// Every stat joins the batch for all-market subscribers, but only markets found in
		/// LighterMarketIdToSymbolExchange are cached and sent to per-symbol callbacks, one awaited
		/// notification per stat before the single batch call.
		/// </summary>
		private async Task ProcessPerpMarketStats(LighterPerpMarketStats lighterPerpMarketStats)
		{
			var perpMarketStatsToNotify = new List<LighterPerpMarketStat>();
			foreach (var perpMarketStat in lighterPerpMarketStats.PerpMarketStats.Values)
			{
				perpMarketStatsToNotify.Add(perpMarketStat);

				if (LighterMarketIdToSymbolExchange.TryGetValue(perpMarketStat.MarketId, out var symbolExchange))
				{
					_perpMarketStats[symbolExchange] = perpMarketStat;
					if (_perpMarketStatsSubscribersBySymbolExchange.TryGetValue(symbolExchange, out var subscribers))
					{
						await NotifyChanged(subscribers.ToList(), perpMarketStat);
					}
				}
			}

			await NotifyChanges(_allPerpMarketStatsSubscribers.ToList(), perpMarketStatsToNotify);
		}

		/// <summary>
		/// Follows the same steps as ProcessPerpMarketStats, using the spot caches and subscribers.
		/// </summary>
		private async Task ProcessSpotMarketStats(LighterSpotMarketStats lighterSpotMarketStats)
		{
			var spotMarketStatsToNotify = new List<LighterSpotMarketStat>();
			foreach (var spotMarketStat in lighterSpotMarketStats.SpotMarketStats.Values)
			{
				spotMarketStatsToNotify.Add(spotMarketStat);

				if (LighterMarketIdToSymbolExchange.TryGetValue(spotMarketStat.MarketId, out var symbolExchange))
				{
					_spotMarketStats[symbolExchange] = spotMarketStat;
					if (_spotMarketStatsSubscribersBySymbolExchange.TryGetValue(symbolExchange, out var subscribers))
					{
						await NotifyChanged(subscribers.ToList(), spotMarketStat);
					}
				}
			}

			await NotifyChanges(_allSpotMarketStatsSubscribers.ToList(), spotMarketStatsToNotify);
		}

		private async Task ProcessTrades(LighterWebSocketTrades lighterWebSocketTrades, string marketId)
		{
			if (_tradeSubscribers.TryGetValue(marketId, out var subscribers))
			{
				await NotifyChanged(subscribers.ToList(), lighterWebSocketTrades.Trades);
			}
		}

		private async Task ProcessBBO(LighterBBO lbbo, string marketId)
		{
			// Accepts a tick only if its nonce is higher than the cached one. Example: cached 10,
			// arriving 10 is dropped without notifying, arriving 11 is stored and sent.
			if (_latestBBOs.TryGetValue(marketId, out var previousLBBO))
			{
				if (lbbo.Nonce > previousLBBO.Nonce)
				{
					_latestBBOs[marketId] = lbbo;
				}
				else
				{
					return;
				}
			}
			else
			{
				// The first tick for a market is stored without a nonce check.
				_latestBBOs.TryAdd(marketId, lbbo);
			}

			if (_bboSubscribers.TryGetValue(marketId, out var subscribers))
			{
				await NotifyChanged(subscribers.ToList(), lbbo);
			}
		}

		private async Task ProcessOrderBookMessage(LighterOrderBookMessage lighterOrderBookMessage, string marketId)
		{
			if (_orderBookSubscribers.TryGetValue(marketId, out var subscribers))
			{
				await NotifyChanged(subscribers.ToList(), lighterOrderBookMessage);
			}
		}

		private async Task ProcessCandleMessage(LighterWebSocketCandleMessage candleMessage)
		{
			// The subscription is rebuilt from the message's own parameters to find the callbacks
			// registered under that pair and interval.
			var (pairExchange, intervalText) = candleMessage.TryGetCandleParameters();
			var exchangeCandleSubscription = new ExchangeCandleSubscription
			{
				ExchangeSpecificInterval = intervalText,
				SymbolExchange = pairExchange
			};

			if (_candleSubscribers.TryGetValue(exchangeCandleSubscription, out var subscribers))
			{
				await NotifyChanged(subscribers.ToList(), candleMessage);
			}
		}

		/// <summary>
		/// Serves as the first-value source for perp subscriptions and throws when nothing has been
		/// cached for the symbol.
		/// </summary>
		private Task<LighterPerpMarketStat> LookupLighterPerpMarketStat(string symbolExchange)
		{
			if (_perpMarketStats.TryGetValue(symbolExchange, out var lighterPerpMarketStat))
			{
				return Task.FromResult(lighterPerpMarketStat);
			}
			throw new Exception("Failed to lookup LighterPerpMarketStat for SymbolExchange: " + symbolExchange);
		}

		/// <summary>
		/// Works like LookupLighterPerpMarketStat, reading the spot cache.
		/// </summary>
		private Task<LighterSpotMarketStat> LookupLighterSpotMarketStat(string symbolExchange)
		{
			if (_spotMarketStats.TryGetValue(symbolExchange, out var lighterSpotMarketStat))
			{
				return Task.FromResult(lighterSpotMarketStat);
			}
			throw new Exception("Failed to lookup LighterSpotMarketStat for SymbolExchange: " + symbolExchange);
		}

		/// <summary>
		/// Builds a BBO snapshot from the top of the REST order book. Nonce -1 lets any later
		/// websocket tick with a nonce of 0 or more replace it in ProcessBBO. An empty side leaves
		/// that side's price and size null, and an unknown market id throws, though only after the
		/// REST call.
		/// </summary>
		private async Task<LighterBBO> CreateBBO(string marketIndex)
		{
			var marketId = long.Parse(marketIndex);
			var orderBookDetail = await GetRestOrderbook(marketId, 1);

			if (LighterMarketIdToSymbolExchange.ContainsKey(marketId) == false) throw new Exception("Failed to get BBO snapshot with rest on Exchange: " + this.ExchangeName.ToString() + " for market index: " + marketIndex);

			return new LighterBBO
			{
				Nonce = -1,
				MarketId = marketId,
				Ticker = new LighterTicker
				{
					Bid = new LighterTickerOrder
					{
						Price = orderBookDetail.Bids.FirstOrDefault()?.Price,
						Size = orderBookDetail.Bids.FirstOrDefault()?.RemainingBaseAmount
					},
					Ask = new LighterTickerOrder
					{
						Price = orderBookDetail.Asks.FirstOrDefault()?.Price,
						Size = orderBookDetail.Asks.FirstOrDefault()?.RemainingBaseAmount
					}
				}
			};
		}

		/// <summary>
		/// Disposes and clears the timer first so a running tick cannot re-arm it, then detaches
		/// the stability handler before disposing the socket.
		/// </summary>
		public override void Dispose()
		{
			_publicDataUpdateTimer?.Dispose();
			_publicDataUpdateTimer = null;

			if (_lighterBosSocket != null)
			{
				_lighterBosSocket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
				_lighterBosSocket.Dispose();
			}
			base.Dispose();
        }
    }
}
