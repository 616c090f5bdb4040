/*
 * Adapts the exchange's spot market data to the engine's common models: it turns the provider's
 * asset and pair lists into SWCurrency and SWInstrument records, sends each subscription request
 * to a provider feed together with a handler, and those handlers update caches inherited from Bob
 * (prices, BBOs, trades, trade metadata, candles, order books, converter prices) before notifying
 * subscribers. Each pair that offers leverage yields a second, margin instrument with the same
 * exchange symbol, so handlers resolve instruments through UniqueExchangeSymbol, which pairs that
 * symbol with an instrument kind. Instrument setup looks up base and quote through
 * TryGetSWCurrencyFromExchangeCurrency and throws when either is missing. Candle lookups stay
 * empty until PopulateCandleIntervalMappings has run. Full order books are created on subscribe,
 * fed by snapshot and incremental messages, and checked with a CRC32 checksum on every thousandth
 * message per symbol.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    /// <summary>
    /// Bob for spot pairs; margin variants of the same pairs are listed as instruments but marked
    /// not tradeable.
    /// </summary>
    public class KrakenSpotBob : Bob
    {
        /// <summary>
        /// Typed view of the inherited provider; the cast throws InvalidCastException if the
        /// provider passed to the constructor is of a different type.
        /// </summary>
        private KrakenSpotMarketDataProvider KrakenSpotMarketDataProvider => (KrakenSpotMarketDataProvider)MarketDataProvider;

        protected SWConcDictionary<string, long> _orderBookMessageCounter25 = new();
        /// <summary>
        /// Per-symbol count of full order book messages that produced a snapshot;
        /// HandleGeneralOrderBookMessage uses it to run the checksum check only on every thousandth
        /// message.
        /// </summary>
        protected SWConcDictionary<string, long> _orderBookMessageCounter1000 = new();

        /// <summary>
        /// Maps the exchange's interval strings, which are minute counts, to engine intervals;
        /// OnMarketCandle also parses these keys as integers to derive a candle's start time.
        /// </summary>
        private Dictionary<string, Interval> _exchangeIntervalToSWIntervalMapping = new Dictionary<string, Interval>();
        /// <summary>
        /// Reverse of the map above, built from it in PopulateCandleIntervalMappings, so adding a
        /// forward entry is enough to support a new interval.
        /// </summary>
        private Dictionary<Interval, string> _swIntervalToExchangeIntervalMapping = new Dictionary<Interval, string>();
        /// <summary>
        /// Single-permit gate that makes GetCurrencyConverterPrice handle one request at a time.
        /// </summary>
        private SemaphoreSlim _ccSemaphore = new SemaphoreSlim(1, 1);


        public KrakenSpotBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        protected override async Task UpdateSWCurrencies()
        {
            // Built fresh on each call and handed over whole, so currencies no longer listed by
            // the provider drop out of the result.
            SWConcDictionary<string, SWCurrency> newSWCurrencies = new SWConcDictionary<string, SWCurrency>();
            foreach (KrakenSpotAsset asset in KrakenSpotMarketDataProvider.ExchangeCurrencies.Values)
            {
                SWCurrency swCurrency = new SWCurrency();
                swCurrency.BobId = this.Id;
                swCurrency.CurrencyExchange = asset.AssetName;
                // The exchange code XBT is renamed to BTC; every other alternate name is used
                // unchanged as the engine currency name.
                swCurrency.CurrencySW = asset.AlternateName == "XBT" ? "BTC" : asset.AlternateName; //KRAKEN WHY?
                // Keyed by the engine name, so if two exchange assets end up with the same name,
                // the first one kept wins and later ones are silently dropped.
                newSWCurrencies.TryAdd(swCurrency.CurrencySW, swCurrency);
            }
            await UpdateSWCurrenciesToOnlyAndNotify(newSWCurrencies);
        }

        protected override async Task UpdateSWInstruments()
        {
            // Collects spot and margin instruments in one map, keyed by SymbolSW; the margin
            // variant is expected to get a different SymbolSW from SetSymbolSW, otherwise it is
            // rejected as a duplicate below.
            SWConcDictionary<string, SWInstrument> newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            foreach (KrakenSpotTradeableAsset ksi in KrakenSpotMarketDataProvider.ExchangeInstruments.Values)
            {
                try {
                    SWInstrument swInstrument = SetupKrakenSpotInstrumentInformation(ksi);

                    // A duplicate SymbolSW keeps the first instrument and only logs a warning.
                    if (!newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument))
                    {
                        await Logger.Warn("There is a duplicate symbolSW " + swInstrument.SymbolSW + " in Bob on "+ ExchangeName.ToString() + ". You might want to look at how to ensure uniqueness for symbolSW.");
                    }

                    // A pair with any leverage level on either side also gets a margin instrument
                    // sharing the same exchange symbol.
                    if (ksi.LeverageBuy.Length > 0 || ksi.LeverageSell.Length > 0)
                    {
                        SWInstrument swMarginInstrument = SetupKrakenMarginInstrumentInformation(ksi);
                        if (!newSWInstruments.TryAdd(swMarginInstrument.SymbolSW, swMarginInstrument))
                        {
                            await Logger.Warn("There is a duplicate symbolSW " + swMarginInstrument.SymbolSW + " in Bob on " + ExchangeName.ToString() + ". You might want to look at how to ensure uniqueness for symbolSW.");
                        }
                    }

                }
                catch(Exception e)
                {
                    await Logger.LogDebugMessageOnce(e.Message, null);
                    await Logger.LogWarningMessageOnce($"Could not create SWInstrument for {ksi.AssetName} on {ExchangeName}. Any data associated with this instrument will be unavailable.", null);
                    continue; 
                }          
            }
            // The whole map replaces the previous instrument set in one call, after every pair has
            // been processed.
            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        protected override async Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // Price and trade-metadata subscriptions both use the ticker feed, each with its own
            // handler.
            await KrakenSpotMarketDataProvider.SubscribeToTickerFeed(subscribeType, swInstrument.SymbolExchange, HandleTickerMessageForSWPrices);
        }

        protected override async Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await KrakenSpotMarketDataProvider.SubscribeToTradeFeed(subscribeType, swInstrument.SymbolExchange, HandleTradesMessage);
        }

        protected override async Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // Best bid and offer come from the spread feed rather than the order book.
            await KrakenSpotMarketDataProvider.SubscribeToSpreadFeed(subscribeType, swInstrument.SymbolExchange, HandleSpreadMessage);
        }

        protected override async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await KrakenSpotMarketDataProvider.SubscribeToTickerFeed(subscribeType, swInstrument.SymbolExchange, HandleTickerMessageForSWTradeMeta);
        }

        protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // Subscribing creates the book before the socket subscription, because
            // HandleGeneralOrderBookMessage drops messages for symbols that have no book,
            // including the first snapshot.
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // An existing book is reused, so a repeated subscribe does not reset its state.
                if(!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out OrderBookBase? fob))
                {
                    // The book is given RefreshFullOrderBook as its refresh callback, so an
                    // invalidated book asks the provider to resubscribe the full-depth feed.
                    fob = new FixedSizedDoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange,swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW, KrakenSpotMarketDataProvider.FullOrderBookDepth, swInstrument.DefaultQuantityCurrencyType, false, RefreshFullOrderBook, Logger, true);
                    _fullOrderBooks.TryAdd(swInstrument.SymbolSW, fob);
                }
                await KrakenSpotMarketDataProvider.SubscribeToOrderbook1000(subscribeType, swInstrument.SymbolExchange, HandleFullOrderBookMessage);
                
            }
            else
            {
                // Unsubscribing stops the feed first and then removes the book; any message that
                // still arrives afterward is dropped by the missing-book check.
                await KrakenSpotMarketDataProvider.SubscribeToOrderbook1000(subscribeType, swInstrument.SymbolExchange, HandleFullOrderBookMessage);
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out _);
            }
        }

        protected override async Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await KrakenSpotMarketDataProvider.SubscribeToTickerFeedForCurrencyConverter(subscribeType, swInstrument.SymbolExchange, HandleTickerForCurrencyConverterPrices);
        }

        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument swInstrument)
        {
            // The argument is ignored: every instrument reports the same intervals, and the list
            // is empty until PopulateCandleIntervalMappings has run.
            return _swIntervalToExchangeIntervalMapping.Keys.ToList();
        }

        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument, [NotNullWhen(true)] out string? exchangeSpecificInterval)
        {
            return _swIntervalToExchangeIntervalMapping.TryGetValue(interval, out exchangeSpecificInterval);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this must run only once per instance.
        /// </summary>
        protected override void PopulateCandleIntervalMappings()
        {
            _exchangeIntervalToSWIntervalMapping.Add("1", Interval.OneMinute);
            _exchangeIntervalToSWIntervalMapping.Add("5", Interval.FiveMinutes);
            _exchangeIntervalToSWIntervalMapping.Add("15", Interval.FifteenMinutes);
            _exchangeIntervalToSWIntervalMapping.Add("30", Interval.ThirtyMinutes);
            _exchangeIntervalToSWIntervalMapping.Add("60", Interval.OneHour);
            _exchangeIntervalToSWIntervalMapping.Add("240", Interval.FourHours);
            _exchangeIntervalToSWIntervalMapping.Add("1440", Interval.OneDay);
            _exchangeIntervalToSWIntervalMapping.Add("10080", Interval.OneWeek);

            // Inverts each pair, e.g. "60" to OneHour becomes OneHour to "60".
            foreach (KeyValuePair<string, Interval> kvp in _exchangeIntervalToSWIntervalMapping) _swIntervalToExchangeIntervalMapping.Add(kvp.Value, kvp.Key);

        }

        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {

            // Unknown symbols and unsupported intervals both throw instead of returning an empty
            // list.
            if (!TryGetSWInstrumentInternal(symbolSW, out SWInstrument? instrument))
            {
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString());
            }

            if (!_swIntervalToExchangeIntervalMapping.TryGetValue(interval, out string? exchangeSpecificInterval))
            {
                throw new NotImplementedException($"{ExchangeName} does not support the interval {interval}.");
            }

            List<KrakenSpotCandleRest> candles = await KrakenSpotMarketDataProvider.GetCandles(instrument.SymbolExchange, exchangeSpecificInterval, startDateTimeUtc, endDateTimeUtc);

            // One timestamp is taken for the whole batch, so every candle's Final flag is judged
            // against the same instant.
            DateTime utcNow = SWDateTime.UTCNow;
            List<MarketCandleDTO> marketCandles = new List<MarketCandleDTO>(candles.Count);
            foreach (KrakenSpotCandleRest candle in candles)
            {
                // Each REST candle becomes a new DTO; nothing is stored in the live candle cache.
                MarketCandleDTO marketCandle = CreateMarketCandleDto(instrument, interval);
                UpdateMarketCandle(candle, marketCandle, utcNow);
                marketCandles.Add(marketCandle);
            }

            return marketCandles;

        }

        protected override async Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
        {
            await KrakenSpotMarketDataProvider.SubscribeToCandles(subscribeType, exchangeCandleSubcription, OnMarketCandle);
        }

        private async Task OnMarketCandle(KrakenSpotCandleMessageSocket kc)
        {
            // Socket candles carry the exchange interval string; one that is missing from the
            // mapping is logged once and the message dropped.
            if (!_exchangeIntervalToSWIntervalMapping.TryGetValue(kc.Interval, out Interval interval))
            {
                await Logger.LogWarningMessageOnce("Could not retrieve MITEVEX interval from exchange interval " + kc.Interval + " on Exchange " + ExchangeName.ToString() + " when parsing candles.");
                return;
            }

            // The socket candle carries only its end time, so the start is derived by subtracting
            // the interval in seconds: an EndTime of 1000.7 with interval "5" gives 1000 - 300 =
            // 700. int.Parse throws for a non-numeric interval, but only mapped keys get this far.
            long startSeconds = ((long)Math.Floor(kc.Candle.EndTime) - int.Parse(kc.Interval) * 60L);
            DateTime utcNow = SWDateTime.UTCNow;

            // The same pair can be both a spot and a margin instrument, so one message updates the
            // candle for each kind that exists.
            foreach (ExchangeInstrumentKind ik in new ExchangeInstrumentKind[]{ExchangeInstrumentKind.Spot, ExchangeInstrumentKind.Margin })
            {
                UniqueExchangeSymbol ues = new UniqueExchangeSymbol(kc.Pair, ik);

                if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
                {
                    // A missing margin instrument is normal for pairs without leverage and is
                    // skipped silently; only a missing spot instrument is logged.
                    if (ik == ExchangeInstrumentKind.Spot)
                    {
                        await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + ues + " on Exchange " + ExchangeName.ToString() + " when parsing candles.");
                    }
                    continue;
                }

                SWCandleSubscription sWCandleSubscription = new SWCandleSubscription { SymbolSW = swInstrument.SymbolSW, Interval = interval };

                // Candles are cached per symbol and interval, created on the first message and
                // then updated in place.
                if (!_swMarketCandles.TryGetValue(sWCandleSubscription, out MarketCandle? marketCandle))
                {
                    marketCandle = CreateMarketCandle(swInstrument, interval);
                    _swMarketCandles.TryAdd(sWCandleSubscription, marketCandle);
                }

                UpdateMarketCandle(kc.Candle, startSeconds, marketCandle, utcNow);

                // Subscribers are notified only when the update changed the candle; the flag is
                // cleared after notifying so the next unchanged message stays silent.
                if (marketCandle.IsDirty)
                {
                    await NotifyCandle(marketCandle);
                    marketCandle.IsDirty = false;
                }
            }
        }

        private void UpdateMarketCandle(KrakenSpotCandleRest candle, MITEVEX.Models.DTO.Public.IMarketCandle marketCandle, DateTime utcNow)
        {
            // REST candles carry their own start time in seconds, so no derivation is needed,
            // unlike the socket overload below.
            marketCandle.StartDateTimeUTC = TimeUtils.DateTimeFromSeconds(candle.Time);
            marketCandle.Open = candle.Open;
            marketCandle.High = candle.High;
            marketCandle.Low = candle.Low;
            marketCandle.Close = candle.Close;
            marketCandle.Volume = candle.Volume;
            // Final is recomputed on every update, so an open candle becomes final once utcNow
            // passes its end.
            marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
        }

        private void UpdateMarketCandle(KrakenSpotCandleSocketValues candle, long startSeconds, MITEVEX.Models.DTO.Public.IMarketCandle marketCandle, DateTime utcNow)
        {
            // The start comes from the caller's end-time minus interval calculation, not from the
            // candle itself.
            marketCandle.StartDateTimeUTC = TimeUtils.DateTimeFromSeconds(startSeconds);
            marketCandle.Open = candle.Open;
            marketCandle.High = candle.High;
            marketCandle.Low = candle.Low;
            marketCandle.Close = candle.Close;
            marketCandle.Volume = candle.Volume;
            marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
        }

        public async Task HandleTickerMessageForSWPrices(KrakenSpotTickerMessageSocket kti)
        {
            // The margin instrument is handled first and is optional; pairs without leverage
            // simply have none.
            UniqueExchangeSymbol uesm = new UniqueExchangeSymbol(kti.Pair, ExchangeInstrumentKind.Margin);

            if (GetSWInstrumentFromUniqueExchangeSymbolInternal(uesm, out SWInstrument? swMarginInstrument))
            {
                // Price objects are created lazily on the first ticker for a symbol and kept in
                // the shared _swPrices cache.
                if (!_swPrices.TryGetValue(swMarginInstrument.SymbolSW, out SWPrice? swMarginPrice))
                {
                    swMarginPrice = new SWPrice(ExchangeName, ExchangeSite, Id);
                    swMarginPrice.SymbolSW = swMarginInstrument.SymbolSW;
                    _swPrices.TryAdd(swMarginInstrument.SymbolSW, swMarginPrice);
                }

                // A zero close price is ignored, so an empty or zero ticker never overwrites the
                // last known price; the close is used as both last and mark price.
                if (kti.Close.Price != decimal.Zero) swMarginPrice.LastPrice = kti.Close.Price;
                if (kti.Close.Price != decimal.Zero) swMarginPrice.MarkPrice = kti.Close.Price;

                // Subscribers are told only when the price object is dirty, and the flag is reset
                // after notifying; without subscribers the flag stays set until a later notify.
                if (_swPriceSubscribers.TryGetValue(swMarginInstrument.SymbolSW, out var subsMargin))
                    if (swMarginPrice.IsDirty)
                    {
                        await NotifyChanged(subsMargin, swMarginPrice.GetDTO());
                        swMarginPrice.IsDirty = false;
                    }

            }

            UniqueExchangeSymbol uesp = new UniqueExchangeSymbol(kti.Pair, ExchangeInstrumentKind.Spot);
            // Unlike the margin case, a missing spot instrument is an error and throws, after the
            // margin price may already have been updated.
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uesp, out SWInstrument? swSpotInstrument)) throw new Exception("Could not retrieve swInstrument from UniqueExchangeSymbol " + uesp + " on Exchange " + ExchangeName.ToString());

            if (!_swPrices.TryGetValue(swSpotInstrument.SymbolSW, out SWPrice? swSpotPrice))
            {
                swSpotPrice = new SWPrice(ExchangeName, ExchangeSite, Id);
                swSpotPrice.SymbolSW = swSpotInstrument.SymbolSW;
                _swPrices.TryAdd(swSpotInstrument.SymbolSW, swSpotPrice);
            }


            // Same zero-skip rule as for the margin price above.
            if (kti.Close.Price != decimal.Zero) swSpotPrice.LastPrice = kti.Close.Price;
            if (kti.Close.Price != decimal.Zero) swSpotPrice.MarkPrice = kti.Close.Price;

            if (_swPriceSubscribers.TryGetValue(swSpotInstrument.SymbolSW, out var subsSpot))
                if (swSpotPrice.IsDirty)
                {
                    await NotifyChanged(subsSpot, swSpotPrice.GetDTO());
                    swSpotPrice.IsDirty = false;
                }
        }

        public async Task HandleTickerMessageForSWTradeMeta(KrakenSpotTickerMessageSocket kti)
        {
            // Trade metadata is kept only for the spot instrument; the margin variant gets none.
            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(kti.Pair, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument)) throw new Exception("Could not retrieve swInstrument from UniqueExchangeSymbol " + ues + " on Exchange " + MarketDataProvider.Requestor.Key.ExchangeName.ToString());

            if (!_swTradeMetadata.TryGetValue(swInstrument.SymbolSW, out SWTradeMetadatum? swTradeMetadatum))
            {
                swTradeMetadatum = new SWTradeMetadatum(ExchangeName, ExchangeSite, Id);
                swTradeMetadatum.SymbolSW = swInstrument.SymbolSW;
                swTradeMetadatum.SymbolExchange = swInstrument.SymbolExchange;
                _swTradeMetadata.TryAdd(swInstrument.SymbolSW, swTradeMetadatum);
            }

            // Each 24-hour field is updated only when its ticker section is present, so missing
            // sections keep earlier values.
            if (kti.Volume != null) swTradeMetadatum.Volume24HrInDefaultCurrency = kti.Volume.Last24Hours;

            // The change needs both prices and a non-zero open to avoid dividing by zero.
            if (kti.Close != null && kti.OpenPrice?.Last24Hours != null && kti.OpenPrice.Last24Hours != decimal.Zero)
            {
                // Expressed as a fraction: close 105 against a 24-hour open of 100 gives 105 / 100
                // - 1 = 0.05.
                swTradeMetadatum.Change24Hr = (kti.Close.Price / kti.OpenPrice.Last24Hours) - 1;
            }

            if (kti.HighPrice != null) swTradeMetadatum.High24Hr = kti.HighPrice.Last24Hours;
            if (kti.LowPrice != null) swTradeMetadatum.Low24Hr = kti.LowPrice.Last24Hours;

            // Subscribers are notified on every ticker, changed or not, through the path that adds
            // currency conversions.
            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subs)) await NotifyChangedForTradeMetadatumWithCurrencyConversions(subs, swTradeMetadatum.GetDTO());
        }

        public async Task HandleSpreadMessage(KrakenSpotSpreadMessageSocket ksp)
        {
            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(ksp.Pair, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument)) throw new Exception("Could not retrieve swInstrument from UniqueExchangeSymbol " + ues + " on Exchange " + MarketDataProvider.Requestor.Key.ExchangeName.ToString());

            // The BBO record is created on the first spread message for a symbol; sizes are in the
            // primary currency.
            if (!_bbos.TryGetValue(swInstrument.SymbolSW, out BBO? bbo))
            {
                bbo = new BBO(ExchangeName, ExchangeSite, Id);
                bbo.SymbolExchange = swInstrument.SymbolExchange;
                bbo.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
                bbo.SymbolSW = swInstrument.SymbolSW;
                bbo.SizeCurrencyType = CurrencyType.Primary;
                _bbos.TryAdd(bbo.SymbolSW, bbo);
            }

            // The timestamp is the local receive time, not a time from the exchange message.
            bbo.DateTimeUTC = SWDateTime.UTCNow;
            bbo.Bid = ksp.Bid;
            bbo.BidSize = ksp.BidVolume;
            bbo.Offer = ksp.Ask;
            bbo.OfferSize = ksp.AskVolume;

            // Every spread message notifies subscribers, with no change check.
            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subs)) await NotifyChanged(subs, bbo.GetDTO());
        }

        public async Task HandleTradesMessage(KrakenSpotTradesMessage kt)
        {
            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(kt.Pair, ExchangeInstrumentKind.Spot);
            // Unlike the other handlers, an unknown pair here is logged once and dropped instead
            // of throwing.
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument)) 
            {
                await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + ues + " on Exchange " + ExchangeName.ToString() + " when parsing trade information.");
                return; 
            }


            // Trades are sorted by time so subscribers get them in order and the cache ends up
            // holding the latest one.
            foreach (KrakenSpotTradeValues trade in kt.Trades.ToList().OrderBy(t =>t.Time))
            {
                SWTrade swTrade = new SWTrade
                {
                    BobId = Id,
                    ExchangeName = ExchangeName,
                    SymbolSW = swInstrument.SymbolSW,
                    SymbolExchange = kt.Pair,
                    DateTimeUTC = TimeUtils.DateTimeFromSeconds((long)trade.Time),
                    Price = trade.Price,
                    Volume = trade.Volume,
                    BuySell = await GetTradeOrderSide(trade.Side),
                    OrderType = await GetTradeOrderType(trade.OrderType),
                    TradeID = trade.TradeId,
                };

                // Only the most recent trade per symbol is kept; each new trade replaces the
                // previous one.
                _swTrades.AddOrUpdate(swTrade.SymbolSW, swTrade, (key, oldValue) => swTrade);
                // Every trade is pushed to subscribers, one notification per trade.
                if (_swTradeSubscribers.TryGetValue(swInstrument.SymbolSW, out var subs)) await NotifyChanged(subs, swTrade.GetDTO());
            }

        }

        /// <summary>
        /// Maps the feed's one-letter codes: "m" to market, "l" to limit; anything else is logged
        /// once and returns Unknown.
        /// </summary>
        private async Task<OrderType> GetTradeOrderType(string type)
        {
            switch (type)
            {
                case "m":
                    return OrderType.Market;
                case "l":
                    return OrderType.Limit;
                default:
                    await Logger.LogWarningMessageOnce("Could not determine OrderType for an order on " + ExchangeName.ToString() + " from the string " + type);
                    return OrderType.Unknown;
            }
        }

        /// <summary>
        /// Maps "b" to buy and "s" to sell; anything else is logged once and returns Unknown.
        /// </summary>
        private async Task<BuySell> GetTradeOrderSide(string side)
        {
            switch (side)
            {
                case "b":
                    return BuySell.Buy;
                case "s":
                    return BuySell.Sell;
                default:
                    await Logger.LogWarningMessageOnce("Could not determine OrderSide for an order on " + ExchangeName.ToString() + " from the string " + side);
                    return BuySell.Unknown;
            }
        }

        private SWInstrument SetupKrakenSpotInstrumentInformation(KrakenSpotTradeableAsset ksi)
        {
            SWInstrument swInstrument = new SWInstrument();
            swInstrument.BobId = Id;
            swInstrument.InstrumentKind = InstrumentKind.Spot;
            swInstrument.ExchangeInstrumentKind = ExchangeInstrumentKind.Spot;
            swInstrument.ExchangeName = ExchangeName.KrakenSpot;
            swInstrument.ExchangeTradingView = "KRAKEN";
            swInstrument.ExchangeSite = KrakenSpotMarketDataProvider.ExchangeSite;
            // The websocket pair name is used as the exchange symbol, so socket messages, which
            // carry this name as their pair, resolve to this instrument.
            swInstrument.SymbolExchange = ksi.WebSocketPairName;

            // Failure throws so that UpdateSWInstruments skips the whole pair.
            if (!TryGetSWCurrencyFromExchangeCurrency(ksi.Base, out SWCurrencyDTO? baseCurrency))
            {
                throw new Exception("Could not look up BaseCurrency for symbol: " + swInstrument.SymbolExchange + " on " + ExchangeName.ToString() + ". This instrument will not be available on " + ExchangeName.ToString());
            }
            swInstrument.BaseCurrency = baseCurrency.CurrencySW;

            if (!TryGetSWCurrencyFromExchangeCurrency(ksi.Quote, out SWCurrencyDTO? quoteCurrency))
            {
                throw new Exception("Could not look up QuoteCurrency for symbol: " + swInstrument.SymbolExchange + " on " + ExchangeName.ToString() + ". This instrument will not be available on " + ExchangeName.ToString());
            }
            swInstrument.QuoteCurrency = quoteCurrency.CurrencySW;

            swInstrument.DefaultQuantityCurrencyType = CurrencyType.Primary;
            swInstrument.ExposureCurrencyType = CurrencyType.Primary;
            swInstrument.SWInstrumentTradeable = true;
            swInstrument.MinQuantity = ksi.OrderMin;
            // Step sizes come from decimal counts: LotDecimals 8 gives 10^-8 = 0.00000001, and
            // PairDecimals 1 gives a price step of 0.1.
            swInstrument.QuantityStepSize = (decimal)Math.Pow(10d, -ksi.LotDecimals);
            swInstrument.PriceStepSize = (decimal)Math.Pow(10d, -ksi.PairDecimals);
            swInstrument.SupportedTimeInForce.Add(TimeInForce.GoodTillCancelled);
            swInstrument.SupportedTimeInForce.Add(TimeInForce.ImmediateOrCancel);
            swInstrument.PostOnlySupported = true;
            swInstrument.MarketOrdersSupported = true;

            // SymbolSW is set after the currencies and kind are filled in, and SymbolTradingView
            // copies it, so this order must be kept.
            SetSymbolSW(swInstrument);
            SetDisplayCurrenciesAndMultiplier(swInstrument, swInstrument.BaseCurrency, swInstrument.QuoteCurrency, null);
            swInstrument.SymbolTradingView = swInstrument.SymbolSW;
            return swInstrument;
        }

        /// <summary>
        /// Builds the margin twin of a spot pair: same exchange symbol, currencies and steps, but a
        /// margin kind, quote-currency settlement, good-till-date support, and not tradeable.
        /// </summary>
        private SWInstrument SetupKrakenMarginInstrumentInformation(KrakenSpotTradeableAsset ksi)
        {
            SWInstrument swInstrument = new SWInstrument();
            swInstrument.BobId = Id;
            swInstrument.InstrumentKind = InstrumentKind.Margin;
            swInstrument.ExchangeInstrumentKind = ExchangeInstrumentKind.Margin;
            swInstrument.ExchangeName = ExchangeName.KrakenSpot;
            swInstrument.ExchangeTradingView = "KRAKEN";
            swInstrument.ExchangeSite = KrakenSpotMarketDataProvider.ExchangeSite;
            swInstrument.SymbolExchange = ksi.WebSocketPairName;

            if (!TryGetSWCurrencyFromExchangeCurrency(ksi.Base, out SWCurrencyDTO? baseCurrency))
            {
                throw new Exception("Could not look up BaseCurrency for symbol: " + swInstrument.SymbolExchange + " on " + ExchangeName.ToString() + ". This instrument will not be available on " + ExchangeName.ToString());
            }
            swInstrument.BaseCurrency = baseCurrency.CurrencySW;

            if (!TryGetSWCurrencyFromExchangeCurrency(ksi.Quote, out SWCurrencyDTO? quoteCurrency))
            {
                throw new Exception("Could not look up QuoteCurrency for symbol: " + swInstrument.SymbolExchange + " on " + ExchangeName.ToString() + ". This instrument will not be available on " + ExchangeName.ToString());
            }
            swInstrument.QuoteCurrency = quoteCurrency.CurrencySW;
            // Settlement is in the quote currency, which the spot instrument does not set.
            swInstrument.SettlementCurrency = swInstrument.QuoteCurrency;

            swInstrument.DefaultQuantityCurrencyType = CurrencyType.Primary;
            swInstrument.ExposureCurrencyType = CurrencyType.Primary;
            // Margin instruments are listed for market data only and are marked not tradeable.
            swInstrument.SWInstrumentTradeable = false;
            swInstrument.MinQuantity = ksi.OrderMin;
            swInstrument.QuantityStepSize = (decimal)Math.Pow(10d, -ksi.LotDecimals);
            swInstrument.PriceStepSize = (decimal)Math.Pow(10d, -ksi.PairDecimals);
            swInstrument.SupportedTimeInForce.Add(TimeInForce.GoodTillCancelled);
            swInstrument.SupportedTimeInForce.Add(TimeInForce.GoodTillDate);
            swInstrument.SupportedTimeInForce.Add(TimeInForce.ImmediateOrCancel);
            swInstrument.PostOnlySupported = true;
            swInstrument.MarketOrdersSupported = true;

            SetSymbolSW(swInstrument);
            SetDisplayCurrenciesAndMultiplier(swInstrument, swInstrument.BaseCurrency, swInstrument.QuoteCurrency, null);
            swInstrument.SymbolTradingView = swInstrument.SymbolSW;
            return swInstrument;
        }

        public async Task HandleFullOrderBookMessage(KrakenSpotOrderBookUpdate ou)
        {
            // Full order books exist only for spot instruments, so only the spot kind is looked
            // up; an unknown pair throws.
            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(ou.Pair, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument)) throw new Exception("Could not retrieve swInstrument from UniqueExchangeSymbol " + ues + " on Exchange " + ExchangeName.ToString());

            await HandleGeneralOrderBookMessage(ou, swInstrument, _fullOrderBooks, _orderBookMessageCounter1000);
        }

        public async Task HandleGeneralOrderBookMessage(KrakenSpotOrderBookUpdate ou, SWInstrument swInstrument, SWConcDictionary<string, OrderBookBase> orderBookDictionary, SWConcDictionary<string, long> _orderBookMessageCounter)
        {
            // Messages for a symbol with no book, because it was never subscribed or was
            // unsubscribed, are dropped before any parsing.
            if (!orderBookDictionary.TryGetValue(swInstrument.SymbolSW, out var orderBook)) return;
            
            // A null side counts as empty, so a message may carry only bids or only asks.
            int askLength = ou.Asks?.Length ?? 0;
            List<OrderBookEntry> asks = new List<OrderBookEntry>(askLength);
            for (int i = 0; i < askLength; i++)
            {
                    asks.Add(new OrderBookEntry() { Price = ou.Asks[i].Price, Size = ou.Asks[i].Volume });
            }
            int bidLength = ou.Bids?.Length ?? 0;
            List<OrderBookEntry> bids = new List<OrderBookEntry>(bidLength);
            for (int i = 0; i < bidLength; i++)
            {
                bids.Add(new OrderBookEntry() { Price = ou.Bids[i].Price, Size = ou.Bids[i].Volume});
            }

            // Exact type checks: a snapshot resets the book, an update patches it, and a message
            // of any other type changes nothing but still goes on to the snapshot, counter and
            // notify steps below.
            if (ou.GetType() == typeof(KrakenSpotBookSnapshotMessage))
            {
                long lastBidTimestamp = 0;
                // The snapshot time is the newest entry timestamp on either side, in milliseconds;
                // with both sides empty it is built from zero.
                if (ou.Bids?.Length > 0) lastBidTimestamp = Convert.ToInt64(ou.Bids.Max(x => x.Timestamp));
                
                long lastAskTimestamp = 0;
                if (ou.Asks?.Length > 0) lastAskTimestamp = Convert.ToInt64(ou.Asks.Max(x => x.Timestamp));

                DateTime timestamp = TimeUtils.DateTimeFromMilliseconds(Math.Max(lastBidTimestamp, lastAskTimestamp));

                // If bootstrapping fails, the message is neither counted nor sent to subscribers.
                if(!await orderBook.BootstrapOrderBookFromFullSnapShot(bids, asks, timestamp)) return;
            }
            else if (ou.GetType() == typeof(KrakenSpotBookUpdateMessage))
            {
                // Falls back to the local time when the update has no entries.
                DateTime updateTimestamp = SWDateTime.UTCNow;
                if (ou.Bids?.Length > 0)
                {
                    // Only the first entry's timestamp is used, and when both sides are present
                    // the ask timestamp is the one kept.
                    decimal? messageTimeStamp = ou.Bids?[0].Timestamp;
                    updateTimestamp = TimeUtils.DateTimeFromMilliseconds((long)messageTimeStamp.Value);
                }
                if (ou.Asks?.Length > 0)
                {
                    decimal? messageTimeStamp = ou.Asks?[0].Timestamp;
                    updateTimestamp = TimeUtils.DateTimeFromMilliseconds((long)messageTimeStamp.Value);
                }

                foreach (OrderBookEntry p in asks)
                {
                    // A zero size means the level was removed, so the level is deleted instead of
                    // stored with size zero.
                    if(p.Size == 0) await orderBook.DeleteOffer(p, updateTimestamp);
                    else await orderBook.InsertOrUpdateOffer(p, updateTimestamp);
                }
                foreach (OrderBookEntry p in bids)
                {
                    if (p.Size == 0) await orderBook.DeleteBid(p, updateTimestamp);
                    else await orderBook.InsertOrUpdateBid(p, updateTimestamp);
                }
            }

            // A null snapshot means the book cannot produce one yet, so nothing is counted or
            // sent.
            OrderBookSnapshot? obs = await orderBook.GetOrderBookSnapshot();
            if (obs == null) return;

            // The first message for a symbol starts the count at zero, so after the increment it
            // reads 1.
            if (!_orderBookMessageCounter.TryGetValue(swInstrument.SymbolSW, out long count))
            {
                count = 0;
                _orderBookMessageCounter.TryAdd(swInstrument.SymbolSW, 0);
            }

            count++;
            _orderBookMessageCounter[swInstrument.SymbolSW] = count;

            // The checksum runs only when the count is a multiple of 1000 (message 1000, 2000, and
            // so on), the message has a non-zero checksum, and the book is still valid; it runs
            // after the message is applied, so it covers the book's current top levels.
            if (count % 1000 == 0 && ou.Checksum > 0  && orderBook.StateValid && !CheckOrderBookStateValid(obs, ou.Checksum))
            {
                // On mismatch the book is invalidated and a refresh is requested, and this message
                // is not sent to subscribers.
                await orderBook.SetStateInvalidAndRefreshOrderBook("CRC32 Check failed.");
                return;
            }

            await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
        }

        public async Task HandleTickerForCurrencyConverterPrices(KrakenSpotTickerMessageSocket kti)
        {
            // Converter prices are kept only for the spot instrument; an unknown pair throws.
            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(kti.Pair, ExchangeInstrumentKind.Spot);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument)) throw new Exception("Could not retrieve swInstrument from UniqueExchangeSymbol " + ues + " on Exchange " + ExchangeName.ToString());

            if(!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out CurrencyConverterPrice? ccp))
            {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = Id;
                ccp.SymbolSW = swInstrument.SymbolSW;
                ccp.BaseCurrency = swInstrument.BaseCurrency;
                ccp.QuoteCurrency = swInstrument.QuoteCurrency;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
            }

            // Volume is updated on every ticker but never triggers a notification by itself.
            if (kti.Volume != null) ccp.BaseCurrency24HrVolume = kti.Volume.Last24Hours;

            // Subscribers are notified only when the last price actually changes, so repeated
            // tickers at the same price stay silent.
            if (kti.Close != null && ccp.LastPrice != kti.Close.Price)
            {
                ccp.LastPrice = kti.Close.Price;

                if(_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var subs)) await NotifyChangedWithoutBuffers(subs, ccp);
            }
        }

        /// <summary>
        /// Rebuilds the BBO from a REST ticker by wrapping it as a spread message and running it
        /// through the normal spread handler.
        /// </summary>
        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            KrakenSpotTickerMessageRest kti = await KrakenSpotMarketDataProvider.GetTickerInformation(swInstrument.SymbolExchange);
            KrakenSpotSpreadMessageSocket ksp = new KrakenSpotSpreadMessageSocket(kti);
            // The pair is set to the instrument's exchange symbol so that HandleSpreadMessage
            // resolves the same spot instrument.
            ksp.Pair = swInstrument.SymbolExchange;
            await HandleSpreadMessage(ksp);
        }


        public override Task<List<CurrencyConverterPriceDTO>?> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            // Always returns null; this Bob provides no bulk list of converter prices.
            return Task.FromResult<List<CurrencyConverterPriceDTO>?>(null);
        }

        /// <summary>
        /// Fetches one converter price over REST; the semaphore plus the 500 ms wait keep these
        /// requests one at a time and at least half a second apart.
        /// </summary>
        public override async Task<CurrencyConverterPriceDTO?> GetCurrencyConverterPrice(string symbolSW)
        {
            try
            {
                await _ccSemaphore.WaitAsync();

                // An unknown symbol returns null with a one-time warning, and the finally block
                // still releases the semaphore.
                if(!TryGetSWInstrumentInternal(symbolSW, out SWInstrument? instrument))
                {
                    await Logger.LogWarningMessageOnce("Could not look up swInstrument from SymbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString() + ". CurrencyConverterPrices might not be available for this instrument.");
                    return null;
                }

                await Task.Delay(500);
                // The REST last-close price overwrites the cached value directly, with no change
                // check and no subscriber notification.
                KrakenSpotTickerMessageRest kti = await KrakenSpotMarketDataProvider.GetTickerInformation(instrument.SymbolExchange);

                // Shares the cache with the ticker handler, so a later socket update compares
                // against this price.
                if (!_currencyConverterPrices.TryGetValue(instrument.SymbolSW, out CurrencyConverterPrice? ccp))
                {
                    ccp = new CurrencyConverterPrice();
                    ccp.BobId = Id;
                    ccp.BaseCurrency = instrument.BaseCurrency;
                    ccp.QuoteCurrency = instrument.QuoteCurrency;
                    ccp.SymbolSW = instrument.SymbolSW;
                    _currencyConverterPrices.TryAdd(instrument.SymbolSW, ccp);
                }

                ccp.LastPrice = kti.LastClosePrice;

                return ccp.GetDTO();
            }
            catch (Exception e)
            {
                await Logger.Error(e.Message, nameof(GetCurrencyConverterPrice));
                return null;
            }
            finally { _ccSemaphore?.Release(); }

        }

        /// <summary>
        /// Marks public REST data stable only when the status string is exactly "online"; any other
        /// value or any exception marks it unstable.
        /// </summary>
        protected override async Task QueryBobStabilityAndUpdateBobInfo()
        {
            try
            {
                var systemStatus = await KrakenSpotMarketDataProvider.GetSystemStatus();
                if (systemStatus.Status == "online") _bobInfo.PublicRestDataIsStable = true;
                else _bobInfo.PublicRestDataIsStable = false;
            }
            catch(Exception)
            {
                _bobInfo.PublicRestDataIsStable = false;
            }
        }

        private async Task RefreshOrderBook(UniqueExchangeSymbol ues)
        {
            await KrakenSpotMarketDataProvider.RefreshOrderBook(ues.SymbolExchange);
        }

        /// <summary>
        /// Passed to each full order book as its refresh callback; it asks the provider to refresh
        /// by exchange symbol.
        /// </summary>
        private async Task RefreshFullOrderBook(UniqueExchangeSymbol ues)
        {
            await KrakenSpotMarketDataProvider.RefreshFullOrderBook(ues.SymbolExchange);
        }

        /*
         * Kraken sample code taken from https://support.kraken.com/hc/en-us/articles/360027677512/
         * 
         * 
          * buildChecksumString(book) {
                const sumBids = book.bids.slice(0, 10)
                    .map(e => e[0].concat(e[1]))
                    .join('')
                    .replace(/[.0]/g, '');

                const sumAsks = book.asks.slice(0, 10)
                    .map(e => e[0].concat(e[1]))
                    .join('')
                    .replace(/[.0]/g, '');

                return sumAsks.concat(sumBids);
            }
            crc32(order) {
                var hex = BigInt(this.strCRC32(order)).toString(16); // integer output of CRC32 to hex
                return Number('0x'+hex.slice(-8)); // slice last 8 hex digits, hex to integer
            }

         */

        private bool CheckOrderBookStateValid(OrderBookSnapshot obs, uint checkSum)
        {
            // Builds the checksum input from the top 10 levels: all ask pairs in book order, then
            // all bid pairs. A side with fewer than 10 levels contributes only what it has.
            string asks = "";
            string bids = "";

            for (int i = 0; i < 10; i++)
            {
                if(i < obs.Offers.Count)
                {
                    // Each price and size is written in invariant culture, the decimal point
                    // removed, and leading zeros trimmed: price 0.05005 becomes "0.05005", then
                    // "005005", then "5005". A decimal keeps its scale, so trailing zeros it
                    // carries stay in the string.
                    string price = Convert.ToString(obs.Offers[i].Price, System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").TrimStart(new[] { '0' });
                    string size = obs.Offers[i].Size.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").TrimStart(new[] { '0' });
                    asks += price + size;
                }
                if(i < obs.Bids.Count)
                {
                    string price = Convert.ToString(obs.Bids[i].Price, System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").TrimStart(new[] { '0' });
                    string size = obs.Bids[i].Size.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").TrimStart(new[] { '0' });
                    bids += price + size;
                }
            }

            // Asks come before bids in the hashed string, the order the comparison depends on.
            string s = asks + bids;
            byte[] bytes = Encoding.ASCII.GetBytes(s);
            Force.Crc32.Crc32Algorithm crc32 = new Force.Crc32.Crc32Algorithm();
            byte[] hash = crc32.ComputeHash(bytes);
            // The four hash bytes are joined with the first byte as the most significant; the
            // shifted parts do not overlap, so the addition works like a bitwise OR.
            int l = (hash[0] << 24) + (hash[1] << 16) + (hash[2] << 8) + hash[3];

            // The uint checksum is reinterpreted as int, so the two match bit for bit even when
            // the sign bit is set.
            if(l != (int)checkSum) return false;

            return true;
        }

        public override void Dispose()
        {
           // The base class is disposed first, then both message counters are emptied.
           base.Dispose();

           _orderBookMessageCounter25.Clear();
           _orderBookMessageCounter1000.Clear();
        }
    }
}
