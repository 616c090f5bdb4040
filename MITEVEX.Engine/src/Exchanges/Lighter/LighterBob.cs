/*
 * Adapts Lighter's public market data to the engine's generic Bob model. UpdateSWCurrencies and
 * UpdateSWInstruments build SWCurrency and SWInstrument sets from the provider's cached market
 * list and a single awaited fetch of all order-book details, caching per-perp leverage,
 * margin-mode and maintenance-margin values on the way. The subscription overrides open provider
 * feeds whose handlers turn a numeric market id into an exchange symbol and then into an
 * SWInstrument. They update a cached model object in the base class's dictionaries and notify
 * subscribers, mostly only when that object reports a change. Two all-market stat feeds opened in
 * Init keep currency-converter prices current, and REST helpers serve candle history, funding-rate
 * history, BBO refreshes and a stability probe.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using System.Text.Json;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    public class LighterBob : Bob
    {
        /// <summary>
        /// Typed view of the base class's provider. The cast runs on every access and throws
        /// InvalidCastException if the injected provider is any other
        /// IEngineMarketDataProviderBase, so this Bob must be built with a
        /// LighterMarketDataProvider.
        /// </summary>
        private LighterMarketDataProvider _lighterMarketDataProvider => (LighterMarketDataProvider)MarketDataProvider;
        /// <summary>
        /// Default leverage per SymbolSW. UpdateSWInstruments fills it only for perps whose detail
        /// has a nonzero DefaultInitialMarginFraction, and TryGetDefaultLeverage reads it back.
        /// </summary>
        private SWConcDictionary<string, decimal> _lighterPerpDefaultLeverages = new SWConcDictionary<string, decimal>();
        /// <summary>
        /// Margin-mode code per SymbolSW, copied as an int from MarketConfig.MarketMarginMode for
        /// perps whose detail carries a MarketConfig. TryGetDefaultMarginMode reads it back.
        /// </summary>
        private SWConcDictionary<string, int> _lighterPerpDefaultMarginModes = new SWConcDictionary<string, int>();
        /// <summary>
        /// Maintenance margin as a fraction per SymbolSW, taken as the raw value divided by 10000,
        /// so 250 becomes 0.025. It is filled for every kept perp that has a typed detail record.
        /// </summary>
        private SWConcDictionary<string, decimal> _lighterPerpMaintenanceMarginFractions = new SWConcDictionary<string, decimal>();
        /// <summary>
        /// Appended to a base currency to form the _currencyConverterPrices key used when
        /// converting perp open interest, so a base of ABC is looked up as ABCUSD.
        /// </summary>
        internal static string LighterPerpQuoteCurrency { get; } = "USD";
        /// <summary>
        /// All four perp price-limit multipliers scale with the engine-wide
        /// CustomAdjustmentForUnknownPremiumOrReferencePrice. Writing that value as k, bids get 1 +
        /// 0.05k up and 1 - 0.8k down, and asks get 5k up and 1 - 0.05k down. They are computed
        /// once per process and assigned to each perpetual built in UpdateSWInstruments.
        /// </summary>
        private static decimal _perpBidPriceLimitMultiplierUp = 1 + 0.05m * EngineStatics.CustomAdjustmentForUnknownPremiumOrReferencePrice;
        private static decimal _perpBidPriceLimitMultiplierDown = 1 - 0.8m * EngineStatics.CustomAdjustmentForUnknownPremiumOrReferencePrice;
        private static decimal _perpAskPriceLimitMultiplierUp = 5 * EngineStatics.CustomAdjustmentForUnknownPremiumOrReferencePrice;
        private static decimal _perpAskPriceLimitMultiplierDown = 1 - 0.05m * EngineStatics.CustomAdjustmentForUnknownPremiumOrReferencePrice;
        /// <summary>
        /// Maps a Lighter resolution string to an engine Interval, e.g. "15m" to Interval15Minute.
        /// PopulateCandleIntervalMappings fills it, and OnMarketCandle uses it to decode incoming
        /// candle messages.
        /// </summary>
        private Dictionary<string, MITEVEX.Models.EngineModels.Interval> _exchangeIntervalToSWIntervalMapping = new Dictionary<string, MITEVEX.Models.EngineModels.Interval>();
        /// <summary>
        /// Reverse of the map above, built from it entry by entry. It serves candle-history
        /// requests, socket subscriptions and the supported-interval list.
        /// </summary>
        private Dictionary<MITEVEX.Models.EngineModels.Interval, string> _swIntervalToExchangeIntervalMapping = new Dictionary<MITEVEX.Models.EngineModels.Interval, string>();

        public LighterBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage)
            : base(id, marketDataProvider, exchangeServicePackage) { }

        /// <summary>
        /// The base initialization runs first, then the all-market perp and spot stat feeds are
        /// opened. Their handlers look up instruments and write _currencyConverterPrices, and these
        /// feeds stay open whatever per-instrument subscriptions exist.
        /// </summary>
        public override async Task Init()
        {
            await base.Init();
            await _lighterMarketDataProvider.SubscribeToAllLighterPerpMarketStats(SWSubscribeType.Subscribe, HandleAllLighterPerpMarketStatsForCurrencyConverter);
            await _lighterMarketDataProvider.SubscribeToAllLighterSpotMarketStats(SWSubscribeType.Subscribe, HandleAllLighterSpotMarketStatsForCurrencyConverter);
        }

        /// <summary>
        /// Rebuilds the full currency set from the provider's cached markets and hands it to
        /// UpdateSWCurrenciesToOnlyAndNotify, keyed by the upper-cased exchange name. A spot symbol
        /// contributes both sides of its slash, so "abc/xyz" yields ABC and XYZ; any other market
        /// contributes its whole symbol as one currency. TryAdd keeps the first entry when two
        /// markets yield the same upper-cased name.
        /// </summary>
        protected override async Task UpdateSWCurrencies()
        {
            SWConcDictionary<string, SWCurrency> newSwCurrencies = new SWConcDictionary<string, SWCurrency>();
            foreach (LighterMarket lm in _lighterMarketDataProvider.LighterMarketsBySymbol.Values)
            {
                if (lm.IsSpotMarket())
                {
                    string[] splitSymbol = lm.Symbol.Split("/"); //Assume split is BaseCurrency/QuoteCurrency
                    // A symbol with no slash splits into a one-element array and adds nothing.
                    if (splitSymbol.Length >= 2 && splitSymbol[0] != null && splitSymbol[1] != null)
                    {
                        SWCurrency swC = new SWCurrency();
                        swC.BobId = Id;
                        swC.CurrencyExchange = splitSymbol[0];
                        swC.CurrencySW = swC.CurrencyExchange.ToUpper();
                        newSwCurrencies.TryAdd(swC.CurrencySW, swC);

                        swC = new SWCurrency();
                        swC.BobId = Id;
                        swC.CurrencyExchange = splitSymbol[1];
                        swC.CurrencySW = swC.CurrencyExchange.ToUpper();
                        newSwCurrencies.TryAdd(swC.CurrencySW, swC);
                    }
                }
                else
                {
                    SWCurrency swC = new SWCurrency();
                    swC.BobId = Id;
                    swC.CurrencyExchange = lm.Symbol;
                    swC.CurrencySW = swC.CurrencyExchange.ToUpper();
                    newSwCurrencies.TryAdd(swC.CurrencySW, swC);
                }
            }
            await UpdateSWCurrenciesToOnlyAndNotify(newSwCurrencies);
        }

        /// <summary>
        /// Builds a fresh instrument set and replaces the Bob's set through
        /// UpdateSWInstrumentsToOnlyAndNotify. Each market is handled inside its own try block, so
        /// a market that throws is logged and skipped while the rest continue. After the scan, each
        /// perpetual without a matching entry gets a synthetic non-tradeable spot instrument that
        /// serves currency conversion.
        /// </summary>
        protected override async Task UpdateSWInstruments()
        {
            // Every perpetual gets the same 60-minute funding interval and a contract multiplier
            // of 1. OnMarketStatUpdateForTradeMetaData adds this interval to the exchange funding
            // timestamp to predict the next funding time.
            int fundingIntervalInMinutes = 60;
            int perpMultiplier = 1;
            SWConcDictionary<string, SWInstrument> newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            // All details come from this one request; the loop below matches them to markets by id
            // in memory rather than fetching each market separately.
            LighterOrderBookDetails lighterOrderBookDetails = await _lighterMarketDataProvider.GetAllOrderBookDetails();

            foreach (LighterMarket lm in _lighterMarketDataProvider.LighterMarketsBySymbol.Values)
            {
                try
                {
                    // Event markets are skipped before any lookup or margin work is done.
                    if (lm.IsEventMarket())
                    {
                        await Logger.LogWarningMessageOnce(
                            "Ixnoren does not yet support event trading on Lighter. Please contact support if you would like to see this feature added.");
                        continue;
                    }

                    // These perp-only values stay null for spot markets and for perps without a
                    // typed detail. They reach the caches only if the instrument is kept after the
                    // duplicate check below.
                    decimal? defaultLeverage = null;
                    int? marginMode = null;
                    decimal? maintenanceMarginFractionDecimal = null;

                    LighterOrderbookDetail orderBookDetail = default!;
                    if (lm.IsSpotMarket())
                    {
                        // Spot and perp details sit in separate lists. Both are searched for a
                        // MarketId equal to the market's MarketIndex, and no match leaves
                        // orderBookDetail null.
                        orderBookDetail = lighterOrderBookDetails.SpotOrderBookDetails.FirstOrDefault(x => x.MarketId == lm.MarketIndex);
                    }
                    else
                    {
                        orderBookDetail = lighterOrderBookDetails.PerpOrderBookDetails.FirstOrDefault(
                            x => x.MarketId == lm.MarketIndex);
                        // Only the perp-typed detail carries margin data, so a plain detail record
                        // skips this block and its margin values stay null.
                        if (orderBookDetail is LighterPerpOrderbookDetail lpob)
                        {
                            // The zero check prevents a division by zero. Leverage is 10000
                            // divided by the initial margin fraction, rounded with Math.Round's
                            // default to-even rule: 500 gives 20, 300 gives 33.33 and so 33, and
                            // 800 gives 12.5 and so 12.
                            if (lpob.DefaultInitialMarginFraction != 0)
                            {
                                decimal precentangeToDecimal = 10000;
                                defaultLeverage = Math.Round(precentangeToDecimal / lpob.DefaultInitialMarginFraction, 0);
                            }
                            if (lpob.MarketConfig != null)
                            {
                                marginMode = lpob.MarketConfig.MarketMarginMode;
                            }
                            // Uses the same 10000 scale as the leverage above, so 250 becomes
                            // 0.025.
                            maintenanceMarginFractionDecimal = lpob.MaintenanceMarginFraction / 10000m;
                        }
                    }

                    // Reached when FirstOrDefault found no detail for this market id in the
                    // matching list.
                    if (orderBookDetail == null)
                    {
                        await Logger.Warn(
                            $"Unable to find orderbook details for Lighter Symbol {lm.Symbol}. This SWInstrument will not be available.");
                        continue;
                    }

                    // Markets reported as "inactive" are dropped without a warning, so they drop
                    // out of the next instrument set.
                    if (orderBookDetail.Status == "inactive")
                    {
                        continue;
                    }

                    // Fields common to spot and perp are set first; the kind-specific block
                    // further down adds the rest.
                    SWInstrument swInstrument = new SWInstrument();
                    swInstrument.BobId = Id;
                    swInstrument.ExchangeName = ExchangeName.Lighter;
                    swInstrument.ExchangeSite = ExchangeSite;
                    swInstrument.SymbolExchange = lm.GetSymbolExchange();
                    swInstrument.ExchangeTradingView = null;
                    swInstrument.SymbolTradingView = null;
                    // Every Lighter instrument uses TradFi as its ExchangeInstrumentKind. The
                    // socket handlers build each UniqueExchangeSymbol with the same kind, so the
                    // two must stay in step for lookups to succeed.
                    swInstrument.ExchangeInstrumentKind = ExchangeInstrumentKind.TradFi;

                    // A null result means the market's symbol could not be split into base and
                    // quote; the market is logged and skipped.
                    LighterBaseQuote? bq = lm.GetBaseAndQuoteCurrencies();
                    if (bq == null)
                    {
                        await Logger.Warn(
                            $"Unable to extract base and quote currencies for Lighter Symbol {lm.Symbol}. This SWInstrument will not be available.");
                        continue;
                    }

                    // The display base drops a leading power-of-ten prefix and records it as
                    // SWDisplayMultiplier (see GetDisplayBaseCurrencyAndMultiplier). The quote is
                    // displayed unchanged.
                    swInstrument.BaseCurrency = bq.BaseCurrency;
                    (swInstrument.SWDisplayBaseCurrency, swInstrument.SWDisplayMultiplier) = GetDisplayBaseCurrencyAndMultiplier(bq.BaseCurrency);
                    swInstrument.QuoteCurrency = bq.QuoteCurrency;
                    swInstrument.SWDisplayQuoteCurrency = bq.QuoteCurrency;
                    swInstrument.MarketOrdersSupported = true; //Based on testing, they support market orders
                    swInstrument.MinValueCurrency = bq.QuoteCurrency;
                    // Spot and perp both allow good-till-cancel and immediate-or-cancel. Only
                    // perps get reduce-only support, funding data, a multiplier and the
                    // price-limit multipliers.
                    if (lm.IsSpotMarket())
                    {
                        swInstrument.InstrumentKind = MITEVEX.Models.EngineModels.InstrumentKind.Spot;
                        swInstrument.SupportedTimeInForce = new List<TimeInForce> { TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel };
                    }
                    else
                    {
                        swInstrument.InstrumentKind = MITEVEX.Models.EngineModels.InstrumentKind.Perpetual;
                        // Perps settle in USDC and measure exposure in the quote currency, while
                        // their quantities default to the base currency further down.
                        swInstrument.SettlementCurrency = "USDC";
                        swInstrument.FundingIntervalInMinutes = fundingIntervalInMinutes;
                        swInstrument.ExposureCurrencyType = CurrencyType.QuoteCurrency;
                        swInstrument.SupportedTimeInForce = new List<TimeInForce> { TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel };
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.GoodTillCancel);
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.ImmediateOrCancel);
                        swInstrument.ReduceOnlyMarketSupported = true;
                        swInstrument.Multiplier = perpMultiplier;
                        swInstrument.BidPriceLimitMultiplierUp = _perpBidPriceLimitMultiplierUp;
                        swInstrument.BidPriceLimitMultiplierDown = _perpBidPriceLimitMultiplierDown;
                        swInstrument.AskPriceLimitMultiplierUp = _perpAskPriceLimitMultiplierUp;
                        swInstrument.AskPriceLimitMultiplierDown = _perpAskPriceLimitMultiplierDown;
                    }

                    // SetSymbolSW is called only after base, quote and instrument kind are filled
                    // in. The resulting SymbolSW becomes the key for this instrument and for the
                    // three margin caches.
                    SetSymbolSW(swInstrument);
                    swInstrument.SWInstrumentTradeable = true;

                    swInstrument.DefaultQuantityCurrencyType = CurrencyType.BaseCurrency;
                    // Lighter reports precision as a count of decimals. DecimalsToStepSize turns 2
                    // into a price step of 0.01 and 4 into a size step of 0.0001.
                    swInstrument.PriceStepSize = DecimalsToStepSize(orderBookDetail.PriceDecimals);
                    swInstrument.QuantityStepSize = DecimalsToStepSize(orderBookDetail.SizeDecimals);
                    // The order value limits are in the quote currency, matching MinValueCurrency,
                    // while MinQuantity is in the base currency.
                    swInstrument.MaxValueLimit = orderBookDetail.OrderQuoteLimit;
                    swInstrument.MinValue = orderBookDetail.MinQuoteAmount;
                    swInstrument.MinValueCurrency = swInstrument.QuoteCurrency;
                    swInstrument.MinQuantity = orderBookDetail.MinBaseAmount;
                    swInstrument.PostOnlySupported = true;

                    // On a SymbolSW collision the first instrument wins, and the later one's
                    // margin values are discarded along with it.
                    if (!newSWInstruments.TryAdd(swInstrument.SymbolSW!, swInstrument))
                    {
                        await Logger.LogWarningMessageOnce($"There is a duplicate symbolSW {swInstrument.SymbolSW} in LighterBob. You might want to look at how to ensure uniqueness for symbolSW.");
                    }
                    else
                    {
                        // The indexer writes overwrite any value left from an earlier refresh
                        // under the same SymbolSW.
                        if (defaultLeverage != null)
                        {
                            _lighterPerpDefaultLeverages[swInstrument.SymbolSW!] = defaultLeverage.Value;
                        }
                        if (marginMode != null)
                        {
                            _lighterPerpDefaultMarginModes[swInstrument.SymbolSW!] = marginMode.Value;
                        }
                        if (maintenanceMarginFractionDecimal != null)
                        {
                            _lighterPerpMaintenanceMarginFractions[swInstrument.SymbolSW!] = maintenanceMarginFractionDecimal.Value;
                        }
                    }
                }
                catch (Exception e)
                { //Lighter contains data that we cannot fully process. If one fails, we keep going
                    // The exception message goes to the debug log, and a warning names the
                    // instrument whose data will be missing.
                    await Logger.LogDebugMessageOnce(e.Message);
                    await Logger.LogWarningMessageOnce($"Could not create SWInstrument for {lm.Symbol} on {ExchangeName}. Any data associated with this instrument will be unavailable.");
                }
            }

            // Synthetic instruments are collected here and merged after the scan, so
            // newSWInstruments is not written while it is being enumerated.
            List<SWInstrument> additions = new List<SWInstrument>();
            foreach (SWInstrument swinst in newSWInstruments.Values)
            {
                if (swinst.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Perpetual)
                {
                    // The synthetic entry's SymbolExchange is the perp's exchange symbol plus
                    // "|UnderlyingSpotForCurrencyConversion|". GetCurrencyConverterPrice strips
                    // that suffix again to reach the real market's details.
                    string potentialUnderlying = swinst.SymbolExchange + "|UnderlyingSpotForCurrencyConversion|";
                    if (!newSWInstruments.ContainsKey(potentialUnderlying)) //This is the case for instruments like PAXG which have only a USDC spot market and no USD spot market
                    {
                        SWInstrument addition = new SWInstrument();
                        addition.BobId = Id;
                        addition.ExchangeName = ExchangeName.Lighter;
                        addition.ExchangeSite = ExchangeSite;
                        addition.SymbolExchange = potentialUnderlying;
                        addition.ExchangeTradingView = null;
                        addition.SymbolTradingView = null;
                        addition.ExchangeInstrumentKind = ExchangeInstrumentKind.TradFi;
                        addition.BaseCurrency = swinst.BaseCurrency;
                        addition.QuoteCurrency = swinst.QuoteCurrency;
                        addition.InstrumentKind = MITEVEX.Models.EngineModels.InstrumentKind.Spot;
                        addition.SWInstrumentTradeable = false; //Used only for currency conversion
                        // HandleAllLighterPerpMarketStatsForCurrencyConverter prices only spot
                        // instruments that are non-tradeable and carry this flag, which is how
                        // perp stats feed this entry.
                        addition.DerivativeUnderlyingForCurrencyConversion = true;
                        addition.DefaultQuantityCurrencyType = CurrencyType.BaseCurrency;
                        // No step sizes, limits or time-in-force lists are set, because nothing
                        // trades on this entry.
                        SetSymbolSW(addition);
                        additions.Add(addition);
                    }
                }
            }

            additions.ForEach(x =>
            {
                // TryAdd leaves an existing instrument untouched if a synthetic SymbolSW collides
                // with it.
                newSWInstruments.TryAdd(x.SymbolSW!, x);
            });

            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        /// <summary>
        /// The exchange-specific subscription built by the base class is passed through unchanged,
        /// and every candle for it arrives in OnMarketCandle.
        /// </summary>
        protected override async Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription,
            ExchangeCandleSubscription exchangeCandleSubcription)
        {
            await _lighterMarketDataProvider.SubscribeToCandles(subscribeType, exchangeCandleSubcription, OnMarketCandle);
        }

        /// <summary>
        /// Perps and spots use different market-stat channels but the same handler. Any other kind
        /// only logs a warning and subscribes to nothing.
        /// </summary>
        protected override async Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            if (swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Perpetual)
            {
                await _lighterMarketDataProvider.SubscribeToLighterPerpMarketStats(subscribeType, swInstrument.SymbolExchange!, OnMarketStatUpdateForSWPrices);
            }
            else if (swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Spot)
            {
                await _lighterMarketDataProvider.SubscribeToLighterSpotMarketStats(subscribeType, swInstrument.SymbolExchange!, OnMarketStatUpdateForSWPrices);
            }
            else
            {
                await Logger.LogWarningMessageOnce($"Could not subscribe to prices on Exchange: {ExchangeName} for Symbol{swInstrument.SymbolExchange} due to unexpected InstuementKind: {swInstrument.InstrumentKind}. Please ask a developer to follow up on this.");
            }
        }

        protected override async Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // Trades use one channel for spot and perp alike, so no kind check is needed; BBO
            // below works the same way.
            await _lighterMarketDataProvider.SubscribeToTrades(subscribeType, swInstrument.SymbolExchange!, OnTrades);
        }

        protected override async Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await _lighterMarketDataProvider.SubscribeToBBO(subscribeType, swInstrument.SymbolExchange!, OnBBO);
        }

        /// <summary>
        /// Uses the same market-stat channels as price subscriptions, with a separate handler that
        /// fills an SWTradeMetadatum instead of an SWPrice.
        /// </summary>
        protected override async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            if (swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Perpetual)
            {
                await _lighterMarketDataProvider.SubscribeToLighterPerpMarketStats(subscribeType, swInstrument.SymbolExchange!, OnMarketStatUpdateForTradeMetaData);
            }
            else if (swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Spot)
            {
                await _lighterMarketDataProvider.SubscribeToLighterSpotMarketStats(subscribeType, swInstrument.SymbolExchange!, OnMarketStatUpdateForTradeMetaData);
            }
            else
            {
                await Logger.LogWarningMessageOnce($"Could not subscribe to trade metadata on Exchange: {ExchangeName} for Symbol{swInstrument.SymbolExchange} due to unexpected InstuementKind: {swInstrument.InstrumentKind}. Please ask a developer to follow up on this.");
            }
        }

        protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // On subscribe, the book is created before the feed opens, because OnOrderbookMessage
            // drops messages for any SymbolSW without a book. An existing book is reused rather
            // than replaced.
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW!, out OrderBookBase fullOrderBook))
                {
                    //No need to differntaite bidDictionary, asksDictionary since both are same key type
                    fullOrderBook = new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange!, swInstrument.ExchangeInstrumentKind,
                                                                            swInstrument.SymbolSW!,
                                                                            swInstrument.DefaultQuantityCurrencyType,
                                                                            true,
                                                                            RefreshFullOrderBook,
                                                                            Logger);
                    // The book was built with RefreshFullOrderBook, the re-subscribe routine
                    // further down, as its refresh callback.
                    _fullOrderBooks.TryAdd(swInstrument.SymbolSW!, fullOrderBook);
                }
                await _lighterMarketDataProvider.SubscribeToOrderBook(subscribeType, swInstrument.SymbolExchange!, OnOrderbookMessage);
            }
            else
            {
                // On unsubscribe, the feed is closed first and the book removed afterwards. A
                // message still in flight then finds no book and returns early.
                await _lighterMarketDataProvider.SubscribeToOrderBook(subscribeType, swInstrument.SymbolExchange!, OnOrderbookMessage);
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW!, out _);
            }
        }

        protected override Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            //No additional work needs to be done to subscribe to CurrencyConverterPrice since we already subscribe to MarketStats for all perps
            return Task.CompletedTask;
        }

        #region WebSocket Events

        /// <summary>
        /// Candle messages carry the market index and resolution in their parameters. The index is
        /// parsed, mapped to an exchange symbol and then to an SWInstrument, and the resolution is
        /// mapped to an Interval. Any failed step logs a warning and drops the whole message.
        /// </summary>
        private async Task OnMarketCandle(LighterWebSocketCandleMessage lighterCandleMessage)
        {
            // Empty or missing candle lists are ignored before any parsing.
            if (lighterCandleMessage.Candles == null || lighterCandleMessage.Candles.Count == 0)
            {
                return;
            }

            (string? marketIndex, string? candleResolution) = lighterCandleMessage.TryGetCandleParameters();

            // A missing or non-numeric index fails here; long.TryParse also returns false for a
            // null string.
            if (!long.TryParse(marketIndex, out long marketIndexLng))
            {
                await Logger.LogWarningMessageOnce($"Failed to process candle on Exchange: {ExchangeName.ToString()} due to invalid symbol for market id: {marketIndex}.");
                return;
            }

            if (!TryGetSymbolExchangeFromMarketIndex(marketIndexLng, out string? symbolExchange))
            {
                await Logger.LogWarningMessageOnce($"Failed to process candle on Exchange: {ExchangeName.ToString()} due to unknown symbol for market id: {marketIndex}.");
                return;
            }

            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {ExchangeName} when parsing candles.");
                return;
            }

            // Only resolutions registered in PopulateCandleIntervalMappings are accepted; an
            // unlisted string is logged and dropped.
            if (!_exchangeIntervalToSWIntervalMapping.TryGetValue(candleResolution!, out Interval exchangeInterval))
            {
                await Logger.LogWarningMessageOnce($"Could not map Lighter candle resolution {candleResolution} on Exchange {ExchangeName}.");
                return;
            }

            // One MarketCandle is kept per SymbolSW and interval and is created on first use, so
            // repeated messages update the same object.
            SWCandleSubscription sWCandleSubscription = new SWCandleSubscription() { SymbolSW = swInstrument.SymbolSW!, Interval = exchangeInterval };
            if (!_swMarketCandles.TryGetValue(sWCandleSubscription, out MarketCandle? marketCandle))
            {
                marketCandle = CreateMarketCandle(swInstrument, exchangeInterval);
                _swMarketCandles.TryAdd(sWCandleSubscription, marketCandle);
            }

            DateTime utcNow = SWDateTime.UTCNow;
            // Candles are replayed oldest first into that one object, and each one that changes it
            // is notified before the next one overwrites it. With two candles at t1 < t2,
            // subscribers see t1 and then t2, and the cache ends on t2.
            foreach (var lighterRestCandle in lighterCandleMessage.Candles.OrderBy(x => x.Timestamp))
            {
                UpdateMarketCandle(lighterRestCandle, marketCandle, utcNow);
                if (marketCandle.IsDirty)
                {
                    await NotifyCandle(marketCandle);
                    marketCandle.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Updates the cached SWPrice only when someone has subscribed to prices for the
        /// instrument. With no subscribers, the stat is resolved and then discarded.
        /// </summary>
        private async Task OnMarketStatUpdateForSWPrices(LighterMarketStatBase marketStat)
        {
            if (!TryGetSymbolExchangeFromMarketIndex(marketStat.MarketId, out string? symbolExchange))
            {
                await Logger.LogWarningMessageOnce($"Failed to process market stat on Exchange: {ExchangeName} due to unknown symbol for MarketIndex: {marketStat.MarketId}.");
                return;
            }

            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {ExchangeName}. A lot of market data won't be available.");
                return;
            }

            if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW!, out var swPriceSubscribers))
            {
                // The SWPrice is created on the first stat for a subscribed symbol and reused
                // afterwards.
                if (!_swPrices.TryGetValue(swInstrument.SymbolSW!, out SWPrice? swPrice))
                {
                    swPrice = new SWPrice(ExchangeName, ExchangeSite, Id);
                    swPrice.SymbolSW = swInstrument.SymbolSW!;
                    _swPrices.TryAdd(swPrice.SymbolSW, swPrice);
                }

                // Last trade and index prices are written for spot and perp alike.
                swPrice.LastPrice = marketStat.LastTradePrice;
                swPrice.IndexPrice = marketStat.IndexPrice;
                // Only perp stats carry a mark price. For spot, MarkPrice keeps whatever the
                // cached SWPrice already held.
                if (marketStat is LighterPerpMarketStat perpStat)
                {
                    swPrice.MarkPrice = perpStat.MarkPrice;
                }

                // Subscribers are notified only when the model reports a change. The flag is then
                // cleared so the next stat starts clean.
                if (swPrice.IsDirty)
                {
                    await NotifyChanged(swPriceSubscribers, swPrice.GetDTO());
                    swPrice.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Walks the batch from its last element to its first. It caches the instrument, subscriber
        /// set and SWTrade across consecutive trades of the same market id, so lookups happen once
        /// per run of that id. Each trade is written into the single cached SWTrade for its symbol
        /// and, if that changes it, pushed to subscribers before the next trade overwrites it.
        /// </summary>
        private async Task OnTrades(List<LighterTrade> lighterTrades)
        {
            if (lighterTrades == null || !lighterTrades.Any())
            {
                return;
            }

            // These locals form the per-run cache; all of them start null.
            long? lastMarketId = null;
            SWInstrument? swInstrument = null;
            SWConcDictionary<Func<SWTradeDTO, Task>, SWBuffer<SWTradeDTO>>? subscribers = null;
            SWTrade? swTrade = null;
            for (int i = lighterTrades.Count - 1; i >= 0; i--)
            {
                LighterTrade lt = lighterTrades[i];
                // On the first trade, lastMarketId is null and never equals a real id, so this
                // branch runs and clears caches that are already null.
                if (lt.MarketId != lastMarketId)
                {
                    //Dealing with a new market in the trade notification. Unset all the variables
                    swInstrument = null;
                    subscribers = null;
                    swTrade = null;
                }
                lastMarketId = lt.MarketId;
                // When the symbol or instrument lookup fails, swInstrument stays null and the next
                // trade of the same market repeats the lookup.
                if (swInstrument == null)
                {
                    if (!_lighterMarketDataProvider.LighterMarketIdToSymbolExchange.TryGetValue(lt.MarketId, out string? symbolExchange))
                    {
                        await Logger.LogWarningMessageOnce($"Failed to proccess trade on Exchange: {ExchangeName} due to unkown symbol for MarketIndex: {lt.MarketId}.");
                        continue;
                    }

                    UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
                    if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out swInstrument))
                    {
                        await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {ExchangeName} when parsing trade information.");
                        continue;
                    }
                }

                // Once found, subscribers are reused for the rest of the run. If there are none,
                // this TryGetValue repeats for every trade of that market and each one is skipped.
                if (subscribers != null || _swTradeSubscribers.TryGetValue(swInstrument.SymbolSW!, out subscribers))
                {
                    // Size and price are both required. A trade missing either is skipped after a
                    // warning without affecting the rest of the batch.
                    if (lt.Size == null)
                    {
                        await Logger.LogWarningMessageOnce($"Failed to proccess trade on Exchange: {ExchangeName} for Symbol: {swInstrument.SymbolExchange}due to missing trade volume.");
                        continue;
                    }

                    if (lt.Price == null)
                    {
                        await Logger.LogWarningMessageOnce($"Failed to proccess trade on Exchange: {ExchangeName} for Symbol: {swInstrument.SymbolExchange}due to missing trade price.");
                        continue;
                    }

                    // The SWTrade is fetched or created once per run and then reused, so all
                    // trades of the run change the same cached object.
                    if (swTrade == null)
                    {
                        if (!_swTrades.TryGetValue(swInstrument.SymbolSW!, out swTrade))
                        {
                            swTrade = new SWTrade();
                            swTrade.BobId = Id;
                            swTrade.ExchangeName = ExchangeName;
                            swTrade.SymbolSW = swInstrument.SymbolSW!;
                            swTrade.SymbolExchange = swInstrument.SymbolExchange!;
                            _swTrades.TryAdd(swTrade.SymbolSW, swTrade);
                        }
                    }

                    // Lighter trade timestamps are in milliseconds.
                    swTrade.DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(lt.TimeStamp);
                    // A trade whose maker side was an ask is tagged Buy; any other trade is tagged
                    // Sell.
                    swTrade.BuySell = lt.IsMakerAsk ? BuySell.Buy : BuySell.Sell;
                    swTrade.TradeID = lt.TradeId.ToString();
                    swTrade.Price = lt.Price.Value;
                    swTrade.Volume = lt.Size.Value;

                    if (swTrade.IsDirty)
                    {
                        await NotifyChanged(subscribers, swTrade.GetDTO());
                        swTrade.IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the market the same way as the other handlers, and builds or updates a BBO only
        /// when the symbol has BBO subscribers.
        /// </summary>
        private async Task OnBBO(LighterBBO lighterBBO)
        {
            if (!TryGetSymbolExchangeFromMarketIndex(lighterBBO.MarketId, out string? symbolExchange))
            {
                await Logger.LogWarningMessageOnce($"Failed to process BBO on Exchange: {ExchangeName} due to unknown symbol for MarketIndex: {lighterBBO.MarketId}.");
                return;
            }

            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {ExchangeName} when parsing BBO information.");
                return;
            }

            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW!, out var bboSubscribers))
            {
                // A missing bid or ask value leaves the matching BBO field unchanged. See
                // CreateOrUpdateBBO for when a new BBO is cached.
                BBO bbo = CreateOrUpdateBBO(swInstrument, lighterBBO.Ticker.Bid.Price, lighterBBO.Ticker.Bid.Size, lighterBBO.Ticker.Ask.Price, lighterBBO.Ticker.Ask.Size);
                if (bbo.IsDirty)
                {
                    await NotifyChanged(bboSubscribers, bbo.GetDTO());
                    bbo.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Fills a cached SWTradeMetadatum from a market stat for symbols that have metadata
        /// subscribers. Every stat supplies the 24-hour change, low, high and base volume. Perp
        /// stats add the predicted funding time, rate and APR, plus open interest when a USD
        /// converter price for the base currency exists.
        /// </summary>
        private async Task OnMarketStatUpdateForTradeMetaData(LighterMarketStatBase marketStat)
        {
            // Daily change and funding rate are divided by 100, so 0.01 becomes 0.0001. Open
            // interest is multiplied by 2 after conversion.
            int fundingToDecimalMultiplier = 100;
            int openInterestConfiguredInTwoSidesMultiplier = 2;
            if (!TryGetSymbolExchangeFromMarketIndex(marketStat.MarketId, out string? symbolExchange))
            {
                await Logger.LogWarningMessageOnce($"Failed to process market stat on Exchange: {ExchangeName} due to unknown symbol for MarketIndex: {marketStat.MarketId}.");
                return;
            }

            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {ExchangeName} when parsing MarketStat information.");
                return;
            }

            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW!, out var swTradeMetadataSubscribers))
            {
                if (!_swTradeMetadata.TryGetValue(swInstrument.SymbolSW!, out SWTradeMetadatum? swTradeMetadatum))
                {
                    swTradeMetadatum = new SWTradeMetadatum(ExchangeName, ExchangeSite, Id);
                    swTradeMetadatum.SymbolSW = swInstrument.SymbolSW!;
                    swTradeMetadatum.SymbolExchange = swInstrument.SymbolExchange!;
                    _swTradeMetadata.TryAdd(swTradeMetadatum.SymbolSW!, swTradeMetadatum);
                }

                // A daily change of 2.5 is stored as 0.025.
                swTradeMetadatum.Change24Hr = marketStat.DailyPriceChange / 100;
                swTradeMetadatum.Low24Hr = marketStat.DailyPriceLow;
                swTradeMetadatum.High24Hr = marketStat.DailyPriceHigh;
                swTradeMetadatum.Volume24HrInDefaultCurrency = marketStat.DailyBaseTokenVolume;

                if (marketStat is LighterPerpMarketStat perpStat)
                {
                    // Funding fields are written only when FundingRate is present. The predicted
                    // time is FundingTimestamp, read as milliseconds, plus the instrument's
                    // funding interval, which is 60 minutes for every perp built here.
                    if (perpStat.FundingRate != null)
                    {
                        if (swInstrument!.FundingIntervalInMinutes.HasValue)
                        {
                            swTradeMetadatum.PredictedFundingTimeUTC = TimeUtils.DateTimeFromMilliseconds(perpStat.FundingTimestamp).AddMinutes((double)swInstrument.FundingIntervalInMinutes.Value);
                        }
                        // PopulatePredictedAPR runs after the rate is set, because it works from
                        // the metadatum and the instrument.
                        swTradeMetadatum.PredictedFundingRate = perpStat.CurrentFundingRate / fundingToDecimalMultiplier;
                        swTradeMetadatum.PopulatePredictedAPR(swInstrument);
                    }
                    if (perpStat.OpenInterest != null)
                    {
                        switch (swInstrument.DefaultQuantityCurrencyType)
                        {
                            case CurrencyType.BaseCurrency:
                                // Open interest is divided by the converter price keyed by the
                                // base currency plus "USD" and then doubled: 1,000,000 over a
                                // price of 50,000 gives 20, reported as 40. A missing or zero
                                // price leaves the previous open interest in place and avoids a
                                // division by zero.
                                if (_currencyConverterPrices.TryGetValue(swInstrument.BaseCurrency + LighterPerpQuoteCurrency, out CurrencyConverterPrice? currencyConverterPrice)
                                    && currencyConverterPrice.LastPrice != 0)
                                {
                                    swTradeMetadatum.OpenInterestInDefaultCurrency = perpStat.OpenInterest / currencyConverterPrice.LastPrice * openInterestConfiguredInTwoSidesMultiplier;
                                }
                                break;
                            case CurrencyType.QuoteCurrency:
                            case CurrencyType.ContractCurrency:
                            case CurrencyType.SettlementCurrency:
                            case CurrencyType.FundingCurrency:
                            case CurrencyType.ForeignCurrency:
                            case CurrencyType.UnknownCurrencyType:
                            default:
                                // Every instrument built by UpdateSWInstruments uses BaseCurrency
                                // as its default quantity type, so these cases only warn.
                                await Logger.LogWarningMessageOnce($"Unexpeted CurrencyType {swInstrument.DefaultQuantityCurrencyType}, Open Interest will not be available.");
                                break;
                        }
                    }
                }

                if (swTradeMetadatum.IsDirty)
                {
                    // Notification goes through
                    // NotifyChangedForTradeMetadatumWithCurrencyConversions rather than the plain
                    // NotifyChanged used by the other handlers.
                    await NotifyChangedForTradeMetadatumWithCurrencyConversions(swTradeMetadataSubscribers, swTradeMetadatum.GetDTO());
                    swTradeMetadatum.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Handles full snapshots (types starting with "subscribed") and incremental updates (types
        /// starting with "update") on one channel per market. Unsubscribe acknowledgements are
        /// ignored. The market index is the channel text after the first colon, so "name:7" gives
        /// 7.
        /// </summary>
        private async Task OnOrderbookMessage(LighterOrderBookMessage orderBookMessage)
        {
            if (orderBookMessage.Type.StartsWith("unsubscribed"))
            {
                return;
            }

            string?[] splitChannel = orderBookMessage.Channel.Split(":");
            // A channel without a colon, or with a non-numeric second part, is logged and dropped.
            if (splitChannel.Length < 2 || !long.TryParse(splitChannel[1], out long marketIndex))
            {
                await Logger.LogWarningMessageOnce($"Failed to proccess orderbook message on Exchange: {ExchangeName} due to missing MarketIndex.");
                return;
            }

            if (!_lighterMarketDataProvider.LighterMarketIdToSymbolExchange.TryGetValue(marketIndex, out string? symbolExchange))
            {
                await Logger.LogWarningMessageOnce($"Failed to proccess orderbook message on Exchange: {ExchangeName} due to unkown symbol for MarketIndex: {marketIndex}.");
                return;
            }

            UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
            if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {ExchangeName} when parsing orderbook information.");
                return;
            }

            if (orderBookMessage.OrderBook == null)
            {
                await Logger.LogWarningMessageOnce($"Failed to proccess orderbook message on Exchange: {ExchangeName} due to missing Orderbook update.");
                return;
            }

            // A book exists only while SubscribeToFullOrderBookInternal has one registered, so
            // messages that arrive after an unsubscribe end here.
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW!, out OrderBookBase orderBook))
            {
                return; //No body cares about this order book yet. Move on.
            }

            // One timestamp, converted from milliseconds, is applied to every entry in the
            // message.
            DateTime orderbookMessageDateTime = TimeUtils.DateTimeFromMilliseconds(orderBookMessage.Timestamp);
            // A snapshot replaces the whole book, and null sizes become 0 through
            // GetValueOrDefault. A failed bootstrap marks the book invalid and triggers a refresh
            // instead of notifying subscribers.
            if (orderBookMessage.Type.StartsWith("subscribed"))
            {
                List<OrderBookEntry> bids = new List<OrderBookEntry>();
                List<OrderBookEntry> offers = new List<OrderBookEntry>();
                orderBookMessage.OrderBook.Bids.ForEach(bid => bids.Add(new OrderBookEntry { Price = bid.Price, Size = bid.Size.GetValueOrDefault() }));
                orderBookMessage.OrderBook.Asks.ForEach(ask => offers.Add(new OrderBookEntry { Price = ask.Price, Size = ask.Size.GetValueOrDefault() }));
                bool bootstrapSucccess = await orderBook.BootstrapOrderBookFromFullSnapShot(bids, offers, orderbookMessageDateTime);
                if (!bootstrapSucccess)
                {
                    await orderBook.SetStateInvalidAndRefreshOrderBook($"Failed to bootstrap orderbook for {swInstrument.SymbolSW} on {ExchangeName}.");
                    return;
                }
                // After a successful snapshot, and after each update, subscribers receive a
                // snapshot built from the whole book.
                await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
            }
            else if (orderBookMessage.Type.StartsWith("update"))
            {
                //Lighter's WS messages for orderbook updates
                foreach (var bid in orderBookMessage.OrderBook.Bids.Where(x => x.Size.GetValueOrDefault() == decimal.Zero))
                {
                    // In an update, a size of zero or a missing size deletes that price level.
                    // Deletes run before inserts on each side, and an entry with a negative size
                    // matches neither filter and is ignored.
                    await orderBook.DeleteBid(new OrderBookEntry { Price = bid.Price, Size = bid.Size.GetValueOrDefault() }, orderbookMessageDateTime);
                }

                foreach (var ask in orderBookMessage.OrderBook.Asks.Where(x => x.Size.GetValueOrDefault() == decimal.Zero))
                {
                    await orderBook.DeleteOffer(new OrderBookEntry { Price = ask.Price, Size = ask.Size.GetValueOrDefault() }, orderbookMessageDateTime);
                }

                foreach (var bid in orderBookMessage.OrderBook.Bids.Where(x => x.Size != null && x.Size.Value > 0))
                {
                    // A positive size inserts a new level, or replaces the size at a price already
                    // in the book.
                    await orderBook.InsertOrUpdateBid(new OrderBookEntry { Price = bid.Price, Size = bid.Size!.Value }, orderbookMessageDateTime);
                }

                foreach (var ask in orderBookMessage.OrderBook.Asks.Where(x => x.Size != null && x.Size.Value > 0))
                {
                    await orderBook.InsertOrUpdateOffer(new OrderBookEntry { Price = ask.Price, Size = ask.Size!.Value }, orderbookMessageDateTime);
                }
                await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
            }
            else
            {
                // Any other message type is logged and otherwise ignored.
                await Logger.LogWarningMessageOnce($"Unexpected Orderbook message type {orderBookMessage.Type}. Please ask a developer to look into this.");
            }
        }

        #endregion

        #region Overrides

        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            // Polls up to ten times with 500 ms pauses, so it waits about 5 seconds at most for
            // the first converter price. It then returns whatever the cache holds, which may be an
            // empty list.
            for (int i = 0; i < 10; i++)
            {
                if (!_currencyConverterPrices.IsEmpty)
                {
                    break;
                }
                await Task.Delay(500);
            }

            List<CurrencyConverterPriceDTO> allCurrencyConverterPrices = new List<CurrencyConverterPriceDTO>();

            foreach (CurrencyConverterPrice price in _currencyConverterPrices.Values)
            {
                allCurrencyConverterPrices.Add(price.GetDTO());
            }
            return allCurrencyConverterPrices;
        }

        /// <summary>
        /// Turns each perp stat into a converter price for the perp's synthetic underlying spot.
        /// The spot SymbolSW is built from the perp's base and quote, and the update happens only
        /// when that instrument exists, is non-tradeable and is flagged as a conversion underlying;
        /// otherwise the stat is skipped.
        /// </summary>
        private async Task HandleAllLighterPerpMarketStatsForCurrencyConverter(List<LighterPerpMarketStat> stats)
        {
            foreach (var stat in stats)
            {
                if (TryGetSymbolExchangeFromMarketIndex(stat.MarketId, out string? symbolExchange))
                {
                    UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
                    if (GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
                    {
                        //!IMPORTANT: If the spot instrument is subscribed to, then _currencyConverterPrices will already have been updated with this information during the prior subscription.
                        //Just skip doing the work. To avoid any conflicts, also skip when the spot is tradeable.
                        string spotSymbolSW = CreateSpotSymbolSW(swInstrument.BaseCurrency, swInstrument.QuoteCurrency);
                        // A tradeable spot, or no spot at all, fails this check, so such a market
                        // never gets a converter price written from perp stats.
                        if (TryGetSWInstrumentInternal(spotSymbolSW, out SWInstrument? spotSwInstrument)
                            && !spotSwInstrument.SWInstrumentTradeable && spotSwInstrument.DerivativeUnderlyingForCurrencyConversion)
                        {
                            if (!_currencyConverterPrices.TryGetValue(spotSwInstrument.SymbolSW!, out CurrencyConverterPrice? currencyConverterPrice))
                            {
                                currencyConverterPrice = new CurrencyConverterPrice();
                                currencyConverterPrice.BobId = _bobInfo.Id;
                                currencyConverterPrice.SymbolSW = spotSwInstrument.SymbolSW!;
                                currencyConverterPrice.BaseCurrency = spotSwInstrument.BaseCurrency;
                                currencyConverterPrice.QuoteCurrency = spotSwInstrument.QuoteCurrency;
                                _currencyConverterPrices.TryAdd(spotSwInstrument.SymbolSW!, currencyConverterPrice);
                            }

                            // Prices are preferred in the order index, mark, last trade. With none
                            // of them, the stat is skipped without touching volume or notifying,
                            // although the converter entry may already have been created above.
                            if (stat.IndexPrice != null)
                            {
                                currencyConverterPrice.LastPrice = (decimal)stat.IndexPrice;
                            }
                            else if (stat.MarkPrice != null)
                            {
                                currencyConverterPrice.LastPrice = (decimal)stat.MarkPrice;
                            }
                            else if (stat.LastTradePrice != null)
                            {
                                currencyConverterPrice.LastPrice = (decimal)stat.LastTradePrice;
                            }
                            else
                            {
                                //Not sufficient data to use this conversion. Skip it.
                                continue;
                            }
                            // Base volume is copied from the stat whenever a price was accepted.
                            currencyConverterPrice.BaseCurrency24HrVolume = stat.DailyBaseTokenVolume;

                            // Subscribers are copied to a list before notification. They are
                            // notified on every accepted stat, not only when the price changes.
                            if (_currencyConverterSubscribers.TryGetValue(currencyConverterPrice.SymbolSW, out var subscribers))
                            {
                                List<Func<CurrencyConverterPrice, Task>> subsList = subscribers.ToList();
                                await NotifyChangedWithoutBuffers(subsList, currencyConverterPrice);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Spot stats update the converter price keyed by the spot instrument's own SymbolSW and
        /// create the entry on first sight. Unlike the perp handler, there is no tradeability
        /// check.
        /// </summary>
        private async Task HandleAllLighterSpotMarketStatsForCurrencyConverter(List<LighterSpotMarketStat> stats)
        {
            foreach (var stat in stats)
            {
                if (TryGetSymbolExchangeFromMarketIndex(stat.MarketId, out string? symbolExchange))
                {
                    UniqueExchangeSymbol ues = new UniqueExchangeSymbol(symbolExchange, ExchangeInstrumentKind.TradFi);
                    if (GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
                    {
                        if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW!, out CurrencyConverterPrice? currencyConverterPrice))
                        {
                            currencyConverterPrice = new CurrencyConverterPrice();
                            currencyConverterPrice.BobId = _bobInfo.Id;
                            currencyConverterPrice.SymbolSW = swInstrument.SymbolSW!;
                            currencyConverterPrice.BaseCurrency = swInstrument.BaseCurrency;
                            currencyConverterPrice.QuoteCurrency = swInstrument.QuoteCurrency;
                            _currencyConverterPrices.TryAdd(swInstrument.SymbolSW!, currencyConverterPrice);
                        }

                        // Spot prices are preferred in the order index, last trade, mid price.
                        if (stat.IndexPrice != null)
                        {
                            currencyConverterPrice.LastPrice = (decimal)stat.IndexPrice;
                        }
                        else if (stat.LastTradePrice != null)
                        {
                            currencyConverterPrice.LastPrice = (decimal)stat.LastTradePrice;
                        }
                        else if (stat.MidPrice != null)
                        {
                            currencyConverterPrice.LastPrice = (decimal)stat.MidPrice;
                        }
                        else
                        {
                            //Not sufficient data to use this conversion. Skip it.
                            continue;
                        }
                        currencyConverterPrice.BaseCurrency24HrVolume = stat.DailyBaseTokenVolume;

                        if (_currencyConverterSubscribers.TryGetValue(currencyConverterPrice.SymbolSW, out var subscribers))
                        {
                            List<Func<CurrencyConverterPrice, Task>> subsList = subscribers.ToList();
                            await NotifyChangedWithoutBuffers(subsList, currencyConverterPrice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the symbol, the interval and the market id in that order and throws on the first
        /// failure. Only after those checks does an empty or inverted range return an empty list.
        /// Start and end are sent as milliseconds, and each REST candle becomes its own
        /// MarketCandleDTO, with Final judged against one shared current time.
        /// </summary>
        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, MITEVEX.Models.EngineModels.Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            if (!TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument))
            {
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");
            }

            if (!_swIntervalToExchangeIntervalMapping.TryGetValue(interval, out string? resolution))
            {
                throw new Exception($"Interval {interval} not supported on Lighter");
            }

            if (!TryGetMarketIndexFromSymbolExchange(swInstrument.SymbolExchange!, out long? marketId) || marketId == null)
            {
                throw new Exception($"Could not retrieve market id from SymbolExchange {swInstrument.SymbolExchange} on Exchange {ExchangeName}");
            }

            // An end equal to the start also counts as an empty range.
            if (endDateTimeUtc <= startDateTimeUtc)
            {
                return new List<MarketCandleDTO>();
            }

            long startTimeStamp = TimeUtils.MillisecondsFromDateTimeUTC(startDateTimeUtc);
            long endTimeStamp = TimeUtils.MillisecondsFromDateTimeUTC(endDateTimeUtc);

            // Each REST candle is mapped by the same UpdateMarketCandle that live candles use.
            List<LighterRestCandle> lighterCandles = await _lighterMarketDataProvider.GetCandles(marketId.Value, startTimeStamp, endTimeStamp, resolution);

            DateTime utcNow = SWDateTime.UTCNow;
            List<MarketCandleDTO> marketCandles = new List<MarketCandleDTO>(lighterCandles.Count);
            foreach (var lighterCandle in lighterCandles)
            {
                MarketCandleDTO marketCandle = CreateMarketCandleDto(swInstrument, interval);
                UpdateMarketCandle(lighterCandle, marketCandle, utcNow);
                marketCandles.Add(marketCandle);
            }
            return marketCandles;
        }

        /// <summary>
        /// Builds the BBO from the first bid and first ask of a REST order book, with
        /// RemainingBaseAmount as the size. A null response or an empty side returns without
        /// change, and subscribers are notified only if the BBO changed.
        /// </summary>
        protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            LighterRestOrderBookResponse? lighterOrderbook = await _lighterMarketDataProvider.GetBBOViaRest(swInstrument.SymbolExchange!);
            if (lighterOrderbook == null)
            {
                return;
            }
            LighterOrderbookOrder? topBid = lighterOrderbook.Bids.FirstOrDefault();
            LighterOrderbookOrder? topAsk = lighterOrderbook.Asks.FirstOrDefault();
            if (topBid == null || topAsk == null)
            {
                return;
            }

            if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW!, out var bboSubscribers))
            {
                BBO bbo = CreateOrUpdateBBO(swInstrument, topBid.Price, topBid.RemainingBaseAmount, topAsk.Price, topAsk.RemainingBaseAmount);
                if (bbo.IsDirty)
                {
                    await NotifyChanged(bboSubscribers, bbo.GetDTO());
                    bbo.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Prices one instrument from the last trade price in its order-book detail, overwriting
        /// any value a stat feed stored in the same cache entry. For a synthetic conversion spot,
        /// the suffix is stripped so the real perp market's detail is used.
        /// </summary>
        public override async Task<CurrencyConverterPriceDTO?> GetCurrencyConverterPrice(string symbolSW)
        {
            if (!TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not look up swInstrument from SymbolSW {symbolSW} on Exchange {ExchangeName}. CurrencyConverterPrices might not be available for this instrument.");
                return null;
            }
            string symbolExchange = swInstrument.SymbolExchange!;
            if (!swInstrument.SWInstrumentTradeable && swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Spot && swInstrument.SymbolExchange!.EndsWith("|UnderlyingSpotForCurrencyConversion|"))
            {
                // For example, "SYM|UnderlyingSpotForCurrencyConversion|" becomes "SYM".
                symbolExchange = swInstrument.SymbolExchange.Replace("|UnderlyingSpotForCurrencyConversion|", "");
            }
            LighterOrderbookDetail? orderBookDetail = await _lighterMarketDataProvider.GetOrderbookDetailFromSymbolExchange(symbolExchange);
            if (orderBookDetail == null)
            {
                await Logger.LogWarningMessageOnce($"Could not find OrderbookDetail for SymbolSW {symbolSW} on Exchange {ExchangeName}. CurrencyConverterPrices might not be available for this instrument.");
                return null;
            }
            // A missing cache entry is created here, so later stat updates reuse it.
            if (!_currencyConverterPrices.TryGetValue(symbolSW, out CurrencyConverterPrice? currencyConverterPrice))
            {
                currencyConverterPrice = new CurrencyConverterPrice();
                currencyConverterPrice.BobId = Id;
                currencyConverterPrice.BaseCurrency = swInstrument.BaseCurrency;
                currencyConverterPrice.QuoteCurrency = swInstrument.QuoteCurrency;
                currencyConverterPrice.SymbolSW = swInstrument.SymbolSW!;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW!, currencyConverterPrice);
            }
            currencyConverterPrice.LastPrice = orderBookDetail.LastTradePrice;
            return currencyConverterPrice.GetDTO();
        }

        /// <summary>
        /// Marks public REST data stable only when the mainnet status is 200 and at least one
        /// market is returned. A non-200 status, an empty market list or any exception marks it
        /// unstable.
        /// </summary>
        protected override async Task QueryBobStabilityAndUpdateBobInfo()
        {
            try
            {
                LighterMainetStatus lms = await _lighterMarketDataProvider.GetMainNetStatus();
                List<LighterMarket> lighterMarkets = await _lighterMarketDataProvider.GetLighterMarkets();
                if (lms.Status != 200 || lighterMarkets.Count <= 0)
                {
                    _bobInfo.PublicRestDataIsStable = false;
                    return;
                }
                _bobInfo.PublicRestDataIsStable = true;
            }
            catch (Exception)
            {
                _bobInfo.PublicRestDataIsStable = false;
            }
        }

        #endregion

        /// <summary>
        /// Funding history is requested in seconds, unlike candle history, which uses milliseconds.
        /// Results outside the range are filtered out locally, each rate is divided by 100 and
        /// negated when its direction is "short", and the list is returned newest first. A record
        /// without a rate throws and aborts the whole call.
        /// </summary>
        public override async Task<List<SWHistoricalFundingRateDTO>> GetHistoricalFundingRates(string symbolSW, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            long startTimeStamp = TimeUtils.SecondsFromDateTimeUTC(startDateTimeUtc);
            long endTimeStamp = TimeUtils.SecondsFromDateTimeUTC(endDateTimeUtc);
            if(!TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument))
            {
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName}");
            }

            if(!TryGetMarketIndexFromSymbolExchange(swInstrument.SymbolExchange!, out long? marketIndex) || !marketIndex.HasValue)
            {
                throw new Exception($"Could not retrieve market index from SymbolExchange {swInstrument.SymbolExchange} on Exchange {ExchangeName}");
            }

            List<LighterHistoricalFundingRate> fundingRatesResponse = await _lighterMarketDataProvider.GetHistoricalFundingRates(marketIndex.Value, startTimeStamp, endTimeStamp);
            // Both bounds are inclusive, so records stamped exactly at the start or the end are
            // kept.
            List<LighterHistoricalFundingRate> filteredFundingRates = fundingRatesResponse.Where(x => x.Timestamp >= startTimeStamp && x.Timestamp <= endTimeStamp).ToList();

            List<SWHistoricalFundingRateDTO> historicalFundingRates = new List<SWHistoricalFundingRateDTO>(fundingRatesResponse.Count);
            foreach (LighterHistoricalFundingRate fundingRate in filteredFundingRates)
            {
                if (!fundingRate.Rate.HasValue)
                {
                    throw new Exception($"Missing funding rate for {swInstrument.SymbolExchange} with timestamp {fundingRate.Timestamp} on Exchange {ExchangeName}");
                }
                // A short rate of 0.01 becomes -0.0001; the same rate with any other direction
                // becomes 0.0001.
                bool isShort = fundingRate.Direction == "short";
                decimal fundingRateValue = fundingRate.Rate.Value / 100m;
                historicalFundingRates.Add(CreateHistoricalFundingRateDTO(swInstrument, isShort ? (fundingRateValue * -1) : fundingRateValue, TimeUtils.DateTimeFromSeconds(fundingRate.Timestamp)));
            }

            //Sorting data on SW side. Data is already sorted but clienst depends on it.
            return historicalFundingRates.OrderByDescending(x => x.TimestampUTC).ToList();

        }

        #region Helpers

        /// <summary>
        /// Multiplies by 0.1 once per decimal: 0 gives 1 and 3 gives 0.001. A negative count skips
        /// the loop and also gives 1.
        /// </summary>
        internal decimal DecimalsToStepSize(int decimals)
        {
            decimal pricePrecisionStep = 1m;
            for (int i = 0; i < decimals; i++)
            {
                pricePrecisionStep *= 0.1m;
            }
            return pricePrecisionStep;
        }

        /// <summary>
        /// Returns the base with a leading power-of-ten prefix removed, plus that power as the
        /// display multiplier. When no prefix matches, it returns the unchanged base and null. For
        /// example, "1000ABC" gives ("ABC", 1000).
        /// </summary>
        private (string?, int?) GetDisplayBaseCurrencyAndMultiplier(string baseCurrency)
        {
            //Adapted from Aster
            List<int> multipliers = new List<int>();
            // The list must run largest first. For "10000ABC", checking 1000 first would match and
            // leave "0ABC", so 10000 has to be tried before 1000.
            multipliers.Add(10000000);
            multipliers.Add(1000000);
            multipliers.Add(100000);
            multipliers.Add(10000);
            multipliers.Add(1000);

            foreach (var mult in multipliers)
            {
                string multString = mult.ToString();
                if (baseCurrency.StartsWith(multString))
                {
                    return (baseCurrency.Remove(0, multString.Length), mult);
                }
            }

            return (baseCurrency, null);
        }

        /// <summary>
        /// Every instrument reports the same interval list, taken from the reverse mapping.
        /// </summary>
        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument sWInstrument)
        {
            return _swIntervalToExchangeIntervalMapping.Keys.ToList();
        }

        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument instrument,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? exchangeSpecificInterval)
        {
            return _swIntervalToExchangeIntervalMapping.TryGetValue(interval, out exchangeSpecificInterval);
        }

        /// <summary>
        /// Only the forward map is listed by hand; the reverse map is derived from it, so the two
        /// always agree. Dictionary.Add throws on a repeated key, so this must run only once per
        /// instance.
        /// </summary>
        protected override void PopulateCandleIntervalMappings()
        {
            _exchangeIntervalToSWIntervalMapping.Add("1m", Interval.Interval1Minute);
            _exchangeIntervalToSWIntervalMapping.Add("5m", Interval.Interval5Minute);
            _exchangeIntervalToSWIntervalMapping.Add("15m", Interval.Interval15Minute);
            _exchangeIntervalToSWIntervalMapping.Add("30m", Interval.Interval30Minute);
            _exchangeIntervalToSWIntervalMapping.Add("1h", Interval.Interval1Hour);
            _exchangeIntervalToSWIntervalMapping.Add("4h", Interval.Interval4Hour);
            _exchangeIntervalToSWIntervalMapping.Add("12h", Interval.Interval12Hour);
            _exchangeIntervalToSWIntervalMapping.Add("1d", Interval.Interval1Day);
            _exchangeIntervalToSWIntervalMapping.Add("1w", Interval.Interval1Week);

            foreach (KeyValuePair<string, Interval> pair in _exchangeIntervalToSWIntervalMapping)
            {
                _swIntervalToExchangeIntervalMapping.Add(pair.Value, pair.Key);
            }
        }

        private async Task RefreshFullOrderBook(UniqueExchangeSymbol ues)
        {
            //Lighter's docs state that they don't believe unsubscribing is required mid session, but this is not something we want to assume/test.
            //Instead, we re-subscribe when we need to refresh the full order book. Lighter sends fresh snapshot on subscribe.
            await _lighterMarketDataProvider.SubscribeToOrderBook(SWSubscribeType.Unsubscribe, ues.SymbolExchange, OnOrderbookMessage);
            // The pause separates the unsubscribe and subscribe requests. The snapshot sent after
            // re-subscribing arrives as a "subscribed" message and rebuilds the book in
            // OnOrderbookMessage.
            await Task.Delay(500);
            await _lighterMarketDataProvider.SubscribeToOrderBook(SWSubscribeType.Subscribe, ues.SymbolExchange, OnOrderbookMessage);
        }

        /// <summary>
        /// Returns the cached BBO for the symbol, or a new one, then overwrites each field whose
        /// argument is non-null. A new BBO is stored in _bbos only when all four values are
        /// present, so a partial first update is returned and may be notified but is not kept.
        /// </summary>
        private BBO CreateOrUpdateBBO(SWInstrument swInstrument, decimal? bidPrice, decimal? bidSize, decimal? askPrice, decimal? askSize)
        {
            if (!_bbos.TryGetValue(swInstrument.SymbolSW!, out BBO? bbo))
            {
                bbo = new BBO(ExchangeName, ExchangeSite, Id);
                bbo.SymbolExchange = swInstrument.SymbolExchange!;
                bbo.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
                bbo.SymbolSW = swInstrument.SymbolSW!;
                bbo.SizeCurrencyType = swInstrument.DefaultQuantityCurrencyType;
                if (bidPrice != null && bidSize != null && askPrice != null && askSize != null)
                {
                    _bbos.TryAdd(bbo.SymbolSW, bbo);
                }
            }
            if (bidPrice != null)
            {
                bbo.Bid = bidPrice.Value;
            }
            if (bidSize != null)
            {
                bbo.BidSize = bidSize.Value;
            }
            if (askPrice != null)
            {
                bbo.Offer = askPrice.Value;
            }
            if (askSize != null)
            {
                bbo.OfferSize = askSize.Value;
            }
            return bbo;
        }

        /// <summary>
        /// Shared by live candles and history, so both map fields the same way. Each price prefers
        /// the decoded value, then the raw value, then 0, and volume is the quote volume or 0. The
        /// candle itself decides Final against the given current time.
        /// </summary>
        private void UpdateMarketCandle(LighterRestCandle lighterCandle, IMarketCandle marketCandle, DateTime utcNow)
        {
            marketCandle.StartDateTimeUTC = TimeUtils.DateTimeFromMilliseconds(lighterCandle.Timestamp);
            marketCandle.Open = lighterCandle.OpenPrice != null ? lighterCandle.OpenPrice.Value : lighterCandle.OpenPriceRaw.GetValueOrDefault();
            marketCandle.High = lighterCandle.HighPrice != null ? lighterCandle.HighPrice.Value : lighterCandle.HighPriceRaw.GetValueOrDefault();
            marketCandle.Low = lighterCandle.LowPrice != null ? lighterCandle.LowPrice.Value : lighterCandle.LowPriceRaw.GetValueOrDefault();
            marketCandle.Close = lighterCandle.ClosePrice != null ? lighterCandle.ClosePrice.Value : lighterCandle.ClosePriceRaw.GetValueOrDefault();
            marketCandle.Volume = lighterCandle.QuoteVolume.GetValueOrDefault();
            marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
        }

        /// <summary>
        /// Looks up the exchange symbol in the provider's market cache. On a hit, marketId is the
        /// market's MarketIndex; on a miss, it stays null and the method returns false.
        /// </summary>
        internal bool TryGetMarketIndexFromSymbolExchange(string symbolExchange, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out long? marketId)
        {
            marketId = null;
            if (_lighterMarketDataProvider.LighterMarketsBySymbol.TryGetValue(symbolExchange, out LighterMarket lighterMarket))
            {
                marketId = lighterMarket.MarketIndex;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A thin wrapper over the provider's id-to-symbol map, used by the socket handlers that
        /// receive a numeric market id.
        /// </summary>
        internal bool TryGetSymbolExchangeFromMarketIndex(long marketIndex, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? symbolExchange)
        {
            symbolExchange = null;
            if (_lighterMarketDataProvider.LighterMarketIdToSymbolExchange.TryGetValue(marketIndex, out symbolExchange))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This reader and the two below expose the perp caches filled by UpdateSWInstruments. A
        /// spot symbol, or a perp without that data, returns false.
        /// </summary>
        internal bool TryGetDefaultLeverage(string symbolSW, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out decimal? leverage)
        {
            leverage = null;
            if (_lighterPerpDefaultLeverages.TryGetValue(symbolSW, out decimal lv))
            {
                leverage = lv;
                return true;
            }
            return false;
        }

        internal bool TryGetDefaultMarginMode(string symbolSW, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out int? marginMode)
        {
            marginMode = null;
            if (_lighterPerpDefaultMarginModes.TryGetValue(symbolSW, out int mm))
            {
                marginMode = mm;
                return true;
            }
            return false;
        }

        internal bool TryGetMaintenanceMarginFraction(string symbolSW, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out decimal? maintenanceMarginFraction)
        {
            maintenanceMarginFraction = null;
            if (_lighterPerpMaintenanceMarginFractions.TryGetValue(symbolSW, out decimal mmf))
            {
                maintenanceMarginFraction = mmf;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false both for an unknown asset and for a known asset that has no LoanToValue.
        /// </summary>
        internal bool TryGetLoanToValueFromAssetName(string assetName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out decimal? loanToValue)
        {
            loanToValue = null;
            if (_lighterMarketDataProvider.LighterAssets.TryGetValue(assetName, out LighterAssetDetail bala))
            {
                if (bala.LoanToValue.HasValue)
                {
                    loanToValue = bala.LoanToValue.Value;
                    return true;
                }
            }
            return false;
        }

        internal bool TryGetDecimalsFromAssetName(string assetName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out int? decimals)
        {
            decimals = null;
            if (_lighterMarketDataProvider.LighterAssets.TryGetValue(assetName, out LighterAssetDetail bala))
            {
                decimals = bala.Decimals;
                return true;
            }
            return false;
        }

        /// <summary>
        /// AssetId is narrowed to short by an explicit cast.
        /// </summary>
        internal bool TryGetAssetindexFromAssetName(string assetName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out short? assetIndex)
        {
            assetIndex = null;
            if (_lighterMarketDataProvider.LighterAssets.TryGetValue(assetName, out LighterAssetDetail bala))
            {
                assetIndex = (short)bala.AssetId;
                return true;
            }
            return false;
        }
        #endregion
    }
}
