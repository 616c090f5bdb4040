/*
 * Gives venue Bobs one pipeline in which all price data takes the VenueTicker shape. A subclass
 * supplies LoadSWInstruments and LoadTickers, and may override SubscribeToTickers.
 * UpdateSWInstruments builds the instrument table from the loaded instruments, and
 * UpdateSWCurrencies derives currencies from that table. The four streamed feeds (prices, best bid
 * and offer, trade metadata and converter prices) and the REST paths all draw on LoadTickers or
 * SubscribeToTickers. Each ticker is routed to an OnTickerFor handler, which updates a cached
 * object per SymbolSW in the base's dictionaries and notifies that symbol's subscribers from it.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using BBO = MITEVEX.Engine.Models.Public.BBO;
using SWCurrency = MITEVEX.Engine.EngineModels.Public.SWCurrency;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;
using SWTradeMetadatum = MITEVEX.Models.EngineModels.SWTradeMetadatum;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// One instrument's ticker as a venue reports it, in the engine's terms. Fields the venue
    /// leaves out stay null and keep their last value where they are applied.
    /// </summary>
    public class VenueTicker
    {
        /// <summary>
        /// The venue's own symbol. LoadTicker matches it against SymbolExchange, and the volume
        /// mapping matches it together with Kind.
        /// </summary>
        public string Symbol { get; set; } = "";
        public ExchangeInstrumentKind Kind { get; set; }
        public decimal? LastPrice { get; set; }
        public decimal? MarkPrice { get; set; }
        public decimal? IndexPrice { get; set; }
        public decimal? Bid { get; set; }
        public decimal? BidSize { get; set; }
        public decimal? Ask { get; set; }
        public decimal? AskSize { get; set; }
        /// <summary>
        /// Feeds both the metadatum's Volume24HrInDefaultCurrency and the converter price's
        /// BaseCurrency24HrVolume.
        /// </summary>
        public decimal? Volume24h { get; set; }
        public decimal? High24h { get; set; }
        public decimal? Low24h { get; set; }
        /// <summary>
        /// Copied to Change24Hr unchanged, so a venue that sends a percentage must convert it to a
        /// fraction when building the ticker.
        /// </summary>
        public decimal? Change24h { get; set; }
        public decimal? OpenInterest { get; set; }
        /// <summary>
        /// Also yields PredictedFundingAPR through the instrument's CalculateAPR.
        /// </summary>
        public decimal? FundingRate { get; set; }
        public DateTime? NextFundingTimeUTC { get; set; }
    }

    /// <summary>
    /// A venue's Bob whose listings come as instruments and whose prices, best bid and offer,
    /// converter prices and 24 hour figures all come from tickers, over REST and, where the venue
    /// streams them, a ticker stream.
    /// </summary>
    public abstract class VenueTickerBob : Bob
    {
        /// <summary>
        /// Keyed by "feed|SymbolSW". The values are delegates of differing types, which Handler
        /// casts back to the requested type.
        /// </summary>
        private readonly SWConcDictionary<string, Delegate> _handlers = new();

        protected VenueTickerBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage)
            : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        /// <summary>
        /// The venue's tradeable instruments, SymbolSW set.
        /// </summary>
        protected abstract Task<List<SWInstrument>> LoadSWInstruments();

        /// <summary>
        /// The ticker of one instrument, or every ticker the venue lists when swInstrument is null.
        /// </summary>
        protected abstract Task<List<VenueTicker>> LoadTickers(SWInstrument? swInstrument);

        /// <summary>
        /// Streams one instrument's ticker to the handler; venues without a ticker stream keep this default.
        /// </summary>
        protected virtual Task SubscribeToTickers(SWSubscribeType subscribeType, SWInstrument swInstrument, Func<VenueTicker, Task> handler)
            => Logger.LogWarningMessageOnce($"{ExchangeName} does not stream tickers yet. Please log a feature request.");

        protected override async Task UpdateSWInstruments()
        {
            var newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            foreach (var swInstrument in await LoadSWInstruments())
            {
                // With a duplicate SymbolSW, the first instrument is kept and each later one is
                // logged and dropped.
                if (!newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument))
                {
                    await Logger.Warn($"There is a duplicate symbolSW {swInstrument.SymbolSW} in Bob on {ExchangeName}.");
                }
            }
            // Derivatives are handled only after the table is complete, because each call is given
            // the whole new table. ToList takes a snapshot before the loop awaits.
            foreach (var derivative in newSWInstruments.Values.Where(i => i.InstrumentKind != InstrumentKind.Spot).ToList())
            {
                await SetDerivativeDisplayBaseCurrency(newSWInstruments, derivative);
            }
            // The new table replaces the old one, so instruments the venue no longer lists drop
            // out.
            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        protected override async Task UpdateSWCurrencies()
        {
            var currencies = new SWConcDictionary<string, SWCurrency>();
            // Takes the base, quote and settlement currency of every instrument, skipping null or
            // empty values and removing repeats. For example, a spot pair with base BTC, quote ZAR
            // and no settlement currency yields BTC and ZAR. Each currency keeps the venue's text
            // as both its engine name and its exchange name.
            foreach (var coin in GetSWInstrumentsInternal().SelectMany(i => new[] { i.BaseCurrency, i.QuoteCurrency, i.SettlementCurrency }).Where(c => !string.IsNullOrEmpty(c)).Distinct())
            {
                currencies.TryAdd(coin!, new SWCurrency { BobId = Id, CurrencySW = coin!, CurrencyExchange = coin! });
            }
            await UpdateSWCurrenciesToOnlyAndNotify(currencies);
        }

        /// <summary>
        /// Sets the common fields of a new instrument, its SymbolSW and display currencies.
        /// </summary>
        protected SWInstrument NewSWInstrument(string symbolExchange, string baseCurrency, string quoteCurrency, ExchangeInstrumentKind exchangeInstrumentKind, InstrumentKind instrumentKind, Action<SWInstrument> fill)
        {
            // These are defaults for every venue instrument. The fill callback may overwrite any
            // of them.
            var swInstrument = new SWInstrument
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                ExchangeSite = ExchangeSite,
                SymbolExchange = symbolExchange,
                BaseCurrency = baseCurrency,
                QuoteCurrency = quoteCurrency,
                ExchangeInstrumentKind = exchangeInstrumentKind,
                InstrumentKind = instrumentKind,
                DefaultQuantityCurrencyType = CurrencyType.Base,
                ExposureCurrencyType = CurrencyType.Base,
                SWInstrumentTradeable = true,
                MarketOrdersSupported = true,
                SupportedTimeInForce = [TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel],
            };
            // The fill callback runs first, so SetSymbolSW and the display currencies see the
            // venue's values. SymbolTradingView copies SymbolSW, so it has to be set after
            // SetSymbolSW.
            fill(swInstrument);
            SetSymbolSW(swInstrument);
            SetDisplayCurrenciesAndMultiplier(swInstrument, swInstrument.BaseCurrency, swInstrument.QuoteCurrency);
            swInstrument.SymbolTradingView = swInstrument.SymbolSW;
            return swInstrument;
        }

        private SWInstrument GetInstrument(string symbolSW)
        {
            // Throws a plain Exception when the symbol is not in the current instrument table.
            return TryGetSWInstrumentInternal(symbolSW, out var swInstrument) ? swInstrument
                : throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");
        }

        private async Task<VenueTicker> LoadTicker(SWInstrument swInstrument)
        {
            // Only the symbol is compared, not the kind. If LoadTickers returns no ticker with the
            // instrument's SymbolExchange, this throws instead of returning null.
            return (await LoadTickers(swInstrument)).FirstOrDefault(t => t.Symbol == swInstrument.SymbolExchange)
                ?? throw new Exception($"{ExchangeName} returned no ticker for {swInstrument.SymbolExchange}.");
        }

        #region Subscriptions

        /// <summary>
        /// One handler per instrument and feed, so an unsubscription removes the very handler its
        /// subscription added (the venues' trade and book feeds use it too).
        /// </summary>
        protected Func<T, Task> Handler<T>(string feed, SWInstrument swInstrument, Func<SWInstrument, T, Task> onMessage)
            => (Func<T, Task>)_handlers.GetOrAdd($"{feed}|{swInstrument.SymbolSW}", _ => (Func<T, Task>)(m => onMessage(swInstrument, m)));

        /// <summary>
        /// Keyed by the original handler. Handler returns the same delegate for the same feed and
        /// instrument, so the wrapper built here is stable too, and an unsubscription can pass the
        /// same instance its subscription passed.
        /// </summary>
        private readonly SWConcDictionary<Func<VenueTicker, Task>, Delegate> _wrapped = new();

        /// <summary>
        /// The handler, taking the venue's own ticker type; one handler always gets the same wrapper.
        /// </summary>
        protected Func<T, Task> ForVenueTickers<T>(Func<VenueTicker, Task> handler, Func<T, VenueTicker> toVenueTicker)
            => (Func<T, Task>)_wrapped.GetOrAdd(handler, h => (Func<T, Task>)(t => h(toVenueTicker(t))));

        /// <summary>
        /// Each feed uses its own handler key, so prices and best bid and offer for one instrument
        /// reach SubscribeToTickers as two separate handlers.
        /// </summary>
        protected override Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => SubscribeToTickers(subscribeType, swInstrument, Handler<VenueTicker>("prices", swInstrument, OnTickerForPrices));

        protected override Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => SubscribeToTickers(subscribeType, swInstrument, Handler<VenueTicker>("bbo", swInstrument, OnTickerForBBO));

        protected override Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => SubscribeToTickers(subscribeType, swInstrument, Handler<VenueTicker>("metadata", swInstrument, OnTickerForTradeMetadata));

        protected override Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => SubscribeToTickers(subscribeType, swInstrument, Handler<VenueTicker>("converter", swInstrument, OnTickerForCurrencyConverter));

        /// <summary>
        /// Keeps a book for the instrument while the venue's book feed is subscribed; refreshOrderBook
        /// reads the whole book again when the book asks for it.
        /// </summary>
        protected async Task SubscribeToFullOrderBook(SWSubscribeType subscribeType, SWInstrument swInstrument, Func<UniqueExchangeSymbol, Task> refreshOrderBook, Func<Task> subscribeToFeed)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // The book is created before the feed is subscribed, so the first book message
                // finds it. TryAdd keeps an existing book when the instrument is subscribed again.
                _fullOrderBooks.TryAdd(swInstrument.SymbolSW, new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW,
                    swInstrument.DefaultQuantityCurrencyType, false, refreshOrderBook, Logger));
            }
            await subscribeToFeed();
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                // The book is removed only after the feed's unsubscription completes, so messages
                // that arrive meanwhile still find it.
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out _);
            }
        }

        /// <summary>
        /// A trade from the venue's feed: kept as the instrument's last trade and sent to its subscribers.
        /// </summary>
        protected async Task PublishTrade(MITEVEX.Models.EngineModels.SWTrade swTrade)
        {
            // Stored even when nobody is subscribed. Each trade overwrites the previous last trade
            // of its instrument.
            _swTrades[swTrade.SymbolSW] = swTrade;
            if (_swTradeSubscribers.TryGetValue(swTrade.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, swTrade.GetDTO());
            }
        }

        #endregion

        #region Handlers

        protected async Task OnTickerForPrices(SWInstrument swInstrument, VenueTicker ticker)
        {
            // The price object is created on the first ticker for the instrument. A null ticker
            // field leaves the matching stored price unchanged.
            var price = _swPrices.GetOrAdd(swInstrument.SymbolSW, _ => new SWPrice(ExchangeName, ExchangeSite, Id) { SymbolSW = swInstrument.SymbolSW });
            if (ticker.LastPrice != null) price.LastPrice = ticker.LastPrice;
            if (ticker.MarkPrice != null) price.MarkPrice = ticker.MarkPrice;
            if (ticker.IndexPrice != null) price.IndexPrice = ticker.IndexPrice;
            // Subscribers are notified only while IsDirty is set, and the flag is cleared before
            // the await. With no subscribers, the flag stays set until some arrive.
            if (price.IsDirty && _swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                price.IsDirty = false;
                await NotifyChanged(subscribers, price.GetDTO());
            }
        }

        protected async Task OnTickerForBBO(SWInstrument swInstrument, VenueTicker ticker)
        {
            var bbo = _bbos.GetOrAdd(swInstrument.SymbolSW, _ => new BBO(ExchangeName, ExchangeSite, Id)
            {
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = swInstrument.SymbolExchange,
                ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                SizeCurrencyType = swInstrument.DefaultQuantityCurrencyType,
            });
            // The time of receipt is stamped on every ticker, even one without bid or ask fields.
            // The venue's Ask becomes the Offer.
            bbo.DateTimeUTC = SWDateTime.UTCNow;
            if (ticker.Bid != null) bbo.Bid = ticker.Bid.Value;
            if (ticker.BidSize != null) bbo.BidSize = ticker.BidSize.Value;
            if (ticker.Ask != null) bbo.Offer = ticker.Ask.Value;
            if (ticker.AskSize != null) bbo.OfferSize = ticker.AskSize.Value;
            // Subscribers get a snapshot on every ticker, whether or not any value changed.
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, bbo.GetDTO());
            }
        }

        protected async Task OnTickerForTradeMetadata(SWInstrument swInstrument, VenueTicker ticker)
        {
            var metadatum = _swTradeMetadata.GetOrAdd(swInstrument.SymbolSW, _ => new SWTradeMetadatum(ExchangeName, ExchangeSite, Id) { SymbolSW = swInstrument.SymbolSW, SymbolExchange = swInstrument.SymbolExchange });
            if (ticker.Volume24h != null) metadatum.Volume24HrInDefaultCurrency = ticker.Volume24h;
            if (ticker.High24h != null) metadatum.High24Hr = ticker.High24h;
            if (ticker.Low24h != null) metadatum.Low24Hr = ticker.Low24h;
            if (ticker.Change24h != null) metadatum.Change24Hr = ticker.Change24h;
            if (ticker.OpenInterest != null) metadatum.OpenInterestInDefaultCurrency = ticker.OpenInterest;
            if (ticker.FundingRate != null)
            {
                metadatum.PredictedFundingRate = ticker.FundingRate;
                metadatum.PredictedFundingAPR = swInstrument.CalculateAPR(ticker.FundingRate.Value);
            }
            if (ticker.NextFundingTimeUTC != null) metadatum.PredictedFundingTimeUTC = ticker.NextFundingTimeUTC;
            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                // Sent through the conversion path rather than the plain NotifyChanged the other
                // handlers use.
                await NotifyChangedForTradeMetadatumWithCurrencyConversions(subscribers, metadatum.GetDTO());
            }
        }

        protected async Task OnTickerForCurrencyConverter(SWInstrument swInstrument, VenueTicker ticker)
        {
            var price = GetOrAddCurrencyConverterPrice(swInstrument);
            if (ticker.Volume24h != null) price.BaseCurrency24HrVolume = ticker.Volume24h;
            // The volume is updated silently, and subscribers hear only of a new last price. For
            // example, tickers at 100 and then 100 notify once, while 100 and then 101 notify
            // twice.
            if (ticker.LastPrice != null && price.LastPrice != ticker.LastPrice)
            {
                price.LastPrice = ticker.LastPrice;
                if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
                {
                    await NotifyChangedWithoutBuffers(subscribers, price);
                }
            }
        }

        protected CurrencyConverterPrice GetOrAddCurrencyConverterPrice(SWInstrument swInstrument)
        {
            // The streaming and REST paths share one object per instrument, so a REST read also
            // changes the last price that later stream tickers are compared against.
            return _currencyConverterPrices.GetOrAdd(swInstrument.SymbolSW, _ => new CurrencyConverterPrice
            {
                BobId = Id,
                SymbolSW = swInstrument.SymbolSW,
                BaseCurrency = swInstrument.BaseCurrency,
                QuoteCurrency = swInstrument.QuoteCurrency,
            });
        }

        #endregion

        #region REST

        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            // A REST refresh goes through the streaming handler, so it updates the cached best bid
            // and offer and notifies its subscribers.
            await OnTickerForBBO(swInstrument, await LoadTicker(swInstrument));
        }

        public override async Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
        {
            var swInstrument = GetInstrument(symbolSW);
            var ticker = await LoadTicker(swInstrument);
            var price = GetOrAddCurrencyConverterPrice(swInstrument);
            // Unlike the stream handler, this overwrites both fields even when the ticker leaves
            // them null.
            price.LastPrice = ticker.LastPrice;
            price.BaseCurrency24HrVolume = ticker.Volume24h;
            return price.GetDTO();
        }

        /// <summary>
        /// Every listed ticker in one pass, matched to the instruments by symbol and kind.
        /// </summary>
        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            var prices = new List<CurrencyConverterPriceDTO>();
            // Fetches every listed ticker with one call. A ticker whose symbol and kind match no
            // known instrument is skipped, so the list can hold fewer entries than the venue
            // returned.
            foreach (var ticker in await LoadTickers(null))
            {
                if (GetSWInstrumentFromUniqueExchangeSymbolInternal(new UniqueExchangeSymbol(ticker.Symbol, ticker.Kind), out var swInstrument))
                {
                    var price = GetOrAddCurrencyConverterPrice(swInstrument);
                    price.LastPrice = ticker.LastPrice;
                    price.BaseCurrency24HrVolume = ticker.Volume24h;
                    prices.Add(price.GetDTO());
                }
            }
            return prices;
        }

        #endregion
    }
}
