/*
 * Turns Hyperliquid market data into the engine's own instruments, currencies, prices, trades,
 * candles, BBOs, order books and trade metadata. UpdateSWInstruments rebuilds the instrument set
 * from the provider's spot universe and perp list and fills the coin lookups
 * (CoinToSymbolExchange, CoinToQuote, the upper-to-lower case map). Each incoming feed message
 * carries an exchange "coin" string, which GetUESFromCoin turns back into an instrument, so those
 * lookups must be filled before any callback can resolve its instrument. Outbound subscriptions go
 * the other way through GetTrueSymbolExchange. Full order books are merged from several books that
 * are kept per significant-figure setting and per fast or slow feed.
 */
#region

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using SWExchangeName = MITEVEX.WebService.Models.ExchangeName;

#endregion

namespace MITEVEX.Engine.Exchanges.HyperLiquid;

/// <summary>
/// Bob implementation for Hyperliquid: its overrides feed base-class state (_swPrices, _bbos,
/// _swTradeMetadata, _currencyConverterPrices and the subscriber maps) and call the base notify
/// helpers after each update.
/// </summary>
public class HyperLiquidBob : Bob
{
    /// <summary>
    /// The cast throws InvalidCastException if the provider passed to the constructor is not a
    /// HyperLiquidMarketDataProvider, so every member that reads provider data depends on that
    /// type.
    /// </summary>
    public HyperLiquidMarketDataProvider HyperLiquidMarketDataProvider
    {
        get { return (HyperLiquidMarketDataProvider)MarketDataProvider; }
    }

    /// <summary>
    /// Three-level cache of partial order books. The outer key is the instrument's SymbolSW, the
    /// middle key is the significant-figure setting reported by the exchange message, and the inner
    /// key tells the fast feed from the slow one. BuildOrderbookFromAllExchangeOrderbooks merges
    /// all of them into the full book.
    /// </summary>
    private SWConcDictionary<
            string, // coin
            SWConcDictionary<int, // SignificantFigures
                SWConcDictionary<bool, OrderBookBase>>
        >
        _orderBooksAtNSigFiguresAndFast = new();

    /// <summary>
    /// Per SymbolSW: a queue of up to 1440 one-minute candles (24 hours), plus the most recent
    /// candle. MergeCandles uses that candle to update in place or to fill gaps.
    /// </summary>
    private readonly SWConcDictionary<string,
            (ConcurrentQueue<HyperliquidCandleData> Candles, HyperliquidCandleData CurrentCandle)>
        _24HourMinuteCandles = new();

    /// <summary>
    /// Filled once by PopulateCandleIntervalMappings; turns an exchange interval string from a
    /// candle message into the engine Interval.
    /// </summary>
    private Dictionary<string, Interval> _exchangeIntervalToSWIntervalMapping = new();
    /// <summary>
    /// Reverse of the map above, used to pick the exchange interval for REST history and socket
    /// subscriptions; its keys are also the supported intervals.
    /// </summary>
    private Dictionary<Interval, string> _swIntervalToExchangeIntervalMapping = new();

    /// <summary>
    /// Maps an upper-cased perp base currency back to the perp name as the exchange spells it. Only
    /// names whose case changes on upper-casing get an entry, and GetTrueSymbolExchange needs it to
    /// subscribe with the exchange's own spelling.
    /// </summary>
    private SWConcDictionary<string, string> _upperCaseToLowerCaseMapping = new();

    /// <summary>
    /// Perp coin name to SymbolExchange (coin + "-" + quote); GetUESFromCoin throws for a non-spot
    /// coin missing here.
    /// </summary>
    public SWConcDictionary<string, string> CoinToSymbolExchange = new(); // Store as all caps
    public SWConcDictionary<string, string> SymbolExchangeToCoin = new(); // Store as all caps
    /// <summary>
    /// Perp coin name to its collateral currency. OnTradesFoCCPs reads it to rebuild a spot-style
    /// symbol for the converter instrument.
    /// </summary>
    public SWConcDictionary<string, string> CoinToQuote = new(); // Store as all caps
    /// <summary>
    /// First settlement currency seen for each dex name. Later perps on the same dex with a
    /// different currency only log a warning and do not replace it.
    /// </summary>
    public SWConcDictionary<string, string> DexToSettlementCurrency = new(); // Store as all caps

    /// <summary>
    /// Spot base-token names taken from the config value read in UpdateSWInstruments; spot pairs
    /// with these base tokens are not built as instruments.
    /// </summary>
    private HashSet<string> _spot_coins_names_for_exclusion = new();
    /// <summary>
    /// Universe names of the spot pairs dropped above, filled during SetupSpotInstruments so the
    /// currency-converter scan can skip their mid prices.
    /// </summary>
    private HashSet<string> _spot_coins_token_ids_for_exclusion = new();

    /// <summary>
    /// Order in which the merge visits feeds within one significant-figure level: fast first, then
    /// slow.
    /// </summary>
    private bool[] _fastAndSlow = { true, false };

    public HyperLiquidBob(
        int id,
        IEngineMarketDataProviderBase marketDataProvider,
        IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider,
        exchangeServicePackage)
    {
        // Registers "K" as a display prefix worth 1,000 in the base-class multiplier table.
        MultiplierPrefixesForDisplay.TryAdd("K", 1_000);

        // Stability is polled every 20,000 ms (20 seconds) instead of the base default.
        _bobStabilityIntervalMilliseconds = 20_000;
    }

    public override async Task Init()
    {
        await base.Init();
    }

    /// <summary>
    /// Builds one tradeable spot instrument per entry of the provider's spot universe and adds it
    /// to newSWInstruments keyed by SymbolSW. Base and quote are looked up by token index
    /// (Tokens[0] and Tokens[1]), and a failed lookup throws inside the try, so only that pair is
    /// skipped with a warning. Must run before SetupPerpInstruments, which checks this dictionary
    /// for an existing spot underlying.
    /// </summary>
    private async Task SetupSpotInstruments(SWConcDictionary<string, SWInstrument> newSWInstruments,
        Dictionary<string, decimal?> mids)
    {
        // Every spot instrument gets the same minimum order value of 10, in the quote currency.
        var MIN_ORDER_VALUE_USD = 10;

        foreach (var ei in HyperLiquidMarketDataProvider.SpotInstruments.Universe)
        {
            try
            {
                var swi = new SWInstrument();
                swi.BobId = Id;
                swi.ExchangeName = SWExchangeName.HyperLiquid;
                swi.ExchangeTradingView = swi.ExchangeName.ToString()
                    .ToUpper();
                swi.ExchangeSite = HyperLiquidMarketDataProvider.ExchangeSite;
                swi.ExchangeInstrumentKind = ExchangeInstrumentKind.Spot;
                swi.InstrumentKind = InstrumentKind.Crypto;
                swi.SWInstrumentTradeable = true;

                // Base token details, including SzDecimals, which sets both quantity and price
                // precision; First throws if no token has that index.
                var details = HyperLiquidMarketDataProvider.SpotInstruments.Tokens.Where(x => x.Index == ei.Tokens[0])
                    .Select(x => x)
                    .First();

                // An excluded base token skips the whole pair and records the pair's universe
                // name, so TryGetAllCurrencyConverterPricesForVolumeMapping also ignores its mid
                // price.
                if (_spot_coins_names_for_exclusion.Contains(details.Name))
                {
                    _spot_coins_token_ids_for_exclusion.Add(ei.Name);
                    continue;
                }

                swi.BaseCurrency = details.Name;

                swi.QuoteCurrency = HyperLiquidMarketDataProvider.SpotInstruments.Tokens
                    .Where(x => x.Index == ei.Tokens[1])
                    .Select(x => x.Name)
                    .First();

                // Spot SymbolExchange uses the "BASE/QUOTE" form. GetUESFromCoin treats any coin
                // containing "/" as spot, and SpotTokensToUniverseMapping is looked up with this
                // string.
                swi.SymbolExchange = swi.BaseCurrency + "/" + swi.QuoteCurrency;

                // Mids are keyed by the exchange coin, so the lookup goes through
                // GetTrueSymbolExchange. If there is no mid, PriceStepSize stays unset and only a
                // warning is logged; the instrument is still added.
                if (mids.TryGetValue(GetTrueSymbolExchange(swi), out var mid) && mid.HasValue)
                    swi.PriceStepSize = GetPriceStepSize(swi.ExchangeInstrumentKind, details.SzDecimals, mid.Value);
                else
                    await Logger.LogWarningMessageOnce(
                        $"Could not set PriceStepSize for {swi.BaseCurrency}-{swi.QuoteCurrency} on Exchange HyperLiquid");

                // SymbolSW must be set before the TryAdd below, which uses it as the key.
                SetSymbolSW(swi);

                // Fills in swi.MinValue
                // Index 0 is HYPE token which has a minimum order value of 10 USD.
                // All other spot coins appear to use the same minimum
                // I assume this is the same between spot and perp, but we'll see.

                swi.QuantityStepSize = (decimal?)Math.Pow(10, -details.SzDecimals);
                // Example for the quantity step set just above: SzDecimals 2 gives 10^-2 = 0.01,
                // so quantities are in base units with two decimals.
                swi.DefaultQuantityCurrencyType = CurrencyType.Base;
                swi.MarketOrdersSupported = true;
                swi.MinValue = MIN_ORDER_VALUE_USD;
                swi.MinValueCurrency = swi.QuoteCurrency;
                swi.SupportedTimeInForce.Add(TimeInForce.GoodTillCancel);
                swi.SupportedTimeInForce.Add(TimeInForce.ImmediateOrCancel);
                swi.PostOnlySupported = true;

                SetDisplayCurrenciesAndMultiplier(swi, swi.BaseCurrency, swi.QuoteCurrency);

                // On a SymbolSW clash the first instrument stays and the later one is dropped with
                // a warning.
                if (!newSWInstruments.TryAdd(swi.SymbolSW, swi))
                {
                    await Logger.LogWarningMessageOnce("There is a duplicate symbolSW " + swi.SymbolSW +
                                                       " in HyperLiquidBob for a spot instrument. You might want to look at how to ensure uniqueness for symbolSW.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught per instrument, so one bad universe entry does not stop
                // the loop; the exception text is logged at debug level only.
                await Logger.LogDebugMessageOnce(ex.Message);
                await Logger.LogWarningMessageOnce(
                    $"Could not create SWInstrument for index {ei.Index} and name {ei.Name} on {ExchangeName}. Any data associated with this instrument will be unavailable.");
            }
        }
    }

    /// <summary>
    /// Builds one perp instrument per provider perp entry and records the coin lookups that feed
    /// callbacks depend on. It may also add a non-tradeable spot-style instrument so currency
    /// conversion has an underlying. Runs after SetupSpotInstruments so that spot pairs are already
    /// in newSWInstruments for the underlying check.
    /// </summary>
    private async Task SetupPerpInstruments(SWConcDictionary<string, SWInstrument> newSWInstruments,
        Dictionary<string, decimal?> mids)
    {
        var MIN_ORDER_VALUE_USD = 10;

        // Funding is treated as hourly; this value becomes FundingIntervalInMinutes, which
        // GetHistoricalFundingRates requires to be non-zero.
        var SETTLEMENT_LAG_IN_MINUTES = 60;

        foreach (var ei in HyperLiquidMarketDataProvider.PerpInstruments.Values)
        {
            try
            {
                var swi = new SWInstrument();
                swi.BobId = Id;
                swi.ExchangeName = SWExchangeName.HyperLiquid;
                swi.ExchangeTradingView = swi.ExchangeName.ToString()
                    .ToUpper();
                swi.ExchangeSite = HyperLiquidMarketDataProvider.ExchangeSite;
                // Base is upper-cased, so a mixed-case perp name yields a base that differs from
                // the exchange name; the map below keeps the way back.
                swi.BaseCurrency = ei.Name.ToUpper();
                if (swi.BaseCurrency != ei.Name)
                {
                    // They are using all capital currencies for Base
                    _upperCaseToLowerCaseMapping[swi.BaseCurrency] = ei.Name;
                }

                swi.InstrumentKind = InstrumentKind.PerpetualContract;
                swi.ExchangeInstrumentKind = ExchangeInstrumentKind.PerpetualContract;

                // Single throws if there is no collateral token with that index or more than one;
                // the catch then skips this perp.
                var collateralToken = HyperLiquidMarketDataProvider.SpotInstruments.Tokens
                    .Where(x => x.Index == ei.CollateralToken)
                    .Single();

                swi.QuoteCurrency = collateralToken.Name.ToUpper(); // This allows it to work with non-USDC-collateralized
                // Perp SymbolExchange is coin + "-" + collateral name, for example X with USDC
                // collateral gives "X-USDC". The same string is the SymbolExchange of any special
                // converter instrument and is rebuilt in OnTradesFoCCPs.
                swi.SymbolExchange = ei.Name + "-" + swi.QuoteCurrency;
                CoinToSymbolExchange[ei.Name] = swi.SymbolExchange;
                SymbolExchangeToCoin[swi.SymbolExchange] = ei.Name;
                CoinToQuote[ei.Name] = swi.QuoteCurrency;

                swi.SettlementCurrency = swi.QuoteCurrency;
                // A non-empty dex name marks a perp listed on a separate dex; perps without one
                // skip the settlement bookkeeping.
                var dexName = HyperLiquidMarketDataProvider.GetDexNameFromSymbolExchange(swi.SymbolExchange);
                if (!string.IsNullOrEmpty(dexName))
                {
                    if (DexToSettlementCurrency.TryGetValue(dexName, out var settlementCurrency) &&
                        settlementCurrency != swi.SettlementCurrency)
                    {
                        await Logger.LogWarningMessageOnce(
                            $"Encountered multiple settlement currencies on Hyperliquid Dex: {settlementCurrency}. Currency: {swi.SettlementCurrency} in addition to {settlementCurrency}. Dex balances in standard account mode may not behave intuitively.");
                    }
                    else
                    {
                        DexToSettlementCurrency[dexName] = swi.SettlementCurrency;
                    }
                }


                // Same mid lookup as for spot. For a perp, GetTrueSymbolExchange gives the
                // exchange's own spelling of the coin.
                if (mids.TryGetValue(GetTrueSymbolExchange(swi), out var mid) && mid.HasValue)
                    swi.PriceStepSize = GetPriceStepSize(swi.ExchangeInstrumentKind, ei.SzDecimals, mid.Value);
                else
                    await Logger.LogWarningMessageOnce(
                        $"Could not set PriceStepSize for {swi.BaseCurrency}-{swi.QuoteCurrency} on Exchange HyperLiquid");
                swi.QuantityStepSize = (decimal?)Math.Pow(10, -ei.SzDecimals);
                SetSymbolSW(swi);
                // Perps the provider lists as not tradeable are still added, with
                // SWInstrumentTradeable false.
                swi.SWInstrumentTradeable =
                    !HyperLiquidMarketDataProvider.PerpInstrumentsThatAreNotTradeable.Contains(ei.Name);
                swi.PostOnlySupported = true;
                swi.ReduceOnlyMarketSupported = true;
                swi.ExposureCurrencyType = CurrencyType.Base;
                swi.DefaultQuantityCurrencyType = CurrencyType.Base;
                swi.MarginModeRequired = true;
                swi.MinValue = MIN_ORDER_VALUE_USD;
                swi.MinValueCurrency = swi.QuoteCurrency;
                swi.MarketOrdersSupported = true;
                swi.SupportedTimeInForce.Add(TimeInForce.GoodTillCancel);
                swi.SupportedTimeInForce.Add(TimeInForce.ImmediateOrCancel);
                // Reduce-only orders accept the same time-in-force set, and this is the same list
                // object, not a copy.
                swi.ReduceOnlyTIFSupported = swi.SupportedTimeInForce;
                // Example for the market and limit caps: max leverage 20 gives a market cap of
                // 5,000,000 from GetMaxAllowedMarketSize, and the limit cap is that value times
                // 10, so 50,000,000, both in the quote currency.
                swi.MaxValueMarket = GetMaxAllowedMarketSize(ei.MaxLeverage);
                swi.MaxValueCurrency = swi.QuoteCurrency;
                swi.MaxValueLimit = swi.MaxValueMarket * MIN_ORDER_VALUE_USD;
                swi.FundingIntervalInMinutes = SETTLEMENT_LAG_IN_MINUTES;
                // Sets display base, quote and multiplier. This must run before the TryAdd so the
                // stored instrument already has them.
                await SetDerivativeDisplayBaseCurrency(newSWInstruments, swi);

                if (!newSWInstruments.TryAdd(swi.SymbolSW, swi))
                {
                    await Logger.LogWarningMessageOnce("There is a duplicate symbolSW " + swi.SymbolSW +
                                                       " in HyperLiquidBob for a futures instrument. You might want to look at how to ensure uniqueness for symbolSW.");
                }

                // create a fake spot instrument so the currency converter creation still works
                var underlyingSpotInstrument =
                    newSWInstruments.Values.Any(x =>
                        x.InstrumentKind == InstrumentKind.Crypto && x.BaseCurrency == swi.BaseCurrency);

                if (!underlyingSpotInstrument)
                {
                    var specialInstrument = CreateSpecialinstrumentForDerivativeWithoutUnderlyingSpotCurrency(swi);
                    if (!newSWInstruments.TryAdd(specialInstrument.SymbolSW, specialInstrument))
                    {
                        await Logger.LogWarningMessageOnce(
                            "There is a duplicate symbolSW " + specialInstrument.SymbolSW +
                            " in HyperLiquidBob for a special currency converter instrument. You might want to look at how to ensure uniqueness for symbolSW.");
                    }
                }
            }
            catch (Exception ex)
            {
                await Logger.LogDebugMessageOnce(ex.Message);
                await Logger.LogWarningMessageOnce(
                    $"Could not create SWInstrument for index {ei.Index} and name {ei.Name} on {ExchangeName}. Any data associated with this instrument will be unavailable.");
            }
        }
    }

    public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
    {
        var prices = new List<CurrencyConverterPriceDTO>();

        foreach (var (coin, price) in HyperLiquidMarketDataProvider.LastMidsFetched)
        {
            // The literal "@98" is always skipped before any lookup.
            if (coin == "@98") // this one is missing info
                continue;
            // Only a lookup check: the mapped token symbol is not used here, because
            // TryParseCurrencyConverterPrice resolves the coin again through GetUESFromCoin.
            if (coin.StartsWith("@")) // "@1" is valid ID for USDC-USDH but in a different format
            {
                if (!HyperLiquidMarketDataProvider.SpotUniverseToTokenMapping.TryGetValue(coin,
                        out var tokenSymbol))
                    continue; // spot coins have an id we need to convert to name
            }

            // Coins beginning with "#" are never priced. Excluded spot pairs are matched by
            // universe name, as recorded in SetupSpotInstruments.
            if (!coin.StartsWith("#") && !_spot_coins_token_ids_for_exclusion.Contains(coin) && price.HasValue)
            {
                try
                {
                    var ccp = await TryParseCurrencyConverterPrice(coin, price.Value);
                    if (ccp.success)
                    {
                        var dto = ccp.ccp.GetDTO();
                        prices.Add(dto);
                    }
                }
                catch (Exception ex)
                {
                    await Logger.LogWarningMessageOnce(
                        $"Failed to parse coin {coin} for currency conversion on Hyperliquid Bob.");
                }
            }
        }

        return prices;
    }

    private async Task<(bool success, CurrencyConverterPrice? ccp)> TryParseCurrencyConverterPrice(string coin,
        decimal price)
    {
        CurrencyConverterPrice? ccp = null;
        var uis = GetUESFromCoin(coin);

        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               ". CurrencyConverterPrices might not be available for this instrument.");
            return (false, ccp);
        }

        if (!swInstrument.SWInstrumentTradeable && !swInstrument.DerivativeUnderlyingForCurrencyConversion)
        {
            return (false, ccp);
        }

        if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out ccp))
        {
            ccp = new CurrencyConverterPrice();
            ccp.BobId = Id;
            ccp.BaseCurrency = swInstrument.BaseCurrency;
            ccp.QuoteCurrency = swInstrument.QuoteCurrency;
            ccp.SymbolSW = swInstrument.SymbolSW;

            _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
        }

        ccp.LastPrice = price;

        return (true, ccp);
    }

    /// <summary>
    /// Every call re-runs the full mid-price scan, then returns the first DTO whose SymbolSW equals
    /// the argument or contains the argument followed by "-Perp"; null if neither matches.
    /// </summary>
    public override async Task<CurrencyConverterPriceDTO?> GetCurrencyConverterPrice(string symbolSW)
    {
        var allCcps = await TryGetAllCurrencyConverterPricesForVolumeMapping();

        return allCcps.FirstOrDefault(x => x.SymbolSW == symbolSW || x.SymbolSW.Contains(symbolSW + "-Perp"));
    }

    /// <summary>
    /// Stability depends only on whether the status response has entries. A null or empty Statuses
    /// list sets PublicRestDataIsStable to true, and any non-empty list sets it to false; the
    /// status text itself is not examined.
    /// </summary>
    protected override async Task QueryBobStabilityAndUpdateBobInfo()
    {
        var response = await HyperLiquidMarketDataProvider.GetExchangeStatus();

        var statusesAvailable = !response.Statuses.IsNullOrEmpty();

        // the statuses are in the following format
        // All systems operational
        // Degraded performance
        // Partially degraded service
        // Major service outage
        // this just tells us about their globally dispersed data centres not performing as expected but this is generally an indication for internal systems issues
        // we can then use the other data streams like market data to confirm any issues

        // if the above statuses are not parsable we can just assume that things are stable

        _bobInfo.PublicRestDataIsStable = !statusesAvailable;
    }

    /// <summary>
    /// Writes the exchange coin into the candle subscription before handing it to the provider, so
    /// the feed is keyed the way Hyperliquid names the instrument.
    /// </summary>
    protected override async Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription,
        ExchangeCandleSubscription exchangeCandleSubcription)
    {
        var symbol = GetTrueSymbolExchange(swInstrument);
        exchangeCandleSubcription.SymbolExchange = symbol;

        await HyperLiquidMarketDataProvider.SubscribeToCandleFeed(subscribeType, exchangeCandleSubcription,
            OnMarketCandle);
    }

    protected override async Task SubscribeToTradesInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        await HyperLiquidMarketDataProvider.SubscribeToTrades(subscribeType, GetTrueSymbolExchange(swInstrument),
            OnTrades);
    }

    /// <summary>
    /// Trade metadata draws on three sources: the asset-context stream (change, volume, funding,
    /// open interest), a 24-hour minute-candle seed fetched over REST on subscribe only, and a live
    /// 1m candle feed for the rolling high and low. The seed is merged through MergeCandles before
    /// the live candle subscription is made.
    /// </summary>
    protected override async Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        var symbol = GetTrueSymbolExchange(swInstrument);

        await HyperLiquidMarketDataProvider.SubscribeToAssetContext(subscribeType, symbol,
            OnAssetContextForTradeMetadata);

        if (subscribeType == SWSubscribeType.Subscribe)
        {
            var candles = await HyperLiquidMarketDataProvider.Get24HMinuteCandles(symbol);
            await OnCandlesForTradeMetadata(candles);
        }

        var subscription = new ExchangeCandleSubscription()
        {
            ExchangeSpecificInterval = "1m",
            SymbolExchange = symbol
        };
        await HyperLiquidMarketDataProvider.SubscribeToCandleFeed(subscribeType, subscription,
            OnCandleForTradeMetadata);
    }


    /// <summary>
    /// Prices come from two streams: asset context supplies mark and index price, and trades supply
    /// last price. Both write into the same SWPrice.
    /// </summary>
    protected override async Task SubscribeToPricesInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        await HyperLiquidMarketDataProvider.SubscribeToAssetContext(subscribeType, GetTrueSymbolExchange(swInstrument),
            OnAssetContextForMarkPrice);
        await HyperLiquidMarketDataProvider.SubscribeToTrades(subscribeType, GetTrueSymbolExchange(swInstrument),
            OnTradesForLastPrice);
    }

    protected override async Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
    {
        await HyperLiquidMarketDataProvider.SubscribeToBBOFeed(subscribeType, GetTrueSymbolExchange(swInstrument),
            OnBBOFeed);
    }

    /// <summary>
    /// Converter prices use asset context for 24h volume and trades for last price; the volume is
    /// only applied once a converter entry exists.
    /// </summary>
    protected override async Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        await HyperLiquidMarketDataProvider.SubscribeToAssetContext(subscribeType, GetTrueSymbolExchange(swInstrument),
            OnAssetContextForCCPs);
        await HyperLiquidMarketDataProvider.SubscribeToTrades(subscribeType, GetTrueSymbolExchange(swInstrument),
            OnTradesFoCCPs);
    }

    /// <summary>
    /// On subscribe, the full book is created before the feed subscription so the first snapshot
    /// finds it. On unsubscribe, it and the per-significant-figure books are removed only after the
    /// feed is unsubscribed. The book is keyed by SymbolSW, and OnOrderBook ignores snapshots for
    /// symbols with no book.
    /// </summary>
    protected override async Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType,
        SWInstrument swInstrument)
    {
        if (subscribeType == SWSubscribeType.Subscribe)
        {
            if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                orderBook = new DoublyLinkedListDictionaryOrderBook(Id, ExchangeName, ExchangeSite, swInstrument.SymbolExchange,
                    swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW, swInstrument.DefaultQuantityCurrencyType, false, null, Logger);
                _fullOrderBooks.TryAdd(swInstrument.SymbolSW, orderBook);
            }
        }

        await HyperLiquidMarketDataProvider.SubscribeToAllOrderbookLevels(subscribeType,
            GetTrueSymbolExchange(swInstrument), OnOrderBook);

        if (subscribeType == SWSubscribeType.Unsubscribe)
        {
            _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out var orderBook);
            _orderBooksAtNSigFiguresAndFast.TryRemove(swInstrument.SymbolSW, out var _);
        }
    }


    /// <summary>
    /// Converts an exchange candle into the cached market candle for (SymbolSW, interval) and
    /// notifies only when the candle is marked dirty, clearing the flag afterwards. An unknown
    /// instrument logs and returns, but an interval string missing from the mapping throws.
    /// </summary>
    private async Task OnMarketCandle(HyperliquidCandleData hlCandle)
    {
        var uis = GetUESFromCoin(hlCandle.Symbol);

        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing candles.");
            return;
        }

        if (!_exchangeIntervalToSWIntervalMapping.TryGetValue(hlCandle.Interval, out var interval))
            throw new Exception("Cannot find lookup for interval " + hlCandle.Interval);

        var key = new SWCandleSubscription
        {
            SymbolSW = swInstrument.SymbolSW,
            Interval = interval
        };

        if (!_swMarketCandles.TryGetValue(key, out var candle))
        {
            candle = CreateMarketCandle(swInstrument, interval);
            _swMarketCandles.TryAdd(key, candle);
        }

        var now = SWDateTime.UTCNow;

        UpdateMarketCandle(hlCandle, candle, now);

        if (candle.IsDirty)
        {
            await NotifyCandle(candle);
            candle.IsDirty = false;
        }
    }


    // Always a snapshot
    public async Task OnOrderBook(HyperLiquidOrderbookMessage book)
    {
        var uis = GetUESFromCoin(book.Coin);
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            // Unlike the other feed callbacks, an unresolved instrument here throws instead of
            // logging a warning.
            throw new Exception("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis + " on Exchange " +
                                ExchangeName);
        }

        if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            return;

        var fastAndPrecise =
            await UpdateSymbolFastSigFigureOrderbook(book, orderBook, swInstrument);
        if (!fastAndPrecise)
            return;

        var symbolUpdated = await BuildOrderbookFromAllExchangeOrderbooks(swInstrument, orderBook);
        if (!symbolUpdated)
            return;

        await CreateGenericOrderbookSnapshotAndNotifySubscribers(_fullOrderBookSubscribers, swInstrument, orderBook);
    }


    /// <summary>
    /// Finds or creates the partial book for this message's significant-figure and fast flags, then
    /// replaces its contents with the message levels. GetOrAdd keeps one book per key if two
    /// messages race to create it. Fast books hold 5 levels and slow ones 20. Levels[0] is read as
    /// bids and Levels[1] as offers. Returns the bootstrap result, which OnOrderBook uses to decide
    /// whether to continue.
    /// </summary>
    private async Task<bool> UpdateSymbolFastSigFigureOrderbook(HyperLiquidOrderbookMessage exchangeOrderBook,
        OrderBookBase swOrderBook, SWInstrument swInstrument)
    {
        var timestamp = TimeUtils.DateTimeFromMilliseconds(exchangeOrderBook.Time);

        var bids = new List<OrderBookEntry>();
        var offers = new List<OrderBookEntry>();

        if (!_orderBooksAtNSigFiguresAndFast.TryGetValue(
                swInstrument.SymbolSW,
                out var obsAtNSigFigsAndFast))
        {
            obsAtNSigFigsAndFast = new SWConcDictionary<int, SWConcDictionary<bool, OrderBookBase>>();
            obsAtNSigFigsAndFast =
                _orderBooksAtNSigFiguresAndFast.GetOrAdd(swInstrument.SymbolSW, obsAtNSigFigsAndFast);
        }

        if (!obsAtNSigFigsAndFast.TryGetValue(exchangeOrderBook.SignificantFigures,
                out var obsAtFast))
        {
            obsAtFast = new SWConcDictionary<bool, OrderBookBase>();
            obsAtFast = obsAtNSigFigsAndFast.GetOrAdd(exchangeOrderBook.SignificantFigures, obsAtFast);
        }


        if (!obsAtFast.TryGetValue(exchangeOrderBook.Fast, out var ob))
        {
            var depth = 20;
            if (exchangeOrderBook.Fast)
                depth = 5;

            ob = new FixedSizedDoublyLinkedListDictionaryOrderBook(swOrderBook.BobId, swOrderBook.ExchangeName, swOrderBook.ExchangeSite, swInstrument.SymbolExchange,
                swInstrument.ExchangeInstrumentKind, swInstrument.SymbolSW, depth, swInstrument.DefaultQuantityCurrencyType, false, null, Logger, true);
            ob = obsAtFast.GetOrAdd(exchangeOrderBook.Fast, ob);
        }

        exchangeOrderBook.Levels[0].ForEach(b => { bids.Add(new OrderBookEntry { Price = b.Price, Size = b.Size }); });
        exchangeOrderBook.Levels[1]
            .ForEach(a => { offers.Add(new OrderBookEntry { Price = a.Price, Size = a.Size }); });

        return await ob.BootstrapOrderBookFromFullSnapShot(bids, offers, timestamp);
    }

    /// <summary>
    /// Merges the partial books into one full book. Levels run from the most significant figures
    /// (finest prices) down, fast before slow within a level. Books older than one minute are
    /// dropped, and the first non-empty book's BBO anchors the merge. Each later, coarser book can
    /// only add prices beyond the deepest level already taken, so finer detail near the touch is
    /// kept and coarse books extend depth. Returns false if there are no partial books for the
    /// symbol.
    /// </summary>
    private async Task<bool> BuildOrderbookFromAllExchangeOrderbooks(SWInstrument swi, OrderBookBase orderBook)
    {
        var now = SWDateTime.UTCNow;

        var latestUpdateUTC = DateTime.MinValue;
        decimal? mostSigFigBestBid = null;
        decimal? mostSigFigBestOffer = null;

        // Deepest offer and bid taken so far; they start at the opposite extremes so the first
        // book passes the depth filter.
        var highestOfferSoFar = decimal.MinValue;
        var lowestBidSoFar = decimal.MaxValue;

        var bids = new Dictionary<decimal, decimal>();
        var offers = new Dictionary<decimal, decimal>();

        if (!_orderBooksAtNSigFiguresAndFast.TryGetValue(
                swi.SymbolSW,
                out var obsAtNSigFigsAndFast))
        {
            return false;
        }

        // The keys are copied into an array, sorted descending, so removals or additions during
        // the loop do not disturb it.
        foreach (var nSigFigsObsAndFast in obsAtNSigFigsAndFast
                .OrderByDescending(x => x.Key)
                .Select(x => x.Key)
                .ToArray()) // Start with most sigFigs
        {
            if (obsAtNSigFigsAndFast.TryGetValue(nSigFigsObsAndFast,
                    out var obsAtFast))
            {
                foreach (var fast in _fastAndSlow)
                {
                    if (obsAtFast.TryGetValue(fast, out var ob))
                    {
                        // Building orderbook
                        var snapshot = await ob.GetOrderBookSnapshot();

                        if (snapshot != null)
                        {
                            var snapshotEpoch = snapshot.DateTimeUTC;

                            // Filter orderbooks that are slow
                            if (snapshotEpoch.AddMinutes(1) < now)
                            {
                                // Delete orders that are old
                                obsAtFast.TryRemove(fast, out _);
                                continue;
                            }

                            // The merged book takes the newest timestamp among the books that were
                            // used.
                            if (snapshot.DateTimeUTC > latestUpdateUTC)
                                latestUpdateUTC = snapshot.DateTimeUTC;

                            // Only the first book with both sides sets the anchor BBO. A book with
                            // no orders or a one-sided BBO is skipped and the next one is tried.
                            if (!mostSigFigBestBid.HasValue || !mostSigFigBestOffer.HasValue)
                            {
                                var current = snapshot.GetBBO();

                                if (current == null) // No orders in orderbook
                                    continue;

                                mostSigFigBestOffer = current.Offer;
                                mostSigFigBestBid = current.Bid;

                                if (!mostSigFigBestBid.HasValue || !mostSigFigBestOffer.HasValue)
                                    continue;
                            }

                            // These filters are evaluated as each level is read, so
                            // highestOfferSoFar rises during the loop. Example: the fine book
                            // gives offers 100.1 and 100.2, so the anchor is 100.1 and the deepest
                            // is 100.2; a coarser book's 100 fails the anchor test, 100 and 101 do
                            // not both pass, and only 101 and 102 are added because they are above
                            // 100.2.
                            foreach (var offer in snapshot.Offers
                                         .Where(o => o.Price is not null)
                                         .Where(o =>
                                             o.Price!.Value >= mostSigFigBestOffer!
                                                 .Value) // This filters prices that are not the most aggregated
                                         .Where(o => o.Price!.Value >
                                                     highestOfferSoFar)) // This filters out prices that are older
                            {
                                if (offers
                                        .ContainsKey(offer.Price!
                                            .Value)) // This filters out prices that are aggregated in different ways across nSigFigs
                                    continue;

                                offers.TryAdd(offer.Price!.Value, offer.Size);

                                if (offer.Price.Value > highestOfferSoFar)
                                    highestOfferSoFar = offer.Price.Value;
                            }

                            // Mirror of the offer logic: bids must be at or below the anchor bid
                            // and below the lowest bid taken so far, so coarser books only add
                            // deeper bids.
                            foreach (var bid in snapshot.Bids
                                         .Where(b => b.Price is not null)
                                         .Where(b =>
                                             b.Price!.Value <= mostSigFigBestBid!
                                                 .Value) // This filters prices that are not the most aggregated
                                         .Where(b => b.Price!.Value <
                                                     lowestBidSoFar)) // This filters out prices older
                            {
                                if (bids.ContainsKey(
                                        bid.Price!
                                            .Value)) // This filters out prices that are aggregated in different ways across nSigFigs
                                    continue;

                                bids.TryAdd(bid.Price!.Value, bid.Size);

                                if (bid.Price.Value < lowestBidSoFar)
                                    lowestBidSoFar = bid.Price.Value;
                            }
                        }
                    }
                }
            }
        }

        // Dictionary order is not a price order; the final lists are passed unsorted to
        // BootstrapOrderBookFromFullSnapShot.
        var finalBids = new List<OrderBookEntry>();
        foreach (var bid in bids)
            finalBids.Add(new OrderBookEntry { Price = bid.Key, Size = bid.Value });

        var finalOffers = new List<OrderBookEntry>();
        foreach (var offer in offers)
            finalOffers.Add(new OrderBookEntry { Price = offer.Key, Size = offer.Value });

        return await orderBook.BootstrapOrderBookFromFullSnapShot(finalBids, finalOffers, latestUpdateUTC);
    }

    /// <summary>
    /// The instrument is taken from the first trade's coin and applied to the whole batch; an empty
    /// list passes an empty string to GetUESFromCoin.
    /// </summary>
    private async Task OnTrades(List<HyperLiquidTrade> trades)
    {
        var uis = GetUESFromCoin(trades.FirstOrDefault()?.Coin ?? "");
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing trade information.");
            return;
        }

        await UpdateTrade(swInstrument, trades);
    }

    private async Task OnAssetContextForTradeMetadata(HyperLiquidAssetContextMessage assetContext)
    {
        var uis = GetUESFromCoin(assetContext.Coin);
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing AssetContext information.");
            return;
        }

        await UpdateTradeMetadatum(swInstrument, assetContext.AssetContext);
    }

    private async Task OnCandleForTradeMetadata(HyperliquidCandleData candle)
    {
        var uis = GetUESFromCoin(candle.Symbol);

        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing Candle information.");
            return;
        }

        await UpdateTradeMetadatumFromCandle(swInstrument, candle);
    }

    /// <summary>
    /// An empty or null batch returns early, which also keeps UpdateTradeMetadatumFromCandles from
    /// computing Max or Min over an empty list.
    /// </summary>
    private async Task OnCandlesForTradeMetadata(List<HyperliquidCandleData> list)
    {
        if (list.IsNullOrEmpty())
            return;

        var uis = GetUESFromCoin(list.First().Symbol);

        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing Candle information.");
            return;
        }

        await UpdateTradeMetadatumFromCandles(swInstrument, list);
    }

    /// <summary>
    /// Only the last trade in the batch sets the last price; earlier trades in the same message are
    /// ignored.
    /// </summary>
    private async Task OnTradesForLastPrice(List<HyperLiquidTrade> trades)
    {
        if (trades.IsNullOrEmpty())
            return;

        var uis = GetUESFromCoin(trades.Last().Coin);
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing trade information.");
            return;
        }

        await UpdateLastPriceFromTrade(swInstrument, trades.Last());
    }

    private async Task OnAssetContextForMarkPrice(HyperLiquidAssetContextMessage assetContext)
    {
        var uis = GetUESFromCoin(assetContext.Coin);
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing AssetContext information.");
            return;
        }

        await UpdateMarkPriceFromAssetContext(swInstrument, assetContext.AssetContext);
    }


    private async Task OnBBOFeed(HyperLiquidBBO bbo)
    {
        var uis = GetUESFromCoin(bbo.Coin);
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing OrderBook information.");
            return;
        }

        await UpdatBBOsFromBBOFeed(swInstrument, bbo);
    }

    private async Task OnAssetContextForCCPs(HyperLiquidAssetContextMessage assetContext)
    {
        var uis = GetUESFromCoin(assetContext.Coin);
        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing AssetContext information.");
            return;
        }

        await UpdateCurrencyConverterPrice(swInstrument, assetContext.AssetContext);
    }

    /// <summary>
    /// Uses the last trade of the batch for the converter price.
    /// </summary>
    private async Task OnTradesFoCCPs(List<HyperLiquidTrade> trades)
    {
        var hyperLiquidTrade = trades.Last();
        var coin = hyperLiquidTrade.Coin;
        var uis = GetUESFromCoin(coin);

        // Some spot coins use Coin name (from perp?) instead of token name in trades
        if (uis.ExchangeInstrumentKind == ExchangeInstrumentKind.PerpetualContract)
        {
            uis = new UniqueExchangeSymbol(coin + "-" + CoinToQuote[coin], ExchangeInstrumentKind.Spot);
        }

        if (!GetSWInstrumentFromUniqueExchangeSymbolInternal(
                uis, out var swInstrument))
        {
            await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uis +
                                               " on Exchange " + ExchangeName +
                                               " when parsing trade information.");
            return;
        }

        await UpdateCurrencyConverterPrice(swInstrument, trades.Last());
    }

    /// <summary>
    /// Collects currencies from spot pairs (base and quote token names) and perp names, keyed by
    /// upper-cased name so that different casings of one name collapse into the first one added.
    /// USDC is added once per perp iteration, which TryAdd makes a no-op after the first. The
    /// resulting set replaces the previous one through the base class.
    /// </summary>
    protected override async Task UpdateSWCurrencies()
    {
        var newSWCurrencies = new SWConcDictionary<string, SWCurrency>();

        foreach (var ei in HyperLiquidMarketDataProvider.SpotInstruments.Universe)
        {
            var baseToken = HyperLiquidMarketDataProvider.SpotInstruments.Tokens
                .Where(x => x.Index == ei.Tokens[0])
                .Select(x => x)
                .First();


            var details1 = new SWCurrency();
            details1.BobId = Id;
            details1.CurrencyExchange = baseToken.Name;

            details1.CurrencySW = details1.CurrencyExchange.ToUpper();
            newSWCurrencies.TryAdd(details1.CurrencySW, details1);

            var quoteToken = HyperLiquidMarketDataProvider.SpotInstruments.Tokens
                .Where(x => x.Index == ei.Tokens[1])
                .Select(x => x.Name)
                .First();

            var details2 = new SWCurrency();
            details2.BobId = Id;
            details2.CurrencyExchange = quoteToken;
            details2.CurrencySW = details2.CurrencyExchange.ToUpper();
            newSWCurrencies.TryAdd(details2.CurrencySW, details2);
        }

        foreach (var ei in HyperLiquidMarketDataProvider.PerpInstruments.Values)
        {
            var details = new SWCurrency();
            details.BobId = Id;
            details.CurrencyExchange = ei.Name;

            details.CurrencySW = details.CurrencyExchange.ToUpper();
            newSWCurrencies.TryAdd(details.CurrencySW, details);

            // We need to add USDC since we support contracts that pay out in USDC
            // This needs to be done based on quote not quote token to discovery all relevant fiats
            var usdc = new SWCurrency();
            usdc.BobId = Id;
            usdc.CurrencyExchange = "USDC";
            usdc.CurrencySW = usdc.CurrencyExchange.ToUpper();
            newSWCurrencies.TryAdd(usdc.CurrencySW, usdc);
        }


        await UpdateSWCurrenciesToOnlyAndNotify(newSWCurrencies);
    }

    /// <summary>
    /// Full instrument refresh. It fetches mids once, resets the spot exclusion lists from config,
    /// builds spot then perp instruments in that order, and swaps the new set in. The exclusion
    /// config value is split on commas with no trimming, so names must match token names exactly.
    /// If reading the config throws, the error is logged and the previous exclusion sets are kept,
    /// because the clears come after the read.
    /// </summary>
    protected override async Task UpdateSWInstruments()
    {
        var newSWInstruments = new SWConcDictionary<string, SWInstrument>();

        var mids = await HyperLiquidMarketDataProvider.GetAllMidPrices();

        try
        {
            var spot_coins_list =
                (await _exchangeServicePackage.SW_WebService.GetConfigValue(
                    "HyperLiquidDropSpotSymbolUseDerivativeUnderlying"))?.Split(",");

            if (spot_coins_list == null)
                spot_coins_list = Array.Empty<string>();

            _spot_coins_names_for_exclusion.Clear();
            _spot_coins_token_ids_for_exclusion.Clear();

            foreach (var coin_name in spot_coins_list)
                _spot_coins_names_for_exclusion.Add(coin_name);
        }
        catch (Exception ex)
        {
            await Logger.Error(ex, nameof(UpdateSWInstruments));
        }

        await SetupSpotInstruments(newSWInstruments, mids);
        await SetupPerpInstruments(newSWInstruments, mids);

        await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
    }

    /// <summary>
    /// Each trade becomes an SWTrade that replaces the stored latest trade for the symbol and is
    /// pushed to subscribers one by one. Side "B" maps to Buy and any other value to Sell.
    /// </summary>
    private async Task UpdateTrade(SWInstrument swInstrument, List<HyperLiquidTrade> trades)
    {
        foreach (var hlTrade in trades)
        {
            var trade = new SWTrade
            {
                BobId = Id,
                ExchangeName = ExchangeName,
                SymbolSW = swInstrument.SymbolSW,
                SymbolExchange = hlTrade.Coin,
                DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(hlTrade.Time),
                BuySell = hlTrade.Side == "B" ? BuySell.Buy : BuySell.Sell,
                TradeID = hlTrade.TradeId.ToString(),
                Price = hlTrade.Price,
                Volume = hlTrade.Size,
            };

            _swTrades.AddOrUpdate(trade.SymbolSW, trade, (key, oldValue) => trade);

            if (_swTradeSubscribers.TryGetValue(swInstrument.SymbolSW, out var buffers))
            {
                await NotifyChanged(buffers, trade.GetDTO());
            }
        }
    }

    /// <summary>
    /// Updates trade metadata from an asset-context message, creating the entry on first use. Zero
    /// mark or previous-day prices skip the ratios instead of dividing by zero. Example: mark 110
    /// and previous-day 100 give Change24Hr 0.10; notional 1,000,000 at mark 50 gives 24h volume of
    /// 20,000 base units.
    /// </summary>
    private async Task UpdateTradeMetadatum(SWInstrument swInstrument, HyperLiquidAssetContext assetContext)
    {
        if (!_swTradeMetadata.TryGetValue(swInstrument.SymbolSW, out var tradeMetadatum))
        {
            tradeMetadatum = new SWTradeMetadatum(ExchangeName, ExchangeSite, Id);
            tradeMetadatum.SymbolSW = swInstrument.SymbolSW;
            tradeMetadatum.SymbolExchange = swInstrument.SymbolExchange;
            _swTradeMetadata.TryAdd(tradeMetadatum.SymbolSW, tradeMetadatum);
        }

        if (assetContext.PreviousDayPrice != 0)
            tradeMetadatum.Change24Hr = (assetContext.MarkPrice / assetContext.PreviousDayPrice) - 1;

        if (assetContext.MarkPrice != 0.0m)
            tradeMetadatum.Volume24HrInDefaultCurrency = assetContext.DayNotionalVolume / assetContext.MarkPrice;

        if (assetContext.Funding.HasValue)
        {
            // The predicted funding time is the next full UTC hour: at 14:37 it becomes 15:00. APR
            // and EIR are derived from the rate after it is set.
            tradeMetadatum.PredictedFundingRate = assetContext.Funding.Value;
            // Settlement is at 1 hour at BOB
            var date = SWDateTime.UTCNow;
            tradeMetadatum.PredictedFundingTimeUTC = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0,
                DateTimeKind.Utc).AddHours(1);
            tradeMetadatum.PopulatePredictedAPR(swInstrument);
            tradeMetadatum.PopulatePredictedEIR(swInstrument);
        }

        if (assetContext.OpenInterest.HasValue)
            tradeMetadatum.OpenInterestInDefaultCurrency = assetContext.OpenInterest.Value;

        if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var buffers))
        {
            await NotifyChangedForTradeMetadatumWithCurrencyConversions(buffers, tradeMetadatum.GetDTO());
        }
    }

    /// <summary>
    /// Adds one live minute candle to the 24-hour queue and recomputes High24Hr and Low24Hr over
    /// the whole queue, so they roll forward as old minutes fall out.
    /// </summary>
    private async Task UpdateTradeMetadatumFromCandle(SWInstrument swInstrument, HyperliquidCandleData candle)
    {
        if (!_swTradeMetadata.TryGetValue(swInstrument.SymbolSW, out var tradeMetadatum))
        {
            tradeMetadatum = new SWTradeMetadatum(ExchangeName, ExchangeSite, Id);
            tradeMetadatum.SymbolSW = swInstrument.SymbolSW;
            tradeMetadatum.SymbolExchange = swInstrument.SymbolExchange;
            _swTradeMetadata.TryAdd(tradeMetadatum.SymbolSW, tradeMetadatum);
        }

        MergeCandles(swInstrument.SymbolSW, new[] { candle });

        // After merging, recompute High24Hr / Low24Hr from this symbol's own queue.
        if (_24HourMinuteCandles.TryGetValue(swInstrument.SymbolSW, out var candleData) &&
            candleData.Candles.Count > 0)
        {
            var candleList = candleData.Candles.ToList();
            tradeMetadatum.High24Hr = candleList.Max(x => x.HighPrice);
            tradeMetadatum.Low24Hr = candleList.Min(x => x.LowPrice);
        }

        if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var buffers))
        {
            await NotifyChangedForTradeMetadatumWithCurrencyConversions(buffers, tradeMetadatum.GetDTO());
        }
    }

    /// <summary>
    /// Seeds the queue with the REST candles. High24Hr and Low24Hr are taken from this batch only,
    /// not the queue; callers guarantee a non-empty list.
    /// </summary>
    private async Task UpdateTradeMetadatumFromCandles(SWInstrument swInstrument, List<HyperliquidCandleData> candles)
    {
        if (!_swTradeMetadata.TryGetValue(swInstrument.SymbolSW, out var tradeMetadatum))
        {
            tradeMetadatum = new SWTradeMetadatum(ExchangeName, ExchangeSite, Id);
            tradeMetadatum.SymbolSW = swInstrument.SymbolSW;
            tradeMetadatum.SymbolExchange = swInstrument.SymbolExchange;
            _swTradeMetadata.TryAdd(tradeMetadatum.SymbolSW, tradeMetadatum);
        }

        MergeCandles(swInstrument.SymbolSW, candles);
        tradeMetadatum.High24Hr = candles.ToList().Max(x => x.HighPrice);
        tradeMetadatum.Low24Hr = candles.ToList().Min(x => x.LowPrice);

        if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var buffers))
        {
            await NotifyChangedForTradeMetadatumWithCurrencyConversions(buffers, tradeMetadatum.GetDTO());
        }
    }

    /// <summary>
    /// Appends candles in OpenTime order into the symbol's queue. A candle with the same OpenTime
    /// as the current one updates it in place; a later one is appended. Missing minutes are filled
    /// with flat zero-volume candles at the previous close, so the queue stays one entry per
    /// minute, and it is trimmed to the newest 1440. A candle older than the current one is still
    /// appended and becomes current.
    /// </summary>
    private void MergeCandles(string symbolSW, IEnumerable<HyperliquidCandleData> newCandles)
    {
        var (candles, current) = _24HourMinuteCandles.GetOrAdd(symbolSW, _ =>
            (new ConcurrentQueue<HyperliquidCandleData>(), (HyperliquidCandleData)null));

        foreach (var candle in newCandles.OrderBy(x => x.OpenTime))
        {
            if (current != null)
            {
                // Minutes between the two open times. Example: current opens at 0 and the new one
                // at 180,000 ms, so gap 3 adds fillers at 60,000 and 120,000, then the new candle.
                var gap = (candle.OpenTime - current.OpenTime) / 60_000;

                if (gap > 1)
                {
                    for (var n = 1; n < gap; n++)
                    {
                        var openTime = current.OpenTime + (n * 60_000L);
                        var carryforward = new HyperliquidCandleData
                        {
                            OpenTime = openTime,
                            CloseTime = openTime + 60_000 - 1,
                            OpenPrice = current.ClosePrice,
                            HighPrice = current.ClosePrice,
                            LowPrice = current.ClosePrice,
                            ClosePrice = current.ClosePrice,
                            Volume = 0
                        };
                        candles.Enqueue(carryforward);
                        // Each filler becomes current, so the equal-OpenTime test below compares
                        // against the last filler.
                        current = carryforward;
                    }
                }
            }

            if (current is not null && current.OpenTime == candle.OpenTime)
            {
                current.Update(candle);
            }
            else
            {
                candles.Enqueue(candle);
                current = candle;
            }
        }

        // 1440 one-minute candles equal 24 hours; the oldest are removed from the front.
        while (candles.Count > 1440)
        {
            candles.TryDequeue(out _);
        }

        // The tuple is written back because current is a local copy; without this the next merge
        // would not see the latest candle.
        _24HourMinuteCandles[symbolSW] = (candles, current);
    }

    /// <summary>
    /// Last price is only stored and published when someone is subscribed to prices for the symbol;
    /// with no subscribers the trade is dropped.
    /// </summary>
    private async Task UpdateLastPriceFromTrade(SWInstrument swInstrument, HyperLiquidTrade trade)
    {
        if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var buffers))
        {
            if (!_swPrices.TryGetValue(swInstrument.SymbolSW, out var price))
            {
                price = new SWPrice(ExchangeName, ExchangeSite, Id);
                price.SymbolSW = swInstrument.SymbolSW;
                _swPrices.TryAdd(price.SymbolSW, price);
            }

            price.LastPrice = trade.Price;
            await NotifyChanged(buffers, price.GetDTO());
        }
    }

    /// <summary>
    /// Same subscriber rule as for last price; the oracle price is published as the index price.
    /// </summary>
    private async Task UpdateMarkPriceFromAssetContext(SWInstrument swInstrument, HyperLiquidAssetContext assetContext)
    {
        if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var buffers))
        {
            if (!_swPrices.TryGetValue(swInstrument.SymbolSW, out var price))
            {
                price = new SWPrice(ExchangeName, ExchangeSite, Id);
                price.SymbolSW = swInstrument.SymbolSW;
                _swPrices.TryAdd(price.SymbolSW, price);
            }

            price.MarkPrice = assetContext.MarkPrice;
            price.IndexPrice = assetContext.OraclePrice;
            await NotifyChanged(buffers, price.GetDTO());
        }
    }

    /// <summary>
    /// Creates the converter entry on first use. Subscribers are notified only when the price
    /// changes, so repeated trades at the same price do not trigger a notification.
    /// </summary>
    private async Task UpdateCurrencyConverterPrice(SWInstrument swInstrument, HyperLiquidTrade trade)
    {
        if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out var ccp))
        {
            ccp = new CurrencyConverterPrice();
            ccp.BobId = Id;
            ccp.SymbolSW = swInstrument.SymbolSW;
            ccp.BaseCurrency = swInstrument.BaseCurrency;
            ccp.QuoteCurrency = swInstrument.QuoteCurrency;
            _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
        }

        if (ccp.LastPrice != trade.Price)
        {
            ccp.LastPrice = trade.Price;

            if (_currencyConverterSubscribers.TryGetValue(swInstrument.SymbolSW, out var ews))
            {
                await NotifyChangedWithoutBuffers(ews, ccp);
            }
        }
    }

    /// <summary>
    /// Level 0 is read as the bid and level 1 as the offer; a missing side keeps its previous
    /// value. Sizes are not set, and the size type is marked as quote.
    /// </summary>
    private async Task UpdatBBOsFromBBOFeed(SWInstrument swInstrument, HyperLiquidBBO bboMessage)
    {
        if (bboMessage.Levels.IsNullOrEmpty())
        {
            return;
        }

        if (!_bbos.TryGetValue(swInstrument.SymbolSW, out var bbo))
        {
            bbo = new BBO(ExchangeName, ExchangeSite, Id);
            bbo.SymbolExchange = swInstrument.SymbolExchange;
            bbo.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
            bbo.SymbolSW = swInstrument.SymbolSW;
            bbo.SizeCurrencyType = CurrencyType.Quote; // Seems more standard since Hyperliquid doesn't provide a size
            _bbos.TryAdd(bbo.SymbolSW, bbo);
        }

        bbo.DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(bboMessage.Time);

        if (bboMessage.Levels.Count > 0 && bboMessage.Levels[0] != null)
            bbo.Bid = bboMessage.Levels[0].Price;

        if (bboMessage.Levels.Count > 1 && bboMessage.Levels[1] != null)
            bbo.Offer = bboMessage.Levels[1].Price;

        if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var bboBuffers))
        {
            await NotifyChanged(bboBuffers, bbo.GetDTO());
        }
    }

    /// <summary>
    /// Only fills 24h volume on an existing converter entry; it neither creates one nor notifies
    /// subscribers.
    /// </summary>
    private Task UpdateCurrencyConverterPrice(SWInstrument swInstrument, HyperLiquidAssetContext assetContext)
    {
        if (_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out var ccp))
        {
            ccp.BaseCurrency24HrVolume = assetContext.DayNotionalVolume;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Fetches candles over REST for a supported interval and converts each one with the same
    /// mapping the live feed uses, with finality judged against a single current time. Unknown
    /// symbols or intervals throw.
    /// </summary>
    public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval,
        DateTime startDateTime, DateTime endDateTime)
    {
        if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
        {
            throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " +
                                ExchangeName);
        }

        if (!_swIntervalToExchangeIntervalMapping.TryGetValue(interval, out var exchangeInterval))
        {
            throw new Exception($"Interval {interval} not supported on HyperLiquid");
        }

        var candles = await HyperLiquidMarketDataProvider.GetCandles(GetTrueSymbolExchange(swInstrument), startDateTime,
            endDateTime, exchangeInterval, interval);

        var utcNow = SWDateTime.UTCNow;

        var result = new List<MarketCandleDTO>(candles.Count);

        foreach (var candle in candles)
        {
            var dto = CreateMarketCandleDto(swInstrument, interval);
            UpdateMarketCandle(candle, dto, utcNow);

            result.Add(dto);
        }

        return result;
    }

    /// <summary>
    /// Only perps with a non-zero funding interval are accepted; results are returned newest first.
    /// </summary>
    public override async Task<List<SWHistoricalFundingRateDTO>> GetHistoricalFundingRates(string symbolSW,
        DateTime startDateTimeUtc, DateTime endDateTimeUtc)
    {
        if (!TryGetSWInstrumentInternal(symbolSW, out var swInstrument))
        {
            throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " +
                                ExchangeName);
        }

        if (swInstrument.InstrumentKind != InstrumentKind.PerpetualContract)
        {
            throw new Exception($"Cannot request funding history for a symbol of type {swInstrument.InstrumentKind}.");
        }

        if (!swInstrument.FundingIntervalInMinutes.HasValue || swInstrument.FundingIntervalInMinutes.Value == 0)
        {
            throw new Exception(
                $"The FundingIntervalInMinutes for a perp is not set correctly for {swInstrument.SymbolSW} on {ExchangeName} bob. Devs investigate.");
        }

        var fundingPayments = await HyperLiquidMarketDataProvider.GetHistoricalFundingRates(
            GetTrueSymbolExchange(swInstrument),
            startDateTimeUtc, endDateTimeUtc);
        var result = new List<SWHistoricalFundingRateDTO>(fundingPayments.Count);
        foreach (var fundingPayment in fundingPayments)
        {
            result.Add(CreateHistoricalFundingRateDTO(swInstrument, fundingPayment.FundingRate,
                TimeUtils.DateTimeFromMilliseconds(fundingPayment.Time)));
        }

        return result.OrderByDescending(x => x.TimestampUTC).ToList();
    }

    /// <summary>
    /// Sends a REST order-book top through the same handler as the BBO stream, so both paths update
    /// and publish identically.
    /// </summary>
    protected override async Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
    {
        var bbo = await HyperLiquidMarketDataProvider.GetOrderbookPackagedAsBBO(GetTrueSymbolExchange(swInstrument));
        await OnBBOFeed(bbo);
    }

    #region Helpers

    /// <summary>
    /// Null prices or volume become 0. Final is computed from the candle's own rules against
    /// utcNow.
    /// </summary>
    private void UpdateMarketCandle(HyperliquidCandleData hlCandle, IMarketCandle marketCandle, DateTime utcNow)
    {
        marketCandle.StartDateTimeUTC = TimeUtils.DateTimeFromMilliseconds(hlCandle.OpenTime);
        marketCandle.Open = hlCandle.OpenPrice!.GetValueOrDefault();
        marketCandle.High = hlCandle.HighPrice!.GetValueOrDefault();
        marketCandle.Low = hlCandle.LowPrice!.GetValueOrDefault();
        marketCandle.Close = hlCandle.ClosePrice!.GetValueOrDefault();
        marketCandle.Volume = hlCandle.Volume!.GetValueOrDefault();
        marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
    }

    /// <summary>
    /// Builds a non-tradeable spot-kind copy of a perp with the same SymbolExchange and currencies.
    /// The DerivativeUnderlyingForCurrencyConversion flag lets TryParseCurrencyConverterPrice
    /// accept it and sends GetTrueSymbolExchange to the perp coin name.
    /// </summary>
    private SWInstrument CreateSpecialinstrumentForDerivativeWithoutUnderlyingSpotCurrency(SWInstrument ei)
    {
        var result = new SWInstrument();
        result.BobId = Id;
        result.ExchangeName = ExchangeName;
        result.ExchangeSite = ExchangeSite;
        result.SymbolExchange = ei.SymbolExchange;
        result.ExchangeInstrumentKind = ExchangeInstrumentKind.Spot;
        result.InstrumentKind = InstrumentKind.Crypto;
        result.BaseCurrency = ei.BaseCurrency.ToUpper();
        result.QuoteCurrency = ei.QuoteCurrency;
        SetSymbolSW(result);

        result.SWInstrumentTradeable = false;
        result.DerivativeUnderlyingForCurrencyConversion = true;
        return result;
    }

    // exchange name like ADA/USDC for spot and BTC for perp 
    // uis.Symbol is like: LTC-USDC, and uis.ExchangeInstrument is the fields we have.
    public UniqueExchangeSymbol GetUESFromCoin(string coin)
    {
        // An "@" coin with a token mapping is spot. An "@" coin without one falls through and,
        // unless it contains "/", ends up in the perp lookup, which throws if the coin is missing
        // there.
        if (coin.StartsWith("@") &&
            HyperLiquidMarketDataProvider.SpotUniverseToTokenMapping.TryGetValue(coin, out var tokenSymbol))
        {
            // spot instrument
            return new UniqueExchangeSymbol(tokenSymbol, ExchangeInstrumentKind.Spot);
        }
        else if (coin.Contains("/"))
        {
            return new UniqueExchangeSymbol(coin, ExchangeInstrumentKind.Spot);
        }
        else
        {
            if (CoinToSymbolExchange.TryGetValue(coin, out var symbolExchangeForCoin))
            {
                return new UniqueExchangeSymbol(symbolExchangeForCoin, ExchangeInstrumentKind.PerpetualContract);
            }

            throw new Exception("Missing mapping in CoinToSymbolExchange for coin: " + coin);
        }
    }

    /// <summary>
    /// Same classification as GetUESFromCoin without any perp lookup, so any string that is not
    /// recognised as spot is reported as a perp.
    /// </summary>
    public ExchangeInstrumentKind GetExchangeInstrumentFromCoin(string coin)
    {
        if (coin.StartsWith("@") &&
            HyperLiquidMarketDataProvider.SpotUniverseToTokenMapping.TryGetValue(coin, out var tokenSymbol))
        {
            // spot instrument
            return ExchangeInstrumentKind.Spot;
        }
        else if (coin.Contains("/"))
        {
            return ExchangeInstrumentKind.Spot;
        }
        else
        {
            return ExchangeInstrumentKind.PerpetualContract;
        }
    }


    // exchange name like ADA/USDC for spot and BTC for perp
    // this consumes the whole SWI because for spot it's not symbol exchange that we need, but formatted as "@token-id"
    public string GetTrueSymbolExchange(ISWInstrument swi)
    {
        if (swi.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot &&
            HyperLiquidMarketDataProvider.SpotTokensToUniverseMapping.TryGetValue(swi.SymbolExchange, out var coin))
        {
            return coin;
        }
        else if (swi.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot &&
                 !swi.DerivativeUnderlyingForCurrencyConversion)
        {
            return swi.SymbolExchange;
        }
        else if (_upperCaseToLowerCaseMapping.TryGetValue(swi.BaseCurrency, out var fixedSymbolExchange))
        {
            return fixedSymbolExchange;
        }
        else
        {
            return swi.BaseCurrency;
        }
    }

    /// <summary>
    /// Returns a price tick for an instrument, bounded by the allowed decimals (8 for spot, 6 for
    /// perps, minus szDecimals) and by the exchange's 5-significant-figure limit, and capped at 1.
    /// Example: spot, szDecimals 0, price 0.0123 has magnitude -2, the allowed tick is 1e-8, the
    /// 5-figure floor 0.01/10^4 = 0.000001 wins, and the result is 0.000001.
    /// </summary>
    public static decimal GetPriceStepSize(ExchangeInstrumentKind eik, int szDecimals, decimal price)
    {
        // Docs say this is the rule used by Hyperliquid
        // Maximum 5 significant figures
        // The number of decimal places is this, unless price is an integer. In that case this might be too coarse.

        // For example, if the current price is 123.45 and the limit is 5 significant figures,
        //the maximum allowed tick size would be 0.001,
        //because that yields five significant figures.

        // This logic gets the coarsest granularity for each order of magnitude of the mid price

        // We need to handle this to get the coarsest map
        var integerMaps = new List<decimal>()
        {
            0.1m,
            1m,
            10,
            100,
            1_000,
            10_000,
            100_000,
            1_000_000,
            10_000_000,
        };

        // Perp prices can be floored by integers, which is why this logic exists.
        // Otherwise, 35.004 is returned for a mid of 35004 
        foreach (var order in integerMaps)
        {
            // Prices within 0.7x to 1.3x of a listed power of ten are raised to 1.3x of it, so a
            // price near a boundary uses the coarser magnitude. Example: 95 becomes 130, magnitude
            // 2, giving a tick of 0.01 instead of 0.001. The first matching entry wins.
            if (price > 0.7m * order && price < 1.3m * order)
            {
                price = 1.3m * order;
                break;
            }
        }

        // Perps have a limit on the amount of decimal places allowed 
        var MAX_DECIMALS = eik == ExchangeInstrumentKind.PerpetualContract ? 6 : 8;
        var decimalPlacesAllowed = Math.Max(0, MAX_DECIMALS - szDecimals);
        var maxAllowedGranularity = (decimal)Math.Pow(10, -decimalPlacesAllowed);

        // Whole-number base-10 magnitude; a zero price gives 0, and Abs keeps negative inputs from
        // failing the logarithm.
        var orderOfMagnitude = price == 0 ? 0 : (int)Math.Floor(Math.Log10((double)Math.Abs(price)));

        // You want a tick size based of this order of magnitude
        var orderMagnitudeDerivedGranularityRaw = (decimal)Math.Pow(10, orderOfMagnitude);

        var granularity = maxAllowedGranularity;

        // we can be more permissive and have more granularity in the order book vs the significant figures rule
        // which is largely to solve for the case of large numbers with increased precision after the decimal point 
        if (orderOfMagnitude > 0)
            granularity = Math.Max(
                maxAllowedGranularity,
                orderMagnitudeDerivedGranularityRaw / 10000);

        // For prices below 1 the smaller of the decimal cap and the raw magnitude is taken, and
        // the 5-figure floor below then lifts it.
        if (orderOfMagnitude < 0)
            granularity = Math.Min(
                maxAllowedGranularity,
                orderMagnitudeDerivedGranularityRaw);

        // Filter for values smaller than allowed in the orderbook
        var biggestFloorGranularity = orderMagnitudeDerivedGranularityRaw /
                                      (decimal)Math.Pow(10,
                                          4); // Anything over 5 sig figs will be rejected by the exchange
        // Keeps the tick from going below a fifth significant figure. Example: perp price 35004
        // with szDecimals 5 has magnitude 4, so the floor is 10,000/10^4 = 1 and the result is 1.
        if (granularity < biggestFloorGranularity)
        {
            granularity = biggestFloorGranularity;
        }

        // If the tick still has more decimals than allowed, it is reset to exactly the allowed
        // decimals.
        if (-(int)Math.Floor(Math.Log10((double)granularity)) > decimalPlacesAllowed)
            granularity = (decimal)Math.Pow(10, -decimalPlacesAllowed);

        return Math.Min(granularity, 1);
    }


    /// <summary>
    /// Keeps the digits up to and including the first non-zero digit after the point and turns
    /// every later '0' into '1'. Example: "0.0010" becomes "0.0011"; a string with no '.' is
    /// returned unchanged.
    /// </summary>
    public static string ReplaceZerosAfterDecimal(string input)
    {
        if (!input.Contains('.')) return input;

        char[] chars = input.ToCharArray();
        int decimalIndex = input.IndexOf('.');
        bool encounteredNonZero = false;

        for (int i = decimalIndex + 1; i < chars.Length; i++)
        {
            if (!encounteredNonZero && chars[i] != '0')
            {
                encounteredNonZero = true; // Mark that we've seen the first non-zero after decimal
            }
            else if (encounteredNonZero && chars[i] == '0')
            {
                chars[i] = '1'; // Replace zeros only after the first non-zero after decimal
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Walks left from the point. Zeros next to the point are kept until the first non-zero digit,
    /// and every '0' after that becomes '1'. Example: "1020.5" becomes "1120.5".
    /// </summary>
    public static string ReplaceZerosBeforeDecimal(string input)
    {
        if (!input.Contains('.')) return input;

        char[] chars = input.ToCharArray();
        int decimalIndex = input.IndexOf('.');
        bool encounteredNonZero = false;

        for (int i = decimalIndex - 1; i >= 0; i--)
        {
            if (!encounteredNonZero && chars[i] != '0')
            {
                encounteredNonZero = true; // Mark that we've seen the first non-zero before decimal
            }
            else if (encounteredNonZero && chars[i] == '0')
            {
                chars[i] = '1'; // Replace zeros only after the first non-zero before decimal
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Example for the leverage tiers checked below: leverage 25 or more allows 15,000,000, 20 or
    /// more allows 5,000,000, 10 or more allows 2,000,000, and anything lower 500,000.
    /// </summary>
    public static decimal GetMaxAllowedMarketSize(decimal maxLeverage)
    {
        if (maxLeverage >= 25)
            return 15_000_000;
        if (maxLeverage >= 20)
            return 5_000_000;
        if (maxLeverage >= 10)
            return 2_000_000;
        return 500_000;
    }

    /// <summary>
    /// The instrument argument is ignored; every instrument reports the same intervals.
    /// </summary>
    public override List<Interval> GetSupportedCandleIntervals(ISWInstrument a)
    {
        return _swIntervalToExchangeIntervalMapping.Keys.ToList();
    }

    internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval,
        SWInstrument instrument, [NotNullWhen(true)] out string? exchangeSpecificInterval)
    {
        return _swIntervalToExchangeIntervalMapping.TryGetValue(interval, out exchangeSpecificInterval);
    }

    /// <summary>
    /// Must run only once: Dictionary.Add throws on a repeated key. Exchange strings are
    /// case-sensitive, so "1m" (minute) and "1M" (month) are separate keys.
    /// </summary>
    protected override void PopulateCandleIntervalMappings()
    {
        _exchangeIntervalToSWIntervalMapping.Add("1m", Interval.OneMinute);
        _exchangeIntervalToSWIntervalMapping.Add("3m", Interval.ThreeMinute);
        _exchangeIntervalToSWIntervalMapping.Add("5m", Interval.FiveMinute);
        _exchangeIntervalToSWIntervalMapping.Add("15m", Interval.FifteenMinute);
        _exchangeIntervalToSWIntervalMapping.Add("30m", Interval.ThirtyMinute);
        _exchangeIntervalToSWIntervalMapping.Add("1h", Interval.OneHour);
        _exchangeIntervalToSWIntervalMapping.Add("2h", Interval.TwoHour);
        _exchangeIntervalToSWIntervalMapping.Add("4h", Interval.FourHour);
        _exchangeIntervalToSWIntervalMapping.Add("8h", Interval.EightHour);
        _exchangeIntervalToSWIntervalMapping.Add("12h", Interval.TwelveHour);
        _exchangeIntervalToSWIntervalMapping.Add("1d", Interval.OneDay);
        _exchangeIntervalToSWIntervalMapping.Add("3d", Interval.ThreeDay);
        _exchangeIntervalToSWIntervalMapping.Add("1w", Interval.OneWeek);
        _exchangeIntervalToSWIntervalMapping.Add("1M", Interval.OneMonth);

        foreach (var mapping in _exchangeIntervalToSWIntervalMapping)
        {
            _swIntervalToExchangeIntervalMapping.Add(mapping.Value, mapping.Key);
        }
    }

    /// <summary>
    /// Display base and quote start as the real ones. For dex perps the part after ':' becomes the
    /// display base. If that display base has a lower-case mapping whose exchange name starts with
    /// "k", its first character is dropped and the display multiplier is set to 1,000. Example:
    /// perp "kXYZ" gives base "KXYZ", display "XYZ" and multiplier 1,000. logMessage only controls
    /// the info log.
    /// </summary>
    protected override async Task SetDerivativeDisplayBaseCurrency(
        SWConcDictionary<string, SWInstrument> newSWInstruments, SWInstrument deriv, bool logMessage = false)
    {
        deriv.SWDisplayBaseCurrency = deriv.BaseCurrency;
        deriv.SWDisplayQuoteCurrency = deriv.QuoteCurrency;

        // If we have a Dex symbol, we only want the bit after the ":"
        if (!string.IsNullOrEmpty(
                HyperLiquidMarketDataProvider.GetDexNameFromSymbolExchange(deriv.SymbolExchange)))
        {
            var baseSplit = deriv.BaseCurrency.Split(':');
            if (baseSplit.Length == 2) deriv.SWDisplayBaseCurrency = baseSplit[1];
        }

        // Sometimes odd tickers are mapped to lowercase, which we can ignore
        if (_upperCaseToLowerCaseMapping.TryGetValue(deriv.SWDisplayBaseCurrency, out var lowerCaseSymbol))
        {
            var multiplierText = "k";
            var multiplier = 1_000;

            var baseCurrencyWithout1000 = deriv.SWDisplayBaseCurrency.Substring(1);
            if (lowerCaseSymbol.StartsWith(multiplierText))
            {
                deriv.SWDisplayBaseCurrency = baseCurrencyWithout1000;
                deriv.SWDisplayMultiplier = multiplier;
                deriv.SWDisplayQuoteCurrency = deriv.QuoteCurrency;
                BaseToDisplayBaseCurrencyMapping.TryAdd(deriv.BaseCurrency, baseCurrencyWithout1000);

                if (logMessage)
                    await Logger.LogInfoMessageOnce(
                        $"---------- Set derivative base currency for display to {baseCurrencyWithout1000} for {deriv.SymbolSW} on {ExchangeName}");
            }
            else
            {
                await Logger.LogDebugMessageOnce(
                    $"Encountered mapped base currency {deriv.BaseCurrency} on {ExchangeName} without a multiplier. Might be a symbol that includes lowercase and doesn't need a multiplier");
            }
        }
    }

    #endregion
}
