/*
 * Turns Bybit's listings and public market data, fetched and streamed through
 * BybitMarketDataProvider, into the engine's currencies, instruments, order books, trades, prices,
 * BBOs, trade metadata, candles and funding rates. Listing builds fresh dictionaries from the
 * provider's instruments, which are grouped by category, and hands them to the base to apply and
 * notify. Each subscription gives the provider a handler cached per feed and instrument. Each
 * handler updates that symbol's state in the base's shared dictionaries and then notifies the
 * symbol's subscribers. REST methods resolve the instrument from its SW symbol, map its instrument
 * kind back to a Bybit category and call the provider.
 */
using System.Diagnostics.CodeAnalysis;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;
using BBO = MITEVEX.Engine.Models.Public.BBO;
using Interval = MITEVEX.Models.EngineModels.Interval;
using SWCurrency = MITEVEX.Engine.EngineModels.Public.SWCurrency;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;
using SWTrade = MITEVEX.Models.EngineModels.SWTrade;
using SWTradeMetadatum = MITEVEX.Models.EngineModels.SWTradeMetadatum;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// Bybit's listings and public data in the engine's terms: spot pairs, linear (USDT and USDC
    /// settled) and inverse (coin settled) contracts, their books, trades, tickers and klines.
    /// </summary>
    public class BybitBob : Bob
    {
        /// <summary>
        /// Maps Bybit's category strings to the engine's instrument kinds. Category and
        /// RefreshOrderBook search it backwards with First, which throws when a kind has no
        /// category here.
        /// </summary>
        private static readonly Dictionary<string, ExchangeInstrumentKind> _categoryKinds = new()
        {
            { "spot", ExchangeInstrumentKind.Spot },
            { "linear", ExchangeInstrumentKind.LinearDerivative },
            { "inverse", ExchangeInstrumentKind.InverseDerivative },
        };

        /// <summary>
        /// Filled by PopulateCandleIntervalMappings with Bybit's interval codes; its keys are the
        /// only intervals this class accepts for streams, history and the supported list.
        /// </summary>
        private readonly Dictionary<Interval, string> _intervals = new();

        public BybitBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        /// <summary>
        /// Cast on every use, so it throws InvalidCastException if the base was given any other
        /// kind of provider.
        /// </summary>
        private BybitMarketDataProvider Provider => (BybitMarketDataProvider)MarketDataProvider;

        /// <summary>
        /// Reverse lookup of the category from the instrument kind; for example, LinearDerivative
        /// gives "linear".
        /// </summary>
        private static string Category(SWInstrument swInstrument) => _categoryKinds.First(c => c.Value == swInstrument.ExchangeInstrumentKind).Key;

        #region Listing

        protected override async Task UpdateSWCurrencies()
        {
            var currencies = new SWConcDictionary<string, SWCurrency>();
            // Gathers the base, quote and settle coin of every instrument in every category,
            // whatever its status, and drops null, empty and repeated names. For example, a
            // BTCUSDT spot pair and a BTCUSD inverse contract settled in BTC yield BTC, USDT and
            // USD.
            foreach (var coin in Provider.Instruments.Values.SelectMany(i => i.Values).SelectMany(i => new[] { i.BaseCoin, i.QuoteCoin, i.SettleCoin }).Where(c => !string.IsNullOrEmpty(c)).Distinct())
            {
                // The engine name and the exchange name are the same coin string.
                currencies.TryAdd(coin!, new SWCurrency { BobId = Id, CurrencySW = coin!, CurrencyExchange = coin! });
            }
            await UpdateSWCurrenciesToOnlyAndNotify(currencies);
        }

        /// <summary>
        /// Only symbols that are trading are listed; futures with a delivery date keep it as expiry.
        /// </summary>
        protected override async Task UpdateSWInstruments()
        {
            var newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            foreach (var (category, instruments) in Provider.Instruments)
            {
                // Status must equal "Trading" exactly; any other value, including null, keeps the
                // instrument out of the new set.
                foreach (var instrument in instruments.Values.Where(i => i.Status == "Trading"))
                {
                    var swInstrument = CreateSWInstrument(category, instrument);
                    // On a SymbolSW clash, the first instrument met is kept and each later one is
                    // only logged.
                    if (!newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument))
                    {
                        await Logger.Warn($"There is a duplicate symbolSW {swInstrument.SymbolSW} in Bob on {ExchangeName}.");
                    }
                }
            }
            // Runs after every instrument is in the dictionary, because
            // SetDerivativeDisplayBaseCurrency is given the whole set along with each derivative.
            // ToList fixes the list of derivatives before that work starts.
            foreach (var derivative in newSWInstruments.Values.Where(i => i.InstrumentKind != InstrumentKind.Spot).ToList())
            {
                await SetDerivativeDisplayBaseCurrency(newSWInstruments, derivative);
            }
            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        private SWInstrument CreateSWInstrument(string category, Bybit_Instrument instrument)
        {
            bool spot = category == "spot";
            bool inverse = category == "inverse";
            // DeliveryTime must be present and above 0 to count as expiring, so null or 0 marks a
            // perpetual; spot instruments never use this flag.
            bool expiring = instrument.DeliveryTime is > 0;
            // MaxQuantityMarket falls back to the limit-order maximum when no market maximum is
            // given, and QuantityStepSize falls back to BasePrecision when QtyStep is absent.
            // Native amend and reduce-only market orders are enabled only for non-spot
            // instruments.
            var swInstrument = new SWInstrument
            {
                BobId = Id,
                ExchangeName = ExchangeName.Bybit,
                ExchangeSite = ExchangeSite,
                ExchangeTradingView = "BYBIT",
                SymbolExchange = instrument.Symbol,
                BaseCurrency = instrument.BaseCoin,
                QuoteCurrency = instrument.QuoteCoin,
                ExchangeInstrumentKind = _categoryKinds[category],
                InstrumentKind = spot ? InstrumentKind.Spot : expiring ? InstrumentKind.Future : InstrumentKind.Perp,
                // Inverse contracts are sized in the quote currency (USD), the others in the base coin.
                DefaultQuantityCurrencyType = inverse ? CurrencyType.Quote : CurrencyType.Base,
                ExposureCurrencyType = CurrencyType.Base,
                SWInstrumentTradeable = true,
                MinQuantity = instrument.LotSizeFilter.MinOrderQty,
                MaxQuantityLimit = instrument.LotSizeFilter.MaxOrderQty,
                MaxQuantityMarket = instrument.LotSizeFilter.MaxMktOrderQty ?? instrument.LotSizeFilter.MaxOrderQty,
                QuantityStepSize = instrument.LotSizeFilter.QtyStep ?? instrument.LotSizeFilter.BasePrecision,
                PriceStepSize = instrument.PriceFilter.TickSize,
                PostOnlySupported = true,
                MarketOrdersSupported = true,
                CanDoNativeAmendOrder = !spot,
                ReduceOnlyMarketSupported = !spot,
                SupportedTimeInForce = [TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel, TimeInForce.FillOrKill],
                NotifyBBOFromOrderBook = false,
            };
            // Settlement, reduce-only TIFs, funding, expiry and margin mode apply only to
            // derivatives, so spot instruments leave these at their defaults.
            if (!spot)
            {
                swInstrument.SettlementCurrency = instrument.SettleCoin;
                swInstrument.ReduceOnlyTIFSupported = [TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel, TimeInForce.FillOrKill];
                // A perpetual takes the funding interval from the listing, while a dated future
                // gets null.
                swInstrument.FundingIntervalInMinutes = expiring ? null : instrument.FundingInterval;
                // DeliveryTime is in milliseconds; the ! is safe here because expiring already
                // required a value.
                swInstrument.ExpiryDateTime = expiring ? TimeUtils.DateTimeFromMilliseconds(instrument.DeliveryTime!.Value) : null;
                swInstrument.MarginModeRequired = true;
            }
            // SetSymbolSW must run first, since the TradingView symbol below is copied from
            // SymbolSW.
            SetSymbolSW(swInstrument);
            SetDisplayCurrenciesAndMultiplier(swInstrument, swInstrument.BaseCurrency, swInstrument.QuoteCurrency);
            swInstrument.SymbolTradingView = swInstrument.SymbolSW;
            return swInstrument;
        }

        #endregion

        #region Subscriptions

        /// <summary>
        /// Keyed by feed name and SymbolSW joined with "|", for example "bbo|" plus the SW symbol.
        /// Each entry holds the delegate typed for that feed's message.
        /// </summary>
        private readonly SWConcDictionary<string, Delegate> _handlers = new();

        /// <summary>
        /// One handler per instrument and feed, so an unsubscription removes the very handler its
        /// subscription added.
        /// </summary>
        private Func<T, Task> Handler<T>(string feed, SWInstrument swInstrument, Func<SWInstrument, T, Task> onMessage)
            => (Func<T, Task>)_handlers.GetOrAdd($"{feed}|{swInstrument.SymbolSW}", _ => (Func<T, Task>)(m => onMessage(swInstrument, m)));

        /// <summary>
        /// Prices, BBO, metadata and converter each give a different cached handler for the same
        /// ticker stream, so each feed can be subscribed and unsubscribed on its own.
        /// </summary>
        protected override Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, Category(swInstrument), swInstrument.SymbolExchange, Handler<Bybit_Ticker>("prices", swInstrument, OnTickerForPrices));

        protected override Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, Category(swInstrument), swInstrument.SymbolExchange, Handler<Bybit_Ticker>("bbo", swInstrument, OnTickerForBBO));

        protected override Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, Category(swInstrument), swInstrument.SymbolExchange, Handler<Bybit_Ticker>("metadata", swInstrument, OnTickerForTradeMetadata));

        protected override Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
            => Provider.SubscribeToTicker(subscribeType, Category(swInstrument), swInstrument.SymbolExchange, Handler<Bybit_Ticker>("converter", swInstrument, OnTickerForCurrencyConverter));

        /// <summary>
        /// The latest trade over REST comes first, so a market that has not traded since still has
        /// a last price; the stream's trades follow.
        /// </summary>
        protected override async Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // Only on subscribe, Take(1) sends at most one REST trade through OnTrade before
                // the stream starts; an empty reply sends nothing.
                foreach (var trade in (await Provider.GetRecentTrades(Category(swInstrument), swInstrument.SymbolExchange)).Take(1))
                {
                    await OnTrade(swInstrument, trade);
                }
            }
            // Subscribe and unsubscribe both use the same cached handler, so the provider receives
            // the very delegate to remove.
            await Provider.SubscribeToTrades(subscribeType, Category(swInstrument), swInstrument.SymbolExchange, Handler<Bybit_PublicTrade>("trades", swInstrument, OnTrade));
        }

        /// <summary>
        /// The book exists before the subscription, so the first snapshot has somewhere to land, and
        /// goes after the unsubscription, so late deltas find none and are dropped.
        /// </summary>
        protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // TryAdd keeps any book already held for the symbol, so a repeat subscribe does
                // not reset it. RefreshOrderBook is passed to the book as its way to reload.
                _fullOrderBooks.TryAdd(swInstrument.SymbolSW, new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW,
                    swInstrument.DefaultQuantityCurrencyType, false, RefreshOrderBook, Logger));
                await Provider.SubscribeToOrderBook(subscribeType, Category(swInstrument), swInstrument.SymbolExchange, Handler<Bybit_OrderBook>("book", swInstrument, OnBook));
            }
            else
            {
                // Unsubscribe happens before the book is removed, so messages that arrive in
                // between still have a book to update.
                await Provider.SubscribeToOrderBook(subscribeType, Category(swInstrument), swInstrument.SymbolExchange, Handler<Bybit_OrderBook>("book", swInstrument, OnBook));
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out _);
            }
        }

        /// <summary>
        /// The kline handler is keyed per instrument only, so every interval of one instrument
        /// shares it, and OnKline tells intervals apart from each message.
        /// </summary>
        protected override Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
            => Provider.SubscribeToKlines(subscribeType, Category(swInstrument), exchangeCandleSubcription, Handler<Bybit_Kline>("klines", swInstrument, OnKline));

        /// <summary>
        /// Values are Bybit's codes: minutes as numbers up to "720", then "D", "W" and "M". Any
        /// interval not listed is unsupported everywhere in this class.
        /// </summary>
        protected override void PopulateCandleIntervalMappings()
        {
            _intervals[Interval.OneMinute] = "1";
            _intervals[Interval.ThreeMinute] = "3";
            _intervals[Interval.FiveMinute] = "5";
            _intervals[Interval.FifteenMinute] = "15";
            _intervals[Interval.ThirtyMinute] = "30";
            _intervals[Interval.OneHour] = "60";
            _intervals[Interval.TwoHours] = "120";
            _intervals[Interval.FourHours] = "240";
            _intervals[Interval.SixHours] = "360";
            _intervals[Interval.TwelveHours] = "720";
            _intervals[Interval.OneDay] = "D";
            _intervals[Interval.OneWeek] = "W";
            _intervals[Interval.OneMonth] = "M";
        }

        /// <summary>
        /// Lists exactly the intervals PopulateCandleIntervalMappings has added, whatever the
        /// instrument.
        /// </summary>
        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument) => _intervals.Keys.ToList();

        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument, [NotNullWhen(true)] out string exchangeSpecificInterval)
        {
            // On a miss, the out value is null and the result is false; the ! only satisfies the
            // NotNullWhen contract.
            return _intervals.TryGetValue(interval, out exchangeSpecificInterval!);
        }

        #endregion

        #region Handlers

        /// <summary>
        /// A snapshot replaces the book; a delta sets each level, where a size of 0 removes it.
        /// </summary>
        private async Task OnBook(SWInstrument swInstrument, Bybit_OrderBook book)
        {
            // Messages for a symbol with no book are dropped, for example ones that arrive after
            // unsubscribe has removed it.
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                return;
            }
            // A timestamp of 0 falls back to the local UTC clock.
            var timestampUTC = book.Timestamp == 0 ? SWDateTime.UTCNow : TimeUtils.DateTimeFromMilliseconds(book.Timestamp);
            // Each level is read as [price, size], so index 0 is the price and index 1 the size.
            var bids = book.Bids.Select(level => new OrderBookEntry { Price = level[0], Size = level[1] }).ToList();
            var offers = book.Asks.Select(level => new OrderBookEntry { Price = level[0], Size = level[1] }).ToList();
            if (book.Type == "snapshot")
            {
                // If the bootstrap fails, the method returns without notifying anyone.
                if (!await orderBook.BootstrapOrderBookFromFullSnapShot(bids, offers, timestampUTC))
                {
                    return;
                }
            }
            else
            {
                // Deltas are skipped until a snapshot has made the book valid, so they are never
                // applied to an unknown state.
                if (!orderBook.StateValid)
                {
                    return;
                }
                foreach (var bid in bids)
                {
                    // Size 0 deletes the level and any other size inserts or replaces it. For
                    // example, bids [[100,0],[99,2]] remove the 100 level and set 99 to 2. The
                    // first failed update stops the message, leaving later levels unapplied and
                    // sending no notification.
                    if (!await (bid.Size == 0 ? orderBook.DeleteBid(bid, timestampUTC) : orderBook.InsertOrUpdateBid(bid, timestampUTC))) return;
                }
                foreach (var offer in offers)
                {
                    if (!await (offer.Size == 0 ? orderBook.DeleteOffer(offer, timestampUTC) : orderBook.InsertOrUpdateOffer(offer, timestampUTC))) return;
                }
            }
            // One notification per message, sent only after every level has been applied.
            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
        }

        private async Task RefreshOrderBook(UniqueExchangeSymbol ues)
        {
            // Maps the book's instrument kind back to a category, fetches the book over REST, and
            // hands it to OnBook, which treats it by its Type like a stream message. Nothing
            // happens if the symbol no longer resolves to an instrument.
            var category = _categoryKinds.First(c => c.Value == ues.ExchangeInstrumentKind).Key;
            if (GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out var swInstrument))
            {
                await OnBook(swInstrument, await Provider.GetOrderBook(category, ues.SymbolExchange));
            }
        }

        private async Task OnTrade(SWInstrument swInstrument, Bybit_PublicTrade trade)
        {
            // Side "Buy" gives Buy; any other value, including null, counts as Sell.
            var swTrade = new SWTrade
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = trade.Symbol,
                TradeID = trade.TradeId,
                DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(trade.Time),
                Price = trade.Price,
                Volume = trade.Size,
                BuySell = trade.Side == "Buy" ? BuySell.Buy : BuySell.Sell,
            };
            // The latest trade is stored even when nobody subscribes, so it remains available for
            // later readers.
            _swTrades[swInstrument.SymbolSW] = swTrade;
            if (_swTradeSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, swTrade.GetDTO());
            }
        }

        private async Task OnTickerForPrices(SWInstrument swInstrument, Bybit_Ticker ticker)
        {
            var price = _swPrices.GetOrAdd(swInstrument.SymbolSW, _ => new SWPrice(ExchangeName, ExchangeSite, Id) { SymbolSW = swInstrument.SymbolSW });
            // Only fields the ticker carries overwrite the stored price, so a delta without a last
            // price keeps the old one.
            if (ticker.LastPrice != null) price.LastPrice = ticker.LastPrice;
            if (ticker.MarkPrice != null) price.MarkPrice = ticker.MarkPrice;
            if (ticker.IndexPrice != null) price.IndexPrice = ticker.IndexPrice;
            // Subscribers hear only when a value was set, and the dirty flag is cleared only when
            // they are notified; with no subscribers it stays set.
            if (price.IsDirty && _swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                price.IsDirty = false;
                await NotifyChanged(subscribers, price.GetDTO());
            }
        }

        private async Task OnTickerForBBO(SWInstrument swInstrument, Bybit_Ticker ticker)
        {
            // The BBO updates on every ticker and is sent on every ticker that has subscribers,
            // even when no side changed.
            var bbo = UpdateBBO(swInstrument, ticker);
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, bbo.GetDTO());
            }
        }

        /// <summary>
        /// A stream delta may carry one side only; the other keeps its last value.
        /// </summary>
        private BBO UpdateBBO(SWInstrument swInstrument, Bybit_Ticker ticker)
        {
            var bbo = _bbos.GetOrAdd(swInstrument.SymbolSW, _ => new BBO(ExchangeName, ExchangeSite, Id)
            {
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = swInstrument.SymbolExchange,
                ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind,
                SizeCurrencyType = swInstrument.DefaultQuantityCurrencyType,
            });
            // The time is set on local receipt, not taken from the exchange.
            bbo.DateTimeUTC = SWDateTime.UTCNow;
            if (ticker.Bid1Price != null) bbo.Bid = ticker.Bid1Price.Value;
            if (ticker.Bid1Size != null) bbo.BidSize = ticker.Bid1Size.Value;
            if (ticker.Ask1Price != null) bbo.Offer = ticker.Ask1Price.Value;
            if (ticker.Ask1Size != null) bbo.OfferSize = ticker.Ask1Size.Value;
            return bbo;
        }

        private async Task OnTickerForTradeMetadata(SWInstrument swInstrument, Bybit_Ticker ticker)
        {
            var metadatum = _swTradeMetadata.GetOrAdd(swInstrument.SymbolSW, _ => new SWTradeMetadatum(ExchangeName, ExchangeSite, Id) { SymbolSW = swInstrument.SymbolSW });
            // As with prices, absent fields keep their last values, so metadata builds up across
            // partial deltas.
            if (ticker.Volume24h != null) metadatum.Volume24HrInDefaultCurrency = ticker.Volume24h;
            if (ticker.HighPrice24h != null) metadatum.High24Hr = ticker.HighPrice24h;
            if (ticker.LowPrice24h != null) metadatum.Low24Hr = ticker.LowPrice24h;
            if (ticker.Price24hPcnt != null) metadatum.Change24Hr = ticker.Price24hPcnt;
            if (ticker.OpenInterest != null) metadatum.OpenInterestInDefaultCurrency = ticker.OpenInterest;
            if (ticker.FundingRate != null)
            {
                // The rate and its APR are set together, with the APR worked out by the instrument
                // from the same rate.
                metadatum.PredictedFundingRate = ticker.FundingRate;
                metadatum.PredictedFundingAPR = swInstrument.CalculateAPR(ticker.FundingRate.Value);
            }
            // A missing or 0 NextFundingTime leaves the previous funding time in place.
            if (ticker.NextFundingTime is > 0) metadatum.PredictedFundingTimeUTC = TimeUtils.DateTimeFromMilliseconds(ticker.NextFundingTime.Value);
            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChangedForTradeMetadatumWithCurrencyConversions(subscribers, metadatum.GetDTO());
            }
        }

        private async Task OnTickerForCurrencyConverter(SWInstrument swInstrument, Bybit_Ticker ticker)
        {
            var price = GetOrAddCurrencyConverterPrice(swInstrument);
            if (ticker.Volume24h != null) price.BaseCurrency24HrVolume = ticker.Volume24h;
            // Sends only when the last price actually changes; a volume-only update is stored but
            // not sent.
            if (ticker.LastPrice != null && price.LastPrice != ticker.LastPrice)
            {
                price.LastPrice = ticker.LastPrice;
                if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
                {
                    await NotifyChangedWithoutBuffers(subscribers, price);
                }
            }
        }

        private CurrencyConverterPrice GetOrAddCurrencyConverterPrice(SWInstrument swInstrument)
        {
            // One converter price object per symbol, shared by the stream handler and the REST
            // methods below.
            return _currencyConverterPrices.GetOrAdd(swInstrument.SymbolSW, _ => new CurrencyConverterPrice
            {
                BobId = Id,
                SymbolSW = swInstrument.SymbolSW,
                BaseCurrency = swInstrument.BaseCurrency,
                QuoteCurrency = swInstrument.QuoteCurrency,
            });
        }

        private async Task OnKline(SWInstrument swInstrument, Bybit_Kline kline)
        {
            // Finds the Interval whose Bybit code matches the message; an unknown code falls to
            // default(Interval) through FirstOrDefault.
            var interval = _intervals.FirstOrDefault(kvp => kvp.Value == kline.Interval).Key;
            var subscription = new SWCandleSubscription { SymbolSW = swInstrument.SymbolSW, Interval = interval };
            // One candle object per symbol and interval, reused and overwritten by each message.
            var candle = _swMarketCandles.GetOrAdd(subscription, _ => CreateMarketCandle(swInstrument, interval));
            candle.StartDateTimeUTC = TimeUtils.DateTimeFromMilliseconds(kline.Start);
            candle.Open = kline.Open;
            candle.High = kline.High;
            candle.Low = kline.Low;
            candle.Close = kline.Close;
            candle.Volume = kline.Volume;
            // Final follows Bybit's Confirm flag, which tells a closed candle from one still
            // forming.
            candle.Final = kline.Confirm;
            // Notifies only when an assignment above changed the candle.
            if (candle.IsDirty)
            {
                await NotifyCandle(candle);
            }
        }

        #endregion

        #region REST

        private SWInstrument GetInstrument(string symbolSW)
        {
            // Throws for an unknown symbol, so each REST entry point below fails before any
            // request is sent.
            return TryGetSWInstrumentInternal(symbolSW, out var swInstrument) ? swInstrument
                : throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");
        }

        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            // Runs through the same UpdateBBO as the stream, so REST and stream updates land on
            // one shared object.
            var bbo = UpdateBBO(swInstrument, await Provider.GetTicker(Category(swInstrument), swInstrument.SymbolExchange));
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await NotifyChanged(subscribers, bbo.GetDTO());
            }
        }

        public override async Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
        {
            var swInstrument = GetInstrument(symbolSW);
            var ticker = await Provider.GetTicker(Category(swInstrument), swInstrument.SymbolExchange);
            var price = GetOrAddCurrencyConverterPrice(swInstrument);
            // Unlike the stream handler, this overwrites with the REST values even when they are
            // null.
            price.LastPrice = ticker.LastPrice;
            price.BaseCurrency24HrVolume = ticker.Volume24h;
            return price.GetDTO();
        }

        /// <summary>
        /// One request for every spot ticker.
        /// </summary>
        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            // One request serves every spot instrument; ToDictionary throws if the reply repeats a
            // symbol.
            var tickers = (await Provider.GetSpotTickers()).ToDictionary(t => t.Symbol);
            var prices = new List<CurrencyConverterPriceDTO>();
            foreach (var swInstrument in GetSWInstrumentsInternal().Where(i => i.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot))
            {
                // Spot instruments missing from the reply are skipped, so the result can be
                // shorter than the listing.
                if (tickers.TryGetValue(swInstrument.SymbolExchange, out var ticker))
                {
                    var price = GetOrAddCurrencyConverterPrice(swInstrument);
                    price.LastPrice = ticker.LastPrice;
                    price.BaseCurrency24HrVolume = ticker.Volume24h;
                    prices.Add(price.GetDTO());
                }
            }
            return prices;
        }

        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            var swInstrument = GetInstrument(symbolSW);
            // An interval with no Bybit code throws before any request is sent.
            if (!_intervals.TryGetValue(interval, out var bybitInterval))
            {
                throw new NotImplementedException($"{ExchangeName} does not support the interval {interval}.");
            }
            var klines = await Provider.GetKlines(Category(swInstrument), swInstrument.SymbolExchange, bybitInterval, startDateTimeUtc, endDateTimeUtc);
            // Returns one DTO per kline, in the order the provider gives them, converting start
            // times from milliseconds.
            return klines.Select(kline =>
            {
                var dto = CreateMarketCandleDto(swInstrument, interval);
                dto.StartDateTimeUTC = TimeUtils.DateTimeFromMilliseconds(kline.Start);
                dto.Open = kline.Open;
                dto.High = kline.High;
                dto.Low = kline.Low;
                dto.Close = kline.Close;
                dto.Volume = kline.Volume;
                dto.Final = kline.Confirm;
                return dto;
            }).ToList();
        }

        public override async Task<List<SWHistoricalFundingRateDTO>> GetHistoricalFundingRates(string symbolSW, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            var swInstrument = GetInstrument(symbolSW);
            var rates = await Provider.GetFundingRateHistory(Category(swInstrument), swInstrument.SymbolExchange, startDateTimeUtc, endDateTimeUtc);
            // FundingRateTimestamp is in milliseconds; each rate becomes one DTO, in the
            // provider's order.
            return rates.Select(r => CreateHistoricalFundingRateDTO(swInstrument, r.FundingRate, TimeUtils.DateTimeFromMilliseconds(r.FundingRateTimestamp))).ToList();
        }

        #endregion
    }
}
