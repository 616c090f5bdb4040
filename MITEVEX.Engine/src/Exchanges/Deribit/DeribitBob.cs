/*
 * Adapts a Deribit market-data provider to the engine's generic exchange model. It first turns the
 * provider's currencies, instruments and index names into SWCurrency and SWInstrument records. It
 * then subscribes to ticker, trade, order book, candle and index-price feeds, converts each
 * incoming message into the price, BBO, trade-metadata, trade, order book, candle and
 * currency-converter caches inherited from Bob, and notifies subscribers. Handlers map incoming
 * names back to SWInstruments through UniqueExchangeSymbol, so UpdateSWInstruments must have run
 * before messages can be matched. Instruments flagged as Coinbase-routed take their trades and
 * candles from a Coinbase bob passed to the constructor, and each result is rewritten to carry
 * Deribit identity before it is cached or returned.
 */
using System.Diagnostics.CodeAnalysis;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Components.Orderbooks;
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;

namespace MITEVEX.Engine.Exchanges.Deribit
{
    /// <summary>
    /// Most methods override Bob hooks; the base class owns the subscriber and cache dictionaries
    /// (_swPrices, _bbos, _fullOrderBooks and so on) that these methods fill and read.
    /// </summary>
    class DeribitBob : Bob
    {
        /// <summary>
        /// Maps Deribit chart interval codes to engine intervals. HandleSharedDeribitChartTrade
        /// uses it to translate the code carried on each chart trade. It is empty until
        /// PopulateCandleIntervalMappings runs.
        /// </summary>
        private Dictionary<string, Interval> _exchangeIntervalToSWIntervalMapping = new Dictionary<string, Interval>();
        /// <summary>
        /// Reverse of the map above, built from it entry by entry. Its keys are the intervals
        /// reported as supported for non-routed instruments, and its values are sent to the
        /// provider for REST history and socket subscriptions.
        /// </summary>
        private Dictionary<Interval, string> _swIntervalToExchangeIntervalMapping = new Dictionary<Interval, string>();
        /// <summary>
        /// May be null when the site is not Main. Code paths that dereference it with ! run only
        /// for Coinbase-routed instruments, and the candle paths also require the Main site first.
        /// </summary>
        private MITEVEX.Engine.Exchanges.Coinbase.CoinbaseBob? _coinbaseBobForRoutedSpotTrades;

        /// <summary>
        /// Casts on every access, so a provider that is not a DeribitMarketDataProvider fails with
        /// InvalidCastException the first time any member here is used.
        /// </summary>
        private DeribitMarketDataProvider DeribitMarketDataProvider => (DeribitMarketDataProvider)MarketDataProvider;

        public DeribitBob(int id,
                          IEngineMarketDataProviderBase marketDataProvider,
                          IEngineExchangeServicePackage exchangeServicePackage,
                          Coinbase.CoinbaseBob? coinbaseBob) : base(id, marketDataProvider, exchangeServicePackage)
        {
            // On Main a missing Coinbase bob stops construction, because routed spot instruments
            // would have no source for trades or candles. On other sites a null bob is accepted
            // and the routed paths log a warning and return instead.
            if (this.ExchangeSite is MITEVEX.WebService.Models.ExchangeSite.Main && coinbaseBob is null)
            {
                throw new Exception($"Unable create bob for {this.ExchangeName} in SubWay, due to missing bob for {MITEVEX.WebService.Models.ExchangeName.Coinbase}. The {MITEVEX.WebService.Models.ExchangeName.Coinbase} bob is required for spot instruments that {this.ExchangeName} routes to {MITEVEX.WebService.Models.ExchangeName.Coinbase}.");
            }
            // Stored even when null, which is allowed on non-Main sites.
            _coinbaseBobForRoutedSpotTrades = coinbaseBob;
        }


        /// <summary>
        /// Builds the currency set from two sources: the provider's currency list and both halves
        /// of every index name. Keys are upper-cased, and TryAdd keeps the first entry for a key. A
        /// currency already added from the currency list is therefore not replaced by the copy
        /// derived from an index.
        /// </summary>
        protected async override Task UpdateSWCurrencies()
        {
            SWConcDictionary<string, SWCurrency> newSWCurrencies = new SWConcDictionary<string, SWCurrency>();

            // The exchange spelling is kept in CurrencyExchange; only CurrencySW is upper-cased.
            // For example, "btc" becomes CurrencySW "BTC" while CurrencyExchange stays "btc".
            foreach (var exchangeCurrency in this.DeribitMarketDataProvider.Currencies.Values)
            {
                var swCurrency = new SWCurrency();
                swCurrency.BobId = this.Id;
                swCurrency.CurrencyExchange = exchangeCurrency.Currency;
                swCurrency.CurrencySW = swCurrency.CurrencyExchange.ToUpper();
                newSWCurrencies.TryAdd(swCurrency.CurrencySW, swCurrency);
            }

            // Index names such as "btc_usd" yield two currencies, "BTC" and "USD", each with the
            // lower-case exchange spelling kept.
            foreach(var indice in this.DeribitMarketDataProvider.Indices)
            {
                //splt indice at "_"
                var splitIndice = indice.Split('_');
                // Names that do not split into exactly two parts on '_' contribute no currencies.
                // For example, "a_b_c" splits into three parts and is ignored.
                if(splitIndice.Length == 2)
                {
                    var swCurrencyBase = new SWCurrency();
                    swCurrencyBase.BobId = this.Id;
                    swCurrencyBase.CurrencyExchange = splitIndice[0];
                    swCurrencyBase.CurrencySW = swCurrencyBase.CurrencyExchange.ToUpper();
                    newSWCurrencies.TryAdd(swCurrencyBase.CurrencySW, swCurrencyBase);

                    var swCurrencyQuote = new SWCurrency();
                    swCurrencyQuote.BobId = this.Id;
                    swCurrencyQuote.CurrencyExchange = splitIndice[1];
                    swCurrencyQuote.CurrencySW = swCurrencyQuote.CurrencyExchange.ToUpper();
                    newSWCurrencies.TryAdd(swCurrencyQuote.CurrencySW, swCurrencyQuote);
                }
            }
            // The whole set is handed to the base class in one call, so currencies missing from
            // this build are treated by that method as the complete new list.
            await UpdateSWCurrenciesToOnlyAndNotify(newSWCurrencies);
        }

        /// <summary>
        /// Runs in three passes. It first builds one SWInstrument per provider instrument, then
        /// adds a non-tradeable spot instrument per two-part index name, and finally sets the
        /// display base currency on every non-spot entry. Each `continue` inside a branch skips
        /// adding that instrument, because the continue applies to the enclosing foreach even when
        /// it sits inside a switch.
        /// </summary>
        protected async override Task UpdateSWInstruments()
        {
            // 480 minutes is eight hours. It is assigned to every perpetual, and
            // GetHistoricalFundingRates rejects a perpetual whose value is missing or zero.
            int fundingIntervalInMinutes = 480;
            // Works on the provider's current instrument dictionary as it stands; nothing here
            // copies it first.
            SWConcDictionary<string, Deribit_Instrument> newDeribitInstruments = DeribitMarketDataProvider.Instruments;
            SWConcDictionary<string, SWInstrument> newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            foreach(var deribitInstrument in newDeribitInstruments.Values)
            {
                // The try is per instrument, so an exception while mapping one instrument is
                // logged in the catch below and the loop moves on to the next.
                try
                {
                    var swInstrument = new SWInstrument();
                    swInstrument.BobId = this.Id;
                    swInstrument.ExchangeName = MITEVEX.WebService.Models.ExchangeName.Deribit;
                    // Produces "DERIBIT" from the enum name.
                    swInstrument.ExchangeTradingView = swInstrument.ExchangeName.ToString().ToUpper();
                    swInstrument.ExchangeSite = this.DeribitMarketDataProvider.ExchangeSite;
                    swInstrument.SymbolExchange = deribitInstrument.Instrument_Name;
                    // A default only. The perpetual, dated-future and spot branches overwrite it,
                    // while options keep the exchange symbol.
                    swInstrument.SymbolTradingView = swInstrument.SymbolExchange;
                    swInstrument.MarginAdjustmentIncrementSize = 0.01M;
                    // Every instrument, including options and futures, gets the Spot exchange
                    // kind. Every handler below builds its UniqueExchangeSymbol with Spot, so the
                    // two must stay in step or no message would find its instrument.
                    swInstrument.ExchangeInstrumentKind = WebService.Models.ExchangeInstrumentKind.Spot;
                    // Kind is compared in lower case, so "Option" and "option" both match.
                    if (deribitInstrument.Kind.ToLower() == "option")
                    {
                        swInstrument.ReduceOnlyMarketSupported = true;
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.FillOrKill);
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.ImmediateOrCancel);
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.GoodTillCancel);

                        // Only options and spot instruments set InstrumentKind before this point;
                        // futures set it later in their branch, after the perpetual check.
                        swInstrument.InstrumentKind = InstrumentKind.Option;
                        swInstrument.BaseCurrency = deribitInstrument.Base_Currency;
                        swInstrument.QuoteCurrency = deribitInstrument.Quote_Currency;
                        swInstrument.SettlementCurrency = deribitInstrument.Settlement_Currency;
                        swInstrument.ExpiryDateTime = TimeUtils.DateTimeFromMilliseconds(deribitInstrument.Expiration_Timestamp);


                        // Only "call" and "put" are accepted in any letter case. Any other value
                        // logs once and skips the instrument, so no option without an OptionKind
                        // is published.
                        switch (deribitInstrument.Option_Type.ToLower())
                        {
                            case "call":
                                swInstrument.OptionKind = MITEVEX.Models.EngineModels.OptionKind.Call;
                                break;
                            case "put":
                                swInstrument.OptionKind = MITEVEX.Models.EngineModels.OptionKind.Put;
                                break;
                            default:
                                await this.Logger.LogWarningMessageOnce($"Unknown option type in Deribit: {deribitInstrument.Option_Type}. This SWInstrument will not be shown.");
                                continue;
                        }
                        swInstrument.StrikePrice = deribitInstrument.Strike;
                        swInstrument.ExposureCurrencyType = CurrencyType.InBaseCurrency;
                        swInstrument.DefaultQuantityCurrencyType = CurrencyType.InBaseCurrency;
                        // Options are listed for market data but marked as not tradeable, whatever
                        // the exchange's Is_Active flag says.
                        swInstrument.SWInstrumentTradeable = false;

                        // Called only after currencies, kind, expiry, option kind and strike are
                        // set. Every branch follows the same order of filling fields before
                        // calling SetSymbolSW.
                        this.SetSymbolSW(swInstrument);
                    }
                    else if(deribitInstrument.Kind.ToLower() == "future")
                    {
                        swInstrument.ReduceOnlyMarketSupported = true;
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.FillOrKill);
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.ImmediateOrCancel);
                        swInstrument.ReduceOnlyTIFSupported.Add(TimeInForce.GoodTillCancel);

                        swInstrument.BaseCurrency = deribitInstrument.Base_Currency;
                        swInstrument.QuoteCurrency = deribitInstrument.Quote_Currency;
                        swInstrument.SettlementCurrency = deribitInstrument.Settlement_Currency;
                        // A settlement period of exactly "perpetual" (case-sensitive) marks a
                        // perpetual; any other period is handled as a dated future.
                        if(deribitInstrument.Settlement_Period == "perpetual")
                        {
                            swInstrument.InstrumentKind = MITEVEX.Models.EngineModels.InstrumentKind.Perpetual;
                            // A USD-quoted perpetual gets a short symbol: base BTC gives
                            // "BTCPERP". Any other quote is appended, so base ETH with quote USDC
                            // gives "ETHUSDCPERP".
                            if(swInstrument.QuoteCurrency == "USD")
                            {
                                swInstrument.SymbolTradingView = $"{swInstrument.BaseCurrency}PERP";
                            }
                            else
                            {
                                swInstrument.SymbolTradingView = $"{swInstrument.BaseCurrency}{swInstrument.QuoteCurrency}PERP";
                            }
                            this.SetSymbolSW(swInstrument);
                            // Set after SetSymbolSW; every perpetual gets the same eight-hour
                            // interval.
                            swInstrument.FundingIntervalInMinutes = fundingIntervalInMinutes;
                        }
                        else
                        {
                            swInstrument.InstrumentKind = InstrumentKind.Future;
                            // The expiry is required by the symbol built below and by
                            // PopulateImpliedFundingCost.
                            swInstrument.ExpiryDateTime = TimeUtils.DateTimeFromMilliseconds(deribitInstrument.Expiration_Timestamp);

                            // Matches "week", "month" and "day" exactly. Any other value logs once
                            // and skips the instrument, so no dated future is published without a
                            // periodicity.
                            switch (deribitInstrument.Settlement_Period)
                            {
                                case "week":
                                    swInstrument.FuturePeriodicity = FuturePeriodicity.Weekly;
                                    break;
                                case "month":
                                    swInstrument.FuturePeriodicity = FuturePeriodicity.Monthly;
                                    break;
                                case "day":
                                    swInstrument.FuturePeriodicity = FuturePeriodicity.Daily;
                                    break;
                                default:
                                    await this.Logger.LogWarningMessageOnce($"Unable to obtain the Settlement_Period from {swInstrument.SymbolExchange} on Exchange {this.ExchangeName.ToString()}. " +
                                                                            $"This SWInstrument will not be available.");
                                    continue;
                            }
                            //needs date because symbol changes per instrument
                            swInstrument.SymbolTradingView = $"{swInstrument.BaseCurrency}{swInstrument.ExpiryDateTime.Value.ToString("dd")}" +
                                                             $"{swInstrument.ExpiryDateTime.Value.GetDeliveryMonthSymbol()}{swInstrument.ExpiryDateTime.Value.ToString("yy")}";

                            // The expiry-based symbol is built from the base currency, the
                            // two-digit expiry day, a delivery-month symbol and the two-digit
                            // year. Two futures on the same base therefore get different symbols
                            // when their expiry dates differ.
                            this.SetSymbolSW(swInstrument);
                        }             

                        // The future type decides quantity units. A "linear" future counts in the
                        // base currency, and a "reversed" future counts in the quote currency,
                        // which also makes PopulateOpenInterestAndFundingRates report USD volume
                        // for it.
                        if(deribitInstrument.Future_Type == "linear")
                        {
                            swInstrument.ExposureCurrencyType = MITEVEX.Models.EngineModels.CurrencyType.InBaseCurrency;
                            swInstrument.DefaultQuantityCurrencyType = MITEVEX.Models.EngineModels.CurrencyType.InBaseCurrency;
                        }
                        else if(deribitInstrument.Future_Type == "reversed")
                        {
                            swInstrument.ExposureCurrencyType = MITEVEX.Models.EngineModels.CurrencyType.InQuoteCurrency;
                            swInstrument.DefaultQuantityCurrencyType = MITEVEX.Models.EngineModels.CurrencyType.InQuoteCurrency;
                        }
                        else
                        {
                            await this.Logger.LogWarningMessageOnce($"Unable to obtain the Future Type from {swInstrument.SymbolExchange} on Exchange {this.ExchangeName.ToString()}. " +
                                                                    $"This SWInstrument will not be available.");
                            // Marked Unsupported, but the continue that follows means this
                            // instrument is never added to the dictionary.
                            swInstrument.InstrumentKind = InstrumentKind.Unsupported;
                            continue;
                        }
                        // Futures and perpetuals are tradeable exactly when the exchange reports
                        // them active.
                        swInstrument.SWInstrumentTradeable = deribitInstrument.Is_Active;
                    }
                    else
                    {
                        if (deribitInstrument.Kind.ToLower() == "future_combo" || deribitInstrument.Kind.ToLower() == "option_combo")
                        {
                            //deribit changed this from up to 5 instruments in 2025 so that 'future_combo' is not just for two instruments now.
                            //we could potentially bring back in the future, but this requires supporting the combo directory
                            //to understand what the following instruments are.
                            await this.Logger.LogWarningMessageOnce($"Ixnoren does not cater for the new instrumentKind 'option_combo' or 'future_combo' on Exchange {this.ExchangeName.ToString()} yet. These SWInstruments will not be available.");
                            continue;
                        }
                        else if (deribitInstrument.Kind.ToLower() == "spot")
                        {
                            // Spot instruments set their kind and currencies here, before
                            // SetSymbolSW and the display-currency call, which both receive this
                            // instrument after those fields are filled.
                            swInstrument.InstrumentKind = InstrumentKind.Spot;
                            swInstrument.BaseCurrency = deribitInstrument.Base_Currency;
                            swInstrument.QuoteCurrency = deribitInstrument.Quote_Currency;
                            this.SetSymbolSW(swInstrument);
                            this.SetDisplayCurrenciesAndMultiplier(swInstrument, swInstrument.BaseCurrency, swInstrument.QuoteCurrency);

                            swInstrument.ExposureCurrencyType = MITEVEX.Models.EngineModels.CurrencyType.InBaseCurrency;
                            swInstrument.DefaultQuantityCurrencyType = MITEVEX.Models.EngineModels.CurrencyType.InBaseCurrency;
                            swInstrument.SWInstrumentTradeable = deribitInstrument.Is_Active;
                            // Plain concatenation, so base ETH with quote USDC gives "ETHUSDC".
                            swInstrument.SymbolTradingView = $"{swInstrument.BaseCurrency}{swInstrument.QuoteCurrency}";

                            //1.09 multplier similar to coinbase - but can't see this stated on the website.
                            swInstrument.AskPriceLimitMultiplierUp = 1.09M;
                        }
                        else
                        {
                            await this.Logger.LogWarningMessageOnce($"Unable to obtain the InstrumentKind from {deribitInstrument.Kind.ToLower()} for instrument {swInstrument.SymbolExchange} " +
                                                                    $"on Exchange {this.ExchangeName.ToString()}. " +
                                                                    $"This SWInstrument will not be available.");
                            // Any kind other than option, future, the two combo kinds or spot ends
                            // here. The instrument is logged once and not added.
                            swInstrument.InstrumentKind = InstrumentKind.Unsupported;
                            continue;
                        }
                    }

                    // The minimum trade amount serves as both the minimum and the quantity step.
                    // For example, a minimum of 0.1 allows 0.1, 0.2, 0.3 and so on.
                    swInstrument.MinQuantity = deribitInstrument.Min_Trade_Amount;
                    swInstrument.QuantityStepSize = deribitInstrument.Min_Trade_Amount;
                    swInstrument.PriceStepSize = deribitInstrument.Tick_Size;

                    // Every instrument that reaches this point gets the same three time-in-force
                    // values, post-only and market orders. The order flags do not vary by kind.
                    swInstrument.SupportedTimeInForce.Add(TimeInForce.FillOrKill);
                    swInstrument.SupportedTimeInForce.Add(TimeInForce.GoodTillCancel);
                    swInstrument.SupportedTimeInForce.Add(TimeInForce.ImmediateOrCancel);
                    swInstrument.PostOnlySupported = true;
                    swInstrument.MarketOrdersSupported = true;

                    // On a duplicate SymbolSW the first instrument wins and the later one is
                    // dropped with a warning.
                    if (!newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument))
                    {
                        await this.Logger.Warn($"There is a duplicate symbolSW {swInstrument.SymbolSW} in DeribitBob. " +
                                   $"You might want to look at how to ensure uniqueness for symbolSW.");
                    }
                }
                catch (Exception ex)
                {
                    // The exception text goes to the debug log and a per-instrument warning
                    // follows; the instrument is simply absent from the published set.
                    await this.Logger.LogDebugMessageOnce(ex.Message);
                    await this.Logger.LogWarningMessageOnce($"Could not create SWInstrument for {deribitInstrument.Instrument_Name} on {this.ExchangeName}. " +
                                                            $"Any data associated with this instrument will be unavailable.");
                }
            }

            // Each two-part index name becomes a non-tradeable spot instrument used only for
            // currency conversion. Its SymbolExchange stays the raw index name (for example
            // "btc_usd"), and its currencies are upper-cased ("BTC", "USD").
            // GetCurrencyConverterPrice later recognises such entries through the provider's
            // Indices list.
            foreach (var index in this.DeribitMarketDataProvider.Indices)
            {
                try
                {
                    var splitInstrumentSymbol = index.Split('_');
                    
                    // Same two-part rule as in UpdateSWCurrencies, so every currency these
                    // instruments reference was also produced there.
                    if(splitInstrumentSymbol.Length != 2)
                    {
                        continue;
                    }

                    var swInstrument = new SWInstrument();
                    swInstrument.BobId = this.Id;
                    swInstrument.ExchangeName = MITEVEX.WebService.Models.ExchangeName.Deribit;
                    swInstrument.ExchangeSite = this.DeribitMarketDataProvider.ExchangeSite;
                    swInstrument.SymbolExchange = index;
                    swInstrument.ExchangeInstrumentKind = WebService.Models.ExchangeInstrumentKind.Spot;
                    swInstrument.InstrumentKind = InstrumentKind.Spot;
                    swInstrument.BaseCurrency = splitInstrumentSymbol[0].ToUpper();
                    swInstrument.QuoteCurrency = splitInstrumentSymbol[1].ToUpper();
                    // Never tradeable; these entries exist so conversions can price one currency
                    // in another.
                    swInstrument.SWInstrumentTradeable = false;
                    this.SetSymbolSW(swInstrument);
                    swInstrument.DerivativeUnderlyingForCurrencyConversion = true;
                    // Unlike the first pass, a clash here is not logged: TryAdd silently keeps the
                    // instrument already stored under that SymbolSW.
                    newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument);
                }
                catch (Exception ex)
                {
                    await this.Logger.LogDebugMessageOnce(ex.Message);
                    await this.Logger.LogWarningMessageOnce($"Could not create SWInstrument for {index} on {this.ExchangeName}. " +
                                                            $"Any data associated with this instrument will be unavailable.");
                }
            }

            //we must set last so a work around in base can set the display base currency.
            foreach (var swInstrument in newSWInstruments.Values.Where(i => i.InstrumentKind != InstrumentKind.Spot))
            {
                // Runs only after both passes, so the complete dictionary, including index-based
                // spot entries, is available when each derivative is processed.
                await this.SetDerivativeDisplayBaseCurrency(newSWInstruments, swInstrument);
            }

            // Everything built above replaces the previous instrument set in a single hand-off to
            // the base class.
            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        /// <summary>
        /// Prices, BBOs and trade metadata all use the same ticker interval feed. Each subscription
        /// registers a different handler for its own cache.
        /// </summary>
        protected async override Task SubscribeToPricesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await this.DeribitMarketDataProvider.SubscribeToTickerIntervalFeed(subscribeType, swInstrument.SymbolExchange, HandleTickerMessageForSWPrices);
        }

        /// <summary>
        /// Non-routed instruments use Deribit's own trade feed. Routed instruments get no trades on
        /// the Test site. On other sites they subscribe through the Coinbase bob under the same
        /// SymbolSW, and the trades come back through HandleCoinbaseRoutedTrade.
        /// </summary>
        protected async override Task SubscribeToTradesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            if(!IsCoinbaseRouted(swInstrument.SymbolExchange))
            {
                await this.DeribitMarketDataProvider.SubscribeToTradeFeed(subscribeType, swInstrument.SymbolExchange, HandleTradesMessage);
                return;
            }

            if(this.ExchangeSite is WebService.Models.ExchangeSite.Test)
            {
                await this.Logger.LogWarningMessageOnce($"No public trades are available for Coinbase-routed instrument {swInstrument.SymbolExchange} on Deribit {this.ExchangeSite} because Coinbase has no test site to source them from.");
                return;
            }

            // Routing relies on both bobs assigning the same SymbolSW to the instrument. If
            // Coinbase has no match, the subscription fails loudly instead of returning nothing.
            if(!this._coinbaseBobForRoutedSpotTrades!.TryGetSWInstrument(swInstrument.SymbolSW, out _))
            {
                throw new Exception($"Cannot subscribe to trades for {this.ExchangeName} instrument {swInstrument.SymbolExchange}. " +
                                    $"{swInstrument.SymbolExchange} is Coinbase-routed but Coinbase has no instrument with SymbolSW {swInstrument.SymbolSW}.");
            }

            await this._coinbaseBobForRoutedSpotTrades!.SubscribeToSWTrades(
                    subscribeType,
                    swInstrument.SymbolSW,
                    HandleCoinbaseRoutedTrade);
        }

        /// <summary>
        /// Returns true only for instruments the provider knows and that carry either routing flag.
        /// Index-based instruments are never in Instruments, so they always count as not routed.
        /// </summary>
        private bool IsCoinbaseRouted(string symbolExchange)
        {
            return this.DeribitMarketDataProvider.Instruments.TryGetValue(symbolExchange, out var deribitInstrument)
                   && (deribitInstrument.Is_Cbe_Routed || deribitInstrument.Is_Csr);
        }

        protected async override Task SubscribeToBBOInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await this.DeribitMarketDataProvider.SubscribeToTickerIntervalFeed(subscribeType, swInstrument.SymbolExchange, HandleTickerMessageForSWBBOs);
        }

        protected async override Task SubscribeToTradeMetadataInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            await this.DeribitMarketDataProvider.SubscribeToTickerIntervalFeed(subscribeType, swInstrument.SymbolExchange, HandleTickerMessageForSWTradeMeta);
        }

        /// <summary>
        /// On Start the book is created, if missing, before subscribing. The handler drops messages
        /// for symbols with no book, so this order lets the first snapshot land in it.
        /// </summary>
        protected async override Task SubscribeToFullOrderBookInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            if (subscribeType == SWSubscribeType.Start)
            {
                if (!_fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
                {
                    // The RefreshFullOrderBook callback passed here lets the book ask the provider
                    // to resend the book for this symbol.
                    orderBook = new DoublyLinkedListDictionaryOrderBook(this.Id,
                                                                        this.ExchangeName,
                                                                        this.ExchangeSite,
                                                                        swInstrument.SymbolExchange,
                                                                        swInstrument.ExchangeInstrumentKind,
                                                                        swInstrument.SymbolSW,
                                                                        swInstrument.DefaultQuantityCurrencyType,
                                                                        false,
                                                                        RefreshFullOrderBook,
                                                                        this.Logger);
                    _fullOrderBooks.TryAdd(swInstrument.SymbolSW, orderBook);
                }
                // A repeated Start reuses the existing book and subscribes again.
                await this.DeribitMarketDataProvider.SubscribeToFullOrderbook(subscribeType,
                                                                              swInstrument.SymbolExchange,
                                                                              HandleFullOrderBookUpdate);
            }
            else
            {
                await this.DeribitMarketDataProvider.SubscribeToFullOrderbook(subscribeType,
                                                                              swInstrument.SymbolExchange,
                                                                              HandleFullOrderBookUpdate);
                // The book is removed only after unsubscribing. Any message that still arrives
                // afterwards finds no book and is ignored by the handler.
                _fullOrderBooks.TryRemove(swInstrument.SymbolSW, out var orderBook);
            }
        }

        /// <summary>
        /// Mirrors the trade routing with one difference: routed candles need the Main site
        /// specifically, while routed trades are refused only on Test. Non-routed candles use the
        /// shared chart-trade feed described by exchangeCandleSubcription.
        /// </summary>
        protected async override Task SubscribeToMarketCandlesInternal(SWSubscribeType subscribeType, SWInstrument swInstrument, SWCandleSubscription sWCandleSubscription, ExchangeCandleSubscription exchangeCandleSubcription)
        {
            if(!IsCoinbaseRouted(swInstrument.SymbolExchange))
            {
                await this.DeribitMarketDataProvider.SubscribeToChartTrades(subscribeType, exchangeCandleSubcription, HandleSharedDeribitChartTrade);
                return;
            }

            if(this.ExchangeSite is not WebService.Models.ExchangeSite.Main)
            {
                await this.Logger.LogWarningMessageOnce($"No candles are available for Coinbase-routed instrument {swInstrument.SymbolExchange} on Deribit {this.ExchangeSite} because Coinbase has no test site to source them from.");
                return;
            }

            // The same SymbolSW match as for trades is required. The message text speaks of trades
            // although this is the candle path.
            if(!this._coinbaseBobForRoutedSpotTrades!.TryGetSWInstrument(swInstrument.SymbolSW, out _))
            {
                throw new Exception($"Cannot subscribe to trades for {this.ExchangeName} instrument {swInstrument.SymbolExchange}. " +
                                    $"{swInstrument.SymbolExchange} is Coinbase-routed but Coinbase has no instrument with SymbolSW {swInstrument.SymbolSW}.");
            }

            // Routed candles arrive in HandleCoinbaseRoutedCandle, keyed by the Coinbase candle's
            // SymbolSW and Interval.
            await this._coinbaseBobForRoutedSpotTrades!.SubscribeToSWMarketCandles(
                    subscribeType,
                    sWCandleSubscription,
                    HandleCoinbaseRoutedCandle);
        }


        /// <summary>
        /// For index-based instruments SymbolExchange is the raw index name, which is what the
        /// index price feed expects.
        /// </summary>
        protected override Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {

            return this.DeribitMarketDataProvider.SubscribeToIndexPrice(subscribeType, swInstrument.SymbolExchange, HandleIndexPriceMessage);
        }

        /// <summary>
        /// Updates the cached price only while someone is subscribed, creating the cache entry on
        /// first use. It then notifies only when the price object reports a change, so a ticker
        /// repeating the same three prices sends nothing.
        /// </summary>
        public async Task HandleTickerMessageForSWPrices(Deribit_Ticker_Interval intervalTicker)
        {
            // Built with the Spot kind to match the kind every instrument received in
            // UpdateSWInstruments.
            var ues = new UniqueExchangeSymbol(intervalTicker.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);

            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await this.Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}. " +
                                                        $"A lot of market data won't be available.");
                return;
            }

            if (_swPriceSubscribers.TryGetValue(swInstrument.SymbolSW, out var swPriceSubscribers))
            {
                if (!_swPrices.TryGetValue(swInstrument!.SymbolSW, out var swPrice))
                {
                    swPrice = new SWPrice(this.ExchangeName, this.ExchangeSite, this.Id);
                    swPrice.SymbolSW = swInstrument.SymbolSW;
                    _swPrices.TryAdd(swPrice.SymbolSW, swPrice);
                }

                swPrice.LastPrice = intervalTicker.LastPrice;
                swPrice.MarkPrice = intervalTicker.MarkPrice;
                swPrice.IndexPrice = intervalTicker.IndexPrice;

                if (swPrice.IsDirty)
                {
                    await this.NotifyChanged(swPriceSubscribers, swPrice.GetDTO());
                    // Cleared after notifying, so the next notification needs a fresh change.
                    swPrice.IsDirty = false;
                }
            }
        }

        /// <summary>
        /// Builds or updates the cached BBO from the ticker, setting each of the four fields only
        /// when the ticker supplies it. A missing field therefore keeps its previous value, and
        /// subscribers are notified on every message whether anything changed or not.
        /// </summary>
        public async Task HandleTickerMessageForSWBBOs(Deribit_Ticker_Interval intervalTicker)
        {
            var ues = new UniqueExchangeSymbol(intervalTicker.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);

            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await this.Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}. " +
                                                        $"A lot of market data won't be available.");
                return;
            }

            if(_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var bboSubscribers))
            {
                if (!_bbos.TryGetValue(swInstrument.SymbolSW, out var bbo))
                {
                    bbo = new BBO(this.ExchangeName, this.ExchangeSite, this.Id);
                    bbo.SymbolExchange = swInstrument.SymbolExchange;
                    bbo.ExchangeInstrumentKind = swInstrument.ExchangeInstrumentKind;
                    bbo.SymbolSW = swInstrument.SymbolSW;
                    bbo.SizeCurrencyType = swInstrument.DefaultQuantityCurrencyType;

                    // A new BBO is cached only if all four fields are present. Otherwise it still
                    // serves this message but is not stored, and the next message starts again
                    // from a fresh object.
                    if(intervalTicker.BestBidPrice.HasValue &&
                        intervalTicker.BestAskPrice.HasValue &&
                        intervalTicker.BestBidAmount.HasValue &&
                        intervalTicker.BestAskAmount.HasValue)
                    {
                        _bbos.TryAdd(bbo.SymbolSW, bbo);
                    }
                }

                // The timestamp is in epoch milliseconds and is set even when no price field is
                // present.
                bbo.DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(intervalTicker.Timestamp);

                if (intervalTicker.BestBidPrice.HasValue)
                {
                    bbo.Bid = intervalTicker.BestBidPrice.Value;
                }
                if (intervalTicker.BestBidAmount.HasValue)
                {
                    bbo.BidSize = intervalTicker.BestBidAmount.Value;
                }

                if (intervalTicker.BestAskPrice.HasValue)
                {
                    bbo.Offer = intervalTicker.BestAskPrice.Value;
                }
                if (intervalTicker.BestAskAmount.HasValue)
                {
                    bbo.OfferSize = intervalTicker.BestAskAmount.Value;
                }

                // Subscribers are looked up again here. If all were removed since the check above,
                // nothing is sent.
                if (_bboSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
                {
                    await this.NotifyChanged(subscribers, bbo.GetDTO());
                }
            }
        }

        /// <summary>
        /// Perpetuals get open interest and funding, futures also get the implied funding cost, and
        /// spot instruments take the ticker's 24-hour stats directly. Options match no branch, so
        /// their cached metadatum is created but not filled, and it is still sent to subscribers.
        /// </summary>
        public async Task HandleTickerMessageForSWTradeMeta(Deribit_Ticker_Interval intervalTicker)
        {
            var ues = new UniqueExchangeSymbol(intervalTicker.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);

            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await this.Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}. " +
                                                        $"A lot of market data won't be available.");
                return;
            }

            if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var tradeMetadatumSubscribers))
            {
                if (!_swTradeMetadata.TryGetValue(swInstrument.SymbolSW, out var swTradeMetadatum))
                {
                    swTradeMetadatum = new SWTradeMetadatum(this.ExchangeName, this.ExchangeSite, this.Id);
                    swTradeMetadatum.SymbolSW = swInstrument.SymbolSW;
                    swTradeMetadatum.SymbolExchange = swInstrument.SymbolExchange;
                    _swTradeMetadata.TryAdd(swInstrument.SymbolSW, swTradeMetadatum);
                }

                if (swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Perpetual)
                {
                    await PopulateOpenInterestAndFundingRates(swTradeMetadatum, swInstrument, intervalTicker);
                }
                else if (swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Future)
                {
                    await PopulateOpenInterestAndFundingRates(swTradeMetadatum, swInstrument, intervalTicker);
                    PopulateImpliedFundingCost(swTradeMetadatum, swInstrument, intervalTicker);
                }
                else if (swInstrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Spot)
                {
                    // The exchange gives the 24-hour change in percent, so dividing by 100 makes
                    // it a fraction: 2.5 becomes 0.025.
                    swTradeMetadatum.Change24Hr = intervalTicker.Stats.PriceChange / 100;
                    swTradeMetadatum.High24Hr = intervalTicker.Stats.High;
                    swTradeMetadatum.Low24Hr = intervalTicker.Stats.Low;
                    swTradeMetadatum.Volume24HrInDefaultCurrency = intervalTicker.Stats.VolumeBase;
                }

                // Notify subscribers with latest trade metadatum
                if (_swTradeMetadataSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
                {
                    // Sent through the base helper that adds currency conversions, rather than
                    // through plain NotifyChanged.
                    await NotifyChangedForTradeMetadatumWithCurrencyConversions(subscribers, swTradeMetadatum.GetDTO());
                }
            }
        }

        /// <summary>
        /// Converts one Deribit trade into an SWTrade, keeps it as the latest trade for its symbol
        /// and notifies trade subscribers. Unknown instruments are logged once and the trade is
        /// dropped.
        /// </summary>
        public async Task HandleTradesMessage(Deribit_Trade trade)
        {
            var ues = new UniqueExchangeSymbol(trade.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);

            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await this.Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()} when parsing trade information.");
                return;
            }

            var swTrade = new SWTrade();
            swTrade.BobId = this.Id;
            swTrade.ExchangeName = this.ExchangeName;
            swTrade.SymbolSW = swInstrument.SymbolSW;
            swTrade.SymbolExchange = trade.InstrumentName;
            swTrade.DateTimeUTC = TimeUtils.DateTimeFromMilliseconds(trade.Timestamp);
            swTrade.Price = trade.Price;
            // Amount is copied as the trade's volume without unit conversion.
            swTrade.Volume = trade.Amount;

            // The direction is compared in lower case; any value other than "buy" or "sell" is
            // recorded as a sell.
            switch (trade.Direction.ToLower())
            {
                case "buy":
                    swTrade.BuySell = BuySell.Buy;
                    break;
                case "sell":
                    swTrade.BuySell = BuySell.Sell;
                    break;
                default:
                    swTrade.BuySell = BuySell.Sell;
                    break;
            }
            swTrade.TradeID = trade.TradeId;

            // Only the most recent trade per SymbolSW is kept; each new trade replaces the
            // previous one.
            _swTrades.AddOrUpdate(swTrade.SymbolSW, swTrade, (key, oldValue) => swTrade);

            if (_swTradeSubscribers.TryGetValue(swInstrument.SymbolSW, out var subscribers))
            {
                await this.NotifyChanged(subscribers, swTrade.GetDTO());
            }
        }

        /// <summary>
        /// Receives trades from the Coinbase bob under a shared SymbolSW and republishes them as
        /// Deribit trades. A SymbolSW unknown to this bob throws. The cached SWTrade is built from
        /// the rewritten DTO, so the cache and subscribers see the same Deribit identity.
        /// </summary>
        internal async Task HandleCoinbaseRoutedTrade(global::MITEVEX.Models.DTO.Public.SWTradeDTO coinbaseTrade)
        {
            if(!this.TryGetSWInstrument(coinbaseTrade.SymbolSW, out var routedDeribitInstrument))
            {
                throw new Exception($"Could not find SymbolSW associtated with trade with Id: {coinbaseTrade.TradeID} on Exchange {this.ExchangeName}");
            }

            var deribitTrade = CreateDeribitTradeFromCoinbaseRoutedTrade(
                    coinbaseTrade,
                    routedDeribitInstrument.SymbolExchange);
            var swTrade = new SWTrade(deribitTrade);

            _swTrades.AddOrUpdate(deribitTrade.SymbolSW, swTrade, (key, oldValue) => swTrade);

            if (_swTradeSubscribers.TryGetValue(deribitTrade.SymbolSW, out var subscribers))
            {
                await this.NotifyChanged(subscribers, deribitTrade);
            }
        }

        /// <summary>
        /// The `with` expression makes a non-destructive copy. Only BobId, ExchangeName and
        /// SymbolExchange are replaced, and price, volume, time, side and trade id stay as Coinbase
        /// reported them.
        /// </summary>
        private global::MITEVEX.Models.DTO.Public.SWTradeDTO CreateDeribitTradeFromCoinbaseRoutedTrade(
                global::MITEVEX.Models.DTO.Public.SWTradeDTO coinbaseTrade,
                string symbolExchange)
        {
            return coinbaseTrade with
            {
                BobId = this.Id,
                ExchangeName = MITEVEX.WebService.Models.ExchangeName.Deribit,
                SymbolExchange = symbolExchange
            };
        }

        /// <summary>
        /// Every field is overwritten only when the ticker carries it, so a value absent from one
        /// message keeps the previous one. The method does no asynchronous work; it returns an
        /// already completed task.
        /// </summary>
        private Task PopulateOpenInterestAndFundingRates(SWTradeMetadatum swTradeMetadatum, SWInstrument swInstrument, Deribit_Ticker_Interval intervalTicker)
        {
            if (intervalTicker.OpenInterest.HasValue)
            {
                swTradeMetadatum.OpenInterestInDefaultCurrency = intervalTicker.OpenInterest.Value;
            }

            if (intervalTicker.Stats is not null)
            {
                if (intervalTicker.Stats.PriceChange.HasValue)
                {
                    swTradeMetadatum.Change24Hr = intervalTicker.Stats.PriceChange.Value / 100;
                }
                // Volume is taken only when VolumeBase is present. Quote-denominated instruments
                // (reversed futures) then use the USD volume instead of the base volume.
                if (intervalTicker.Stats.VolumeBase.HasValue)
                {
                    if(swInstrument.DefaultQuantityCurrencyType == CurrencyType.InQuoteCurrency)
                    {
                        swTradeMetadatum.Volume24HrInDefaultCurrency = intervalTicker.Stats.VolumeUsd;
                    }
                    else
                    {
                        swTradeMetadatum.Volume24HrInDefaultCurrency = intervalTicker.Stats.VolumeBase.Value;
                    }
                }
                if (intervalTicker.Stats.High.HasValue)
                {
                    swTradeMetadatum.High24Hr = intervalTicker.Stats.High.Value;
                }
                if (intervalTicker.Stats.Low.HasValue)
                {
                    swTradeMetadatum.Low24Hr = intervalTicker.Stats.Low.Value;
                }
            }

            // The current funding rate is treated as an eight-hour rate, which is why the
            // annualisation below uses three periods a day.
            if (intervalTicker.CurrentFunding.HasValue)
            {
                swTradeMetadatum.PredictedFundingRate = intervalTicker.CurrentFunding.Value;
                // 365 × 3 = 1095 funding periods a year, one per eight-hour interval.
                decimal periodsPerYear = 365 * 3;
                swTradeMetadatum.PredictedFundingAPR = NumberUtils.GetSimpleRateGivenPeriodRate(swTradeMetadatum.PredictedFundingRate.Value, periodsPerYear);
                swTradeMetadatum.PopulatePredictedEIR(swInstrument);
            }

            // Funding8h fills the last-funding fields. The APR and EIR helpers receive the
            // instrument, presumably so they can use its funding interval.
            if (intervalTicker.Funding8h.HasValue)
            {
                swTradeMetadatum.LastFundingRate = intervalTicker.Funding8h.Value;
                swTradeMetadatum.PopulateLastAPR(swInstrument);
                swTradeMetadatum.PopulateLastEIR(swInstrument);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Computes a continuously compounded annual rate as ln(last / index) divided by the years
        /// to expiry. For example, last 101, index 100 and 73 days left give t = 0.2 and ln(1.01) ≈
        /// 0.00995, so the rate is about 0.0498. Instruments without an expiry return at once.
        /// </summary>
        private void PopulateImpliedFundingCost(SWTradeMetadatum swTradeMetadatum, SWInstrument swInstrument, Deribit_Ticker_Interval intervalTicker)
        {
            if (!swInstrument.ExpiryDateTime.HasValue)
                return;

            // The remaining time is taken from the engine's clock, so an expired future gives a
            // negative value.
            double millisUntilExpiry = (swInstrument.ExpiryDateTime.Value - MITEVEX.Engine.Time.SWDateTime.UTCNow).TotalMilliseconds;
            // The year is fixed at 365 days; leap years are not considered.
            double millisInYear = new TimeSpan(365, 0, 0, 0, 0).TotalMilliseconds;

            // Time to expiry in years
            decimal timeToExpiryInYears = (decimal)(millisUntilExpiry / millisInYear);

            // Nothing is set once expiry has passed or when either price is missing. Earlier
            // values are then left in place.
            if (intervalTicker.LastPrice.HasValue && intervalTicker.IndexPrice.HasValue && timeToExpiryInYears > 0)
            {
                // Continuously compounded implied funding rate
                decimal impliedFundingRatePerYear = (decimal)(Math.Log((double)(intervalTicker.LastPrice.Value / intervalTicker.IndexPrice.Value))) / timeToExpiryInYears;

                swTradeMetadatum.ContinuouslyCompoundedImpliedFundingCostPerYear = impliedFundingRatePerYear;

                // Calculate APR from Continuously Compounded Funding Rate per Year
                swTradeMetadatum.ImpliedFundingCostEIR = NumberUtils.GetSimpleRateGivenContinuouslyCompoundedRate(swTradeMetadatum.ContinuouslyCompoundedImpliedFundingCostPerYear.Value);
            }
        }

        /// <summary>
        /// Handles snapshot-only messages whose levels are [price, size] pairs. An unknown
        /// instrument throws. A symbol without an order book is ignored, and a level with any other
        /// element count drops the whole message without touching the book.
        /// </summary>
        public async Task HandleOrderBookUpdate(Deribit_OrderBook_Snapshot os)
        {
            var ues = new UniqueExchangeSymbol(os.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);

            if(!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}");
            }

            if (!this._fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                return;
            }

            // Both sides are converted completely before the book is touched, so a malformed level
            // never leaves a half-applied snapshot.
            var obe = new List<OrderBookEntry>(os.Bids.Count);
            for (int i = 0; i < os.Bids.Count; i++)
            {
                if (os.Bids[i].Count != 2)
                    return;

                obe.Add(new OrderBookEntry() { Price = os.Bids[i][0], Size = os.Bids[i][1] });
            }

            var osd = new List<OrderBookEntry>(os.Asks.Count);
            for (int i = 0; i < os.Asks.Count; i++)
            {
                if (os.Asks[i].Count != 2)
                    return;

                osd.Add(new OrderBookEntry() { Price = os.Asks[i][0], Size = os.Asks[i][1] });
            }

            var timeStamp = TimeUtils.DateTimeFromMilliseconds(os.Timestamp);

            // A failed bootstrap leaves subscribers without a notification.
            var success = await orderBook.BootstrapOrderBookFromFullSnapShot(obe, osd, timeStamp);

            if(!success)
            {
                return;
            }

            await CreateGenericOrderbookSnapshotAndNotifySubscribers(this._fullOrderBookSubscribers, swInstrument, orderBook);
        }

        /// <summary>
        /// Handles both snapshots and deltas whose levels are [action, price, size], with price and
        /// size parsed from text. Deltas are applied in a fixed order: bid deletes, offer deletes,
        /// bid changes, offer changes, bid news, offer news. The first failure stops processing and
        /// skips the notification, leaving any steps already applied in the book.
        /// </summary>
        public async Task HandleFullOrderBookUpdate(Deribit_OrderBook_Snapshot_or_Delta osod)
        {
            var ues = new UniqueExchangeSymbol(osod.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);

            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}");
            }

            if (!this._fullOrderBooks.TryGetValue(swInstrument.SymbolSW, out var orderBook))
            {
                return;
            }

            // As in the snapshot-only handler, any level that does not have exactly three elements
            // drops the whole message before the book is changed.
            var bids = new List<DeribitOrderBookEntry>(osod.Bids.Count);
            for (int i = 0; i < osod.Bids.Count; i++)
            {
                if (osod.Bids[i].Count != 3)
                    return;

                // Price and size go through ToString and GetDecimalFromString, so a value that
                // cannot be parsed throws out of this handler.
                bids.Add(new DeribitOrderBookEntry() { Action = osod.Bids[i][0].ToString(), Price = GetDecimalFromString(osod.Bids[i][1].ToString()), Size = GetDecimalFromString(osod.Bids[i][2].ToString()) });
            }

            var offers = new List<DeribitOrderBookEntry>(osod.Asks.Count);
            for (int i = 0; i < osod.Asks.Count; i++)
            {
                if (osod.Asks[i].Count != 3)
                    return;

                offers.Add(new DeribitOrderBookEntry() { Action = osod.Asks[i][0].ToString(), Price = GetDecimalFromString(osod.Asks[i][1].ToString()), Size = GetDecimalFromString(osod.Asks[i][2].ToString()) });
            }

            var timeStamp = TimeUtils.DateTimeFromMilliseconds(osod.Timestamp);

            // A null Type is not treated as a snapshot; it falls through to the delta path.
            if (osod.Type?.ToLower() == "snapshot")
            {
                var success = await orderBook.BootstrapOrderBookFromFullSnapShot(
                    bids.Select(b => new OrderBookEntry() { Price = b.Price, Size = b.Size }).ToList(),
                    offers.Select(o => new OrderBookEntry() { Price = o.Price, Size = o.Size }).ToList(),
                    timeStamp);

                if (!success)
                {
                    return;
                }
            }
            else
            {
                // Deletes run first. If one message deletes a price and then adds it back, the
                // level ends present.
                foreach (var bid in bids.Where(b => b.Action == "delete"))
                {
                    // A delete needs only the price; the size is not passed.
                    var success = await orderBook.DeleteBid(new OrderBookEntry() { Price = bid.Price }, timeStamp);
                    if (!success)
                    {
                        return;
                    }
                }

                foreach (var offer in offers.Where(b => b.Action == "delete"))
                {
                    var success = await orderBook.DeleteOffer(new OrderBookEntry() { Price = offer.Price }, timeStamp);
                    if (!success)
                    {
                        return;
                    }
                }

                // "change" and "new" both use insert-or-update, so a "change" for a price the book
                // lacks still adds it.
                foreach (var bid in bids.Where(b => b.Action == "change"))
                {
                    var success = await orderBook.InsertOrUpdateBid(new OrderBookEntry() { Price = bid.Price, Size = bid.Size }, timeStamp);
                    if (!success)
                    {
                        return;
                    }
                }

                foreach (var offer in offers.Where(b => b.Action == "change"))
                {
                    var success = await orderBook.InsertOrUpdateOffer(new OrderBookEntry() { Price = offer.Price, Size = offer.Size }, timeStamp);
                    if (!success)
                    {
                        return;
                    }
                }

                foreach (var bid in bids.Where(b => b.Action == "new"))
                {
                    var success = await orderBook.InsertOrUpdateBid(new OrderBookEntry() { Price = bid.Price, Size = bid.Size }, timeStamp);
                    if (!success)
                    {
                        return;
                    }
                }

                foreach (var offer in offers.Where(b => b.Action == "new"))
                {
                    var success = await orderBook.InsertOrUpdateOffer(new OrderBookEntry() { Price = offer.Price, Size = offer.Size }, timeStamp);
                    if (!success)
                    {
                        return;
                    }
                }
            }

            // Reached only when every step succeeded; subscribers get a snapshot of the whole book
            // as it now stands.
            await CreateGenericOrderbookSnapshotAndNotifySubscribers(this._fullOrderBookSubscribers, swInstrument, orderBook);
        }

        /// <summary>
        /// Translates an index price message into the shared currency-converter cache. Subscribers
        /// are notified only when the index resolves to an instrument and someone is subscribed to
        /// its SymbolSW.
        /// </summary>
        public async Task HandleIndexPriceMessage(Deribit_Socket_Index_Price dsip)
        {
            var ccp = await TryParseCurrencyConverterPrice(dsip);

            if (ccp is not null && _currencyConverterSubscribers.TryGetValue(ccp.SymbolSW, out var subscribers))
            {
                // Sent through the variant without buffers, unlike the other handlers here.
                await this.NotifyChangedWithoutBuffers(subscribers, ccp);
            }
        }

        /// <summary>
        /// Updates one cached candle per symbol and interval from a chart-trade message. An unknown
        /// instrument throws, and an interval code missing from the map drops the message.
        /// Subscribers are notified only when the candle reports a change.
        /// </summary>
        public async Task HandleSharedDeribitChartTrade(Deribit_Chart_Trade dct)
        {
            var ues = new UniqueExchangeSymbol(dct.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);
            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                throw new Exception($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}");
            }

            var exists = this._exchangeIntervalToSWIntervalMapping.TryGetValue(dct.Interval, out Interval interval);

            if (!exists)
            {
                return;
            }

            // The SymbolSW and interval pair is the cache key, so each interval of one instrument
            // has its own candle.
            var swCandleSub = new SWCandleSubscription() { SymbolSW = swInstrument.SymbolSW, Interval = interval };

            if (!this._swMarketCandles.TryGetValue(swCandleSub, out var candle))
            {
                candle = new MarketCandle();
                candle.BobId = this.Id;
                candle.ExchangeName = this.ExchangeName;
                candle.ExchangeSite = this.ExchangeSite;
                candle.SymbolExchange = swInstrument.SymbolExchange;
                candle.SymbolSW = swInstrument.SymbolSW;
                candle.Interval = interval;

                this._swMarketCandles.TryAdd(swCandleSub, candle);
            }

            // The current engine time decides whether the candle counts as final.
            this.UpdateMarketCandle(dct, candle, MITEVEX.Engine.Time.SWDateTime.UTCNow);
            if (candle.IsDirty)
            {
                await NotifyCandle(candle);
                candle.IsDirty = false;
            }
        }

        /// <summary>
        /// Mirrors HandleSharedDeribitChartTrade for Coinbase candles. It finds the Deribit
        /// instrument by the shared SymbolSW, keys the cache by the Coinbase candle's interval and
        /// copies open, high, low, close, volume and Final as given.
        /// </summary>
        internal async Task HandleCoinbaseRoutedCandle(global::MITEVEX.Models.DTO.Public.MarketCandleDTO coinbaseCandle)
        {
            // An unknown SymbolSW throws, as in HandleCoinbaseRoutedTrade.
            if(!this.TryGetSWInstrumentInternal(coinbaseCandle.SymbolSW, out var swInstrument))
            {
                throw new Exception($"Could not find SymbolSW {coinbaseCandle.SymbolSW} associated with a Coinbase-routed candle on Exchange {this.ExchangeName}");
            }

            var swCandleSubscription = new SWCandleSubscription()
            {
                SymbolSW = swInstrument.SymbolSW,
                Interval = coinbaseCandle.Interval
            };

            if (!this._swMarketCandles.TryGetValue(swCandleSubscription, out var candle))
            {
                candle = new MarketCandle();
                candle.BobId = this.Id;
                candle.ExchangeName = this.ExchangeName;
                candle.ExchangeSite = this.ExchangeSite;
                candle.SymbolExchange = swInstrument.SymbolExchange;
                candle.SymbolSW = swInstrument.SymbolSW;
                candle.Interval = coinbaseCandle.Interval;

                this._swMarketCandles.TryAdd(swCandleSubscription, candle);
            }

            candle.StartDateTimeUTC = coinbaseCandle.StartDateTimeUTC;
            candle.Open = coinbaseCandle.Open;
            candle.High = coinbaseCandle.High;
            candle.Low = coinbaseCandle.Low;
            candle.Close = coinbaseCandle.Close;
            candle.Volume = coinbaseCandle.Volume;
            candle.Final = coinbaseCandle.Final;

            if(candle.IsDirty)
            {
                await this.NotifyCandle(candle);
                candle.IsDirty = false;
            }
        }

        /// <summary>
        /// Fetches book summaries once per distinct quote currency of the tradeable spot
        /// instruments. For example, quotes USDC and USDT make two requests. Only summaries for
        /// those instruments are parsed, and each one at most once.
        /// </summary>
        public override async Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            var spotSWInstruments = this.GetSWInstruments().Where(x => x.InstrumentKind == InstrumentKind.Spot && x.SWInstrumentTradeable).ToList();

            HashSet<string> remainingSpotSymbolsExchange = spotSWInstruments.Select(x => x.SymbolExchange).ToHashSet();

            var spotQuoteCurrencies = spotSWInstruments.Select(x => x.QuoteCurrency).Distinct().ToList();

            List<CurrencyConverterPriceDTO> ccps = new List<CurrencyConverterPriceDTO>();

            foreach (var quoteCurrency in spotQuoteCurrencies)
            {
                var bookSummaries = await this.DeribitMarketDataProvider.GetBookSummaryByCurrency(quoteCurrency, "spot");

                foreach (var bookSummary in bookSummaries)
                {
                    // HashSet.Remove returns true only the first time a name is seen. It therefore
                    // filters out summaries for unlisted instruments and ignores any repeat across
                    // requests.
                    if (remainingSpotSymbolsExchange.Remove(bookSummary.InstrumentName))
                    {
                        var ccp = await TryParseCurrencyConverterPrice(bookSummary);

                        if (ccp is not null)
                        {
                            // Instruments whose parse returned null are simply left out of the
                            // list.
                            ccps.Add(ccp.GetDTO());
                        }
                    }
                }
            }

            return ccps;
        }

        /// <summary>
        /// Returns a one-off REST price. A listed Deribit instrument is priced from its ticker, and
        /// an index-based instrument from the index price. Anything else, including an unknown
        /// SymbolSW, yields null.
        /// </summary>
        public override async Task<CurrencyConverterPriceDTO?> GetCurrencyConverterPrice(string symbolSW)
        {
            if (!this.TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument))
            {
                await Logger.LogWarningMessageOnce($"Could not look up swInstrument from SymbolSW {symbolSW} on Exchange {this.ExchangeName.ToString()}. " +
                                                   $"CurrencyConverterPrices might not be available for this instrument.");
                return null;
            }

            // Provider instruments are checked first; index names are never provider instruments,
            // so they fall to the second branch.
            if (DeribitMarketDataProvider.Instruments.ContainsKey(swInstrument.SymbolExchange))
            {
                Deribit_Ticker_Interval tickerInterval = await DeribitMarketDataProvider.GetTicker(swInstrument.SymbolExchange);

                var ccp = await TryParseCurrencyConverterPrice(tickerInterval);

                if (ccp is not null)
                {
                    return ccp.GetDTO();
                }
            }
            else if (DeribitMarketDataProvider.Indices.Contains(swInstrument.SymbolExchange))
            {
                var indexPrice = await DeribitMarketDataProvider.GetIndexPrice(swInstrument.SymbolExchange);

                var ccp = await TryParseCurrencyConverterPrice(indexPrice);

                if (ccp is not null)
                {
                    return ccp.GetDTO();
                }
            }

            return null;
        }

        /// <summary>
        /// All three overloads share one cache keyed by SymbolSW and return the cached object after
        /// updating it. The same instance can therefore be reached from REST calls and from socket
        /// handlers.
        /// </summary>
        private async Task<CurrencyConverterPrice?> TryParseCurrencyConverterPrice(Deribit_Ticker_Interval ticker)
        {
            CurrencyConverterPrice? ccp = null;

            var ues = new UniqueExchangeSymbol(ticker.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);
            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await this.Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}. " +
                                                        $"CurrencyConverterPrices might not be available for this instrument.");

                return ccp;
            }

            if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out ccp))
            {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = this.Id;
                ccp.BaseCurrency = swInstrument.BaseCurrency;
                ccp.QuoteCurrency = swInstrument.QuoteCurrency;
                ccp.SymbolSW = swInstrument.SymbolSW;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
            }

            // Without a last price the cached value is left as it was, so the object returned may
            // hold an older price.
            if (ticker.LastPrice.HasValue)
            {
                ccp.LastPrice = ticker.LastPrice.Value;
            }

            return ccp;
        }

        /// <summary>
        /// Same flow as the ticker overload, with the last price taken from the book summary.
        /// </summary>
        private async Task<CurrencyConverterPrice?> TryParseCurrencyConverterPrice(Deribit_Book_Summary bookSummary)
        {
            CurrencyConverterPrice? ccp = null;

            var ues = new UniqueExchangeSymbol(bookSummary.InstrumentName, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);
            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await this.Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}. " +
                                                        $"CurrencyConverterPrices might not be available for this instrument.");

                return ccp;
            }

            if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out ccp))
            {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = this.Id;
                ccp.BaseCurrency = swInstrument.BaseCurrency;
                ccp.QuoteCurrency = swInstrument.QuoteCurrency;
                ccp.SymbolSW = swInstrument.SymbolSW;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
            }

            // A missing Last keeps the earlier cached price.
            if (bookSummary.Last.HasValue)
            {
                ccp.LastPrice = bookSummary.Last.Value;
            }

            return ccp;
        }

        /// <summary>
        /// Index_Name resolves to the index-based instrument whose SymbolExchange is the raw index
        /// name created in UpdateSWInstruments.
        /// </summary>
        private async Task<CurrencyConverterPrice?> TryParseCurrencyConverterPrice(Deribit_Socket_Index_Price dip)
        {
            CurrencyConverterPrice? ccp = null;

            var ues = new UniqueExchangeSymbol(dip.Index_Name, MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot);
            if (!this.GetSWInstrumentFromUniqueExchangeSymbolInternal(ues, out SWInstrument? swInstrument))
            {
                await this.Logger.LogWarningMessageOnce($"Could not retrieve swInstrument from UniqueExchangeSymbol {ues} on Exchange {this.ExchangeName.ToString()}. " +
                                                        $"CurrencyConverterPrices might not be available for this instrument.");

                return ccp;
            }

            if (!_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out ccp))
            {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = this.Id;
                ccp.BaseCurrency = swInstrument.BaseCurrency;
                ccp.QuoteCurrency = swInstrument.QuoteCurrency;
                ccp.SymbolSW = swInstrument.SymbolSW;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
            }

            // Unlike the other overloads, the price is set unconditionally.
            ccp.LastPrice = dip.Price;

            return ccp;
        }

        /// <summary>
        /// Fetches the ticker over REST and passes it through the socket handler, so BBO caching
        /// and notification behave the same as for live messages.
        /// </summary>
        protected async override Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            var tickerInterval = await this.DeribitMarketDataProvider.GetTicker(swInstrument.SymbolExchange);
            await this.HandleTickerMessageForSWBBOs(tickerInterval);
        }

        /// <summary>
        /// Public REST data counts as stable only when a version request succeeds with a non-empty
        /// version. A null or empty version, or any exception, marks it unstable.
        /// </summary>
        protected async override Task QueryBobStabilityAndUpdateBobInfo()
        {
            try
            {
                var gav = await this.DeribitMarketDataProvider.SuccessfullyReceivedApiVersion();
                if (string.IsNullOrEmpty(gav.Version))
                {
                    this._bobInfo.PublicRestDataIsStable = false;
                    return;
                }
                this._bobInfo.PublicRestDataIsStable = true;
            }
            catch(Exception)
            {
                this._bobInfo.PublicRestDataIsStable = false;
            }
        }

        /// <summary>
        /// Only perpetuals with a non-zero funding interval are accepted; any other case throws.
        /// Each history record becomes a DTO that uses the eight-hour interest as the rate, and the
        /// result is sorted newest first.
        /// </summary>
        public override async Task<List<SWHistoricalFundingRateDTO>> GetHistoricalFundingRates(string symbolSW, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            if (!TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument))
            {
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName.ToString()}");
            }

            if (swInstrument.InstrumentKind != InstrumentKind.Perpetual)
            {
                throw new Exception($"Cannot request funding history for a symbol of type {swInstrument.InstrumentKind}.");
            }

            if (!swInstrument.FundingIntervalInMinutes.HasValue || swInstrument.FundingIntervalInMinutes.Value == 0M)
            {
                throw new Exception($"The FundingIntervalInMinutes for a perp is not set correctly for {swInstrument.SymbolSW} on {this.ExchangeName} bob. Devs investigate.");
            }

            var fundingRateHistory = await this.DeribitMarketDataProvider.GetFundingRateHistory(swInstrument.SymbolExchange, startDateTimeUtc, endDateTimeUtc);

            var swHistoricalFundingRateDTOs = new List<SWHistoricalFundingRateDTO>();

            foreach (var fundingRateRecord in fundingRateHistory)
            {
                swHistoricalFundingRateDTOs.Add(CreateHistoricalFundingRateDTO(
                                                              swInstrument,
                                                              fundingRateRecord.Interest_8h,
                                                              TimeUtils.DateTimeFromMilliseconds(fundingRateRecord.Timestamp)));
            }

            // Sorting here does not rely on the order the provider returns.
            return swHistoricalFundingRateDTOs.OrderByDescending(x => x.TimestampUTC).ToList();
        }

        /// <summary>
        /// Routed instruments are served by the Coinbase bob. Otherwise the interval must appear in
        /// the map, or NotImplementedException is thrown, and each returned candle is converted
        /// with UpdateMarketCandle.
        /// </summary>
        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            if (!TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument))
            {
                throw new Exception($"Could not retrieve SWInstrument from symbolSW {symbolSW} on Exchange {ExchangeName.ToString()}");
            }

            if(IsCoinbaseRouted(swInstrument.SymbolExchange))
            {
                return await this.GetCoinbaseRoutedMarketCandleHistory(swInstrument, interval, startDateTimeUtc, endDateTimeUtc);
            }

            var exists = this._swIntervalToExchangeIntervalMapping.TryGetValue(interval, out string? exchangeInterval);

            if (!exists)
            {
                throw new NotImplementedException($"Deribit does not support the interval {interval.ToString()}");
            }

            var marketCandles = await this.DeribitMarketDataProvider.GetChartDataHistory(swInstrument.SymbolExchange, exchangeInterval!, startDateTimeUtc, endDateTimeUtc);

            // One timestamp is taken for the whole batch, so every candle in it is judged final
            // against the same moment.
            var utcNow = (MITEVEX.Engine.Time.SWDateTime.UTCNow);
            List<MarketCandleDTO> marketCandlesDto = new List<MarketCandleDTO>(marketCandles.Count);
            foreach (var marketCandle in marketCandles)
            {
                // A fresh DTO per candle; UpdateMarketCandle fills it through the IMarketCandle
                // interface, the same path used for live candles.
                var mcDTO = CreateMarketCandleDto(swInstrument, interval);
                this.UpdateMarketCandle(marketCandle, mcDTO, utcNow);
                marketCandlesDto.Add(mcDTO);
            }
            return marketCandlesDto;
        }

        /// <summary>
        /// Off the Main site it returns an empty list after a warning. On Main it copies each
        /// Coinbase candle with Deribit bob id, exchange, site and exchange symbol, and keeps the
        /// candle values as they are.
        /// </summary>
        private async Task<List<MarketCandleDTO>> GetCoinbaseRoutedMarketCandleHistory(
                SWInstrument swInstrument,
                Interval interval,
                DateTime startDateTimeUtc,
                DateTime endDateTimeUtc)
        {
            if(this.ExchangeSite is not WebService.Models.ExchangeSite.Main)
            {
                await this.Logger.LogWarningMessageOnce($"No candle history is available for Coinbase-routed instrument {swInstrument.SymbolExchange} on Deribit {this.ExchangeSite} because Coinbase has no test site to source it from.");
                return new List<MarketCandleDTO>();
            }

            var coinbaseCandles = await this._coinbaseBobForRoutedSpotTrades!.GetMarketCandleHistory(
                    swInstrument.SymbolSW,
                    interval,
                    startDateTimeUtc,
                    endDateTimeUtc);

            var deribitCandles = new List<MarketCandleDTO>(coinbaseCandles.Count);
            foreach(var coinbaseCandle in coinbaseCandles)
            {
                deribitCandles.Add(coinbaseCandle with
                {
                    BobId = this.Id,
                    ExchangeName = WebService.Models.ExchangeName.Deribit,
                    ExchangeSite = this.ExchangeSite,
                    SymbolExchange = swInstrument.SymbolExchange
                });
            }

            return deribitCandles;
        }

        /// <summary>
        /// On Main, routed instruments report Coinbase's intervals. Every other case, including
        /// routed instruments off Main, reports the ten Deribit intervals from the map.
        /// </summary>
        public override List<Interval> GetSupportedCandleIntervals(ISWInstrument? instrument = null)
        {
            if(instrument is not null &&
                this.ExchangeSite is WebService.Models.ExchangeSite.Main &&
                IsCoinbaseRouted(instrument.SymbolExchange))
            {
                return this._coinbaseBobForRoutedSpotTrades!.GetSupportedCandleIntervals(instrument);
            }

            return this._swIntervalToExchangeIntervalMapping.Keys.ToList();
        }

        /// <summary>
        /// Uses the same routing test as GetSupportedCandleIntervals, so the interval offered and
        /// the socket code used come from the same bob.
        /// </summary>
        internal override bool TryGetExchangeSpecificCandleIntervalForSocketSubscription(Interval interval, SWInstrument? instrument, [NotNullWhen(true)] out string? exchangeSpecificInterval)
        {
            if(instrument is not null &&
                this.ExchangeSite is WebService.Models.ExchangeSite.Main &&
                IsCoinbaseRouted(instrument.SymbolExchange))
            {
                return this._coinbaseBobForRoutedSpotTrades!.TryGetExchangeSpecificCandleIntervalForSocketSubscription(
                        interval,
                        instrument,
                        out exchangeSpecificInterval);
            }

            // Returns false with a null code when Deribit has no mapping for the interval.
            return this._swIntervalToExchangeIntervalMapping.TryGetValue(interval, out exchangeSpecificInterval);
        }

        protected override void PopulateCandleIntervalMappings()
        {
            // The numeric codes are minutes ("60" is one hour, "720" is twelve hours) and "D" is
            // one day. Dictionary.Add throws on a repeated key, so a second call to this method
            // would throw.
            this._exchangeIntervalToSWIntervalMapping.Add("1", Interval.OneMin);
            this._exchangeIntervalToSWIntervalMapping.Add("3", Interval.ThreeMins);
            this._exchangeIntervalToSWIntervalMapping.Add("5", Interval.FiveMins);
            this._exchangeIntervalToSWIntervalMapping.Add("10", Interval.TenMins);
            this._exchangeIntervalToSWIntervalMapping.Add("15", Interval.FifteenMins);
            this._exchangeIntervalToSWIntervalMapping.Add("30", Interval.ThirtyMins);
            this._exchangeIntervalToSWIntervalMapping.Add("60", Interval.OneHour);
            this._exchangeIntervalToSWIntervalMapping.Add("120", Interval.TwoHours);
            this._exchangeIntervalToSWIntervalMapping.Add("720", Interval.TwelveHours);
            this._exchangeIntervalToSWIntervalMapping.Add("D", Interval.OneDay);

            // The reverse map is built from the forward one, so every engine interval may appear
            // only once on the left; a repeat would also make Add throw here.
            foreach(var mapping in this._exchangeIntervalToSWIntervalMapping)
            {
                this._swIntervalToExchangeIntervalMapping.Add(mapping.Value, mapping.Key);
            }
        }

        /// <summary>
        /// Tick is the candle start in epoch milliseconds. Final is recomputed from utcNow on every
        /// update, so a candle can become final on a later message without a change in its prices.
        /// </summary>
        private void UpdateMarketCandle(Deribit_Chart_Trade chartTrade, IMarketCandle marketCandle, DateTime utcNow)
        {
            marketCandle.StartDateTimeUTC = TimeUtils.DateTimeFromMilliseconds(chartTrade.Tick);
            marketCandle.Open = chartTrade.Open;
            marketCandle.High = chartTrade.High;
            marketCandle.Low = chartTrade.Low;
            marketCandle.Close = chartTrade.Close;
            marketCandle.Volume = chartTrade.Volume;
            marketCandle.Final = marketCandle.CandleIsFinal(utcNow);
        }

        /// <summary>
        /// Any text that cannot be parsed throws FormatException. Nothing in
        /// HandleFullOrderBookUpdate catches it, so the exception ends that message's processing.
        /// </summary>
        private decimal GetDecimalFromString(string input)
        {
            // NumberStyles.Float accepts a sign, a decimal point, an exponent such as "1e-05" and
            // surrounding whitespace, but no thousands separators. The invariant culture's number
            // format applies.
            decimal result = decimal.Parse(input, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// Given to each order book at creation as its refresh callback. It asks the provider to
        /// reload the book for the symbol's exchange name, and the reloaded book arrives through
        /// the normal full-book handler.
        /// </summary>
        private async Task RefreshFullOrderBook(UniqueExchangeSymbol ues)
        {
            await this.DeribitMarketDataProvider.RefreshFullOrderBook(ues.SymbolExchange);
            return;
        }
    }
}
