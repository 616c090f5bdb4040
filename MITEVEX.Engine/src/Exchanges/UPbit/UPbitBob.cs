/*
 * Adapts one spot exchange's REST and websocket market data to the engine's common models for
 * instruments, currencies, prices, trades, BBOs, order books, candles and 24-hour trade metadata.
 * REST calls through the typed market data provider build the instrument and currency lists,
 * candle history and currency converter prices. The Subscribe*Internal overrides register socket
 * handlers that translate each message and notify the subscriber collections inherited from the
 * Bob base class. Full order books are kept per price-grouping level and merged into one aggregate
 * book after every message. Trade metadata combines ticker volume with a rolling window of
 * one-minute candles, fed by a bootstrap, live socket candles and a one-minute expiry timer
 * through a single pending queue. PopulateCandleIntervalMappings must fill the interval
 * dictionaries before any candle lookup can succeed.
 */
using NuGet.Versioning;

using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.Models.Private;

using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;

using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace MITEVEX.Engine.Exchanges.UPbit {
    /// <summary>
    /// Every socket handler resolves the message's market code through
    /// GetSWInstrumentFromUniqueExchangeSymbolInternal with ExchangeInstrumentKind.Spot, so only
    /// the spot instruments built by UpdateSWInstruments can be matched.
    /// </summary>
    public class UPbitBob : Bob {

        /// <summary>
        /// Casts on every access; if the base was given a provider of another type, any call
        /// through this property throws InvalidCastException.
        /// </summary>
        private UPbitMarketDataProvider UPbitMarketDataProvider => (UPbitMarketDataProvider)MarketDataProvider;

        // mapping of symbolSW to orderbook entries at levels (possible orderbook entries with different exponents)
        private SWConcDictionary<string, SWConcDictionary<decimal, OrderBookBase>> _orderBooksAtLevels = new SWConcDictionary<string, SWConcDictionary<decimal, OrderBookBase>>();

        // track snapshot receipt per symbol. This might not be necessary, but
        // snapshots are provided on subscription now and not per-default. this could lead to duplicates if users query
        // trade data directly after subscribing
        private SWConcDictionary<string, bool> _tradeSubscriptionSnapshotReceived = new();

        /// <summary>
        /// Maps exchange candle intervals to engine intervals; it is filled once by
        /// PopulateCandleIntervalMappings and read by OnMarketCandle.
        /// </summary>
        private Dictionary<UPbitCandleInterval, Interval> _exchangeIntervalToSWIntervalMapping = new();
        /// <summary>
        /// Inverse of the map above, used by REST history requests and socket subscription lookups;
        /// an engine interval missing here is reported as unsupported.
        /// </summary>
        private Dictionary<Interval, UPbitCandleInterval> _swIntervalToExchangeIntervalMapping = new();
        /// <summary>
        /// Maps a websocket unit string such as "5m" to an exchange interval; only intervals that
        /// have a unit from TryGetWebSocketUnit are present, so day, week and month candles can
        /// never be mapped in OnMarketCandle.
        /// </summary>
        private Dictionary<string, UPbitCandleInterval> _webSocketUnitToExchangeIntervalMapping = new();

        // UPbit provides 24H metadata from the current Asia/Seoul midnight. Keep a rolling candle window
        // instead, so the metadata window matches AlvoRio' subscription semantics.
        private readonly SWConcDictionary<string, MetadataCandleWindow> _tradeMetadataCandleWindows = new SWConcDictionary<string, MetadataCandleWindow>();

        public UPbitBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage)
            : base(id, marketDataProvider, exchangeServicePackage) { }

        /// <summary>
        /// A successful cheap REST query marks public REST data stable; any exception marks it
        /// unstable and is swallowed, so a later check can flip the flag back.
        /// </summary>
        protected override async Task QueryBobStabilityAndUpdateBobInfo() {
            try {
                await UPbitMarketDataProvider.GetCheapQueryToCheckThatExchangeResponds();
                _bobInfo.PublicRestDataIsStable = true;
            }
            catch (Exception) {
                _bobInfo.PublicRestDataIsStable = false;
            }
        }

        /// <summary>
        /// Returns an empty list for an empty or inverted range, but throws for an unknown symbol
        /// or for an interval missing from the reverse map.
        /// </summary>
        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc) {
            if (endDateTimeUtc <= startDateTimeUtc)
                return [];

            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");

            if (!_swIntervalToExchangeIntervalMapping.TryGetValue(interval, out var exchangeInterval))
                throw new NotImplementedException($"{ExchangeName} does not support the interval {interval}.");

            var candles = await UPbitMarketDataProvider.GetCandleHistory(swInstrument.SymbolExchange, exchangeInterval, startDateTimeUtc, endDateTimeUtc);
            var marketCandles = new List<MarketCandleDTO>(candles.Count);
            // One clock reading is shared by all candles, so their Final flags are judged against
            // the same instant.
            var utcNow = SWDateTime.UTCNow;

            foreach (var candle in candles) {
                // Candle times arrive as text without an offset; these flags read them as UTC and
                // keep Kind Utc, so a time part of T09:30:00 becomes 09:30 UTC. Rows that fail to
                // parse are dropped silently rather than failing the whole request.
                if (!DateTime.TryParseExact(candle.CandleDateTimeUTC,
                        "yyyy-MM-dd'T'HH:mm:ss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var startDateTimeUtcCandle))
                    continue;

                // The DTO goes through the same UpdateMarketCandle path as the socket candles, so
                // REST and socket candles fill their fields and compute Final the same way.
                var marketCandle = CreateMarketCandleDto(swInstrument, interval);
                UpdateMarketCandle(startDateTimeUtcCandle,
                    candle.OpeningPrice,
                    candle.HighPrice,
                    candle.LowPrice,
                    candle.TradePrice,
                    candle.CandleAccTradeVolume,
                    marketCandle,
                    utcNow);

                marketCandles.Add(marketCandle);
            }

            // The provider's row order is not relied on; results are sorted ascending by start
            // time before returning.
            return marketCandles.OrderBy(x => x.StartDateTimeUTC).ToList();
        }

        /// <summary>
        /// One REST ticker call covers all markets; tickers whose instrument is unknown or not
        /// tradeable are skipped, and each successful parse also refreshes the shared
        /// _currencyConverterPrices cache as a side effect.
        /// </summary>
        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping() {
            var tickers = await UPbitMarketDataProvider.GetTickers();
            var prices = new List<CurrencyConverterPriceDTO>();

            foreach (var ticker in tickers) {
                var (worked, ccp, _) = await TryParseCurrencyConverterPrice(ticker);
                if (worked) {
                    prices.Add(ccp.GetDTO());
                }
            }

            return prices;
        }

        /// <summary>
        /// Returns null after a one-time warning when the symbol is unknown, and also returns null
        /// when the ticker cannot be parsed.
        /// </summary>
        public override async Task<CurrencyConverterPriceDTO?> GetCurrencyConverterPrice(string symbolSW) {
            if (!TryGetSWInstrumentInternal(symbolSW, out var sWInstrument)) {
                await Logger.LogWarningMessageOnce($"Could not look up swInstrument from SymbolSW {symbolSW} on Exchange {ExchangeName}. CurrencyConverterPrices might not be available for this instrument.");
                return null;
            }

            var ticker = await UPbitMarketDataProvider.GetTicker(sWInstrument.SymbolExchange);
            var (worked, newCurrencyConverterPrice, _) = await TryParseCurrencyConverterPrice(ticker);
            if (worked) {
                _currencyConverterPrices[sWInstrument.SymbolSW] = newCurrencyConverterPrice;
            }

            return worked ? newCurrencyConverterPrice.GetDTO() : null;
        }

        /// <summary>
        /// The instrument argument is ignored: every instrument gets the same list, limited to
        /// intervals that have a websocket unit, so day, week and month are not offered even though
        /// REST history accepts them.
        /// </summary>
        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument) {
            return _swIntervalToExchangeIntervalMapping
                .Where(x => TryGetWebSocketUnit(x.Value, out _))
                .Select(x => x.Key)
                .ToList();
        }

        /// <summary>
        /// Two-step lookup: engine interval to exchange interval, then to the websocket unit
        /// string. Example: Interval.Hour maps to OneHour and yields "60m"; Interval.Day maps to
        /// OneDay but has no unit, so the method returns false with a null output.
        /// </summary>
        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument _, [NotNullWhen(true)] out string? exchangeSpecificInterval) {
            if (_swIntervalToExchangeIntervalMapping.TryGetValue(interval, out var uPbitCandleInterval)) {
                return TryGetWebSocketUnit(uPbitCandleInterval, out exchangeSpecificInterval);
            }

            exchangeSpecificInterval = null;
            return false;
        }
        /// <summary>
        /// Dictionary.Add throws on a repeated key, so this must run only once per instance, before
        /// any candle lookup. The forward map is the single source, and both reverse maps are
        /// derived from it in the loop below.
        /// </summary>
        protected override void PopulateCandleIntervalMappings() {
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.OneSecond, Interval.Second);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.OneMinute, Interval.Minute);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.ThreeMinutes, Interval.ThreeMinutes);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.FiveMinutes, Interval.FiveMinutes);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.TenMinutes, Interval.TenMinutes);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.FifteenMinutes, Interval.FifteenMinutes);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.ThirtyMinutes, Interval.ThirtyMinutes);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.OneHour, Interval.Hour);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.FourHours, Interval.FourHours);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.OneDay, Interval.Day);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.OneWeek, Interval.Week);
            _exchangeIntervalToSWIntervalMapping.Add(UPbitCandleInterval.OneMonth, Interval.Month);

            // Engine intervals pair one-to-one with exchange intervals here, so the reverse Add
            // never collides.
            foreach (var (exchangeInterval, swInterval) in _exchangeIntervalToSWIntervalMapping) {
                _swIntervalToExchangeIntervalMapping.Add(swInterval, exchangeInterval);

                if (TryGetWebSocketUnit(exchangeInterval, out var webSocketUnit)) {
                    _webSocketUnitToExchangeIntervalMapping.Add(webSocketUnit, exchangeInterval);
                }
            }
        }

        /// <summary>
        /// Returns false with a null price when the market code has no known instrument or the
        /// instrument is not tradeable. Otherwise it reuses or creates the cached
        /// CurrencyConverterPrice for the instrument's SymbolSW and sets LastPrice only when the
        /// ticker carries a different value, reporting that through priceWasDifferent, which the
        /// callers in this class discard.
        /// </summary>
        private async Task<(bool worked, CurrencyConverterPrice ccp, bool priceWasDifferent)> TryParseCurrencyConverterPrice(UPbitTickerRest ticker) {
            CurrencyConverterPrice? ccp = null;
            bool priceWasDifferent = false;

            // Every ticker is looked up as a spot market, matching how UpdateSWInstruments
            // registers instruments.
            var usi = new UniqueExchangeSymbol(ticker.Market, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(usi, out var sWInstrument)) {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {usi} on Exchange {ExchangeName}. CurrencyConverterPrices might not be available for this instrument.");
                return (false, ccp, priceWasDifferent);
            }

            if (!sWInstrument.SWInstrumentTradeable)
                return (false, ccp, priceWasDifferent);

            if (!_currencyConverterPrices.TryGetValue(sWInstrument.SymbolSW, out ccp)) {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = Id;
                ccp.BaseCurrency = sWInstrument.BaseCurrency;
                ccp.QuoteCurrency = sWInstrument.QuoteCurrency;
                ccp.SymbolSW = sWInstrument.SymbolSW;
                _currencyConverterPrices.TryAdd(sWInstrument.SymbolSW, ccp);
            }

            // A missing trade price leaves the previous LastPrice untouched; 24-hour volume below
            // is overwritten whenever present and does not affect priceWasDifferent.
            if (ticker.TradePrice.HasValue && ccp.LastPrice != ticker.TradePrice.Value) {
                ccp.LastPrice = ticker.TradePrice.Value;
                priceWasDifferent = true;
            }

            if (ticker.AccTradeVolume24h.HasValue) {
                ccp.BaseCurrency24HrVolume = ticker.AccTradeVolume24h.Value;
            }

            return (true, ccp, priceWasDifferent);
        }

        /// <summary>
        /// Builds a fresh instrument set from one REST ticker call, one spot instrument per market
        /// code, and hands it to UpdateSWInstrumentsToOnlyAndNotify at the end. Each ticker has its
        /// own try block, so one malformed market loses only its own instrument.
        /// </summary>
        protected override async Task UpdateSWInstruments() {
            var newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            var tickerPrices = await UPbitMarketDataProvider.GetTickers();

            foreach (var ticker in tickerPrices) {
                try {
                    var swi = new SWInstrument();
                    swi.BobId = Id;
                    swi.ExchangeName = ExchangeName.UPbit;
                    swi.ExchangeTradingView = swi.ExchangeName.ToString().ToUpper();
                    swi.ExchangeSite = MarketDataProvider.ExchangeSite;
                    swi.SymbolExchange = ticker.Market;
                    swi.ExchangeInstrumentKind = ExchangeInstrumentKind.Spot;
                    // Market codes are split on '-': the first part is the quote and settlement
                    // currency, the second is the base. Example: "KRW-BTC" gives base BTC and
                    // quote and settlement KRW.
                    swi.BaseCurrency = GetBaseCurrency(ticker.Market);
                    swi.QuoteCurrency = GetQuoteCurrency(ticker.Market);
                    swi.SettlementCurrency = GetSettlementCurrency(ticker.Market);
                    swi.DefaultQuantityCurrencyType = CurrencyType.Base;
                    swi.InstrumentKind = InstrumentKind.Spot;
                    swi.SWInstrumentTradeable = true;
                    // The minimum order value depends only on the settlement currency and is null
                    // for currencies GetMinimumValue does not list.
                    swi.MinValue = await GetMinimumValue(swi.SettlementCurrency);
                    swi.MinValueCurrency = swi.SettlementCurrency;
                    swi.QuantityStepSize = .00000001m;    // max 8 decimal places
                    // The step depends on the current trade price; a ticker without one passes -1,
                    // which falls through to the smallest step in every branch of GetPriceStepSize
                    // unless the base is in the hard-coded KRW list.
                    swi.PriceStepSize = GetPriceStepSize(swi, ticker.TradePrice ?? -1);
                    swi.CanDoNativeAmendOrder = false;

                    // IOC is offered on every market; FOK and GTC are added only when the code's
                    // prefix parses as the KRW market.
                    swi.SupportedTimeInForce.Add(TimeInForce.IOC);
                    if (GetMarket(swi.SymbolExchange) == UPbitMarkets.KRW) {
                        swi.SupportedTimeInForce.Add(TimeInForce.FOK);
                        swi.SupportedTimeInForce.Add(TimeInForce.GTC);
                    }
                    swi.PostOnlySupported = false;
                    swi.MarketOrdersSupported = true;

                    // GetSymbolTradingView reads the base and quote set above, and SetSymbolSW
                    // must run before the TryAdd below keys the dictionary by SymbolSW.
                    swi.SymbolTradingView = GetSymbolTradingView(swi);
                    SetSymbolSW(swi);
                    SetDisplayCurrenciesAndMultiplier(swi, swi.BaseCurrency, swi.QuoteCurrency);

                    // On a duplicate SymbolSW the first instrument wins and the later one is
                    // dropped with a one-time warning.
                    if (!newSWInstruments.TryAdd(swi.SymbolSW, swi))
                        await Logger.LogWarningMessageOnce($"There is a duplicate symbolSW {swi.SymbolSW} in UPbitBob. You might want to look at how to ensure uniqueness for symbolSW.", tickerPrices);
                }
                catch (Exception e) {
                    // The exception text is logged only at debug level; the warning names the
                    // market whose instrument will be missing.
                    await Logger.LogDebugMessageOnce(e.Message);
                    await Logger.LogWarningMessageOnce($"Could not create SWInstrument for {ticker.Market} on {ExchangeName}. Any data associated with this instrument will be unavailable.");
                }
            }

            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        /// <summary>
        /// Derives currencies from the provider's Markets, taking only the base part of each market
        /// code and upper-casing it as CurrencySW; a repeated base keeps its first entry because
        /// TryAdd ignores duplicates, and a code without '-' yields an empty currency string.
        /// </summary>
        protected override async Task UpdateSWCurrencies() {
            var swCurrencies = new SWConcDictionary<string, Engine.EngineModels.Public.SWCurrency>();

            foreach (var market in UPbitMarketDataProvider.Markets.Values) {
                var swCurrency = new Engine.EngineModels.Public.SWCurrency();
                swCurrency.BobId = Id;
                swCurrency.CurrencyExchange = GetBaseCurrency(market.Market);
                swCurrency.CurrencySW = swCurrency.CurrencyExchange.ToUpper();
                swCurrencies.TryAdd(swCurrency.CurrencySW, swCurrency);
            }

            await UpdateSWCurrenciesToOnlyAndNotify(swCurrencies);
        }

        /// <summary>
        /// Pulls an order book snapshot over REST and feeds its first element through the same
        /// handler the socket stream uses, so BBO state and subscribers update the same way. An
        /// empty response changes nothing.
        /// </summary>
        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument) {
            var orderbooks = await UPbitMarketDataProvider.GetOrderbookSnapshot(swInstrument.SymbolExchange);
            // UPbit currently only retrieves bbo info. there should be no other message type to update, but if there is, we should not call handle
            if (orderbooks.Count > 0) {
                var orderbook = orderbooks.First();
                // Overwrites Code with the instrument's exchange symbol so
                // HandleOrderBookMessageForBBO resolves the instrument being forced; that handler
                // throws when the lookup fails.
                orderbook.Code = swInstrument.SymbolExchange;
                await HandleOrderBookMessageForBBO(orderbook);
            }
        }

        /// <summary>
        /// Delegates to the ticker stream; OnTickerForCurrencyConverter notifies only when the
        /// trade price changes.
        /// </summary>
        protected override Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) {
            return UPbitMarketDataProvider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForCurrencyConverter);
        }

        /// <summary>
        /// Subscribing sets up a rolling 24-hour window in a fixed order: register the window,
        /// subscribe ticker and one-minute candles so live candles start queueing while the window
        /// is still bootstrapping, load the last candle before the cutoff as Reference, merge REST
        /// history from the cutoff to now, drain the queued live candles, then start the expiry
        /// timer. Any failure rolls back the window, metadata, subscribers and whichever
        /// subscriptions were attempted, then rethrows.
        /// </summary>
        protected override async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) {
            var candleSubscription = new ExchangeCandleSubscription {
                SymbolExchange = swInstrument.SymbolExchange,
                ExchangeSpecificInterval = "1m"
            };
            // Unsubscribe deactivates and cancels the window first, so handlers still in flight
            // stop merging and the expiry loop exits, then removes both socket subscriptions.
            if (subscribeType is SWSubscribeType.Unsubscribe) {
                if (_tradeMetadataCandleWindows.TryRemove(swInstrument.SymbolSW, out var activeWindow)) {
                    activeWindow.Active = false;
                    activeWindow.ExpiryCancellation.Cancel();
                }

                await UPbitMarketDataProvider.SubscribeToCandles(subscribeType, candleSubscription, OnCandleForTradeMetadata);
                await UPbitMarketDataProvider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForSWTradeMeta);
                return;
            }

            var window = new MetadataCandleWindow();
            // Registered before the socket subscriptions so live candles arriving during bootstrap
            // find an active window and are queued in Pending.
            _tradeMetadataCandleWindows[swInstrument.SymbolSW] = window;

            // These flags record which subscriptions were started, so the rollback only
            // unsubscribes those; each flag is set before its call, so a subscription call that
            // threw is still unsubscribed.
            var tickerAttempted = false;
            var candleAttempted = false;
            try {
                tickerAttempted = true;
                await UPbitMarketDataProvider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForSWTradeMeta);

                candleAttempted = true;
                await UPbitMarketDataProvider.SubscribeToCandles(subscribeType, candleSubscription, OnCandleForTradeMetadata);

                var endDateTimeUtc = SWDateTime.UTCNow;
                // The cutoff is floored to a whole minute, matching MergeCandle and
                // EvictExpiredCandles. Example: at 12:34:56 UTC the cutoff is 12:34:00 on the
                // previous day.
                var cutoffMinuteUtc = FloorToMinute(endDateTimeUtc.AddHours(-24));
                // The newest one-minute candle before the cutoff becomes Reference, the base of
                // the 24-hour change; without it the change stays null until a later merge or
                // eviction supplies one.
                var baseline = await UPbitMarketDataProvider.GetLastMinuteCandleBefore(swInstrument.SymbolExchange, cutoffMinuteUtc);
                if (baseline is not null && TryCreateMetadataCandle(swInstrument, baseline, out var referenceCandle)) {
                    window.Reference = referenceCandle;
                }

                var rollingCandles = await UPbitMarketDataProvider.GetCandleHistory(
                    swInstrument.SymbolExchange,
                    UPbitCandleInterval.OneMinute,
                    cutoffMinuteUtc,
                    endDateTimeUtc);

                // History is merged while Bootstrapping is still 1, so concurrent socket candles
                // only queue and cannot interleave with these merges.
                OnCandlesForTradeMetadata(swInstrument, window, rollingCandles);
                await CompleteMetadataBootstrap(swInstrument, window);
                // Fire-and-forget: the expiry loop runs until ExpiryCancellation is cancelled and
                // logs its own errors.
                _ = RunMetadataExpiry(swInstrument, window);
            }
            catch {
                // Rollback deactivates before cancelling so a handler that already looked the
                // window up stops, and removes cached metadata and subscriber buffers so no
                // partial state for the symbol remains.
                window.Active = false;
                window.ExpiryCancellation.Cancel();
                window.ExpiryCancellation.Dispose();
                _tradeMetadataCandleWindows.TryRemove(swInstrument.SymbolSW, out _);
                _swTradeMetadata.TryRemove(swInstrument.SymbolSW, out _);
                RemoveFailedMetadataSubscribers(swInstrument.SymbolSW);
                if (candleAttempted) {
                    try {
                        await UPbitMarketDataProvider.SubscribeToCandles(SWSubscribeType.Unsubscribe, candleSubscription, OnCandleForTradeMetadata);
                    }
                    catch (Exception e) { await Logger.Error(e); }
                }
                if (tickerAttempted) {
                    try {
                        await UPbitMarketDataProvider.SubscribeToTicker(SWSubscribeType.Unsubscribe, swInstrument.SymbolExchange, OnTickerForSWTradeMeta);
                    }
                    catch (Exception e) { await Logger.Error(e); }
                }
                // Rethrows the original exception after cleanup; failures of the cleanup
                // unsubscribes are logged and not propagated.
                throw;
            }
        }

        /// <summary>
        /// Removes the symbol's whole subscriber map and disposes each subscriber's buffer through
        /// the BufferManager. Keys are copied first so removals do not disturb enumeration, and a
        /// buffer already removed by another caller is skipped.
        /// </summary>
        private void RemoveFailedMetadataSubscribers(string symbolSW) {
            if (!_swTradeMetadataSubscribers.TryRemove(symbolSW, out var subscribers))
                return;

            foreach (var subscriber in subscribers.Keys.ToList()) {
                if (subscribers.TryRemove(subscriber, out var buffer)) {
                    _exchangeServicePackage.BufferManager.DisposeOfBuffer(buffer);
                }
            }
        }

        protected override Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) {
            return UPbitMarketDataProvider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, OnTickerForSWPrices);
        }

        protected override Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) {
            // Unsubscribe clears the snapshot flag, so a later re-subscription passes its first
            // snapshot message through again.
            if (subscribeType is SWSubscribeType.Unsubscribe) {
                _tradeSubscriptionSnapshotReceived.TryRemove(swInstrument.SymbolSW, out _);
            }
            return UPbitMarketDataProvider.SubscribeToTrades(subscribeType, swInstrument.SymbolExchange, HandleTradesMessage);
        }

        protected override Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) {
            return UPbitMarketDataProvider.SubscribeToOrderbookSmallestLevel(subscribeType, swInstrument.SymbolExchange, HandleOrderBookMessageForBBO);
        }

        protected override Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) {
            // ensure a sw order book exists
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out OrderBookBase fullOrderBook)) {
                // The aggregate book is created before subscribing because
                // HandleGeneralOrderBookMessage drops messages for symbols without one; TryAdd
                // leaves in place a book another caller added first.
                fullOrderBook = new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW, swInstrument.DefaultQuantityCurrencyType, false, null, Logger);
                _fullOrderBooks.TryAdd(swInstrument.SymbolSW, fullOrderBook);
            }

            return UPbitMarketDataProvider.SubscribeToOrderbookAllLevels(subscribeType, swInstrument.SymbolExchange, HandleOrderBookMessage);
        }

        protected override Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription) {
            return UPbitMarketDataProvider.SubscribeToCandles(subscribeType, exchangeCandleSubcription, OnMarketCandle);
        }

        /// <summary>
        /// Supplies only 24-hour volume; high, low and change come from the candle window through
        /// PublishCandleMetadata. Throws for an unknown market code, and notifies subscribers with
        /// currency conversions on every ticker, whether or not it carried volume.
        /// </summary>
        private async Task OnTickerForSWTradeMeta(IUPbitTickerSocketMessage ticker) {
            UniqueExchangeSymbol u = new UniqueExchangeSymbol(ticker.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(u, out var swInstrument))
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {u} on Exchange {MarketDataProvider.Requestor.Key.ExchangeName}");

            var swTradeMetadatum = _swTradeMetadata.GetOrAdd(
                swInstrument.SymbolSW,
                _ => new SWTradeMetadatum(ExchangeName, ExchangeSite, Id) {
                    SymbolSW = swInstrument.SymbolSW,
                    SymbolExchange = swInstrument.SymbolExchange
                });

            if (ticker.AccTradeVolume24h.HasValue) {
                swTradeMetadatum.Volume24HrInDefaultCurrency = ticker.AccTradeVolume24h;
            }

            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers)) {
                await NotifyChangedForTradeMetadatumWithCurrencyConversions(subscribers, swTradeMetadatum.GetDTO());
            }
        }

        /// <summary>
        /// Accepts only one-minute candles with a code, a start time and all four prices; a missing
        /// volume counts as 0. The candle is queued with the exchange timestamp so MergeCandle can
        /// order several updates to the same minute.
        /// </summary>
        private async Task OnCandleForTradeMetadata(IUPbitCandleSocketMessage candle) {
            if (string.IsNullOrWhiteSpace(candle.Code) ||
                !string.Equals(candle.Type, "candle.1m", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(candle.CandleDateTimeUTC) ||
                candle.OpeningPrice is null ||
                candle.HighPrice is null ||
                candle.LowPrice is null ||
                candle.TradePrice is null)
                return;

            UniqueExchangeSymbol u = new UniqueExchangeSymbol(candle.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(u, out var swInstrument)) {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {u} on Exchange {ExchangeName} when parsing trade metadata candles.");
                return;
            }

            if (!DateTime.TryParseExact(candle.CandleDateTimeUTC,
                    "yyyy-MM-dd'T'HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var startDateTimeUtc)) {
                await Logger.LogWarningMessageOnce($"Could not parse UPbit websocket candle time '{candle.CandleDateTimeUTC}' for trade metadata on {candle.Code}.");
                return;
            }

            var marketCandle = CreateMarketCandle(swInstrument, Interval.Minute);
            UpdateMarketCandle(
                startDateTimeUtc,
                candle.OpeningPrice.Value,
                candle.HighPrice.Value,
                candle.LowPrice.Value,
                candle.TradePrice.Value,
                candle.CandleAccTradeVolume ?? 0,
                marketCandle,
                SWDateTime.UTCNow);

            // Candles for a symbol without an active window, such as after unsubscribe, are
            // discarded after being built.
            if (!_tradeMetadataCandleWindows.TryGetValue(swInstrument.SymbolSW, out var window) || !window.Active)
                return;

            window.Pending.Enqueue((marketCandle, candle.Timestamp));
            // While Bootstrapping is 1 the candle only waits in Pending and
            // CompleteMetadataBootstrap drains it later; otherwise this handler tries to become
            // the single drainer.
            if (Volatile.Read(ref window.Bootstrapping) == 0) {
                await ProcessPendingMetadataCandles(swInstrument, window);
            }
        }

        /// <summary>
        /// Sorts history by start text, then by exchange timestamp: the fixed-width
        /// yyyy-MM-ddTHH:mm:ss text sorts chronologically, and for equal minutes the later
        /// timestamp merges last and wins. Rows whose time does not parse are skipped.
        /// </summary>
        private void OnCandlesForTradeMetadata(SWInstrument swInstrument, MetadataCandleWindow window, List<UPbitCandle> candles) {
            foreach (var candle in candles.OrderBy(x => x.CandleDateTimeUTC).ThenBy(x => x.Timestamp)) {
                if (TryCreateMetadataCandle(swInstrument, candle, out var marketCandle))
                    MergeCandle(window, marketCandle, candle.Timestamp);
            }

            EvictExpiredCandles(window);
        }

        /// <summary>
        /// Same parsing as the socket path but for REST candles, whose prices are non-nullable;
        /// returns false with a null candle when the start time does not parse.
        /// </summary>
        private bool TryCreateMetadataCandle(SWInstrument swInstrument, UPbitCandle candle,[MaybeNullWhen(false)] out MarketCandle marketCandle) {
            marketCandle = null;
            if (!DateTime.TryParseExact(candle.CandleDateTimeUTC,
                    "yyyy-MM-dd'T'HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var startDateTimeUtc))
                return false;

            marketCandle = CreateMarketCandle(swInstrument, Interval.Minute);
            UpdateMarketCandle(
                startDateTimeUtc,
                candle.OpeningPrice,
                candle.HighPrice,
                candle.LowPrice,
                candle.TradePrice,
                candle.CandleAccTradeVolume,
                marketCandle,
                SWDateTime.UTCNow);

            return true;
        }

        /// <summary>
        /// Takes the Processing flag unconditionally before clearing Bootstrapping, so a socket
        /// handler arriving in between queues its candle and loses the CompareExchange instead of
        /// draining concurrently. After releasing the flag it calls ProcessPendingMetadataCandles
        /// to pick up candles queued during the publish.
        /// </summary>
        private async Task CompleteMetadataBootstrap(SWInstrument swInstrument, MetadataCandleWindow window) {
            Volatile.Write(ref window.Processing, 1);
            try {
                Volatile.Write(ref window.Bootstrapping, 0);
                while (window.Active && window.Pending.TryDequeue(out var candle)) {
                    if (candle.candle is not null)
                        MergeCandle(window, candle.candle, candle.timestamp);
                }

                EvictExpiredCandles(window);
                // Publishes once even when nothing was queued, so subscribers get the bootstrapped
                // values; PublishCandleMetadata still suppresses a notification when high, low and
                // change equal the stored metadatum.
                await PublishCandleMetadata(swInstrument, window);
            }
            finally {
                Volatile.Write(ref window.Processing, 0);
            }

            await ProcessPendingMetadataCandles(swInstrument, window);
        }

        /// <summary>
        /// Single-drainer loop guarded by Processing: a caller that loses the CompareExchange
        /// returns and leaves draining to the holder. After releasing, the loop re-checks Pending,
        /// because a candle queued after the holder's last TryDequeue but before the release would
        /// otherwise wait for the next candle or timer tick.
        /// </summary>
        private async Task ProcessPendingMetadataCandles(SWInstrument swInstrument, MetadataCandleWindow window) {
            while (window.Active) {
                if (Interlocked.CompareExchange(ref window.Processing, 1, 0) != 0)
                    return;

                try {
                    var changed = false;
                    while (window.Active && window.Pending.TryDequeue(out var candle)) {
                        // A null entry is the timer's tick sentinel and marks the pass as changed,
                        // so the metadata is recomputed and published if it differs.
                        if (candle.candle is not null)
                            changed |= MergeCandle(window, candle.candle, candle.timestamp);
                        else
                            changed = true;
                    }

                    // Skipped after deactivation so a window being torn down neither evicts nor
                    // publishes.
                    if (window.Active) {
                        changed |= EvictExpiredCandles(window);
                        if (changed) {
                            await PublishCandleMetadata(swInstrument, window);
                        }
                    }
                }
                finally {
                    Volatile.Write(ref window.Processing, 0);
                }

                if (window.Pending.IsEmpty)
                    return;
            }
        }

        /// <summary>
        /// Ticks once a minute until ExpiryCancellation is cancelled, pushing a sentinel through
        /// the pending queue instead of evicting directly, so eviction runs under the same
        /// Processing guard as merges. Cancellation ends the loop quietly, other exceptions are
        /// logged, and the finally disposes the token source that Unsubscribe and Dispose only
        /// cancel.
        /// </summary>
        private async Task RunMetadataExpiry(SWInstrument swInstrument, MetadataCandleWindow window) {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            try {
                while (await timer.WaitForNextTickAsync(window.ExpiryCancellation.Token)) {
                    window.Pending.Enqueue((null, 0));
                    await ProcessPendingMetadataCandles(swInstrument, window);
                }
            }
            catch (OperationCanceledException) when (window.ExpiryCancellation.IsCancellationRequested) { }
            catch (Exception e) { await Logger.Error(e); }
            finally {
                window.ExpiryCancellation.Dispose();
            }
        }

        /// <summary>
        /// Drops seconds and sub-second ticks and tags the result Utc whatever the input's Kind;
        /// 10:15:42.7 becomes 10:15:00.
        /// </summary>
        private static DateTime FloorToMinute(DateTime utcTime) =>
            new DateTime(utcTime.Ticks - (utcTime.Ticks % TimeSpan.TicksPerMinute), DateTimeKind.Utc);

        /// <summary>
        /// Returns whether the window contents changed. Candles before the cutoff never enter the
        /// queue but replace Reference when newer. A same-minute update with a timestamp at least
        /// as late overwrites Last in place; Last is the queue's tail object, so the queued candle
        /// changes too. An older minute, or a stale same-minute update, is ignored; a newer minute
        /// is appended. Example: Last at 10:05 with timestamp 500; a 10:05 update stamped 480 is
        /// dropped, one stamped 520 overwrites.
        /// </summary>
        private static bool MergeCandle(MetadataCandleWindow window, MarketCandle candle, long timestamp) {
            var cutoffMinuteUtc = FloorToMinute(SWDateTime.UTCNow.AddHours(-24));
            if (candle.StartDateTimeUTC < cutoffMinuteUtc) {
                if (window.Reference is null || candle.StartDateTimeUTC > window.Reference.StartDateTimeUTC)
                    window.Reference = candle;

                return false;
            }

            if (window.Last is not null) {
                if (candle.StartDateTimeUTC < window.Last.StartDateTimeUTC)
                    return false;

                if (candle.StartDateTimeUTC == window.Last.StartDateTimeUTC) {
                    if (timestamp < window.LastTimestamp)
                        return false;

                    window.Last.Open = candle.Open;
                    window.Last.High = candle.High;
                    window.Last.Low = candle.Low;
                    window.Last.Close = candle.Close;
                    window.Last.Volume = candle.Volume;
                    window.Last.Final = candle.Final;
                    window.LastTimestamp = timestamp;
                    return true;
                }
            }

            window.Candles.Enqueue(candle);
            window.Last = candle;
            window.LastTimestamp = timestamp;
            return true;
        }

        /// <summary>
        /// Dequeues from the head while the oldest candle starts before the cutoff; since the queue
        /// is in start order, the last candle removed is the newest expired one and becomes
        /// Reference. An emptied queue also clears Last so the next candle is appended rather than
        /// compared.
        /// </summary>
        private static bool EvictExpiredCandles(MetadataCandleWindow window) {
            var cutoffMinuteUtc = FloorToMinute(SWDateTime.UTCNow.AddHours(-24));
            var changed = false;
            while (window.Candles.TryPeek(out var first) && first.StartDateTimeUTC < cutoffMinuteUtc) {
                if (window.Candles.TryDequeue(out var removed)) {
                    window.Reference = removed;
                    changed = true;
                }
            }
            if (window.Candles.IsEmpty)
                window.Last = null;

            return changed;
        }

        /// <summary>
        /// Recomputes high, low and change from the window and notifies only when at least one of
        /// them differs from the stored metadatum, which is created on first use with the same
        /// fields as in the ticker handler.
        /// </summary>
        private async Task PublishCandleMetadata(SWInstrument swInstrument, MetadataCandleWindow window) {
            if (!window.Active)
                return;

            var swTradeMetadatum = _swTradeMetadata.GetOrAdd(
                swInstrument.SymbolSW,
                _ => new SWTradeMetadatum(ExchangeName, ExchangeSite, Id) {
                    SymbolSW = swInstrument.SymbolSW,
                    SymbolExchange = swInstrument.SymbolExchange
                });

            var (high, low, change) = CalculateCandleMetadata(window);
            if (swTradeMetadatum.High24Hr == high &&
                swTradeMetadatum.Low24Hr == low &&
                swTradeMetadatum.Change24Hr == change)
                return;

            swTradeMetadatum.High24Hr = high;
            swTradeMetadatum.Low24Hr = low;
            swTradeMetadatum.Change24Hr = change;

            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers)) {
                await NotifyChangedForTradeMetadatumWithCurrencyConversions(subscribers, swTradeMetadatum.GetDTO());
            }
        }

        /// <summary>
        /// Returns all nulls for an empty window. High and low are the extremes over every queued
        /// candle; change is Last.Close divided by Reference.Close minus one, and null when
        /// Reference is missing or has a zero close. Example: reference close 200 and last close
        /// 210 give 0.05.
        /// </summary>
        private static (decimal? high, decimal? low, decimal? change) CalculateCandleMetadata(MetadataCandleWindow window) {
            // Copies the concurrent queue once so Max and Min work on the same list.
            var candles = window.Candles.ToList();
            if (candles.Count == 0)
                return (null, null, null);

            decimal? change = window.Reference is { Close: not 0m } && window.Last is not null
                ? (window.Last.Close / window.Reference.Close) - 1m
                : null;
            return (candles.Max(x => x.High), candles.Min(x => x.Low), change);
        }

        /// <summary>
        /// Deactivates and cancels every window so the expiry loops end and in-flight handlers stop
        /// merging, then clears the map before base disposal.
        /// </summary>
        public override void Dispose() {
            foreach (var window in _tradeMetadataCandleWindows.ValuesList) {
                window.Active = false;
                window.ExpiryCancellation.Cancel();
            }
            _tradeMetadataCandleWindows.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Holds the active UPbit 24hr metadata candle window.
        /// </summary>
        private sealed class MetadataCandleWindow {
            /// <summary>
            /// Newest candle in Candles and the only one MergeCandle updates in place; null when
            /// the queue is empty.
            /// </summary>
            public MarketCandle? Last;
            // The candle immediately preceding the current 24-hour window.
            public MarketCandle? Reference;
            /// <summary>
            /// Exchange timestamp of the update last applied to Last; same-minute updates with a
            /// smaller timestamp are rejected.
            /// </summary>
            public long LastTimestamp;
            /// <summary>
            /// 0 or 1; set to 1 by whichever caller currently drains Pending, through
            /// CompareExchange or directly in CompleteMetadataBootstrap.
            /// </summary>
            public int Processing;
            /// <summary>
            /// One-minute candles within the last 24 hours in ascending start order, appended only
            /// by MergeCandle and removed from the head by EvictExpiredCandles.
            /// </summary>
            public readonly ConcurrentQueue<MarketCandle> Candles = new();
            /// <summary>
            /// Socket candles and timer sentinels waiting to be merged; a null candle with
            /// timestamp 0 is the sentinel.
            /// </summary>
            public readonly ConcurrentQueue<(MarketCandle? candle, long timestamp)> Pending = new();
            /// <summary>
            /// Cancelled on unsubscribe, rollback and Dispose to stop RunMetadataExpiry, which
            /// disposes it when it exits.
            /// </summary>
            public readonly CancellationTokenSource ExpiryCancellation = new();
            /// <summary>
            /// Starts at 1 so socket candles only queue until CompleteMetadataBootstrap sets it to
            /// 0; read and written through Volatile because handlers run on other threads.
            /// </summary>
            public int Bootstrapping = 1;
            /// <summary>
            /// Cleared before removal so handlers and drain loops that still hold the window stop
            /// touching it.
            /// </summary>
            public volatile bool Active = true;
        }

        /// <summary>
        /// Throws for an unknown code. A ticker without a trade price leaves LastPrice as it was,
        /// and subscribers are notified only when IsDirty is set and subscribers exist, after which
        /// IsDirty is cleared.
        /// </summary>
        private async Task OnTickerForSWPrices(IUPbitTickerSocketMessage ticker) {
            UniqueExchangeSymbol u = new UniqueExchangeSymbol(ticker.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(u, out var swInstrument))
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {u} on Exchange {MarketDataProvider.Requestor.Key.ExchangeName}");

            if (!_swPrices.TryGetValue(swInstrument.SymbolSW, out var swPrice)) {
                swPrice = new SWPrice(ExchangeName, ExchangeSite, Id);
                swPrice.SymbolSW = swInstrument.SymbolSW;
                _swPrices.TryAdd(swPrice.SymbolSW, swPrice);
            }

            if (ticker.TradePrice != null) {
                swPrice.LastPrice = ticker.TradePrice;
            }

            if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers)
                && swPrice.IsDirty) {
                // notifiy changed now
                await NotifyChanged<SWPriceDTO, SWPrice>(subscribers, swPrice);
                swPrice.IsDirty = false;
            }
        }

        /// <summary>
        /// Keeps the 24-hour base volume current on every ticker but notifies, without buffers,
        /// only when the trade price changes; a volume-only change reaches subscribers with the
        /// next price change.
        /// </summary>
        private async Task OnTickerForCurrencyConverter(IUPbitTickerSocketMessage ticker) {
            UniqueExchangeSymbol u = new UniqueExchangeSymbol(ticker.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(u, out var swInstrument))
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {u} on Exchange {MarketDataProvider.Requestor.Key.ExchangeName}");

            if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out var currencyConverterPrice)) {
                currencyConverterPrice = new CurrencyConverterPrice();
                currencyConverterPrice.SymbolSW = swInstrument.SymbolSW;
                currencyConverterPrice.BaseCurrency = swInstrument.BaseCurrency;
                currencyConverterPrice.QuoteCurrency = swInstrument.QuoteCurrency;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, currencyConverterPrice);
            }

            if (ticker.AccTradeVolume24h.HasValue) {
                currencyConverterPrice.BaseCurrency24HrVolume = ticker.AccTradeVolume24h.Value;
            }

            if (ticker.TradePrice.HasValue && currencyConverterPrice.LastPrice != ticker.TradePrice.Value) {
                currencyConverterPrice.LastPrice = ticker.TradePrice.Value;
                if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers)) {
                    // notifiy changed now
                    await NotifyChangedWithoutBuffers(subscribers, currencyConverterPrice);
                }
            }
        }

        /// <summary>
        /// Handles candles for market candle subscriptions of any interval. The unit is cut from
        /// the type string: "candle.5m" becomes "5m", then FiveMinutes, then Interval.FiveMinutes.
        /// Unknown codes, unmapped units, unparseable times and candles missing any OHLCV value are
        /// dropped with a one-time warning.
        /// </summary>
        private async Task OnMarketCandle(IUPbitCandleSocketMessage candle) {
            if (string.IsNullOrWhiteSpace(candle.Code) || string.IsNullOrWhiteSpace(candle.Type) || string.IsNullOrWhiteSpace(candle.CandleDateTimeUTC))
                return;

            UniqueExchangeSymbol u = new UniqueExchangeSymbol(candle.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(u, out var swInstrument)) {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {u} on Exchange {ExchangeName} when parsing candles.");
                return;
            }

            var webSocketUnit = candle.Type.StartsWith("candle.", StringComparison.Ordinal)
                ? candle.Type["candle.".Length..]
                : candle.Type;

            if (!_webSocketUnitToExchangeIntervalMapping.TryGetValue(webSocketUnit, out var exchangeInterval) ||
                !_exchangeIntervalToSWIntervalMapping.TryGetValue(exchangeInterval, out var swInterval)) {
                await Logger.LogWarningMessageOnce($"Could not map UPbit candle resolution '{webSocketUnit}' on Exchange {ExchangeName}.");
                return;
            }

            if (!DateTime.TryParseExact(candle.CandleDateTimeUTC,
                    "yyyy-MM-dd'T'HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var startDateTimeUtc)) {
                await Logger.LogWarningMessageOnce($"Could not parse UPbit websocket candle time '{candle.CandleDateTimeUTC}' for {candle.Code}.");
                return;
            }

            if (candle.OpeningPrice is null ||
                candle.HighPrice is null ||
                candle.LowPrice is null ||
                candle.TradePrice is null ||
                candle.CandleAccTradeVolume is null) {
                await Logger.LogWarningMessageOnce($"UPbit websocket candle for {candle.Code} and {webSocketUnit} did not contain all required OHLCV values.");
                return;
            }

            var candleSubscription = new SWCandleSubscription {
                SymbolSW = swInstrument.SymbolSW,
                Interval = swInterval
            };

            // One MarketCandle per symbol and interval is cached and overwritten by each message,
            // so a new period reuses the same object.
            if (!_swMarketCandles.TryGetValue(candleSubscription, out var marketCandle)) {
                marketCandle = CreateMarketCandle(swInstrument, swInterval);
                _swMarketCandles.TryAdd(candleSubscription, marketCandle);
            }

            UpdateMarketCandle(
                startDateTimeUtc,
                candle.OpeningPrice.Value,
                candle.HighPrice.Value,
                candle.LowPrice.Value,
                candle.TradePrice.Value,
                candle.CandleAccTradeVolume.Value,
                marketCandle,
                SWDateTime.UTCNow);

            // Notifies only when IsDirty reports a change to the cached candle.
            if (marketCandle.IsDirty)
                await NotifyCandle(marketCandle);
        }

        /// <summary>
        /// Serves both the smallest-level socket stream and the REST fallback. It scans every unit:
        /// best bid is the highest bid price, best ask the lowest non-zero ask price. Example:
        /// units (bid 100, ask 101) and (bid 99, ask 102) give bid 100 and offer 101. A side with
        /// no usable price keeps its previous value, and subscribers are notified on every message.
        /// </summary>
        private async Task HandleOrderBookMessageForBBO(IUPbitOrderbookSocketMessage ou) {
            UniqueExchangeSymbol u = new UniqueExchangeSymbol(ou.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(u, out var swInstrument))
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {u} on Exchange {MarketDataProvider.Requestor.Key.ExchangeName}");

            //BBO
            if (!_bbos.TryGetValue(swInstrument.SymbolSW, out var bbo)) {
                bbo = new BBO(ExchangeName, ExchangeSite, Id);
                bbo.SymbolExchange = swInstrument.SymbolExchange;
                bbo.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
                bbo.SymbolSW = swInstrument.SymbolSW;
                // Sizes on this BBO are labelled as quote-currency sizes, while instruments
                // default to base-currency quantities.
                bbo.SizeCurrencyType = CurrencyType.Quote;
                _bbos.TryAdd(bbo.SymbolSW, bbo);
            }

            // Stamped with the local receive time, not the exchange timestamp.
            bbo.DateTimeUTC = SWDateTime.UTCNow;

            decimal? bestBid = null;
            decimal? bestBidSize = null;
            decimal? bestAsk = null;
            decimal? bestAskSize = null;
            foreach (var entry in ou.OrderbookUnits) {
                // assign best bid
                if (entry.BidPrice != null) {
                    if (bestBid == null || entry.BidPrice > bestBid) {
                        bestBid = entry.BidPrice;
                        bestBidSize = entry.BidSize;
                    }
                }

                // assign best ask
                if (entry.AskPrice != null && entry.AskPrice != 0) {
                    if (bestAsk == null || entry.AskPrice < bestAsk) {
                        bestAsk = entry.AskPrice;
                        bestAskSize = entry.AskSize;
                    }
                }
            }

            if (bestBid != null) {
                bbo.Bid = bestBid.Value;
                // A missing size for the chosen price is stored as 0.
                bbo.BidSize = bestBidSize ?? 0;
            }
            if (bestAsk != null) {
                bbo.Offer = bestAsk.Value;
                bbo.OfferSize = bestAskSize ?? 0;
            }

            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribersBBO))
                await NotifyChanged(subscribersBBO, bbo.GetDTO());
        }

        /// <summary>
        /// Builds a fresh SWTrade per message, stores it as the latest trade for the symbol and
        /// notifies subscribers. "ask" in any letter case becomes Sell and anything else Buy; the
        /// exchange sequential id becomes TradeID.
        /// </summary>
        private async Task HandleTradesMessage(IUPbitTradeSocketMessage trade) {
            var usi = new UniqueExchangeSymbol(trade.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(usi, out var swInstrument)) {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {usi} on Exchange {ExchangeName} when parsing trade information.");
                return;
            }

            var swTrade = new SWTrade();
            swTrade.BobId = Id;
            swTrade.ExchangeName = ExchangeName;
            swTrade.SymbolSW = swInstrument.SymbolSW;
            swTrade.SymbolExchange = trade.Code;
            swTrade.DateTimeUTC = Core.Utilities.TimeUtils.DateTimeFromMilliseconds(trade.Timestamp);
            swTrade.BuySell = trade.AskBid.ToLower() == "ask" ? BuySell.Sell : BuySell.Buy;
            swTrade.TradeID = $"{trade.SequentialId}";
            if (trade.TradePrice is not null) {
                swTrade.Price = trade.TradePrice.Value;
            }
            if (trade.TradeVolume is not null) {
                swTrade.Volume = trade.TradeVolume.Value;
            }

            // check if first message is snapshot type. If so, ignore this message
            var isSnapshot = trade.StreamType == "SNAPSHOT";
            // Realtime messages always pass. A snapshot passes only while no flag exists for the
            // symbol; the first such snapshot sets the flag, so later snapshots in the same
            // subscription are dropped.
            var entryExists = _tradeSubscriptionSnapshotReceived.TryGetValue(swTrade.SymbolSW, out _);
            if (!entryExists || !isSnapshot) {
                _swTrades.AddOrUpdate(swTrade.SymbolSW, swTrade, (key, oldValue) => swTrade);

                // check subscribers
                if (_swTradeSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribersTrade))
                    await NotifyChanged(subscribersTrade, swTrade.GetDTO());
            }

            // reset flag
            if (!entryExists && isSnapshot) {
                // Set only after processing, so the first snapshot itself is delivered;
                // unsubscribing removes the flag again.
                _tradeSubscriptionSnapshotReceived[swTrade.SymbolSW] = true;
            }
        }

        /// <summary>
        /// Throws for unknown codes, unlike the trade and candle handlers, which only warn.
        /// </summary>
        private async Task HandleOrderBookMessage(IUPbitOrderbookSocketMessage ou) {
            UniqueExchangeSymbol u = new UniqueExchangeSymbol(ou.Code, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(u, out var swInstrument))
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {u} on Exchange {ExchangeName}");

            await HandleGeneralOrderBookMessage(ou, swInstrument);
        }

        /// <summary>
        /// Drops messages until SubscribeToFullOrderBookInternal has created the aggregate book,
        /// and publishes a snapshot only when both the level book and the merged book bootstrap
        /// successfully.
        /// </summary>
        private async Task HandleGeneralOrderBookMessage(IUPbitOrderbookSocketMessage ou, SWInstrument swInstrument) {
            // full order book
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var fullOrderBook))
                // no order book found yet, return w/o handling
                return;

            // update full order book
            if (!await UpdateFullOrderbook(_orderBooksAtLevels, ou, fullOrderBook, swInstrument))
                // something went wrong, return w/o creating snapshot
                return;

            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, fullOrderBook);
        }

        /// <summary>
        /// Each message replaces the whole book for its Level with its units, then the aggregate is
        /// rebuilt from every level of the symbol. Level must be present, since ou.Level!.Value
        /// throws when it is null. Zero-priced bids or asks are left out, and level books are
        /// created through GetOrAdd so concurrent first messages share one instance.
        /// </summary>
        private async Task<bool> UpdateFullOrderbook(SWConcDictionary<string, SWConcDictionary<decimal, OrderBookBase>> orderBooksAtLevels, IUPbitOrderbookSocketMessage ou, OrderBookBase orderBook, SWInstrument swInstrument) {
            var dateTime = Core.Utilities.TimeUtils.DateTimeFromMilliseconds(ou.Timestamp);
            List<OrderBookEntry> insertsBids = new();
            List<OrderBookEntry> insertsOffers = new();

            // retrieve orderbook
            if (!orderBooksAtLevels.TryGetValue(orderBook.SymbolSW, out var obAllLevels)) {
                var obForLevel = new SWConcDictionary<decimal, OrderBookBase>();
                obAllLevels = orderBooksAtLevels.GetOrAdd(orderBook.SymbolSW, obForLevel);
            }

            if (!obAllLevels.TryGetValue(ou.Level!.Value, out OrderBookBase orderBookAtLevel)) {
                orderBookAtLevel = new DoublyLinkedListDictionaryOrderBook(orderBook.BobId, orderBook.ExchangeName, orderBook.ExchangeSite, swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW, swInstrument.DefaultQuantityCurrencyType, false, null, Logger);
                orderBookAtLevel = obAllLevels.GetOrAdd(ou.Level.Value, orderBookAtLevel);
            }

            // grab orderbooks and create corresponding entries
            foreach (var entry in ou.OrderbookUnits) {
                if (entry.BidPrice != 0) {
                    insertsBids.Add(new OrderBookEntry() {
                        Price = entry.BidPrice,
                        Size = entry.BidSize
                    });
                }

                if (entry.AskPrice != 0) {
                    insertsOffers.Add(new OrderBookEntry() {
                        Price = entry.AskPrice,
                        Size = entry.AskSize
                    });
                }
            }

            // bootstrap order book
            if (!await orderBookAtLevel.BootstrapOrderBookFromFullSnapShot(insertsBids, insertsOffers, dateTime))
                return false;

            return await RebuildFullOrderbook(orderBook, obAllLevels, dateTime);
        }

        /// <summary>
        /// Merges the per-level books into one, finest level first. From each level it keeps only
        /// offers above, and bids below, the range the previous level covered; a kept price whose
        /// bucket reaches back into that range has the previous level's quantity inside the bucket
        /// subtracted. Example with levels 1 and 10: level-1 offers 101×2 and 102×3 set maxOffer
        /// 102; the level-10 offer 110×8 has bucket start 100 below 102, so 5 is subtracted giving
        /// 110×3, while 120×4 keeps 4.
        /// </summary>
        private static async Task<bool> RebuildFullOrderbook(OrderBookBase orderBook, SWConcDictionary<decimal, OrderBookBase> obAllLevels, DateTime dateTime) {
            List<OrderBookEntry> insertsBids = new();
            List<OrderBookEntry> insertsOffers = new();

            var maxOffer = -1m;
            var minBid = decimal.MaxValue;
            OrderBookSnapshot? prevSnapshot = null;
            // the order of iteration is important! small-exponent orderbooks need to come first so that larger exponent
            // orderbooks are handled correctly when they are added to the list of entries
            foreach (var ob in obAllLevels.OrderBy(x => x.Key)) {
                var obSnapshot = await ob.Value.GetOrderBookSnapshot();
                foreach (var offer in obSnapshot.Offers) {
                    if (offer.Price > maxOffer) {
                        var prevPriceInBucket = offer.Price - ob.Key;
                        var prevOfferQuantity = prevPriceInBucket < maxOffer
                            && prevSnapshot != null
                            ? prevSnapshot.Offers.Sum(x =>
                                x.Price > prevPriceInBucket
                                    ? x.Size
                                    : 0)
                            : 0;
                        insertsOffers.Add(new OrderBookEntry() {
                            Price = offer.Price,
                            Size = offer.Size - prevOfferQuantity
                        });
                    }
                }
                // maxOffer becomes this level's highest offer, or 0 when the level has none, and
                // bounds the next level.
                maxOffer = obSnapshot.Offers.Max(x => x.Price) ?? 0;

                // BIDS
                foreach (var bid in obSnapshot.Bids) {
                    // Mirror of the offer side: with level-1 bids 99×2 and 98×1, minBid is 98, and
                    // a level-10 bid 90×6 has bucket top 100 above 98, so 3 is subtracted giving
                    // 90×3.
                    if (bid.Price < minBid) {
                        var prevPriceInBucket = bid.Price + ob.Key;
                        var prevBidQuantity = prevPriceInBucket > minBid
                            && prevSnapshot != null
                            ? prevSnapshot.Bids.Sum(x =>
                                x.Price < prevPriceInBucket
                                    ? x.Size
                                    : 0)
                            : 0;
                        insertsBids.Add(new OrderBookEntry() {
                            Price = bid.Price,
                            Size = bid.Size - prevBidQuantity
                        });
                    }
                }
                // minBid becomes this level's lowest bid, or decimal.MaxValue when it has none, so
                // all of the next level's bids are kept.
                minBid = obSnapshot?.Bids.Min(x => x.Price) ?? decimal.MaxValue;
                prevSnapshot = obSnapshot;
            }

            // The aggregate is replaced wholesale from the merged lists, and its result decides
            // whether a snapshot is published.
            return await orderBook.BootstrapOrderBookFromFullSnapShot(insertsBids, insertsOffers, dateTime);
        }

        /// <summary>
        /// A code without '-' yields an empty string; parts after the second are ignored.
        /// </summary>
        private static string GetBaseCurrency(string marketCode) {
            var currencyParts = marketCode.Split('-');
            if (currencyParts.Length < 2)
                return string.Empty;

            return currencyParts[1];
        }

        /// <summary>
        /// Returns the prefix, for example "KRW" from "KRW-BTC".
        /// </summary>
        private static string GetQuoteCurrency(string marketCode) {
            var currencyParts = marketCode.Split('-');
            if (currencyParts.Length < 2)
                return string.Empty;

            return currencyParts[0];
        }

        /// <summary>
        /// Same split and prefix as GetQuoteCurrency, so settlement always equals quote here.
        /// </summary>
        private static string GetSettlementCurrency(string marketCode) {
            var currencyParts = marketCode.Split('-');
            if (currencyParts.Length < 2)
                return string.Empty;

            return currencyParts[0];
        }

        /// <summary>
        /// Concatenates base then quote, for example BTCKRW for KRW-BTC.
        /// </summary>
        private static string GetSymbolTradingView(SWInstrument swi) {
            return $"{swi.BaseCurrency}{swi.QuoteCurrency}";
        }

        /// <summary>
        /// Bases on the KRW market whose price step is 1 at any price; matched case-sensitively
        /// against BaseCurrency.
        /// </summary>
        private static string[] _hardCodedTickSymbols = ["ADA", "ALGO", "BLUR", "CELO", "ELF", "EOS", "GRS", "GRT", "ICX", "MANA", "MINA", "POL", "SAND", "SEI", "STG", "TRX"];

        /// <summary>
        /// https://docs.upbit.com/kr/docs/krw-market-info
        /// </summary>
        /// <param name="price"></param>
        /// <returns></returns>
        public static decimal GetPriceStepSize(SWInstrument instrument, decimal price) {
            // The step is chosen by market prefix, then by price band: each arm is a strict lower
            // bound tested top to bottom. KRW examples: 1500 falls under > 1000 and gets 1;
            // exactly 1000 falls to > 100 and still gets 1; 0.5 gets 0.001. Any market other than
            // KRW or USDT gets 0.00000001.
            if (GetMarket(instrument.SymbolExchange) == UPbitMarkets.KRW) {
                if (_hardCodedTickSymbols.Contains(instrument.BaseCurrency))
                    return 1;

                return price switch {
                    > 2000000 => 1000,
                    > 1000000 => 1000,
                    > 500000 => 500,
                    > 100000 => 100,
                    > 50000 => 50,
                    > 10000 => 10,
                    > 5000 => 5,
                    > 1000 => 1,
                    > 100 => 1,
                    > 10 => .1m,
                    > 1 => .01m,
                    > .1m => .001m,
                    > .01m => .0001m,
                    > .001m => .00001m,
                    > .0001m => .000001m,
                    > .00001m => .0000001m,
                    _ => .00000001m
                };
            }
            else if (GetMarket(instrument.SymbolExchange) == UPbitMarkets.USDT) {
                // USDT example: 5 falls under > 1 and gets 0.001; a price of 0.1 or below steps
                // down one decimal place per band.
                return price switch {
                    > 10 => .01m,
                    > 1 => .001m,
                    > .1m => .0001m,
                    > .01m => .00001m,
                    > .001m => .000001m,
                    > .0001m => .0000001m,
                    _ => .00000001m
                };
            }

            // assume BTC
            return .00000001m;
        }

        /// <summary>
        /// Async only for the warning path. Returns a fixed minimum for KRW, BTC and USDT
        /// settlement, and null with a one-time warning for anything else, including the empty
        /// string from a code without '-'.
        /// </summary>
        private async Task<decimal?> GetMinimumValue(string settlementCurrency) {
            decimal? aux = null;
            switch (settlementCurrency) {
                case "KRW":
                    aux = 5000;
                    break;
                case "BTC":
                    aux = 0.00005m;
                    break;
                case "USDT":
                    aux = 0.5m;
                    break;
                default:
                    await Logger.LogWarningMessageOnce($"Cannot determine min value for {settlementCurrency} on UPbit");
                    break;
            }
            return aux;
        }


        /// <summary>
        /// Overwrites every field of the candle, so callers can reuse one object across periods;
        /// Final is recomputed against the supplied clock through the candle's CandleIsFinal.
        /// </summary>
        private static void UpdateMarketCandle(DateTime candleStartUtc, decimal open, decimal high, decimal low, decimal close, decimal volume, IMarketCandle marketCandle, DateTime utcNow) {
            marketCandle.StartDateTimeUTC = candleStartUtc;
            marketCandle.Open = open;
            marketCandle.High = high;
            marketCandle.Low = low;
            marketCandle.Close = close;
            marketCandle.Volume = volume;
            marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
        }

        /// <summary>
        /// Day, week, month and any other interval give null and false, which keeps them out of the
        /// websocket maps and socket subscriptions.
        /// </summary>
        private static bool TryGetWebSocketUnit(UPbitCandleInterval interval, [NotNullWhen(true)] out string? unit) {
            unit = interval switch {
                UPbitCandleInterval.OneSecond => "1s",
                UPbitCandleInterval.OneMinute => "1m",
                UPbitCandleInterval.ThreeMinutes => "3m",
                UPbitCandleInterval.FiveMinutes => "5m",
                UPbitCandleInterval.TenMinutes => "10m",
                UPbitCandleInterval.FifteenMinutes => "15m",
                UPbitCandleInterval.ThirtyMinutes => "30m",
                UPbitCandleInterval.OneHour => "60m",
                UPbitCandleInterval.FourHours => "240m",
                _ => null
            };

            return unit is not null;
        }

        /// <summary>
        /// Parses the text before the first '-' as a UPbitMarkets name; an unparseable prefix
        /// yields None, which GetPriceStepSize treats like any market other than KRW or USDT.
        /// </summary>
        public static UPbitMarkets GetMarket(string marketCode) {
            var parts = marketCode.Split('-');
            if (parts.Length == 0)
                return UPbitMarkets.None;

            if (Enum.TryParse<UPbitMarkets>(parts[0], out var market))
                return market;

            return UPbitMarkets.None;
        }
    }
}
