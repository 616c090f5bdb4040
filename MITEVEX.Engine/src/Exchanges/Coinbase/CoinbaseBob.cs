/*
 * Adapts Coinbase spot market data into the engine's shared models for the Bob base class.
 * UpdateSWCurrencies and UpdateSWInstruments rebuild currencies, instruments and the provider's
 * CoinbaseLookups from the provider's Instruments. Later paths depend on those lookups: socket
 * callbacks resolve ProductId through GetSWInstrumentFromProductLookup, and subscriptions pick a
 * socket symbol through GetInstrumentSocketSubscriptionSymbol. The Subscribe*Internal methods seed
 * caches from REST where needed, then register On* callbacks on the provider's socket feeds. Those
 * callbacks update per-symbol cached objects in base-class dictionaries such as _swPrices, _bbos
 * and _fullOrderBooks, and push DTOs to registered subscribers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using ConcurrentCollections;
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
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Coinbase;

internal class CoinbaseBob : Bob
{
    /// <summary>
    /// Casts on every access, so the provider passed to the constructor must be a
    /// CoinbaseMarketDataProvider; otherwise each member that reads this property throws
    /// InvalidCastException.
    /// </summary>
    private CoinbaseMarketDataProvider CoinbaseMarketDataProvider => (CoinbaseMarketDataProvider)MarketDataProvider;

    /// <summary>
    /// Filled only by PopulateCandleIntervalMappings. Keys are Coinbase granularity names such as
    /// "FIVE_MINUTE", and OnMarketCandle reads this map to turn the socket's resolution into an
    /// Interval.
    /// </summary>
    private Dictionary<string, Interval> _exchangeIntervalToSWIntervalMapping = new();
    /// <summary>
    /// Reverse of the map above and built from it. GetMarketCandleHistory and
    /// TryGetExchangeSpecificCandleIntervalForSocketSubscription look up the Coinbase name here.
    /// </summary>
    private Dictionary<Interval, string> _swIntervalToExchangeIntervalMapping = new();

    public CoinbaseBob(int id, IEngineMarketDataProviderBase marketDataProvider,
        IEngineExchangeServicePackage exchangeServicePackage) : base(
        id, marketDataProvider, exchangeServicePackage)
    {
    }

    /// <summary>
    /// Derives the currency set from the instruments the provider holds, so a currency appears here
    /// only if some product uses it as base or quote.
    /// </summary>
    protected override async Task UpdateSWCurrencies()
    {
        SWConcDictionary<string, SWCurrency> newSwCurrencies = new();

        foreach (CoinbaseInstrument instrument in CoinbaseMarketDataProvider.Instruments.Values)
        {
            SWCurrency swCurrencyBase = new SWCurrency();
            swCurrencyBase.BobId = Id;
            swCurrencyBase.CurrencyExchange = instrument.BaseCurrencyId;
            // The key is upper-cased while CurrencyExchange keeps the provider's spelling, so ids
            // that differ only in case collapse into one entry.
            swCurrencyBase.CurrencySW = instrument.BaseCurrencyId.ToUpper();
            // TryAdd keeps the first entry for each key. With BTC-USD and ETH-USD, USD is added
            // from BTC-USD and the second attempt is ignored.
            newSwCurrencies.TryAdd(swCurrencyBase.CurrencySW, swCurrencyBase);

            SWCurrency swCurrencyQuote = new SWCurrency();
            swCurrencyQuote.BobId = Id;
            swCurrencyQuote.CurrencyExchange = instrument.QuoteCurrencyId;
            swCurrencyQuote.CurrencySW = instrument.QuoteCurrencyId.ToUpper();
            newSwCurrencies.TryAdd(swCurrencyQuote.CurrencySW, swCurrencyQuote);
        }

        // Passes the complete set in one call after the loop, so the base class receives every
        // currency at once rather than one at a time.
        await UpdateSWCurrenciesToOnlyAndNotify(newSwCurrencies);
    }

    /// <summary>
    /// Rebuilds the instrument set and the provider's alias lookups together, one instrument at a
    /// time. Each instrument runs in its own try block, so one that throws is logged and skipped
    /// without stopping the rest.
    /// </summary>
    protected override async Task UpdateSWInstruments()
    {
        // Fallback used for both MinValue and QuantityStepSize when the exchange reports zero.
        int defaultMinValue = 1;
        SWConcDictionary<string, SWInstrument> newSWInstruments = new();

        //We also need to update the Coinbase lookups in case there are any newly listed instruments
        SWConcDictionary<string, CoinbaseLookup> newLookups = new SWConcDictionary<string, CoinbaseLookup>();

        foreach (CoinbaseInstrument instrument in CoinbaseMarketDataProvider.Instruments.Values)
            try
            {
                SWInstrument newSWInstrument = new SWInstrument();

                newSWInstrument.BaseCurrency = instrument.BaseCurrencyId;
                newSWInstrument.BobId = Id;
                newSWInstrument.DefaultQuantityCurrencyType = CurrencyType.BaseCurrency;
                newSWInstrument.ExchangeInstrumentKind = ExchangeInstrumentKind.Spot;
                newSWInstrument.ExchangeName = ExchangeName.Coinbase;
                newSWInstrument.ExchangeSite = CoinbaseMarketDataProvider.ExchangeSite;
                newSWInstrument.ExchangeTradingView = newSWInstrument.ExchangeName.ToString().ToUpper();
                newSWInstrument.ExposureCurrencyType = CurrencyType.BaseCurrency;
                newSWInstrument.InstrumentKind = InstrumentKind.Spot;
                newSWInstrument.MaxValueMarket = instrument.QuoteMaxSize;
                newSWInstrument.MaxValueLimit =
                    instrument.QuoteMaxSize; //Don't use the Coinbase limit because there's no exact size of max number of coins, just a max total. So we'll use max quote size.
                newSWInstrument.MaxValueCurrency = instrument.QuoteCurrencyId;
                // Both quantity caps are BaseMaxSize passed through RoundValueDownToStepSize with
                // BaseIncrement, so limit and market orders share one cap.
                newSWInstrument.MaxQuantityLimit =
                    NumberUtils.RoundValueDownToStepSize(instrument.BaseMaxSize, instrument.BaseIncrement);
                newSWInstrument.MaxQuantityMarket =
                    NumberUtils.RoundValueDownToStepSize(instrument.BaseMaxSize, instrument.BaseIncrement);
                newSWInstrument.MinQuantity = instrument.BaseMinSize;
                // Worked case: QuoteMinSize 0 gives MinValue 1, and QuoteMinSize 5 gives 5.
                newSWInstrument.MinValue = instrument.QuoteMinSize == 0
                    ? defaultMinValue
                    : instrument.QuoteMinSize;
                newSWInstrument.MinValueCurrency = instrument.QuoteCurrencyId;
                newSWInstrument.PriceStepSize = instrument.PriceIncrement;
                newSWInstrument.QuoteCurrency = instrument.QuoteCurrencyId;
                // Called once the currency fields are filled. SymbolSW, which is the key used
                // below for duplicate checks, is read only after this call.
                SetSymbolSW(newSWInstrument);
                // Same zero fallback as MinValue: an increment of 0 becomes a step of 1.
                newSWInstrument.QuantityStepSize = instrument.BaseIncrement == 0
                    ? defaultMinValue
                    : instrument.BaseIncrement;
                newSWInstrument.SymbolExchange = instrument.ProductId;
                // The two display symbols are concatenated without a separator, so BTC and USD
                // give BTCUSD.
                newSWInstrument.SymbolTradingView = instrument.BaseDisplaySymbol + instrument.QuoteDisplaySymbol;
                // Only these two time-in-force values are offered, and PostOnlySupported below is
                // set to match.
                newSWInstrument.SupportedTimeInForce.Add(TimeInForce.GoodTillCancel);
                newSWInstrument.SupportedTimeInForce.Add(TimeInForce.PostOnly);

                // Starts false, so any status other than the literal "online" leaves the
                // instrument untradeable.
                newSWInstrument.SWInstrumentTradeable = false;
                newSWInstrument.PostOnlySupported = true;

                // Limit-only products get MarketOrdersSupported false.
                newSWInstrument.MarketOrdersSupported = !instrument.LimitOnly;

                // Tradeable requires both status "online" and TradingDisabled false.
                if (instrument.Status == "online")
                    newSWInstrument.SWInstrumentTradeable = Convert.ToBoolean(!instrument.TradingDisabled);

                //Add a lookup if necessary
                CoinbaseLookup coinbaseLookup = new CoinbaseLookup();
                // Products without AliasTo entries go into the instrument set and get a lookup
                // from their ProductId to BASE-QUOTE. Products with AliasTo entries are not added
                // as instruments; only their lookups are kept.
                if (instrument.AliasTo.Count == 0)
                {
                    // On a duplicate SymbolSW the first instrument wins, and the duplicate gets no
                    // lookup either.
                    if (!newSWInstruments.TryAdd(newSWInstrument.SymbolSW, newSWInstrument))
                    {
                        await Logger.Warn("There is a duplicate symbolSW " + newSWInstrument.SymbolSW +
                                          " in CoinbaseBob. You might want to look at how to ensure uniqueness for symbolSW.");
                    }
                    else
                    {
                        coinbaseLookup.AliasSymbolExchange = newSWInstrument.SymbolExchange;
                        // The underlying symbol is rebuilt as BASE-QUOTE.
                        // GetSWInstrumentFromProductLookup resolves socket product ids to this
                        // value before finding the instrument.
                        coinbaseLookup.UnderlyingSymbolExchange =
                            newSWInstrument.BaseCurrency + "-" + newSWInstrument.QuoteCurrency;
                        // Websocket subscriptions for this product use instrument.Alias.
                        // GetInstrumentSocketSubscriptionSymbol falls back to SymbolExchange when
                        // this value is empty.
                        coinbaseLookup.CoinbaseSymbolForInternalWebsocketSubscriptions = instrument.Alias;
                        newLookups.TryAdd(coinbaseLookup.AliasSymbolExchange, coinbaseLookup);
                    }
                }
                else
                {
                    // For an alias product, each AliasTo entry becomes the underlying symbol and
                    // the alias ProductId itself is the socket symbol. The key is always the alias
                    // ProductId, and TryAdd keeps the first entry stored for that key.
                    foreach (string item in instrument.AliasTo)
                    {
                        coinbaseLookup.AliasSymbolExchange = newSWInstrument.SymbolExchange;
                        coinbaseLookup.UnderlyingSymbolExchange = item;
                        coinbaseLookup.CoinbaseSymbolForInternalWebsocketSubscriptions =
                            newSWInstrument.SymbolExchange;
                        newLookups.TryAdd(coinbaseLookup.AliasSymbolExchange, coinbaseLookup);
                    }
                }

                // Runs for every instrument that reached this point, including alias and duplicate
                // ones that were not added to the set.
                SetDisplayCurrenciesAndMultiplier(newSWInstrument, newSWInstrument.BaseCurrency,
                    newSWInstrument.QuoteCurrency, null);
            }
            catch (Exception ex)
            {
                // Exception detail is logged at debug level and a product-specific warning at
                // warning level. The instrument is then absent from the new set.
                await Logger.LogDebugMessageOnce(ex.Message);
                await Logger.LogWarningMessageOnce(
                    $"Could not create SWInstrument for {instrument.ProductId} on {ExchangeName}. Any data associated with this instrument will be unavailable.");
            }

        // Lookups are replaced before instruments are published, so when instrument subscribers
        // are notified the provider already holds the matching lookups.
        CoinbaseMarketDataProvider.UpdateCoinbaseLookupsToOnly(newLookups);
        await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
    }

    /// <summary>
    /// On a snapshot request, the cached price, or one built from the newest REST trade, goes to
    /// current subscribers first. The ticker socket subscription then follows with the same
    /// subscribe type.
    /// </summary>
    protected override async Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
    {
        if (subscribeType == SWSubscribeType.Snapshot)
        {
            if (!_swPrices.TryGetValue(swInstrument.SymbolSW, out var swPrice))
            {
                CoinbaseTrades coinbaseTrades = await CoinbaseMarketDataProvider.GetPublicMarketTrades(swInstrument.SymbolExchange);
                // Trades are sorted by Time descending and the first is taken, so the REST list
                // order does not matter. An empty list or a null price leaves no cached price and
                // sends no snapshot.
                CoinbaseTrade? mostRecentTrade = coinbaseTrades.Trades.OrderByDescending(x => x.Time).FirstOrDefault();
                if (mostRecentTrade != null && mostRecentTrade.Price != null)
                {
                    swPrice = new SWPrice();
                    swPrice.BobId = Id;
                    swPrice.ExchangeName = ExchangeName;
                    swPrice.ExchangeSite = ExchangeSite;
                    swPrice.SymbolSW = swInstrument.SymbolSW;
                    swPrice.LastPrice = mostRecentTrade.Price.Value;
                    _swPrices.TryAdd(swInstrument.SymbolSW, swPrice);
                }
            }

            // swPrice is null here when nothing was cached and REST gave no usable trade.
            if(swPrice != null)
            {
                if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out SWConcDictionary<Func<SWPriceDTO, Task>, SWBuffer<SWPriceDTO>>? swPriceSubscribers))
                    await NotifyChanged(swPriceSubscribers, swPrice.GetDTO());
            }
        }

        // This runs for every subscribe type, not only Snapshot.
        string socketSubscriptionSymbol = GetInstrumentSocketSubscriptionSymbol(swInstrument.SymbolExchange);

        await CoinbaseMarketDataProvider.SubscribeToSpotTickers(subscribeType, socketSubscriptionSymbol,
            OnSpotTickerForSWPrices);
    }

    /// <summary>
    /// Trades get no REST seed; the socket alone feeds OnSpotTrades.
    /// </summary>
    protected override async Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
    {
        string socketSubscriptionSymbol = GetInstrumentSocketSubscriptionSymbol(swInstrument.SymbolExchange);
        await CoinbaseMarketDataProvider.SubscribeToTrades(subscribeType, socketSubscriptionSymbol, OnSpotTrades);
    }

    /// <summary>
    /// Shares the ticker feed with prices, BBOs and currency conversion; only the registered
    /// callback differs.
    /// </summary>
    protected override async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        string socketSubscriptionSymbol = GetInstrumentSocketSubscriptionSymbol(swInstrument.SymbolExchange);
        await CoinbaseMarketDataProvider.SubscribeToSpotTickers(subscribeType, socketSubscriptionSymbol,
            OnTickerForSWTradeMeta);
    }

    /// <summary>
    /// Registers OnTickerForCurrencyConversion without a REST seed. GetCurrencyConverterPrice
    /// covers on-demand REST fetching.
    /// </summary>
    protected override async Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        string socketSubscriptionSymbol = GetInstrumentSocketSubscriptionSymbol(swInstrument.SymbolExchange);
        await CoinbaseMarketDataProvider.SubscribeToSpotTickers(subscribeType, socketSubscriptionSymbol,
            OnTickerForCurrencyConversion);
    }

    protected override async Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
    {
        //For Coinbase we need to call the rest API to initially populate the BBO, because they don't send a snapshot first over WS, and may not send a BBO update for a while.
        if (subscribeType == SWSubscribeType.Snapshot)
        {
            // With a cached BBO the snapshot is sent from the cache. Without one,
            // ForceBBOUpdateViaRest_Internal fetches the BBO and notifies subscribers itself.
            bool result = _bbos.TryGetValue(swInstrument.SymbolSW, out var bbo);
            if (!result)
            {
                await ForceBBOUpdateViaRest_Internal(swInstrument);
            }
            else
            {
                if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW,
                        out SWConcDictionary<Func<BBODTO, Task>, SWBuffer<BBODTO>>? bboSubscribers))
                {
                    await NotifyChanged(bboSubscribers, bbo.GetDTO());
                }
            }
        }

        // The socket subscription follows for every subscribe type.
        string socketSubscriptionSymbol = GetInstrumentSocketSubscriptionSymbol(swInstrument.SymbolExchange);
        await CoinbaseMarketDataProvider.SubscribeToSpotTickers(subscribeType, socketSubscriptionSymbol,
            OnTickerForSWBBOs);
    }

    /// <summary>
    /// A Snapshot request creates the order book before subscribing, so the first socket snapshot
    /// finds it in _fullOrderBooks. OnGeneralOrderBookMessage drops messages for symbols that have
    /// no book.
    /// </summary>
    protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        string socketSubscriptionSymbol = GetInstrumentSocketSubscriptionSymbol(swInstrument.SymbolExchange);

        if (subscribeType == SWSubscribeType.Snapshot)
        {
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out OrderBookBase? orderBook))
            {
                // RefreshFullOrderBook is passed in as the book's refresh callback. The book is
                // keyed by SymbolSW but built with SymbolExchange, which RefreshFullOrderBook
                // later maps to a socket symbol.
                orderBook = new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite,
                    swInstrument.SymbolExchange, swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW,
                    swInstrument.DefaultQuantityCurrencyType, false,
                    RefreshFullOrderBook, Logger);
                _fullOrderBooks.TryAdd(swInstrument.SymbolSW, orderBook);
            }

            await CoinbaseMarketDataProvider.SubscribeToFullOrderbook(subscribeType, socketSubscriptionSymbol,
                OnGeneralOrderBookMessage);
        }
        else
        {
            // For other types the socket call comes before removal, so messages that arrive after
            // removal are dropped at the _fullOrderBooks check.
            await CoinbaseMarketDataProvider.SubscribeToFullOrderbook(subscribeType, socketSubscriptionSymbol,
                OnGeneralOrderBookMessage);
            _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out _);
        }
    }

    /// <summary>
    /// Returns the lookup's CoinbaseSymbolForInternalWebsocketSubscriptions when a lookup exists
    /// and that value is non-empty; otherwise the input comes back unchanged. For example, a
    /// non-alias product whose Alias is set resolves to that Alias.
    /// </summary>
    private string GetInstrumentSocketSubscriptionSymbol(string symbolExchange)
    {
        string tmpSymbolExchange = symbolExchange;

        if (!CoinbaseMarketDataProvider.CoinbaseLookups.TryGetValue(tmpSymbolExchange,
                out CoinbaseLookup? baseExchangeSymbolCoinbaseLookup))
            return tmpSymbolExchange;

        if (baseExchangeSymbolCoinbaseLookup != null &&
            baseExchangeSymbolCoinbaseLookup.CoinbaseSymbolForInternalWebsocketSubscriptions != string.Empty)
            return baseExchangeSymbolCoinbaseLookup.CoinbaseSymbolForInternalWebsocketSubscriptions;

        return tmpSymbolExchange;
    }

    /// <summary>
    /// Returns an empty list in every case.
    /// </summary>
    public override Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
    {
        return Task.FromResult(new List<CurrencyConverterPriceDTO>());
    }

    /// <summary>
    /// Prices are cached only for symbols with subscribers, because the method returns before
    /// creating an SWPrice when none are registered.
    /// </summary>
    public async Task OnSpotTickerForSWPrices(CoinbaseSocketTicker ticker)
    {
        SWInstrument? instrumentForTicker = await GetSWInstrumentFromProductLookup(ticker.ProductId);
        if (instrumentForTicker == null)
            return;

        if (!_swPriceSubscribers.TryGetValue(instrumentForTicker.SymbolSW,
                out SWConcDictionary<Func<SWPriceDTO, Task>, SWBuffer<SWPriceDTO>>? swPriceSubscribers))
            return;

        if (!_swPrices.TryGetValue(instrumentForTicker.SymbolSW, out var swPrice))
        {
            swPrice = new SWPrice(this.ExchangeName, this.ExchangeSite, Id);
            swPrice.SymbolSW = instrumentForTicker.SymbolSW;
            _swPrices.TryAdd(swPrice.SymbolSW, swPrice);
        }

        swPrice.LastPrice = ticker.Price;

        // Notifies only when the price object reports IsDirty, then clears the flag, so a ticker
        // that leaves it clean sends nothing.
        if (swPrice.IsDirty)
        {
            await NotifyChanged(swPriceSubscribers, swPrice.GetDTO());
            swPrice.IsDirty = false;
        }
    }

    /// <summary>
    /// One SWTrade per symbol is reused and overwritten on each trade; subscribers receive the
    /// GetDTO result taken at notify time.
    /// </summary>
    public async Task OnSpotTrades(CoinbaseSocketTrade trade)
    {
        SWInstrument? instrumentForTrade = await GetSWInstrumentFromProductLookup(trade.ProductId);
        if (instrumentForTrade == null)
            return;

        // Trades without a price or size are dropped before any cache entry is created.
        if (trade.Price == null)
            return;

        if (trade.Size == null)
            return;

        if (!_swTrades.TryGetValue(instrumentForTrade.SymbolSW, out var swTrade))
        {
            swTrade = new SWTrade();
            swTrade.BobId = Id;
            swTrade.ExchangeName = ExchangeName;
            swTrade.SymbolSW = instrumentForTrade.SymbolSW;
            swTrade.SymbolExchange = trade.ProductId;
            _swTrades.TryAdd(swTrade.SymbolSW, swTrade);
        }

        swTrade.DateTimeUTC = trade.Time;
        // The side comparison ignores case, and any value other than buy is recorded as Sell.
        swTrade.BuySell = trade.Side.ToLower() == "buy" ? BuySell.Buy : BuySell.Sell;
        swTrade.Price = trade.Price.Value;
        swTrade.Volume = trade.Size.Value;
        swTrade.TradeID = trade.TradeId;

        if (_swTradeSubscribers.TryGetValue(instrumentForTrade.SymbolSW,
                out SWConcDictionary<Func<SWTradeDTO, Task>, SWBuffer<SWTradeDTO>>? swTradeSubscribers))
            await NotifyChanged(swTradeSubscribers, swTrade.GetDTO());
    }

    /// <summary>
    /// Missing ticker fields keep their previous values on the cached metadatum, so a partial
    /// ticker does not erase 24-hour figures.
    /// </summary>
    public async Task OnTickerForSWTradeMeta(CoinbaseSocketTicker ticker)
    {
        SWInstrument? instrumentForTicker = await GetSWInstrumentFromProductLookup(ticker.ProductId);
        if (instrumentForTicker == null)
            return;

        if (!_swTradeMetadata.TryGetValue(instrumentForTicker.SymbolSW, out var tradeMetadata))
        {
            tradeMetadata = new SWTradeMetadatum(ExchangeName, ExchangeSite, Id);
            tradeMetadata.SymbolSW = instrumentForTicker.SymbolSW;
            tradeMetadata.SymbolExchange = instrumentForTicker.SymbolExchange;
            _swTradeMetadata.TryAdd(instrumentForTicker.SymbolSW, tradeMetadata);
        }

        if (ticker.Volume24h != null)
            tradeMetadata.Volume24HrInDefaultCurrency = ticker.Volume24h.Value;
        // The ticker carries a percentage, and dividing by 100 stores a fraction: 2.5 becomes
        // 0.025.
        if (ticker.PercentageChg24h != null)
            tradeMetadata.Change24Hr = ticker.PercentageChg24h / 100;
        if (ticker.High24h != null)
            tradeMetadata.High24Hr = ticker.High24h;
        if (ticker.Low24h != null)
            tradeMetadata.Low24Hr = ticker.Low24h;

        if (_swTradeMetadataSubscribers.TryGetValue(instrumentForTicker.SymbolSW,
                out SWConcDictionary<Func<SWTradeMetadatumDTO, Task>, SWBuffer<SWTradeMetadatumDTO>>? tradeMetadataSubscribers))
        {
            // Uses the base class's currency-conversion notify variant rather than plain
            // NotifyChanged.
            await NotifyChangedForTradeMetadatumWithCurrencyConversions(tradeMetadataSubscribers,
                tradeMetadata.GetDTO());
        }
    }

    /// <summary>
    /// Volume is refreshed on every ticker that carries it, but subscribers are notified only when
    /// the price changes: 100 then 100 sends nothing, 100 then 101 sends once. A volume-only change
    /// goes out with the next price change.
    /// </summary>
    public async Task OnTickerForCurrencyConversion(CoinbaseSocketTicker ticker)
    {
        SWInstrument? instrument = await GetSWInstrumentFromProductLookup(ticker.ProductId);
        if (instrument == null)
            return;

        if (!_currencyConverterPrices.TryGetValue(instrument.SymbolSW, out var currencyConverterPrice))
        {
            currencyConverterPrice = new CurrencyConverterPrice();
            currencyConverterPrice.SymbolSW = instrument.SymbolSW;
            currencyConverterPrice.BaseCurrency = instrument.BaseCurrency;
            currencyConverterPrice.QuoteCurrency = instrument.QuoteCurrency;
            _currencyConverterPrices.TryAdd(instrument.SymbolSW, currencyConverterPrice);
        }

        if (ticker.Volume24h.HasValue)
            currencyConverterPrice.BaseCurrency24HrVolume = ticker.Volume24h;

        if (ticker.Price.HasValue && currencyConverterPrice.LastPrice != ticker.Price.Value)
        {
            currencyConverterPrice.LastPrice = ticker.Price.Value;

            // These subscribers receive the cached CurrencyConverterPrice object itself through
            // NotifyChangedWithoutBuffers, not a DTO.
            if (_currencyConverterSubscribers.TryGetValue(instrument.SymbolSW,
                    out ConcurrentHashSet<Func<CurrencyConverterPrice, Task>>? currencyConverterSubscribers))
                await NotifyChangedWithoutBuffers(currencyConverterSubscribers, currencyConverterPrice);
        }
    }

    /// <summary>
    /// Throws when the symbol is unknown or the interval has no Coinbase name, so
    /// PopulateCandleIntervalMappings must have run first.
    /// </summary>
    public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc,
        DateTime endDateTimeUtc)
    {
        if (!TryGetSWInstrumentInternal(symbolSW, out var instrument))
            throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString());
        if (!_swIntervalToExchangeIntervalMapping.TryGetValue(interval, out var intervalStr))
            throw new NotImplementedException("Coinbase does not support the interval " + interval.ToString());

        List<CoinbaseCandle> exchangeCandles = await CoinbaseMarketDataProvider.GetCandleHistory(instrument.SymbolExchange, intervalStr, interval, startDateTimeUtc, endDateTimeUtc);

        // Uses one timestamp for the whole batch, so every candle's Final flag is judged against
        // the same instant.
        DateTime utcNow = SWDateTime.UTCNow;
        List<MarketCandleDTO> marketCandles = [];

        foreach (var candle in exchangeCandles)
        {
            var marketCandle = CreateMarketCandleDto(instrument, interval);
            UpdateMarketCandle(candle, marketCandle, utcNow);
            marketCandles.Add(marketCandle);
        }

        return marketCandles;
    }

    /// <summary>
    /// Null candle fields become 0 through GetValueOrDefault, and Start is converted through
    /// TimeUtils.DateTimeFromSeconds. Final comes from the candle's own CandleIsFinal against
    /// utcNow.
    /// </summary>
    private void UpdateMarketCandle(CoinbaseCandle coinbaseCandle, IMarketCandle marketCandle, DateTime utcNow)
    {
        marketCandle.StartDateTimeUTC = TimeUtils.DateTimeFromSeconds(coinbaseCandle.Start.GetValueOrDefault());
        marketCandle.Open = coinbaseCandle.Open.GetValueOrDefault();
        marketCandle.High = coinbaseCandle.High.GetValueOrDefault();
        marketCandle.Low = coinbaseCandle.Low.GetValueOrDefault();
        marketCandle.Close = coinbaseCandle.Close.GetValueOrDefault();
        marketCandle.Volume = coinbaseCandle.Volume.GetValueOrDefault();
        marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
    }

    /// <summary>
    /// Builds a one-element list holding FiveMinute whatever the instrument: SetCount sets Count to
    /// 1 and the span write fills that slot. The other mapped intervals are reachable only through
    /// GetMarketCandleHistory.
    /// </summary>
    public override List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument)
    {
        int arraySize = 1;
        List<Interval> intervals = new List<Interval>(arraySize);
        CollectionsMarshal.SetCount(intervals, arraySize);
        CollectionsMarshal.AsSpan(intervals)[0] = Interval.FiveMinute;
        return intervals;
    }

    protected override async Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
    {
        // Changes the caller's ExchangeCandleSubscription: its SymbolExchange is replaced by the
        // socket symbol before it is passed to the provider.
        exchangeCandleSubcription.SymbolExchange = GetInstrumentSocketSubscriptionSymbol(swInstrument.SymbolExchange);
        await CoinbaseMarketDataProvider.SubscribeToCandles(subscribeType, exchangeCandleSubcription, OnMarketCandle);
    }

    /// <summary>
    /// Every socket candle is treated as five-minute. Its resolution is looked up with the fixed
    /// key "FIVE_MINUTE", matching the single interval offered by GetSupportedCandleIntervals.
    /// </summary>
    private async Task OnMarketCandle(CoinbaseWebSocketCandle candle)
    {
        SWInstrument? instrumentForCandle = await GetSWInstrumentFromProductLookup(candle.ProductId);
        if (instrumentForCandle == null)
        {
            await Logger.LogWarningMessageOnce(
                $"Could not retrieve swInstrument from product id {candle.ProductId} on Exchange {ExchangeName} when parsing candles.");
            return;
        }

        if (!_exchangeIntervalToSWIntervalMapping.TryGetValue("FIVE_MINUTE", out Interval interval))
        {
            await Logger.LogWarningMessageOnce(
                $"Could not map Coinbase candle resolution \"FIVE_MINUTE\" on Exchange {ExchangeName}.");
            return;
        }

        SWCandleSubscription sWCandleSubscription = new()
        {
            SymbolSW = instrumentForCandle.SymbolSW,
            Interval = interval
        };

        if (!_swMarketCandles.TryGetValue(sWCandleSubscription, out MarketCandle? marketCandle))
        {
            marketCandle = CreateMarketCandle(instrumentForCandle, interval);
            _swMarketCandles.TryAdd(sWCandleSubscription, marketCandle);
        }

        DateTime utcNow = SWDateTime.UTCNow;
        UpdateMarketCandle(candle, marketCandle, utcNow);

        // Same IsDirty gating as for prices: notify once, then clear the flag.
        if (marketCandle.IsDirty)
        {
            await NotifyCandle(marketCandle);
            marketCandle.IsDirty = false;
        }
    }

    /// <summary>
    /// Only FiveMinute succeeds, yielding "FIVE_MINUTE" once the mappings are populated. Every
    /// other interval returns false with a null out value.
    /// </summary>
    internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval,
        SWInstrument instrument, [NotNullWhen(true)] out string? exchangeSpecificInterval)
    {
        if (interval == Interval.FiveMinute)
            return _swIntervalToExchangeIntervalMapping.TryGetValue(interval, out exchangeSpecificInterval);

        exchangeSpecificInterval = null;
        return false;
    }

    /// <summary>
    /// The reverse map is built from the forward one. Add throws on a repeated key, so each
    /// MITEVEX interval may appear only once.
    /// </summary>
    protected override void PopulateCandleIntervalMappings()
    {
        // A second call to this method throws, because these Adds repeat keys already present.
        // Candle lookups in GetMarketCandleHistory and OnMarketCandle fail until it has run.
        _exchangeIntervalToSWIntervalMapping.Add("ONE_MINUTE", Interval.OneMinute);
        _exchangeIntervalToSWIntervalMapping.Add("FIVE_MINUTE", Interval.FiveMinute);
        _exchangeIntervalToSWIntervalMapping.Add("FIFTEEN_MINUTE", Interval.FifteenMinute);
        _exchangeIntervalToSWIntervalMapping.Add("THIRTY_MINUTE", Interval.ThirtyMinute);
        _exchangeIntervalToSWIntervalMapping.Add("ONE_HOUR", Interval.OneHour);
        _exchangeIntervalToSWIntervalMapping.Add("TWO_HOUR", Interval.TwoHour);
        _exchangeIntervalToSWIntervalMapping.Add("FOUR_HOUR", Interval.FourHour);
        _exchangeIntervalToSWIntervalMapping.Add("SIX_HOUR", Interval.SixHour);
        _exchangeIntervalToSWIntervalMapping.Add("ONE_DAY", Interval.OneDay);

        foreach (var sWIntervalExchangeIntervalKvp in _exchangeIntervalToSWIntervalMapping)
        {
            _swIntervalToExchangeIntervalMapping.Add(sWIntervalExchangeIntervalKvp.Value,
                sWIntervalExchangeIntervalKvp.Key);
        }
    }

    /// <summary>
    /// Creates the cached BBO on the first ticker, then overlays only the fields present in each
    /// ticker, so a ticker with only a bid keeps the last known offer.
    /// </summary>
    private async Task OnTickerForSWBBOs(CoinbaseSocketTicker ticker)
    {
        SWInstrument? instrumentForTicker = await GetSWInstrumentFromProductLookup(ticker.ProductId);
        if (instrumentForTicker == null)
            return;

        if (!_bbos.TryGetValue(instrumentForTicker.SymbolSW, out var bbo))
        {
            bbo = new BBO(ExchangeName, ExchangeSite, Id);
            bbo.SymbolExchange = instrumentForTicker.SymbolExchange;
            bbo.ExchangeInstrumentKind = instrumentForTicker.ExchangeInstrumentKind;
            bbo.SymbolSW = instrumentForTicker.SymbolSW;
            bbo.SizeCurrencyType = CurrencyType.BaseCurrency;
            _bbos.TryAdd(instrumentForTicker.SymbolSW, bbo);
        }

        //Datetime
        if (ticker.EventDateTimeUTC.HasValue)
            bbo.DateTimeUTC = ticker.EventDateTimeUTC.Value;
        else
            bbo.DateTimeUTC = SWDateTime.UTCNow;

        //Bid and bid size
        if (ticker.BestBid.HasValue)
            bbo.Bid = ticker.BestBid.Value;
        // Price and size are checked separately, so a ticker can update a price without its size.
        if (ticker.BestBidQuantity.HasValue)
            bbo.BidSize = ticker.BestBidQuantity.Value;

        //Ask and ask size
        if (ticker.BestAsk.HasValue)
            bbo.Offer = ticker.BestAsk.Value;
        if (ticker.BestAskQuantity.HasValue)
            bbo.OfferSize = ticker.BestAskQuantity.Value;

        //Notify subscribers
        if (_bboSubscribers.TryGetValue(instrumentForTicker.SymbolSW,
                out SWConcDictionary<Func<BBODTO, Task>, SWBuffer<BBODTO>>? bboSubscribers))
            await NotifyChanged(bboSubscribers, bbo.GetDTO());
    }

    //Obtain the BBO initially before subscribing to BBO updates on the exchange.
    protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
    {
        // Fetches the order book over REST using SymbolExchange directly, not the socket symbol.
        CoinbaseOrderbookRest orderbook =
            await CoinbaseMarketDataProvider.GetInstrumentOrderbook(swInstrument.SymbolExchange, 1);
        PriceBook? priceBook = orderbook.PriceBook;

        // Uses only the first bid and first ask. An empty side or any null top-level field returns
        // without creating or changing the BBO and without notifying.
        if (priceBook == null || priceBook.Bids.Count <= 0 || priceBook.Asks.Count <= 0) return;

        if (priceBook.Bids[0].Price == null) return;
        if (priceBook.Bids[0].Size == null) return;
        if (priceBook.Asks[0].Price == null) return;
        if (priceBook.Asks[0].Size == null) return;

        if (!_bbos.TryGetValue(swInstrument.SymbolSW, out var bbo))
        {
            bbo = new BBO(ExchangeName, ExchangeSite, Id);
            bbo.SymbolExchange = swInstrument.SymbolExchange;
            bbo.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
            bbo.SymbolSW = swInstrument.SymbolSW;
            bbo.SizeCurrencyType = CurrencyType.BaseCurrency;
            _bbos.TryAdd(bbo.SymbolSW, bbo);
        }

        // The REST time is converted with ToUniversalTime; PriceBook is the same non-null object
        // checked above.
        bbo.DateTimeUTC = orderbook.PriceBook!.Time.ToUniversalTime();
        bbo.Bid = priceBook.Bids[0].Price!.Value;
        bbo.BidSize = priceBook.Bids[0].Size!.Value;
        bbo.Offer = priceBook.Asks[0].Price!.Value;
        bbo.OfferSize = priceBook.Asks[0].Size!.Value;

        if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW,
                out SWConcDictionary<Func<BBODTO, Task>, SWBuffer<BBODTO>>? bboSubscribers))
            await NotifyChanged(bboSubscribers, bbo.GetDTO());
    }

    /// <summary>
    /// A snapshot rebuilds the book and an update applies deltas. Any failed step returns without
    /// notifying, so subscribers are never sent the book after a failed step.
    /// </summary>
    public async Task OnGeneralOrderBookMessage(CoinbaseSocketEvent eventItem)
    {
        SWInstrument? swInstrument = await GetSWInstrumentFromProductLookup(eventItem.ProductId);

        if (swInstrument == null) return;

        if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out OrderBookBase? orderBook)) return;

        if (eventItem.Type == "snapshot")
        {
            // Entries with a null NewQuantity are skipped, and sides are matched by the exact
            // strings "bid" and "offer".
            List<OrderBookEntry> bids = eventItem.OrderbookUpdate.Where(e => e.Side == "bid" && e.NewQuantity != null)
                .Select(e => new OrderBookEntry { Price = e.PriceLevel, Size = e.NewQuantity!.Value }).ToList();
            List<OrderBookEntry> offers = eventItem.OrderbookUpdate.Where(e => e.Side == "offer" && e.NewQuantity != null)
                .Select(e => new OrderBookEntry { Price = e.PriceLevel, Size = e.NewQuantity!.Value }).ToList();

            DateTime eventTimeUTC = default;
            if (eventItem.EventTimestamp != null)
                eventTimeUTC = eventItem.EventTimestamp.Value;
            else
                eventTimeUTC = SWDateTime.UTCNow;

            // A failed bootstrap returns before notification.
            bool bootstrapSucceeded = await orderBook.BootstrapOrderBookFromFullSnapShot(bids, offers, eventTimeUTC);
            if (!bootstrapSucceeded) return;
        }
        else if (eventItem.Type == "update")
        {
            // Updates are discarded while the book reports StateValid false.
            if (!orderBook.StateValid) return;

            // The query is lazy, so each of the four filters below re-runs it over OrderbookUpdate
            // and builds fresh delta objects.
            var deltas = eventItem.OrderbookUpdate
                .Where(e => e.PriceLevel != null && e.NewQuantity != null)
                .Select(e => new CoinbaseOrderBookDelta
                {
                    Price = e.PriceLevel!.Value,
                    Size = e.NewQuantity!.Value,
                    Side = e.Side,
                    EventTime = e.EventTime
                });

            // A size of 0 removes the level; a non-zero size inserts or replaces it.
            var bidsToDelete = deltas.Where(o => o.Side == "bid" && o.Size == 0);
            var offersToDelete = deltas.Where(o => o.Side == "offer" && o.Size == 0);

            var bidsToInsertOrUpdate = deltas.Where(o => o.Side == "bid" && o.Size != 0);
            var offersToInsertOrUpdate = deltas.Where(o => o.Side == "offer" && o.Size != 0);

            // The order is fixed: bid deletes, offer deletes, bid upserts, offer upserts. The
            // first call that returns false stops processing and skips notification, and earlier
            // changes from this message stay applied.
            foreach (var bid in bidsToDelete)
            {
                var bidToDelete = new OrderBookEntry { Price = bid.Price, Size = bid.Size };
                if (!await orderBook.DeleteBid(bidToDelete, bid.EventTime)) return;
            }

            foreach (var offer in offersToDelete)
            {
                var offerToDelete = new OrderBookEntry { Price = offer.Price, Size = offer.Size };
                if (!await orderBook.DeleteOffer(offerToDelete, offer.EventTime)) return;
            }

            foreach (var bid in bidsToInsertOrUpdate)
            {
                var bidToInsert = new OrderBookEntry { Price = bid.Price, Size = bid.Size };
                if (!await orderBook.InsertOrUpdateBid(bidToInsert, bid.EventTime)) return;
            }

            foreach (var offer in offersToInsertOrUpdate)
            {
                var offerToInsert = new OrderBookEntry { Price = offer.Price, Size = offer.Size };
                if (!await orderBook.InsertOrUpdateOffer(offerToInsert, offer.EventTime)) return;
            }
        }

        // Reached after a successful snapshot, after a fully applied update, or for any other
        // event type, which changes nothing but still notifies.
        await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
    }

    /// <summary>
    /// Socket product ids can be alias products, so the lookup maps them to their underlying
    /// BASE-QUOTE symbol before the spot instrument is resolved. Ids with no lookup pass through
    /// unchanged. A miss logs a warning and returns null, and every caller then drops the message.
    /// </summary>
    private async Task<SWInstrument?> GetSWInstrumentFromProductLookup(string lookupInstrument)
    {
        //Get the underlying exchange symbol
        if (CoinbaseMarketDataProvider.CoinbaseLookups.TryGetValue(lookupInstrument, out var baseExchangeSymbol_coinbaseLookup))
            lookupInstrument = baseExchangeSymbol_coinbaseLookup.UnderlyingSymbolExchange;

        UniqueExchangeSymbol uniqueExchangeSymbol = new UniqueExchangeSymbol(lookupInstrument, ExchangeInstrumentKind.Spot);

        SWInstrument? swInstrument;
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out swInstrument))
        {
            await Logger.LogWarningMessageOnce(
                $"Could not retrieve swInstrument from UniqueExchangeSymbol {uniqueExchangeSymbol.ToString()} on Exchange {ExchangeName.ToString()}");
            return null;
        }

        return swInstrument;
    }

    /// <summary>
    /// Refresh callback used by the order book. Only spot symbols are refreshed, through the socket
    /// symbol; any other kind is logged as an error.
    /// </summary>
    private async Task RefreshFullOrderBook(UniqueExchangeSymbol ues)
    {
        string socketSubscriptionSymbol = GetInstrumentSocketSubscriptionSymbol(ues.SymbolExchange);
        if (ues.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot)
        {
            await CoinbaseMarketDataProvider.RefreshSpotFullOrderBook(socketSubscriptionSymbol);
        }
        else
        {
            await Logger.Error($"Could not refresh Coinbase full orderbook for UniqueExchangeSymbol {ues.ToString()}", nameof(RefreshFullOrderBook));
        }
    }

    /// <summary>
    /// Fetches a fresh quote over REST using BASE-QUOTE as the product id. An unknown symbol or an
    /// unparseable volume or price returns the DTO of an empty CurrencyConverterPrice instead of
    /// throwing.
    /// </summary>
    public override async Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
    {
        var success = TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument);
        var ccp = new CurrencyConverterPrice();
        if (!success)
        {
            await Logger.LogWarningMessageOnce("Could not retrieve currency converter price for product " + symbolSW +
                                              ".");
            return ccp.GetDTO();
        }

        var response = await CoinbaseMarketDataProvider.GetSingleCoinbaseInstrument($"{swInstrument.BaseCurrency}-{swInstrument.QuoteCurrency}");

        // Volume and price arrive as strings and are parsed with decimal.TryParse under the
        // current culture.
        if (!decimal.TryParse(response.Volume24h, out var b24HVol))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve currency converter price for product " + symbolSW +
                                              ".");
            return ccp.GetDTO();
        }

        if (!decimal.TryParse(response.Price, out var price))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve currency converter price for product " + symbolSW +
                                              ".");
            return ccp.GetDTO();
        }

        ccp.BobId = Id;
        ccp.SymbolSW = symbolSW;
        ccp.BaseCurrency = swInstrument.BaseCurrency;
        ccp.QuoteCurrency = swInstrument.QuoteCurrency;
        ccp.BaseCurrency24HrVolume = b24HVol;
        ccp.LastPrice = price;
        // TryAdd leaves any existing cache entry unchanged; the returned DTO always comes from the
        // newly built object.
        _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);

        return ccp.GetDTO();
    }

    /// <summary>
    /// Probes reachability: any exception from GetServerTime marks public REST data unstable, and
    /// success marks it stable. The returned time itself is not used.
    /// </summary>
    protected override async Task QueryBobStabilityAndUpdateBobInfo()
    {
        try
        {
            await CoinbaseMarketDataProvider.GetServerTime();
            _bobInfo.PublicRestDataIsStable = true;
        }
        catch (Exception)
        {
            _bobInfo.PublicRestDataIsStable = false;
        }
    }
}
