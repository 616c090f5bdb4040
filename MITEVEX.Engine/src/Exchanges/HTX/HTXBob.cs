/*
 * Adapts one exchange's spot market data to the engine's generic models. Currency and instrument
 * catalogs are built from the market data provider's symbol lists. Subscriptions are routed to
 * handler methods that turn each ticker, BBO, trade, candle and market-by-price message into
 * cached shared objects and notify subscribers. Every handler first maps the exchange symbol to an
 * SWInstrument as a Spot instrument. The full order book is seeded by a requested snapshot and
 * then advanced by deltas chained through SeqNum and PrevSeqNum, with out-of-sequence deltas held
 * in a per-symbol queue. Candle handling depends on PopulateCandleIntervalMappings having filled
 * both interval dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using MITEVEX.WebService.Models;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Core.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Models;

namespace MITEVEX.Engine.Exchanges.HTX
{
    /// <summary>
    /// HTX Bob
    /// </summary>
    public class HTXBob : Bob
    {
        /// <summary>
        /// Typed view over the base MarketDataProvider. The cast is evaluated on every access and
        /// throws InvalidCastException if the provider passed to the constructor is of another
        /// type.
        /// </summary>
        private HTXMarketDataProvider HTXMarketDataProvider => (HTXMarketDataProvider)MarketDataProvider;
        /// <summary>
        /// Per-SymbolSW queue of market-by-price updates that could not be applied when they
        /// arrived. Each queue is created lazily by HandleFullSpotOrderBookMessage and drained by
        /// ProcessFullSpotOrderBookDeltasFromQueue.
        /// </summary>
        private readonly SWConcDictionary<string, ConcurrentQueue<HTX_Spot_Market_By_Price>> _fullOrderBookFIFOQueues = new SWConcDictionary<string, ConcurrentQueue<HTX_Spot_Market_By_Price>>();
        /// <summary>
        /// Last SeqNum applied per SymbolSW. It is written after a snapshot bootstrap or after a
        /// delta whose four passes all succeeded. An update whose PrevSeqNum equals this value is
        /// the next one in the chain.
        /// </summary>
        private readonly SWConcDictionary<string, long> _fullOrderBookLastUpdateIds = new SWConcDictionary<string, long>();
        /// <summary>
        /// Maps an exchange period string to an Interval for decoding candle messages.
        /// PopulateCandleIntervalMappings fills it, and the reverse dictionary below is derived
        /// from it entry by entry.
        /// </summary>
        private readonly Dictionary<string, Interval> _exchangeIntervalToSWIntervalMapping = new Dictionary<string, Interval>();
        /// <summary>
        /// Maps an Interval to an exchange period string. It is used for REST kline requests and
        /// socket subscriptions, and its keys define the supported candle intervals.
        /// </summary>
        private readonly Dictionary<Interval, string> _swIntervalToExchangeIntervalMapping = new Dictionary<Interval, string>();
        /// <summary>
        /// Throttle timestamp for resync snapshot requests. One value is shared by all symbols, so
        /// a request for one symbol also holds back a request for another within the same 5-second
        /// window.
        /// </summary>
        private DateTime _lastSnapshotRequested = DateTime.MinValue;
        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="id"></param>
        /// <param name="marketDataProvider"></param>
        /// <param name="exchangeServicePackage"></param>
        public HTXBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {

        }

        /// <inheritdoc />
        protected override async Task UpdateSWCurrencies()
        {
            // A fresh dictionary is built on every refresh and handed over whole once the loop
            // finishes, so the previous catalog is never edited in place.
            var newSWCurrencies = new SWConcDictionary<string, SWCurrency>();

            foreach (var spotCurrency in HTXMarketDataProvider.SpotCurrencies.Values)
            {
                var newSWCurrency = new SWCurrency();
                newSWCurrency.BobId = Id;
                newSWCurrency.CurrencyExchange = spotCurrency.CurrencyCode;
                // CurrencySW is the upper-cased exchange code and is also the dictionary key.
                // Codes that differ only in case therefore collapse to one entry, and TryAdd keeps
                // the first one seen.
                newSWCurrency.CurrencySW = newSWCurrency.CurrencyExchange.ToUpper();

                newSWCurrencies.TryAdd(newSWCurrency.CurrencySW, newSWCurrency);
            }

            // Hands the complete set to the base helper in a single call after all currencies have
            // been built.
            await UpdateSWCurrenciesToOnlyAndNotify(newSWCurrencies);
        }

        /// <inheritdoc />
        protected override async Task UpdateSWInstruments()
        {
            // Built from scratch on each call, like the currency dictionary, and passed to the
            // base helper only after every symbol has been attempted.
            SWConcDictionary<string, SWInstrument> newSWInstruments = new SWConcDictionary<string, SWInstrument>();

            foreach (var spotSymbol in HTXMarketDataProvider.SpotSymbols.Values)
            {
                // The try block is per symbol. A symbol that throws while being built, for example
                // on ToUpper of a null currency, is logged and skipped without stopping the rest
                // of the catalog.
                try
                {
                    var newSWInstrument = new SWInstrument();
                    newSWInstrument.BobId = Id;
                    newSWInstrument.ExchangeName = ExchangeName.HTX;
                    newSWInstrument.ExchangeTradingView = newSWInstrument.ExchangeName.ToString().ToUpper();
                    newSWInstrument.ExchangeSite = HTXMarketDataProvider.ExchangeSite;
                    newSWInstrument.SymbolExchange = spotSymbol.Symbol;
                    newSWInstrument.ExchangeInstrumentKind = ExchangeInstrumentKind.Spot;
                    newSWInstrument.InstrumentKind = MITEVEX.Models.EngineModels.InstrumentKind.Spot;
                    newSWInstrument.BaseCurrency = spotSymbol.BaseCurrency.ToUpper();
                    newSWInstrument.QuoteCurrency = spotSymbol.QuoteCurrency.ToUpper();

                    newSWInstrument.SymbolTradingView = newSWInstrument.SymbolExchange.ToUpper();
                    // Tradeable only when State is "online" and ApiTrading is "enabled", compared
                    // in lower case. A null in either field makes the ?. expression null, which
                    // compares unequal, so the result is false.
                    newSWInstrument.SWInstrumentTradeable = (spotSymbol.State?.ToLower() == "online" && (spotSymbol.ApiTrading?.ToLower() == "enabled"));

                    // these values might be user-updatable in the future, however for now, we'll use the quote currency as default
                    newSWInstrument.DefaultQuantityCurrencyType = CurrencyType.QuoteCurrency;

                    // we use the precisionruleid to set the quantity multiple - note that we could use the exchangeinfofilter, but this works well enough
                    newSWInstrument.ValueStepSize = (decimal)Math.Pow(10, -1 * spotSymbol.ValuePrecision);
                    // Precision is turned into a step size as 10 to the minus precision, computed
                    // in double and cast to decimal. AmountPrecision 4 gives 0.0001, and precision
                    // 0 gives a step of 1.
                    newSWInstrument.QuantityStepSize = (decimal)Math.Pow(10, -1 * spotSymbol.AmountPrecision);
                    // Same conversion for price. PricePrecision 2 gives a tick of 0.01.
                    newSWInstrument.PriceStepSize = (decimal)Math.Pow(10, -1 * spotSymbol.PricePrecision);

                    // The minimum order value comes straight from the symbol, and its currency is
                    // set to the quote currency on the next line.
                    newSWInstrument.MinValue = spotSymbol.MinOrderValue;
                    newSWInstrument.MinValueCurrency = newSWInstrument.QuoteCurrency; // valueMultipler is in QuoteCurrency
                    newSWInstrument.MarketOrdersSupported = true;
                    newSWInstrument.CanDoNativeAmendOrder = false;

                    // MinQuantity is taken as-is and is not rounded to QuantityStepSize, unlike
                    // the limit and market maxima below.
                    newSWInstrument.MinQuantity = spotSymbol.MinOrderAmt; // quantity multipler is in BaseCurrency
                                                                          // HTX's maxes seem to be defined in quantity (rather than price - if you de-normalize the issue is that it is not clear which price to use)
                    newSWInstrument.MaxQuantityLimit = NumberUtils.RoundValueDownToStepSize(spotSymbol.LimitOrderMaxOrderAmt, newSWInstrument.QuantityStepSize); //this is in quantity
                    // The market maximum starts from the sell-side market amount and is rounded
                    // down to a multiple of QuantityStepSize on the next line. QuantityStepSize
                    // must therefore already be set above this point.
                    newSWInstrument.MaxQuantityMarket = spotSymbol.SellMarketMaxOrderAmt; //this is in quantity
                    newSWInstrument.MaxQuantityMarket = NumberUtils.RoundValueDownToStepSize(newSWInstrument.MaxQuantityMarket, newSWInstrument.QuantityStepSize); //this is in quantity

                    // The value maxima are copied without rounding. Buy market orders are capped
                    // by BuyMarketMaxOrderValue, while sell market orders are capped in quantity
                    // above.
                    newSWInstrument.MaxValueLimit = spotSymbol.MaxOrderValue; //this is in Value
                    newSWInstrument.MaxValueMarket = spotSymbol.BuyMarketMaxOrderValue; //this is in Value
                    newSWInstrument.MaxValueCurrency = "USDT"; //This is in $ terms - this value might be incorrect

                    //ordering here is important - we always use the first value
                    //can check out a static list on docs: https://www.htx.com/en-us/opend/newApiPages/?id=8cb7b558-77b5-11ed-9966-0242ac110003
                    //as well as more dynamic options in the API
                    //even with that, occasionally seems like HTX may return orders that don't rest on the book - though may depend on product
                    newSWInstrument.SupportedTimeInForce.Add(TimeInForce.FillOrKill);
                    newSWInstrument.SupportedTimeInForce.Add(TimeInForce.ImmediateOrCancel);
                    newSWInstrument.SupportedTimeInForce.Add(TimeInForce.GoodTillCancel);
                    newSWInstrument.PostOnlySupported = true;

                    newSWInstrument.ExecutedQuantityMayDifferFromSubmittedQuantityBuy = true;

                    // SymbolSW is produced here and must be set before the TryAdd below, because
                    // it is the dictionary key.
                    SetSymbolSW(newSWInstrument);
                    SetDisplayCurrenciesAndMultiplier(newSWInstrument, newSWInstrument.BaseCurrency, newSWInstrument.QuoteCurrency);


                    // On a duplicate MITEVEX symbol the first instrument is kept and the later
                    // one is dropped.
                    if (!newSWInstruments.TryAdd(newSWInstrument.SymbolSW, newSWInstrument))
                    {
                        // The warning is logged once per distinct message, so each duplicated
                        // SymbolSW is reported once rather than on every refresh.
                        await Logger.LogWarningMessageOnce($"There is a duplicate symbolSW {newSWInstrument.SymbolSW} in {GetType().Name} for a spot instrument. You might want to look at how to ensure uniqueness for symbolSW.");
                    }

                }
                catch (Exception e)
                {
                    // The raw exception text goes to the debug log. The warning names the symbol,
                    // so the skipped instrument can be identified.
                    await Logger.LogDebugMessageOnce(e.Message);
                    await Logger.LogWarningMessageOnce($"Could not create SWInstrument for {spotSymbol.Symbol} on {ExchangeName}. Any data associated with this instrument will be unavailable.");
                }
            }
            // Only instruments that were built without an exception and won their SymbolSW key are
            // included in the update.
            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        /// <inheritdoc />
        #region Subs
        protected override async Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
        {
            // The exchange-side subscription object is passed through unchanged. Incoming candle
            // messages are decoded in HandleCandleMessage through the period-to-interval map.
            await HTXMarketDataProvider.SubscribeToCandles(subscribeType, exchangeCandleSubcription, HandleCandleMessage);
        }

        protected override async Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // The ticker channel feeds three consumers: SW prices here, trade metadata, and
            // currency conversion. Each registration passes a different handler for the same
            // SymbolExchange.
            await HTXMarketDataProvider.SubscribeToMarketTicker(subscribeType, swInstrument.SymbolExchange, HandleSymbolTickerMessageForSWPrices);
        }

        protected override async Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // Each trade message batch is delivered to HandleTradeMessage, which emits one SWTrade
            // per entry.
            await HTXMarketDataProvider.SubscribeToTradeDetail(subscribeType, swInstrument.SymbolExchange, HandleTradeMessage);
        }

        protected override async Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // BBO updates arrive on their own channel. HandleSymbolTickerMessageForBBO fills the
            // same _bbos cache from REST tickers.
            await HTXMarketDataProvider.SubscribeToMarketBBO(subscribeType, swInstrument.SymbolExchange, HandleBBOMessage);
        }

        protected override async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // Same ticker channel as prices, with HandleSymbolTickerMessageForSWTradeMeta as the
            // handler.
            await HTXMarketDataProvider.SubscribeToMarketTicker(subscribeType, swInstrument.SymbolExchange, HandleSymbolTickerMessageForSWTradeMeta);
        }

        /// <summary>
        /// Subscribe To HTXMessages
        /// </summary>
        /// <param name="subscribeType"></param>
        /// <param name="swInstrument"></param>
        /// <returns></returns>
        protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // interesting issue with HTX's markets by price snapshot (i.e. the full book) is that it only gets to level 1 depth-wise
            // which causes some issues with the scaling on full order books
            // thankfully, a call to the REST API easily updates the full orderbooks here (though there are possible consistency issues if no updates are received)
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // The book is created only when no book exists for the SymbolSW. A repeated
                // subscribe reuses the existing book until the requested snapshot bootstraps it
                // again.
                if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var fullOrderBook))
                {
                    // RefreshOrderBook is passed to the book as a callback, so the book can
                    // request a refresh through the provider for its own symbol.
                    fullOrderBook = new FixedSizedDoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW, 150, swInstrument.DefaultQuantityCurrencyType, compactBook: true, RefreshOrderBook, Logger, false);
                    _fullOrderBooks.TryAdd(swInstrument.SymbolSW, fullOrderBook);
                }

                // The order of these three steps matters. Subscribing first means updates start
                // arriving while no last SeqNum exists for the symbol, so they are queued. After
                // the delay, the snapshot request returns a baseline that the queued and later
                // updates can chain from.
                await HTXMarketDataProvider.SubscribeToMarketByPrice(subscribeType, swInstrument.SymbolExchange, HandleFullSpotOrderBookMessage);
                await Task.Delay(1000); //wait for a second before sending a request to allow for any ou updates to queue up
                await HTXMarketDataProvider.RequestMarketByPrice(swInstrument.SymbolExchange);
            }
            else
            {
                // Unsubscribe first, then drop the book. Any late message for this symbol then
                // finds no book and returns early in HandleFullSpotOrderBookMessage. The queue and
                // last-SeqNum entries are left in their dictionaries.
                await HTXMarketDataProvider.SubscribeToMarketByPrice(subscribeType, swInstrument.SymbolExchange, HandleFullSpotOrderBookMessage);
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out _);
            }
        }

        protected override async Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // A change is reported to currency-conversion subscribers only when Close moves, even
            // though every ticker updates the cached volume.
            await HTXMarketDataProvider.SubscribeToMarketTicker(subscribeType, swInstrument.SymbolExchange, HandleSymbolTickerMessageForCurrencyConversion);
        }
        #endregion

        #region Handle Messages

        /// <summary>
        /// Handle BBO
        /// </summary>
        public async Task HandleBBOMessage(HTX_Spot_BBO message)
        {
            // Symbols from this channel are always looked up as Spot. Symbols with no matching
            // instrument are logged once and dropped.
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(message.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {ExchangeName.ToString()}");
                return;
            }

            // The BBO object is created on the first message for the symbol and reused afterwards.
            // It is updated even when nobody is subscribed.
            if (!_bbos.TryGetValue(swInstrument.SymbolSW, out var sWBBO))
            {
                sWBBO = new BBO(ExchangeName, ExchangeSite, Id)
                {
                    SymbolExchange = swInstrument.SymbolExchange,
                    ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                    SymbolSW = swInstrument.SymbolSW,
                    SizeCurrencyType = CurrencyType.BaseCurrency
                };
                _bbos.TryAdd(sWBBO.SymbolSW, sWBBO);
            }

            // The timestamp is the local receive time from SWDateTime, not a time carried in the
            // message.
            sWBBO.DateTimeUTC = SWDateTime.UTCNow;
            sWBBO.Bid = message.Bid;
            sWBBO.BidSize = message.BidSize;
            sWBBO.Offer = message.Ask;
            sWBBO.OfferSize = message.AskSize;

            // Subscribers receive a DTO built from the shared BBO object, not the object itself.
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, sWBBO.GetDTO());
            }
        }

        /// <summary>
        /// Handle BBO
        /// </summary>
        public async Task HandleSymbolTickerMessageForBBO(HTX_Spot_Ticker ticker)
        {
            // Produces the same BBO fields as HandleBBOMessage but from a ticker.
            // ForceBBOUpdateViaRest_Internal uses it to feed a REST ticker into the shared _bbos
            // cache.
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(ticker.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {ExchangeName.ToString()}");
                return;
            }

            if (!_bbos.TryGetValue(swInstrument.SymbolSW, out var sWBBO))
            {
                sWBBO = new BBO(ExchangeName, ExchangeSite, Id)
                {
                    SymbolExchange = swInstrument.SymbolExchange,
                    ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                    SymbolSW = swInstrument.SymbolSW,
                    SizeCurrencyType = CurrencyType.BaseCurrency
                };
                _bbos.TryAdd(sWBBO.SymbolSW, sWBBO);
            }

            sWBBO.DateTimeUTC = SWDateTime.UTCNow;
            sWBBO.Bid = ticker.Bid;
            sWBBO.BidSize = ticker.BidSize;
            sWBBO.Offer = ticker.Ask;
            sWBBO.OfferSize = ticker.AskSize;

            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, sWBBO.GetDTO());
            }
        }

        /// <summary>
        /// Handle SymbolTickerMessage For CurrencyConversion
        /// </summary>
        /// <param name="ticker"></param>
        /// <returns></returns>
        public async Task HandleSymbolTickerMessageForCurrencyConversion(HTX_Spot_Ticker ticker)
        {
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(ticker.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {ExchangeName.ToString()}");
                return;
            }

            // The shared conversion price object is created on first use.
            // TryParseCurrencyConverterPrice also writes to this cache.
            if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out var ccp))
            {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = Id;
                ccp.SymbolSW = swInstrument.SymbolSW;
                ccp.BaseCurrency = swInstrument.BaseCurrency;
                ccp.QuoteCurrency = swInstrument.QuoteCurrency;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
            }

            // Volume is overwritten on every ticker. The block below runs only when Close differs
            // from the stored LastPrice. With closes of 100, 100 and then 101, subscribers are
            // notified only on the 101 ticker.
            ccp.BaseCurrency24HrVolume = ticker.Vol;
            if (ccp.LastPrice != ticker.Close)
            {
                ccp.LastPrice = ticker.Close;

                //notify changed only if the last price changed
                if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
                {
                    // Here the object itself is passed to the without-buffers notify path, not a
                    // DTO.
                    await NotifyChangedWithoutBuffers(subscribers, ccp);
                }
            }
        }

        /// <summary>
        /// Handles a ticker message for Prices
        /// </summary>
        /// <param name="ticker"></param>
        /// <returns></returns>
        public async Task HandleSymbolTickerMessageForSWPrices(HTX_Spot_Ticker ticker)
        {
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(ticker.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {((ApiKeyDTO)MarketDataProvider.Requestor.Key).ExchangeName.ToString()}");
                return;
            }

            // Price state is created and updated only while the symbol has price subscribers.
            // Without subscribers, no _swPrices entry is touched.
            if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                if (!_swPrices.TryGetValue(swInstrument.SymbolSW, out var swPrice))
                {
                    swPrice = new SWPrice(ExchangeName, ExchangeSite, Id);
                    swPrice.SymbolSW = swInstrument.SymbolSW;
                    _swPrices.TryAdd(swPrice.SymbolSW, swPrice);
                }

                swPrice.LastPrice = ticker.Close;

                // IsDirty is read after LastPrice is assigned and reset to false once subscribers
                // have been notified.
                if (swPrice.IsDirty)
                {
                    await NotifyChanged<SWPriceDTO, SWPrice>(subscribers, swPrice);
                    swPrice.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Handles a ticker message for SWTradeMeta
        /// </summary>
        /// <param name="ticker"></param>
        /// <returns></returns>
        public async Task HandleSymbolTickerMessageForSWTradeMeta(HTX_Spot_Ticker ticker)
        {
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(ticker.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {((ApiKeyDTO)MarketDataProvider.Requestor.Key).ExchangeName.ToString()}");
                return;
            }

            // The metadatum is created once per SymbolSW and updated in place by every ticker.
            if (!_swTradeMetadata.TryGetValue(swInstrument.SymbolSW, out var swTradeMetadatum))
            {
                swTradeMetadatum = new SWTradeMetadatum(ExchangeName, ExchangeSite, Id);
                swTradeMetadatum.SymbolSW = swInstrument.SymbolSW;
                swTradeMetadatum.SymbolExchange = swInstrument.SymbolExchange;
                _swTradeMetadata.TryAdd(swTradeMetadatum.SymbolSW, swTradeMetadatum);
            }

            // Vol is divided by LastPrice. A Vol of 50000 with a LastPrice of 25000 stores 2.
            swTradeMetadatum.Volume24HrInDefaultCurrency = ticker.Vol / ticker.LastPrice;
            swTradeMetadatum.High24Hr = ticker.High;
            swTradeMetadatum.Low24Hr = ticker.Low;
            
            if(ticker.Open != decimal.Zero)
            {
                // The change is stored as a fraction, not a percentage. A LastPrice of 110 against
                // an Open of 100 gives 0.1. The guard above skips the division when Open is zero,
                // which leaves the previous Change24Hr in place.
                swTradeMetadatum.Change24Hr = ticker.LastPrice / ticker.Open - 1;
            }

            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                // Notifies on every ticker, with no dirty check, through the
                // currency-conversion-aware notify path.
                await NotifyChangedForTradeMetadatumWithCurrencyConversions(subscribers, swTradeMetadatum.GetDTO());
            }
        }

        /// <summary>
        /// Handles general trade message
        /// </summary>
        public async Task HandleTradeMessage(HTX_Spot_Trade_Wrapper trades)
        {
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(trades.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {ExchangeName.ToString()} when parsing trade information.");
                return;
            }

            // Each entry in the batch becomes its own SWTrade and its own notification. _swTrades
            // keeps only the last trade per symbol, so after the loop it holds the final entry of
            // the batch.
            foreach (var trade in trades.Data)
            {
                var swTrade = new SWTrade();
                swTrade.BobId = Id;
                swTrade.ExchangeName = ExchangeName;
                swTrade.SymbolSW = swInstrument.SymbolSW;
                swTrade.SymbolExchange = trades.Symbol;

                // Trade time is the exchange timestamp in milliseconds, unlike the BBO handlers,
                // which stamp the local receive time.
                swTrade.DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(trade.Timestamp);
                swTrade.Price = trade.Price;
                swTrade.Volume = trade.Amount;
                // Direction is compared in lower case. Any value other than "buy" maps to Sell.
                swTrade.BuySell = trade.Direction.ToLower() == "buy"? BuySell.Buy: BuySell.Sell;
                swTrade.TradeID = trade.TradeId.ToString();

                _swTrades.AddOrUpdate(swTrade.SymbolSW, swTrade, (key, oldValue) => swTrade);

                if (_swTradeSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
                {
                    await NotifyChanged(subscribers, swTrade.GetDTO());
                }
            }
        }

        /// <summary>
        /// Handle CandlMessage
        /// </summary>
        public async Task HandleCandleMessage(HTX_WS_CandleMessage candleMessage)
        {
            // A message without a Tick carries no candle and is ignored before any symbol lookup.
            if(candleMessage.Tick == null)
            {
                return;
            }

            var uniqueExchangeSymbol = new UniqueExchangeSymbol(candleMessage.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {ExchangeName.ToString()} when parsing candles.");
                return;
            }

            // An unknown period is logged once and the message is dropped, so candles can only be
            // handled after PopulateCandleIntervalMappings has run.
            if(!_exchangeIntervalToSWIntervalMapping.TryGetValue(candleMessage.Period, out var swInterval))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve MITEVEX interval from exchange interval {candleMessage.Period} on Exchange {ExchangeName.ToString()} when parsing candles.");
                return;
            }

            // Candles are cached under the pair of SymbolSW and Interval, so each interval of a
            // symbol keeps its own candle object.
            var swCandleSubscription = new SWCandleSubscription() { SymbolSW = swInstrument.SymbolSW, Interval = swInterval };

            if (!_swMarketCandles.TryGetValue(swCandleSubscription, out var swCandle))
            {
                swCandle = CreateMarketCandle(swInstrument, swInterval);
                _swMarketCandles.TryAdd(swCandleSubscription, swCandle);
            }

            // The candle is overwritten from the tick, and its Final flag is computed against the
            // local receive time.
            UpdateMarketCandle(candleMessage.Tick, swCandle, SWDateTime.UTCNow);

            if (swCandle.IsDirty)
            {
                await NotifyCandle(swCandle);
                swCandle.IsDirty = false;
            }
        }

        /// <summary>
        /// Handle Full Spot OrderBook
        /// </summary>
        /// <param name="ou"></param>
        /// <returns></returns>
        public async Task HandleFullSpotOrderBookMessage(HTX_Spot_Market_By_Price ou)
        {
            // Unlike the other handlers, an unknown symbol here throws instead of being logged and
            // skipped.
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(ou.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                throw new Exception("Could not retrieve swInstrument from UniqueExchangeSymbol " + uniqueExchangeSymbol + " on Exchange " + ExchangeName.ToString());
            }

            // No book means the symbol was unsubscribed or never subscribed, and the message is
            // dropped before any queue is created.
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                return;
            }

            // byPrice is a full orderbook that is streamed - there is no sequence number and no update id
            //we do an initial snapshot - but then will replace the orderbook with an update
            //This might be an issue for evens that are fired in the 100ms between the snapshot and the subscription - in that case we will queue the events and then apply them after
            //inspired by https://huobiapi.github.io/docs/spot/v1/en/#subscribe-market-by-price-incremental-update
            if (!_fullOrderBookFIFOQueues.TryGetValue(swInstrument.SymbolSW, out var fifoQueue))
            {
                fifoQueue = new ConcurrentQueue<HTX_Spot_Market_By_Price>();
                _fullOrderBookFIFOQueues.TryAdd(swInstrument.SymbolSW, fifoQueue);
            }

            // Action is compared in lower case. Actions other than "snapshot" and "update" are
            // ignored. A snapshot always rebuilds the book, whatever is waiting in the queue.
            if (ou.Action.ToLower() == "snapshot")
            {
                await ProcessFullSpotOrderBookSnapshot(ou, orderBook, swInstrument);
            }
            else if (ou.Action.ToLower() == "update")
            {
                // this is an initial update - if there is no way for us to be sure we haven't missed a ou between the snapshot and the subscription
                // we store this update in a FIFO queue and wait for the next update to arrive
                if (_fullOrderBookLastUpdateIds.TryGetValue(swInstrument.SymbolSW, out var lastUpdatedId))
                {
                    // The next update in the chain is applied directly. With a last SeqNum of 100,
                    // an update whose PrevSeqNum is 100 and SeqNum is 101 is applied. An update
                    // whose PrevSeqNum is 102 is queued and the queue is drained.
                    if (ou.PrevSeqNum == lastUpdatedId)
                    {
                        await ProcessFullSpotOrderBookDelta(ou, orderBook, swInstrument);
                    }
                    else
                    {
                        EnqueueFullSpotOrderBookUpdate(fifoQueue, ou, swInstrument.SymbolExchange);
                        // lastUpdatedId is passed by value. The drain advances its own copy, while
                        // the recorded value in the dictionary changes only inside
                        // ProcessFullSpotOrderBookDelta.
                        await ProcessFullSpotOrderBookDeltasFromQueue(fifoQueue, orderBook, lastUpdatedId);
                    }

                    await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
                }
                else
                {
                    // Before the first snapshot there is no baseline SeqNum, so every update waits
                    // in the queue.
                    EnqueueFullSpotOrderBookUpdate(fifoQueue, ou, swInstrument.SymbolExchange);
                }
            }
        }

        /// <summary>
        /// Converts [price, size] arrays into entries, so each level array needs at least two
        /// elements. Zero-size levels are removed first, then the others are inserted or updated.
        /// The passes run bids then offers, deletions before inserts.
        /// </summary>
        public async Task ProcessFullSpotOrderBookDelta(HTX_Spot_Market_By_Price orderbookMessage, OrderBookBase orderBook, SWInstrument swInstrument)
        {
            List<OrderBookEntry> bids = new List<OrderBookEntry>();
            orderbookMessage.Bids.ForEach(b => bids.Add(new OrderBookEntry() { Price = b[0], Size = b[1] }));

            List<OrderBookEntry> offers = new List<OrderBookEntry>();
            orderbookMessage.Asks.ForEach(a => offers.Add(new OrderBookEntry() { Price = a[0], Size = a[1] }));

            var dateTimeUTC = TimeUtils.DateTimeFromMilliseconds(orderbookMessage.Timestamp);

            //first, lets deal with any removal orders for bids
            var bidUpdates = bids.Where(b => b.Size == decimal.Zero).ToList();
            foreach (var bidUpdate in bidUpdates)
            {
                // On any failed book operation the method returns before recording SeqNum. The
                // next update's PrevSeqNum then no longer matches, which sends it through the
                // queue and snapshot-resync path.
                if (!await orderBook.DeleteBid(bidUpdate, dateTimeUTC))
                {
                    return; //something has gone wrong like an issue with the top of book - need to force an orderbook refresh
                }
            }

            //second, lets deal with any removal orders for offers
            var offerUpdates = offers.Where(b => b.Size == decimal.Zero).ToList();
            foreach (var offerUpdate in offerUpdates)
            {
                if (!await orderBook.DeleteOffer(offerUpdate, dateTimeUTC))
                {
                    return; //something has gone wrong like an issue with the top of book - need to force an orderbook refresh
                }
            }

            //third, lets deal with any updates for bids
            var bidUpdatesAfterDeletion = bids.Where(b => b.Size != decimal.Zero).ToList();
            foreach (var bidUpdate in bidUpdatesAfterDeletion)
            {
                if (!await orderBook.InsertOrUpdateBid(bidUpdate, dateTimeUTC))
                {
                    return; //something has gone wrong like an issue with the top of book - need to force an orderbook refresh
                }
            }

            //fourth, lets deal with any updates for offers
            var offerUpdatesAfterDeletion = offers.Where(b => b.Size != decimal.Zero).ToList();
            foreach (var offerUpdate in offerUpdatesAfterDeletion)
            {
                if (!await orderBook.InsertOrUpdateOffer(offerUpdate, dateTimeUTC))
                {
                    return; //something has gone wrong like an issue with the top of book - need to force an orderbook refresh
                }
            }

            // The SeqNum is recorded only after all four passes succeed, which makes it the
            // baseline for the next PrevSeqNum check.
            _fullOrderBookLastUpdateIds.AddOrUpdate(orderBook.SymbolSW, orderbookMessage.SeqNum, (oldKey, oldValue) => orderbookMessage.SeqNum);

            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
        }

        /// <summary>
        /// Zero-size levels are filtered out of the snapshot before bootstrapping, so the book is
        /// rebuilt only from levels that have size.
        /// </summary>
        public async Task ProcessFullSpotOrderBookSnapshot(HTX_Spot_Market_By_Price orderbookMessage, OrderBookBase orderBook, SWInstrument swInstrument)
        {
            List<OrderBookEntry> bids = new List<OrderBookEntry>();
            orderbookMessage.Bids.ForEach(b => 
            {
                if (b[1] != decimal.Zero)
                {
                    bids.Add(new OrderBookEntry() { Price = b[0], Size = b[1] });
                }
            });

            List<OrderBookEntry> offers = new List<OrderBookEntry>();
            orderbookMessage.Asks.ForEach(a =>
            {
                if(a[1] != decimal.Zero)
                {
                    offers.Add(new OrderBookEntry() { Price = a[0], Size = a[1] });
                }
            });

            // The book is rebuilt from the filtered lists and stamped with the exchange timestamp,
            // which is in milliseconds.
            await orderBook.BootstrapOrderBookFromFullSnapShot(bids, offers, TimeUtils.DateTimeFromMilliseconds(orderbookMessage.Timestamp));
            // The snapshot's SeqNum becomes the baseline. Queued updates with a lower PrevSeqNum
            // are discarded on the next drain.
            _fullOrderBookLastUpdateIds.AddOrUpdate(orderBook.SymbolSW, orderbookMessage.SeqNum, (oldKey, oldValue) => orderbookMessage.SeqNum);

            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
        }

        /// <summary>
        /// Appends the update at the tail. Queue order is the order in which updates arrived.
        /// </summary>
        private void EnqueueFullSpotOrderBookUpdate(ConcurrentQueue<HTX_Spot_Market_By_Price> fifoQueue, HTX_Spot_Market_By_Price ou, string symbolExchange)
        {
            fifoQueue.Enqueue(ou);
            fifoQueue.OrderBy(x => x.SeqNum);
        }

        /// <summary>
        /// Drains from the head. With a last SeqNum of 100 and queued PrevSeqNums 98, 100 and 101,
        /// where SeqNum equals PrevSeqNum plus one: 98 is discarded, 100 is applied and the last
        /// becomes 101, then 101 is applied and the last becomes 102. A head with PrevSeqNum 105
        /// would trigger a snapshot request and stop the drain with that entry still queued.
        /// </summary>
        public async Task ProcessFullSpotOrderBookDeltasFromQueue(ConcurrentQueue<HTX_Spot_Market_By_Price> fifoQueue, OrderBookBase orderBook, long lastUpdatedId)
        {
            while (fifoQueue.TryPeek(out var firstOuInQueue))
            {
                //if the peeked order is the the latest full update, just pop it and discard it
                if (firstOuInQueue.PrevSeqNum < lastUpdatedId)
                {
                    fifoQueue.TryDequeue(out var discard);
                    continue;
                }
                else if (firstOuInQueue.PrevSeqNum == lastUpdatedId)
                {
                    //we are back in sequence - just clear the queue and start applying updates
                    fifoQueue.TryDequeue(out firstOuInQueue);
                    // If the instrument lookup fails, the entry is still dequeued and
                    // lastUpdatedId still advances, even though the delta was not applied.
                    if (TryGetSWInstrumentInternal(orderBook.SymbolSW, out var swInstrument))
                    {
                        await ProcessFullSpotOrderBookDelta(firstOuInQueue, orderBook, swInstrument);
                    }
                    // The local counter advances from the dequeued message's SeqNum whether or not
                    // the delta succeeded, so the loop keeps chaining through the queue.
                    lastUpdatedId = firstOuInQueue.SeqNum;
                }
                else //the prev update id is larger than the last update id - we need to request a new snapshot of the book
                {
                    //to prevent spamming, we only request a new snapshot if enough time has passed since the last snapshot was requested
                    if (SWDateTime.UTCNow >= _lastSnapshotRequested.AddSeconds(5))
                    {
                        _lastSnapshotRequested = SWDateTime.UTCNow;
                        await HTXMarketDataProvider.RequestMarketByPrice(orderBook.SymbolExchange);
                    }

                    //if we are in this branch, we're back in a situation where the outstanding requested updates haven't arrived yet
                    //lets leave them in the queue for when the snapshot is back, so break out of the loop
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// get the MarketCandleHistory
        /// </summary>
        /// <param name="symbolSW"></param>
        /// <param name="interval"></param>
        /// <returns></returns>
        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            // The symbol and the interval are validated before the date range, so an unknown
            // symbol or interval throws even when the range is empty.
            if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
            {
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString());
            }

            if (!_swIntervalToExchangeIntervalMapping.TryGetValue(interval, out var period))
            {
                throw new Exception($"{ExchangeName} does not support the interval {interval}.");
            }

            // An inverted range returns an empty list without any REST request.
            if (endDateTimeUtc < startDateTimeUtc)
            {
                return new List<MarketCandleDTO>();
            }

            var utcNow = SWDateTime.UTCNow;
            // The count runs from the start time to now, not to the end time, plus one. The
            // request returns the latest candles counting back from now, so the window must reach
            // back to the start. If GetExpectedResultCount gives 10, then 11 candles are
            // requested.
            var requiredCount = interval.GetExpectedResultCount(startDateTimeUtc, utcNow) + 1;

            if (requiredCount > 2000)
            {
                await Logger.LogWarningMessageOnce($"HTX spot REST klines only return the latest 2000 candles. Candle history for {symbolSW} {interval} will be truncated to that window.");
            }

            // The size is clamped to between 1 and 2000. A required count of 5000 requests 2000,
            // and the warning above has already been logged.
            var size = Math.Clamp(requiredCount, 1, 2000);
            var candles = await HTXMarketDataProvider.GetKlines(swInstrument.SymbolExchange, period, size);
            var marketCandles = new List<MarketCandleDTO>(candles.Count);

            foreach (var candle in candles)
            {
                // The candle Id is converted as a start time in seconds. Candles outside the
                // start-to-end range, inclusive at both ends, are skipped.
                var candleStartDateTimeUtc = TimeUtils.DateTimeFromSeconds(candle.Id);

                if (candleStartDateTimeUtc < startDateTimeUtc || candleStartDateTimeUtc > endDateTimeUtc)
                {
                    continue;
                }

                var marketCandle = CreateMarketCandleDto(swInstrument, interval);
                // Final is computed against the single utcNow taken before the request, so every
                // candle in one call is judged against the same instant.
                UpdateMarketCandle(candle, marketCandle, utcNow);
                marketCandles.Add(marketCandle);
            }

            // The result is sorted by start time, whatever order the provider returned.
            return marketCandles
                .OrderBy(x => x.StartDateTimeUTC)
                .ToList();
        }

        /// <summary>
        /// One REST call covers every ticker. Tickers that map to no instrument return null from
        /// the parser and are left out.
        /// </summary>
        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            var ccps = new List<CurrencyConverterPriceDTO>();

            //get all tickers - this endpoint does include vol
            var tickers = await HTXMarketDataProvider.GetAllTickers();

            //now convert every ticker that exists to a RCP
            foreach (var ticker in tickers)
            {
                // Parsing also updates the shared _currencyConverterPrices cache for each mapped
                // ticker.
                var ccp = await TryParseCurrencyConverterPrice(ticker);
                if (ccp is not null)
                {
                    ccps.Add(ccp.GetDTO());
                }
            }

            //return all converted values
            return ccps;
        }

        /// <summary>
        /// Get a CurrencyConverterPrice
        /// </summary>
        /// <param name="symbolSW"></param>
        /// <returns></returns>
        public override async Task<CurrencyConverterPriceDTO?> GetCurrencyConverterPrice(string symbolSW)
        {
            // Fetches and parses all tickers, then picks the first DTO whose SymbolSW matches. It
            // returns null when none matches, and it refreshes the cache for every symbol as a
            // side effect.
            var info = await TryGetAllCurrencyConverterPricesForVolumeMapping();
            return info.Where(x => x.SymbolSW == symbolSW).FirstOrDefault();
        }

        /// <summary>
        /// Parse
        /// </summary>
        /// <param name="ticker"></param>
        /// <returns></returns>
        private async Task<CurrencyConverterPrice?> TryParseCurrencyConverterPrice(HTX_Spot_Ticker ticker)
        {
            // Stays null when no instrument is found, which is how callers know to skip the
            // ticker.
            CurrencyConverterPrice ccp = null;

            //get the right SWInstrument for this
            var uniqueExchangeSymbol = new UniqueExchangeSymbol(ticker.Symbol, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument))
            {
                var message = $"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol} on Exchange {ExchangeName.ToString()}. CurrencyConverterPrices might not be available for this instrument.";
                
                // Unmapped tickers with zero volume are logged only at debug level, so only active
                // unmapped symbols raise a warning.
                if(ticker.Vol != decimal.Zero)
                {
                    await Logger.LogWarningMessageOnce(message);
                }
                else
                {
                    await Logger.LogDebugMessageOnce(message);
                }
                return ccp;
            }

            // Reuses the cache object that the websocket handler also updates. LastPrice and
            // volume are overwritten here without notifying subscribers.
            if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out ccp))
            {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = Id;
                ccp.BaseCurrency = swInstrument.BaseCurrency;
                ccp.QuoteCurrency = swInstrument.QuoteCurrency;
                ccp.SymbolSW = swInstrument.SymbolSW;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
            }

            ccp.LastPrice = ticker.Close;
            ccp.BaseCurrency24HrVolume = ticker.Vol;
            return ccp;

        }

        /// <summary>
        /// Fetches all tickers and picks the one whose Symbol equals SymbolExchange exactly. If
        /// none matches, nothing is updated.
        /// </summary>
        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            var allTickers = await HTXMarketDataProvider.GetAllTickers();

            var ticker = allTickers.Where(x => x.Symbol == swInstrument.SymbolExchange).FirstOrDefault();
            if (ticker is not null)
            {
                // Routed through the BBO ticker handler, so the REST result lands in the same
                // _bbos cache and notifies the same subscribers.
                await HandleSymbolTickerMessageForBBO(ticker);
            }
        }

        /// <summary>
        /// QueryBobStabilityAndUpdateBobInfo
        /// </summary>
        /// <returns></returns>
        protected async override Task QueryBobStabilityAndUpdateBobInfo()
        {
            // Any exception from the status request or the parsing marks public REST data as
            // unstable.
            try
            {
                var status = await HTXMarketDataProvider.GetMarketStatus();

                // A MarketStatus of 1 marks the data stable and returns without looking at the
                // halt times.
                if (status.MarketStatus == 1)
                {
                    _bobInfo.PublicRestDataIsStable = true;
                    return;
                }

                var startTimeOfMaintenanceUtc = TimeUtils.DateTimeFromMilliseconds(status.HaltStartTime);
                DateTime endTimeOfMaintenanceUtc;
                // A HaltEndTime of 0 is treated as open-ended. The data is then unstable from
                // HaltStartTime onward, with no end.
                if (status.HaltEndTime == 0)
                {
                    endTimeOfMaintenanceUtc = DateTime.MaxValue;
                }
                else
                {
                    endTimeOfMaintenanceUtc = TimeUtils.DateTimeFromMilliseconds(status.HaltEndTime);
                }

                var now = SWDateTime.UTCNow;
                // The halt window is inclusive at both ends. Times before the start or after the
                // end count as stable.
                if (now >= startTimeOfMaintenanceUtc && now <= endTimeOfMaintenanceUtc)
                {
                    _bobInfo.PublicRestDataIsStable = false;
                }
                else
                {
                    _bobInfo.PublicRestDataIsStable = true;
                }
            }
            catch (Exception)
            {
                _bobInfo.PublicRestDataIsStable = false;
            }
        }

        /// <summary>
        /// Converts a HTX candle to a generic MarketCandle
        /// </summary>
        private void UpdateMarketCandle(HTX_Candle htxCandle, IMarketCandle marketCandle, DateTime utcNow)
        {
            // Id is converted as seconds since the epoch, and Amount is used as the candle volume.
            marketCandle.StartDateTimeUTC = TimeUtils.DateTimeFromSeconds(htxCandle.Id);
            marketCandle.Open = htxCandle.Open;
            marketCandle.High = htxCandle.High;
            marketCandle.Low = htxCandle.Low;
            marketCandle.Close = htxCandle.Close;
            marketCandle.Volume = htxCandle.Amount;
            // Final is judged against the time passed in. Live messages pass the receive time, and
            // history requests pass the time taken before the request.
            marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
        }

        /// <summary>
        /// Supported Intervals
        /// </summary>
        /// <returns></returns>
        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument)
        {
            // The list follows the dictionary's key order and is the same for every instrument.
            return _swIntervalToExchangeIntervalMapping.Keys.ToList();
        }

        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument, [NotNullWhen(true)] out string? exchangeSpecificInterval)
        {
            // Returns false, with a null out value, for any interval not in the reverse map.
            return _swIntervalToExchangeIntervalMapping.TryGetValue(interval, out exchangeSpecificInterval);
        }

        protected override void PopulateCandleIntervalMappings()
        {
            // Each exchange period string maps to one Interval. "60min" is the exchange's string
            // for one hour.
            _exchangeIntervalToSWIntervalMapping.Add("1min", Interval._1MINUTE);
            _exchangeIntervalToSWIntervalMapping.Add("5min", Interval._5MINUTE);
            _exchangeIntervalToSWIntervalMapping.Add("15min", Interval._15MINUTE);
            _exchangeIntervalToSWIntervalMapping.Add("30min", Interval._30MINUTE);
            _exchangeIntervalToSWIntervalMapping.Add("60min", Interval._1HOUR);
            _exchangeIntervalToSWIntervalMapping.Add("4hour", Interval._4HOUR);
            _exchangeIntervalToSWIntervalMapping.Add("1day", Interval._1DAY);
            _exchangeIntervalToSWIntervalMapping.Add("1week", Interval._1WEEK);
            _exchangeIntervalToSWIntervalMapping.Add("1mon", Interval._1MONTH);

            // Each entry is copied in reverse into the second dictionary, so both maps always hold
            // the same pairs.
            foreach (var current in _exchangeIntervalToSWIntervalMapping)
            {
                // The reverse map is built with Add, which throws on a repeated key, so each
                // MITEVEX interval may appear only once above.
                _swIntervalToExchangeIntervalMapping.Add(current.Value, current.Key);
            }
        }

        /// <summary>
        /// Used as the callback given to each full order book at creation. It forwards only the
        /// exchange symbol to the provider's refresh.
        /// </summary>
        private async Task RefreshOrderBook(UniqueExchangeSymbol ues)
        {
            await HTXMarketDataProvider.RefreshOrderBook(ues.SymbolExchange);
        }
    }
}
