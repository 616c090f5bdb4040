/*
 * Serves backtest market data from instruments and candles held in a
 * BacktestingMarketDataProvider, with no network feed. LoadInstruments fills the provider and
 * rebuilds the engine's currency and instrument maps. LoadCandles and ReplayCandles then resolve a
 * SW symbol to its exchange symbol through those maps, so instruments must be loaded first. During
 * a replay, one reused candle object per symbol and interval is overwritten with each stored
 * candle. The price, BBO and currency-converter objects are updated from its close before
 * subscribers and the step callback are awaited. History, intervals and converter prices come from
 * the same loaded data, and the socket subscription hooks do nothing.
 */
using System.Diagnostics.CodeAnalysis;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;
using BBO = MITEVEX.Engine.Models.Public.BBO;
using Interval = MITEVEX.Models.EngineModels.Interval;
using SWCurrency = MITEVEX.Engine.EngineModels.Public.SWCurrency;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    /// <summary>
    /// A backtest's market data. The backtest gives it instruments and candles, then replays the
    /// candles in order: each candle becomes the instrument's last and mark price, its BBO (both
    /// sides at the close) and its currency-converter price, is published to candle subscribers,
    /// and is handed to the backtest's step before the next one is replayed.
    /// </summary>
    public class BacktestingBob : Bob
    {
        public BacktestingBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        /// <summary>
        /// The cast throws InvalidCastException on first use if the provider passed to the
        /// constructor is of another type.
        /// </summary>
        private BacktestingMarketDataProvider Provider => (BacktestingMarketDataProvider)MarketDataProvider;

        #region Loading

        /// <summary>
        /// Must run before LoadCandles or ReplayCandles, which look the symbol up in the
        /// instruments built here.
        /// </summary>
        public async Task LoadInstruments(IEnumerable<BacktestingInstrument> instruments)
        {
            Provider.SetInstruments(instruments);
            await UpdateSWInstruments();
        }

        /// <summary>
        /// The provider keys candles by exchange symbol, so the SW symbol is translated first. An
        /// unknown symbol throws from GetInstrument.
        /// </summary>
        public void LoadCandles(string symbolSW, Interval interval, IEnumerable<MarketCandleDTO> candles)
        {
            var swInstrument = GetInstrument(symbolSW);
            Provider.SetCandles(swInstrument.SymbolExchange, interval, candles);
        }

        protected override async Task UpdateSWInstruments()
        {
            var instruments = Provider.Instruments.Values.ToList();
            var currencies = new SWConcDictionary<string, SWCurrency>();
            // Each non-empty base, quote or settlement currency is taken once, under the same name
            // on the engine and exchange side. Example: BTC/USD and ETH/USD give BTC, USD and ETH.
            // Currencies are published before the instruments.
            foreach (var currency in instruments.SelectMany(i => new[] { i.BaseCurrency, i.QuoteCurrency, i.SettlementCurrency }).Where(c => !string.IsNullOrEmpty(c)).Distinct())
            {
                currencies.TryAdd(currency, new SWCurrency { BobId = Id, CurrencySW = currency, CurrencyExchange = currency });
            }
            await UpdateSWCurrenciesToOnlyAndNotify(currencies);

            var newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            foreach (var instrument in instruments)
            {
                // Perpetuals become futures with a settlement currency; any other kind becomes
                // spot with none.
                bool perpetual = instrument.InstrumentKind == InstrumentKind.Perpetual;
                var swInstrument = new SWInstrument
                {
                    BobId = Id,
                    ExchangeName = ExchangeName.Backtesting,
                    ExchangeSite = ExchangeSite,
                    SymbolExchange = instrument.SymbolExchange,
                    BaseCurrency = instrument.BaseCurrency,
                    QuoteCurrency = instrument.QuoteCurrency,
                    SettlementCurrency = perpetual ? instrument.SettlementCurrency : null,
                    InstrumentKind = instrument.InstrumentKind,
                    ExchangeInstrumentKind = perpetual ? ExchangeInstrumentKind.Futures : ExchangeInstrumentKind.Spot,
                    DefaultQuantityCurrencyType = CurrencyType.BaseCurrency,
                    ExposureCurrencyType = CurrencyType.BaseCurrency,
                    SWInstrumentTradeable = true,
                    PriceStepSize = instrument.PriceStepSize,
                    QuantityStepSize = instrument.QuantityStepSize,
                    MinQuantity = instrument.MinQuantity,
                    MarketOrdersSupported = true,
                    SupportedTimeInForce = new List<TimeInForce> { TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel },
                };
                // The dictionary below is keyed by SymbolSW, so the instrument is added only after
                // this call.
                SetSymbolSW(swInstrument);
                SetDisplayCurrenciesAndMultiplier(swInstrument, swInstrument.BaseCurrency, swInstrument.QuoteCurrency);
                newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument);
            }
            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        #endregion

        #region Replay

        /// <summary>
        /// Replays the instrument's candles of the interval between fromUTC and toUTC (all of them
        /// when not given), awaiting step after each one. Returns how many were replayed.
        /// </summary>
        public async Task<int> ReplayCandles(string symbolSW, Interval interval, Func<MarketCandleDTO, Task> step, DateTime? fromUTC = null, DateTime? toUTC = null)
        {
            var swInstrument = GetInstrument(symbolSW);
            // Missing bounds widen to the whole DateTime range.
            var candles = Provider.GetCandles(swInstrument.SymbolExchange, interval, fromUTC ?? DateTime.MinValue, toUTC ?? DateTime.MaxValue);
            foreach (var candleDTO in candles)
            {
                // One candle object per symbol and interval is reused and overwritten with each
                // stored candle. It is marked final because each replayed candle is complete.
                var candle = _swMarketCandles.GetOrAdd(new SWCandleSubscription { SymbolSW = symbolSW, Interval = interval }, _ => CreateMarketCandle(swInstrument, interval));
                candle.StartDateTimeUTC = candleDTO.StartDateTimeUTC;
                candle.Open = candleDTO.Open;
                candle.High = candleDTO.High;
                candle.Low = candleDTO.Low;
                candle.Close = candleDTO.Close;
                candle.Volume = candleDTO.Volume;
                candle.Final = true;
                // Price, BBO and converter price take this candle's close before candle
                // subscribers and step run, so step sees the market as of this candle. Each await
                // completes before the next candle starts.
                await PublishPrice(swInstrument, candleDTO);
                await NotifyCandle(candle);
                var dto = candle.GetDTO();
                await step(dto);
            }
            // 0 when the range holds no candles.
            return candles.Count;
        }

        private async Task PublishPrice(SWInstrument swInstrument, MarketCandleDTO candle)
        {
            var price = _swPrices.GetOrAdd(swInstrument.SymbolSW, _ => new SWPrice(ExchangeName, ExchangeSite, Id) { SymbolSW = swInstrument.SymbolSW });
            // Last and mark price both take the close. Subscribers are notified only when some are
            // registered for the symbol.
            price.LastPrice = candle.Close;
            price.MarkPrice = candle.Close;
            if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var priceSubscribers))
            {
                await NotifyChanged(priceSubscribers, price.GetDTO());
            }

            var bbo = UpdateBBO(swInstrument, candle);
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var bboSubscribers))
            {
                await NotifyChanged(bboSubscribers, bbo.GetDTO());
            }

            var ccPrice = _currencyConverterPrices.GetOrAdd(swInstrument.SymbolSW, _ => new CurrencyConverterPrice { BobId = Id, SymbolSW = swInstrument.SymbolSW, BaseCurrency = swInstrument.BaseCurrency, QuoteCurrency = swInstrument.QuoteCurrency });
            ccPrice.LastPrice = candle.Close;
            // Takes the candle's own volume. Example: a candle with volume 12 sets
            // BaseCurrency24HrVolume to 12.
            ccPrice.BaseCurrency24HrVolume = candle.Volume;
            if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var ccSubscribers))
            {
                await NotifyChangedWithoutBuffers(ccSubscribers, ccPrice);
            }
        }

        private BBO UpdateBBO(SWInstrument swInstrument, MarketCandleDTO candle)
        {
            var bbo = _bbos.GetOrAdd(swInstrument.SymbolSW, _ => new BBO(ExchangeName, ExchangeSite, Id)
            {
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = swInstrument.SymbolExchange,
                ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                SizeCurrencyType = CurrencyType.BaseCurrency,
            });
            // Both sides sit at the close with the candle's volume on each, so the spread is zero.
            // Example: close 100 and volume 5 give a bid and an offer of 5 at 100, stamped with
            // the candle's start time.
            bbo.DateTimeUTC = candle.StartDateTimeUTC;
            bbo.Bid = candle.Close;
            bbo.Offer = candle.Close;
            bbo.BidSize = candle.Volume;
            bbo.OfferSize = candle.Volume;
            return bbo;
        }

        #endregion

        #region Market data from the loaded candles

        /// <summary>
        /// Only intervals that have loaded candles for the exchange symbol.
        /// </summary>
        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument) => Provider.GetIntervals(instrument.SymbolExchange);

        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument, [NotNullWhen(true)] out string exchangeSpecificInterval)
        {
            // Always succeeds, using the interval's own name.
            exchangeSpecificInterval = interval.ToString();
            return true;
        }

        public override Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            var swInstrument = GetInstrument(symbolSW);
            // Answered from the loaded candles, with no request sent.
            return Task.FromResult(Provider.GetCandles(swInstrument.SymbolExchange, interval, startDateTimeUtc, endDateTimeUtc));
        }

        public override Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
        {
            // The task holds null when the symbol has not been replayed yet.
            return Task.FromResult(_currencyConverterPrices.TryGetValue(symbolSW, out var price) ? price.GetDTO() : null!);
        }

        public override Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            // Only symbols replayed so far.
            return Task.FromResult(_currencyConverterPrices.Values.Select(p => p.GetDTO()).ToList());
        }

        /// <summary>
        /// The BBO of the last replayed candle is sent again.
        /// </summary>
        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            // Sends nothing before the first replayed candle or when no one subscribes.
            if (_bbos.TryGetValue(swInstrument.SymbolSW, out var bbo) && _bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, bbo.GetDTO());
            }
        }

        /// <summary>
        /// The replay publishes every feed itself; subscribing opens nothing.
        /// </summary>
        protected override Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) => Task.CompletedTask;
        /// <summary>
        /// ReplayCandles publishes no trades, trade metadata or order books, so those subscriptions
        /// receive nothing from the replay.
        /// </summary>
        protected override Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) => Task.CompletedTask;
        protected override Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) => Task.CompletedTask;
        protected override Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) => Task.CompletedTask;
        protected override Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) => Task.CompletedTask;
        protected override Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument) => Task.CompletedTask;
        protected override Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription) => Task.CompletedTask;

        #endregion

        /// <summary>
        /// Throws when the symbol is not among the loaded instruments.
        /// </summary>
        private SWInstrument GetInstrument(string symbolSW)
        {
            return TryGetSWInstrumentInternal(symbolSW, out var swInstrument)
                ? swInstrument
                : throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}. Load the backtest's instruments first.");
        }
    }
}
