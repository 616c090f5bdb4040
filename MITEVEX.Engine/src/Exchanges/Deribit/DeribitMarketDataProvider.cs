/*
 * Keeps exchange market data for one requestor: reference data (currencies, index names,
 * instruments) is fetched over REST when Init runs and every five minutes after that, and one-off
 * REST queries serve tickers, trades, index prices, book summaries, funding history and candles.
 * Live data comes over a single socket whose raw messages all pass through HandleMessage.
 * HandleMessage picks a typed handler from the channel prefix, and that handler calls the
 * callbacks registered for the item's key. Init must complete before any Subscribe or Refresh
 * call, because those calls use the socket that Init creates.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Deribit {
    /// <summary>
    /// The primary constructor passes all four dependencies unchanged to the base class, and the
    /// members below reach them through the base, for example as Requestor, Logger and
    /// _exchangeServicePackage.
    /// </summary>
    public class DeribitMarketDataProvider(
        IEngineHttpRequestorBase requestor,
        IEngineExchangeServicePackage exchangeServicePackage,
        IEngineSubWay subWay,
        ISWFunnel sWFunnel
        ) : MarketDataProviderBase(requestor, exchangeServicePackage, subWay, sWFunnel) {
		
		/// <summary>
		/// Created in Init and removed in Dispose; it stays null until Init reaches the timer
		/// setup.
		/// </summary>
		private System.Timers.Timer? _publicDataUpdateTimer;
		/// <summary>
		/// Null until Init runs, so the subscribe, refresh and message-handling methods depend on
		/// Init having run first.
		/// </summary>
		private PublicDeribitBosSocket? _deribitBosSocket = null;
		
		public SWConcDictionary<string, Deribit_Currencies> Currencies { get; }= [];
		public ConcurrentHashSet<string> Indices { get; }= [];
		public SWConcDictionary<string, Deribit_Instrument> Instruments { get; } = [];
		
		/// <summary>
		/// Each map below goes from a key to the set of callbacks for that key; because the value
		/// is a hash set, adding the same delegate twice for one key keeps a single entry.
		/// </summary>
		private SWConcDictionary<string, ConcurrentHashSet<Func<Deribit_Ticker_Interval, Task>>> _tickerIntervalSubscribers = [];
		private SWConcDictionary<string, ConcurrentHashSet<Func<Deribit_OrderBook_Snapshot, Task>>> _orderbookSubscribers = [];
		private SWConcDictionary<string, ConcurrentHashSet<Func<Deribit_OrderBook_Snapshot_or_Delta, Task>>> _fullOrderbookSubscribers = [];
		/// <summary>
		/// Candle subscribers are keyed by an instrument and interval pair rather than a string,
		/// and HandleChartTradeMessage builds the same pair from the channel name to find them.
		/// </summary>
		private SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<Deribit_Chart_Trade, Task>>> _chartTradeSubscribers = [];
		private SWConcDictionary<string, ConcurrentHashSet<Func<Deribit_Socket_Index_Price, Task>>> _indexPriceSubscribers = [];
		private SWConcDictionary<string, ConcurrentHashSet<Func<Deribit_Trade, Task>>> _tradeSubscribers = [];
		/// <summary>
		/// Holds one merged ticker per instrument name; UpdateTicker fills it from both REST and
		/// socket tickers, and the ticker subscription receives it.
		/// </summary>
		private SWConcDictionary<string, Deribit_Ticker_Interval> _tickers = [];
		
		/// <summary>
		/// The order matters: SetupRateLimits reads Requestor.SyncContext and HttpRequestorId, so
		/// the requestor is initialised first, and the reference data is loaded before the socket
		/// starts delivering messages.
		/// </summary>
		public override async Task Init() {
			await Requestor.Init();
			SetupRateLimits();
			await UpdateDeribitCurrenciesAndIndices();
			await UpdateInstruments();
			// An interval of 300000 ms is five minutes between reference-data refreshes.
			_publicDataUpdateTimer = new System.Timers.Timer(300000);
			_publicDataUpdateTimer.Elapsed += _publicDataUpdateTimer_Elapsed!;
			_publicDataUpdateTimer.Start();
			_deribitBosSocket = new(Requestor.Key, Logger, HandleMessage, _exchangeServicePackage, _sWFunnel);
			await _deribitBosSocket.Connect();
            // The stability handler is attached only after Connect returns, so the socket cannot
            // raise a report to this class before then.
            _deribitBosSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        }
		/// <summary>
		/// Casts the requestor's sync context to DeribitSyncContext, which throws if the requestor
		/// was built with a different context type, and creates two global token-bucket limits, one
		/// for the ticker topic and one for the non-matching-engine topic, with the numeric
		/// settings exactly as written.
		/// </summary>
		private void SetupRateLimits() {
            var s = (DeribitSyncContext)Requestor.SyncContext;
            s.CreateTokenBucketRateLimitModel(RateLimitScope.Global, "", Requestor.HttpRequestorId, s.Ticker_Topic, 4, 20, 1200, s.DefaultPercentageQueueLengthToNotify);
            s.CreateTokenBucketRateLimitModel(RateLimitScope.Global, "", Requestor.HttpRequestorId, s.Non_Matching_Engine_Topic, 15, 60, 1200, s.DefaultPercentageQueueLengthToNotify);
        }
		
		/// <summary>
		/// This is async void, so the timer cannot observe a failure; every exception is caught
		/// here, and a logger that also throws is ignored so the handler still ends quietly.
		/// </summary>
		private async void _publicDataUpdateTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e) {
			try {
				// While the online monitor last saw the connection as offline, the refresh is
				// skipped and the next tick tries again.
				if(!_exchangeServicePackage.OnlineMonitor.OnlineAtLastCheck){ return; }
				await UpdateDeribitCurrenciesAndIndices();
				await UpdateInstruments();
			}
			catch(Exception ex) {
				 try { await Logger.Error(ex, "_publicDataUpdateTimer_Elapsed"); } catch(Exception){ }
			}
		}
		
		/// <summary>
		/// Makes two sequential REST calls. If the currency call throws, nothing changes. If the
		/// index call throws, Currencies has already been updated but the currencies-updated event
		/// is not raised.
		/// </summary>
		public async Task UpdateDeribitCurrenciesAndIndices() {
            var qp = new QueryParameters {
                EndPoint = "/public/get_currencies",
                Method = HttpMethod.Get
            };

			var deribitCurrenciesQueryResponse = await Requestor.Query<Deribit_QueryResponse<List<Deribit_Currencies>>>(qp);
			List<Deribit_Currencies> currencies = deribitCurrenciesQueryResponse.Result.Result;

            SWConcDictionary<string,Deribit_Currencies> currencyDictionary = [];

			// Keys the currencies by their Currency field, so a later entry with the same code
			// replaces an earlier one.
			currencies.ForEach(c => currencyDictionary[c.Currency] = c);
			Currencies.UpdateToOnly(currencyDictionary);
			
			qp = new QueryParameters {
                EndPoint = "/public/get_index_price_names",
                Method = HttpMethod.Get
            };

			var indicesQueryResponse = await Requestor.Query<Deribit_QueryResponse<ConcurrentHashSet<string>>>(qp);
			ConcurrentHashSet<string> indices = indicesQueryResponse.Result.Result;
			Indices.UpdateToOnly(indices);
			
			InvokeExchangeCurrenciesUpdated();
		}
		
		/// <summary>
		/// The full instrument set is built in a local dictionary first and handed to Instruments
		/// in one call, followed by the instruments-updated event.
		/// </summary>
		private async Task UpdateInstruments() {
			SWConcDictionary<string, Deribit_Instrument> newInstruments = [];
			
			var qp = new QueryParameters();
            // Asks for every currency and only for instruments that have not expired.
            qp.Parameters.Add("currency", "any");
            qp.Parameters.Add("expired", "false");
            qp.EndPoint = "/public/get_instruments";
            qp.Method = HttpMethod.Get;

            var instrumentQueryResponse = await Requestor.Query<Deribit_QueryResponse<List<Deribit_Instrument>>>(qp);
			instrumentQueryResponse.Result.Result.ForEach(i => newInstruments[i.Instrument_Name] = i);
			
			Instruments.UpdateToOnly(newInstruments);
			InvokeExchangeInstrumentsUpdated();
		}
		
        /// <summary>
        /// Writes the requested name onto the result so that it matches the key used by
        /// _indexPriceSubscribers, the same key socket index updates are looked up by.
        /// </summary>
        public async Task<Deribit_Socket_Index_Price> GetIndexPrice(string index_name) {
            var qp = new QueryParameters {
                EndPoint = "/public/get_index_price",
                Method = HttpMethod.Get
            };

            qp.Parameters.Add("index_name", index_name);

            var deribitIndexPrice = await Requestor.Query<Deribit_QueryResponse<Deribit_Index_Price>>(qp);
            var indexPrice = deribitIndexPrice.Result.Result;
            indexPrice.Index_Name = index_name;
            return indexPrice;
        }

        /// <summary>
        /// Feeds the fetched ticker into the shared cache through UpdateTicker. If no entry existed
        /// yet, the returned object becomes the cache entry itself; otherwise its non-null fields
        /// are merged into the existing entry.
        /// </summary>
        public async Task<Deribit_Ticker_Interval> GetTicker(string instrument_name) {
            var qp = new QueryParameters {
                EndPoint = "/public/ticker",
                Method = HttpMethod.Get
            };

            qp.Parameters.Add("instrument_name", instrument_name);

            var tickerIntervalQueryResponse = await Requestor.Query<Deribit_QueryResponse<Deribit_Ticker_Interval>>(qp);
            var ticker = tickerIntervalQueryResponse.Result.Result;
            UpdateTicker(ticker);
            return ticker;
        }

        public async Task<List<Deribit_Book_Summary>> GetBookSummaryByCurrency(string currency, string kind) {
            var qp = new QueryParameters {
                EndPoint = "/public/get_book_summary_by_currency",
                Method = HttpMethod.Get
            };

            qp.Parameters.Add("currency", currency);
            qp.Parameters.Add("kind", kind);

            var bookSummaryQueryResponse = await Requestor.Query<Deribit_QueryResponse<List<Deribit_Book_Summary>>>(qp);
            return bookSummaryQueryResponse.Result.Result;
        }
		
		/// <summary>
		/// Requests a single trade. When the instrument has no trades, a new default Deribit_Trade
		/// is returned instead of null.
		/// </summary>
		public async Task<Deribit_Trade> GetLatestTrade(string instrument_name) {
            var qp = new QueryParameters {
                EndPoint = "/public/get_last_trades_by_instrument",
                Method = HttpMethod.Get
            };

            qp.Parameters.Add("instrument_name", instrument_name);
            qp.Parameters.Add("count", "1");

			var deribitTradeResult = await Requestor.Query<Deribit_QueryResponse<Deribit_Trade_Result>>(qp);
			return deribitTradeResult.Result.Result.Trades.FirstOrDefault() ?? new Deribit_Trade();
        }

        /// <summary>
        /// Calls the public test endpoint and returns the parsed version result; a failed request
        /// surfaces however Requestor.Query reports it.
        /// </summary>
        public async Task<Deribit_APIVersion> SuccessfullyReceivedApiVersion() {
            var qp = new QueryParameters {
                EndPoint = "/public/test",
                Method = HttpMethod.Get
            };

            var apiVersion = await Requestor.Query<Deribit_QueryResponse<Deribit_APIVersion>>(qp);
            return apiVersion.Result.Result;
        }
		
		/// <summary>
		/// Pages backwards in time: start_timestamp stays fixed while end_timestamp moves down past
		/// the oldest record of each batch. With start 1000 and end 5000, a batch whose oldest
		/// record is 3000 moves the end to 2999, and a following batch whose oldest record is 900
		/// ends the loop. Records older than the start are not filtered out, and results are kept
		/// in the order the batches arrived.
		/// </summary>
		public async Task<List<Deribit_FundingRateHistory>> GetFundingRateHistory(string instrument_name, DateTime startTimeUTC, DateTime endTimeUTC) {
            List<Deribit_FundingRateHistory> result = [];
			// An end equal to the start still sends a query; only an end earlier than the start
			// returns an empty list.
			if (endTimeUTC < startTimeUTC) return result;
			
			var start_timestamp = TimeUtils.MillisecondsFromDateTimeUTC(startTimeUTC);
			var end_timestamp = TimeUtils.MillisecondsFromDateTimeUTC(endTimeUTC);
			
			var qp = new QueryParameters {
                EndPoint = "/public/get_funding_rate_history",
                Method = HttpMethod.Get
            };

            qp.Parameters.Add("instrument_name", instrument_name);
            qp.Parameters.Add("start_timestamp", start_timestamp);
            
            List<Deribit_FundingRateHistory> fullHistory = [];
            int maxPages = 500;
			
            for (int i = 0; i < maxPages; i++) {
                // AddOrOverride replaces the previous page's end_timestamp on the same
                // QueryParameters object, which is reused for every page.
                qp.Parameters.AddOrOverride("end_timestamp", end_timestamp);
				var deribitFundingRateQueryResponse = await Requestor.Query<Deribit_QueryResponse<List<Deribit_FundingRateHistory>>>(qp);
                var batch = deribitFundingRateQueryResponse.Result.Result;
				if (batch.Count == 0) break;
                
                fullHistory.AddRange(batch);
                
                var oldestTimestamp = batch.Min(x => x.Timestamp);               
                if (oldestTimestamp <= start_timestamp) break;
                end_timestamp = oldestTimestamp - 1;
            }

            return fullHistory;
		}
		
		/// <summary>
		/// Walks backwards from the end of the range one page at a time and collects candles in a
		/// dictionary keyed by Tick. Candles repeated across page edges are kept once, with the
		/// later copy winning, and the result is sorted by ascending Tick. A range where the end is
		/// not after the start returns an empty list without any request.
		/// </summary>
		internal async Task<List<Deribit_Chart_Trade>> GetChartDataHistory(string instrument_name, string resolution, DateTime startTimeUTC, DateTime endTimeUTC) {
            if (endTimeUTC <= startTimeUTC) {
                return [];
            }

            var start_timestamp = TimeUtils.MillisecondsFromDateTimeUTC(startTimeUTC);
            var end_timestamp = TimeUtils.MillisecondsFromDateTimeUTC(endTimeUTC);
            Dictionary<long, Deribit_Chart_Trade> chartTradesByTick = [];
            int page = 0;
            const int maxCandleHistoryPages = 200;

            for (; ; ) {
                // The counter is increased before the limit check, so at most 200 requests are
                // sent and the 201st pass only logs the warning.
                page++;

                if (page > maxCandleHistoryPages) {
                    await Logger.Warn($"Deribit candle history for {instrument_name} resolution={resolution} reached the page limit ({maxCandleHistoryPages}) after {chartTradesByTick.Count} candles without covering the requested range. The returned history is truncated.");
                    break;
                }

                var batch = await GetChartData(instrument_name, resolution, start_timestamp, end_timestamp);
                if (batch.Count == 0) {
                    break;
                }

                // Only candles inside the requested range are kept, even when a page returns more.
                foreach (var candle in batch.Where(x => x.Tick >= start_timestamp && x.Tick <= end_timestamp)) {
                    chartTradesByTick[candle.Tick] = candle;
                }

                long oldestTick = batch.Min(x => x.Tick);

                // A page with fewer than 5001 candles is treated as the last one. With start 0 and
                // end 100000, a full page whose oldest tick is 40000 moves the end to 39999 and
                // fetches again.
                if (batch.Count < 5001 || oldestTick <= start_timestamp) {
                    break;
                }

                end_timestamp = oldestTick - 1;
            }

            return [.. chartTradesByTick.Values.OrderBy(x => x.Tick)];
        }

        /// <summary>
        /// Sends one chart-data request for the given range and resolution, and converts the
        /// response into chart-trade objects tagged with the instrument and resolution.
        /// </summary>
        internal async Task<List<Deribit_Chart_Trade>> GetChartData(string instrument_name, string resolution, long start_timestamp, long end_timestamp) {
            var qp = new QueryParameters {
                EndPoint = "/public/get_tradingview_chart_data",
                Method = HttpMethod.Get
            };

            qp.Parameters.Add("instrument_name", instrument_name);
            qp.Parameters.Add("start_timestamp", start_timestamp);
            qp.Parameters.Add("end_timestamp", end_timestamp);
            qp.Parameters.Add("resolution", resolution);

            var response = await Requestor.Query<Deribit_QueryResponse<Deribit_Chart_Data>>(qp);
            return response.Result.Result.ToChartTrades(instrument_name, resolution);
        }
		
		/// <summary>
		/// Passes GetTicker and the shared _tickers cache alongside the socket's subscribe method.
		/// The trade feed below passes GetLatestTrade with no cache, and the two order-book feeds
		/// pass neither.
		/// </summary>
		public async Task SubscribeToTickerIntervalFeed(SWSubscribeType subscribeType, string symbolExchange, Func<Deribit_Ticker_Interval, Task> callBack) {
			await SubscribeToMarketDataTopic(
				_tickerIntervalSubscribers, 
				subscribeType, 
				symbolExchange, 
				callBack, 
				_deribitBosSocket.SubscribeToTickerIntervalFeed,
				GetTicker, 
				_tickers);
		}
		
		public async Task SubscribeToTradeFeed(SWSubscribeType subscribeType, string symbolExchange, Func<Deribit_Trade, Task> callBack) {
			await SubscribeToMarketDataTopic(
				_tradeSubscribers,
				subscribeType, 
				symbolExchange, 
				callBack, 
				_deribitBosSocket.SubscribeToTradeFeed,
				GetLatestTrade);
		}
		
		public async Task SubscribeToOrderbook(SWSubscribeType subscribeType, string symbolExchange, Func<Deribit_OrderBook_Snapshot, Task> callBack) {
			await SubscribeToMarketDataTopic(
				_orderbookSubscribers,
				subscribeType, 
				symbolExchange, 
				callBack, 
				_deribitBosSocket.SubscribeToOrderbookFeed);
		}
		
		public async Task SubscribeToFullOrderbook(SWSubscribeType subscribeType, string symbolExchange, Func<Deribit_OrderBook_Snapshot_or_Delta, Task> callBack) {
			await SubscribeToMarketDataTopic(
				_fullOrderbookSubscribers,
				subscribeType, 
				symbolExchange, 
				callBack, 
				_deribitBosSocket.SubscribeToFullOrderbookFeed);
		}

		/// <summary>
		/// Candles go through the base SubscribeToMarketCandles, keyed by the candle subscription
		/// rather than by a symbol string.
		/// </summary>
		internal async Task SubscribeToChartTrades(SWSubscribeType subscribeType, ExchangeCandleSubscription candleSubscription, Func<Deribit_Chart_Trade, Task> callBack) {
			await SubscribeToMarketCandles(
				_chartTradeSubscribers,
				subscribeType, 
				candleSubscription, 
				callBack, 
				_deribitBosSocket.SubscribeToChartTradesFeed);
		}

        /// <summary>
        /// GetIndexPrice is supplied only when the symbol is among the index names loaded into
        /// Indices; otherwise null is passed, so the outcome depends on when the last reference
        /// refresh ran.
        /// </summary>
        public async Task SubscribeToIndexPrice(SWSubscribeType subscribeType, string symbolExchange, Func<Deribit_Socket_Index_Price, Task> callBack) {
			await SubscribeToMarketDataTopic(
				_indexPriceSubscribers,
				subscribeType, 
				symbolExchange, 
				callBack, 
				_deribitBosSocket.SubscribeToIndexPriceFeed,
				Indices.Contains(symbolExchange) ? GetIndexPrice : null,
				null);
		}
		
		/// <summary>
		/// Parses the socket envelope, then hands the Data part on as its string form for a second,
		/// typed parse. Channels that match none of the prefixes are ignored, and "chart.trades."
		/// does not collide with "trades." because StartsWith checks the beginning of the name.
		/// </summary>
		public async Task HandleMessage(string message) {
			var deribit_Subscription_Results = _deribitBosSocket.DeserializeObject<Deribit_Subscription_Results>(message, "HandleMessage");
			if (deribit_Subscription_Results.Channel.StartsWith("ticker.")) {
				await HandleTickerIntervalMessage(deribit_Subscription_Results.Data.ToString());
			} else if (deribit_Subscription_Results.Channel.StartsWith("trades.")) {
				await HandleTradeMessage(deribit_Subscription_Results.Data.ToString());
			} else if (deribit_Subscription_Results.Channel.StartsWith("book.")) {
				// A book channel with exactly two dots, such as "book.A.B", goes to the
				// full-order-book handler; one with any other number of dots goes to the snapshot
				// handler.
				if (deribit_Subscription_Results.Channel.Where(c => c is '.').Count() == 2) {
					await HandleFullOrderBookMessage(deribit_Subscription_Results.Data.ToString());
				} else {
					await HandleOrderBookMessage(deribit_Subscription_Results.Data.ToString());
				}
			} else if (deribit_Subscription_Results.Channel.StartsWith("deribit_price_index.")) {
				await HandlePriceIndexMessage(deribit_Subscription_Results.Data.ToString());
			} else if (deribit_Subscription_Results.Channel.StartsWith("chart.trades.")) {
				await HandleChartTradeMessage(deribit_Subscription_Results);
			}
		}
		
		/// <summary>
		/// The cache is updated before subscribers are notified, but the subscribers receive the
		/// message object as parsed, not the merged cache entry.
		/// </summary>
		private async Task HandleTickerIntervalMessage(string message) {
			var deribitTickerInterval = _deribitBosSocket.DeserializeObject<Deribit_Ticker_Interval>(message, "HandleTickerIntervalMessage");
			UpdateTicker(deribitTickerInterval);
			if (_tickerIntervalSubscribers.TryGetValue(deribitTickerInterval.InstrumentName, out var subscribers)) {
                // The spread copies the callback set first, so subscriptions added or removed
                // during notification do not change this round.
                await NotifyChanged([.. subscribers], deribitTickerInterval);
			}
		}

		/// <summary>
		/// The first ticker seen for an instrument is stored as it is. Later tickers always
		/// overwrite Timestamp, while the other fields are copied only when the new value is
		/// non-null, so a partial update keeps the last known values.
		/// </summary>
		private void UpdateTicker(Deribit_Ticker_Interval newTicker) {
			if (!_tickers.TryGetValue(newTicker.InstrumentName, out Deribit_Ticker_Interval? ticker)) {
				_tickers.TryAdd(newTicker.InstrumentName, newTicker);
				return;
			}
			ticker.Timestamp = newTicker.Timestamp;
			ticker.Stats = newTicker.Stats ?? ticker.Stats;
			ticker.State = newTicker.State ?? ticker.State;
			ticker.SettlementPrice = newTicker.SettlementPrice ?? ticker.SettlementPrice;
			ticker.OpenInterest = newTicker.OpenInterest ?? ticker.OpenInterest;
			ticker.MinPrice = newTicker.MinPrice ?? ticker.MinPrice;
			ticker.MaxPrice = newTicker.MaxPrice ?? ticker.MaxPrice;
			ticker.MarkPrice = newTicker.MarkPrice ?? ticker.MarkPrice;
			ticker.LastPrice = newTicker.LastPrice ?? ticker.LastPrice;
			ticker.InstrumentName = newTicker.InstrumentName ?? ticker.InstrumentName;
			ticker.IndexPrice = newTicker.IndexPrice ?? ticker.IndexPrice;
			ticker.Funding8h = newTicker.Funding8h ?? ticker.Funding8h;
			ticker.DeliveryPrice = newTicker.DeliveryPrice ?? ticker.DeliveryPrice;
			ticker.EstimatedDeliveryPrice = newTicker.EstimatedDeliveryPrice ?? ticker.EstimatedDeliveryPrice;
			ticker.CurrentFunding = newTicker.CurrentFunding ?? ticker.CurrentFunding;
			ticker.BestBidPrice = newTicker.BestBidPrice ?? ticker.BestBidPrice;
			ticker.BestBidAmount = newTicker.BestBidAmount ?? ticker.BestBidAmount;
			ticker.BestAskPrice = newTicker.BestAskPrice ?? ticker.BestAskPrice;
			ticker.BestAskAmount = newTicker.BestAskAmount ?? ticker.BestAskAmount;
			ticker.UnderlyingPrice = newTicker.UnderlyingPrice ?? ticker.UnderlyingPrice;
			ticker.UnderlyingIndex = newTicker.UnderlyingIndex ?? ticker.UnderlyingIndex;
			ticker.MarkIv = newTicker.MarkIv ?? ticker.MarkIv;
			ticker.InterestRate = newTicker.InterestRate ?? ticker.InterestRate;
			ticker.Greeks = newTicker.Greeks ?? ticker.Greeks;
			ticker.BidIv = newTicker.BidIv ?? ticker.BidIv;
			ticker.AskIv = newTicker.AskIv ?? ticker.AskIv;
		}

        /// <summary>
        /// A single message can carry several trades; each one is routed by its own instrument name
        /// and notified in turn, waiting for each before the next.
        /// </summary>
        private async Task HandleTradeMessage(string message) {
			var deribitTrades = _deribitBosSocket.DeserializeObject<List<Deribit_Trade>>(message, "HandleTradeMessage");
			foreach (var deribitTrade in deribitTrades) {
				if (_tradeSubscribers.TryGetValue(deribitTrade.InstrumentName, out var subscribers)) {
					await NotifyChanged([.. subscribers], deribitTrade);
				}
			}
		}
		
		private async Task HandleOrderBookMessage(string message) {
			var orderBook = _deribitBosSocket.DeserializeObject<Deribit_OrderBook_Snapshot>(message, "HandleOrderBookMessage");
			if (_orderbookSubscribers.TryGetValue(orderBook.InstrumentName, out var subscribers)) {
				await NotifyChanged([.. subscribers], orderBook);
			}
		}
		
		private async Task HandleFullOrderBookMessage(string message) {
			var orderBook = _deribitBosSocket.DeserializeObject<Deribit_OrderBook_Snapshot_or_Delta>(message, "HandleFullOrderBookMessage");
			if (_fullOrderbookSubscribers.TryGetValue(orderBook.InstrumentName, out var subscribers)) {
				await NotifyChanged([.. subscribers], orderBook);
			}
		}
		
		private async Task HandlePriceIndexMessage(string message) {
			Deribit_Socket_Index_Price dip = _deribitBosSocket.DeserializeObject<Deribit_Socket_Index_Price>(message, "HandlePriceIndexMessage");
			if (_indexPriceSubscribers.TryGetValue(dip.Index_Name, out var subscribers)) {
				await NotifyChanged([.. subscribers], dip);
			}
		}
		
		/// <summary>
		/// Takes the instrument and interval from the channel name rather than the payload. With
		/// "chart.trades.X.1", part 2 is X and part 3 is 1; a channel that does not split into
		/// exactly four parts is dropped without notifying anyone.
		/// </summary>
		private async Task HandleChartTradeMessage(Deribit_Subscription_Results dsr) {
			var chartTrade = _deribitBosSocket.DeserializeObject<Deribit_Chart_Trade>(dsr.Data.ToString(), "HandleChartTradeMessage");
            var split = dsr.Channel.Split('.');
            if (split.Length != 4) return;
			chartTrade.InstrumentName = split[2];
			chartTrade.Interval = split[3];
            var candleSubscription = new ExchangeCandleSubscription {
                ExchangeSpecificInterval = chartTrade.Interval,
                SymbolExchange = chartTrade.InstrumentName
            };
			if (_chartTradeSubscribers.TryGetValue(candleSubscription, out var subscribers)) {
				await NotifyChanged([.. subscribers], chartTrade);
			}
		}

		/// <summary>
		/// Resubscribes only on the socket by unsubscribing and then subscribing again; the
		/// callbacks registered in _orderbookSubscribers are left as they are.
		/// </summary>
		public async Task RefreshOrderBook(string symbolExchange) {
			await _deribitBosSocket.SubscribeToOrderbookFeed(SWSubscribeType.Unsubscribe, symbolExchange);
			await Logger.Debug("Refreshing Deribit OrderBook for symbolExchange " + symbolExchange);
			await _deribitBosSocket.SubscribeToOrderbookFeed(SWSubscribeType.Subscribe, symbolExchange);
		}
		
		/// <summary>
		/// Works like RefreshOrderBook for the full-book feed, so the callbacks in
		/// _fullOrderbookSubscribers remain registered.
		/// </summary>
		public async Task RefreshFullOrderBook(string symbolExchange) {
            await _deribitBosSocket.SubscribeToFullOrderbookFeed(SWSubscribeType.Unsubscribe, symbolExchange);
            await Logger.Debug("Refreshing Deribit Full OrderBook for symbolExchange " + symbolExchange);
            await _deribitBosSocket.SubscribeToFullOrderbookFeed(SWSubscribeType.Subscribe, symbolExchange);
        }
		
		/// <summary>
		/// Stops the refresh timer and clears the ticker subscribers; the other subscriber maps are
		/// not cleared here. The socket handler is detached before the socket is disposed, and the
		/// null check covers the case where Init never ran.
		/// </summary>
		public override void Dispose() {
			_publicDataUpdateTimer?.Dispose();
			_publicDataUpdateTimer = null;
			_tickerIntervalSubscribers?.Clear();
			if (_deribitBosSocket != null) {
                _deribitBosSocket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                _deribitBosSocket.Dispose();
            }
			base.Dispose();
		}
		
	}
}
