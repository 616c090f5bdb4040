/*
 * Adapts a CoinGecko market data provider to the engine's Bob base class. It offers coin lists,
 * fiat currencies, paged market data, coin search, and BTC conversion prices for each quote
 * currency the provider lists. Each vs currency yields an SWCurrency and a BTC-based SWInstrument
 * whose exchange symbol is the base symbol followed by the quote symbol. Price updates are matched
 * back to instruments by rebuilding that same symbol, whether they arrive through the subscription
 * callback or an on-demand request. TryParseCurrencyConversionPrice keeps one cached
 * CurrencyConverterPrice per SymbolSW and overwrites its last price on each update.
 */
using MITEVEX.Engine.EngineModels.Public;
using MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Query;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.CoinGecko
{
    public class CoinGeckoBob : Bob, ICoinGeckoBob
    {
        /// <summary>
        /// Typed view of the base class's provider; the cast throws InvalidCastException if this
        /// Bob was built with any other provider type.
        /// </summary>
        private CoinGeckoMarketDataProvider CoinGeckoMarketDataProvider => (CoinGeckoMarketDataProvider)MarketDataProvider;

        public CoinGeckoBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        #region ICoinGeckoBob
        /// <summary>
        /// True once the provider's coin cache holds at least one entry; SearchMarketCoins uses it
        /// to decide whether to load the cache first.
        /// </summary>
        public bool HasCoinsPopulated => CoinGeckoMarketDataProvider.Coins.IsEmpty == false;

        public Task UpdateCoins()
        {
            return CoinGeckoMarketDataProvider.UpdateCoins();
        }

        public List<CoinGeckoCoin> GetCoins()
        {
            return CoinGeckoMarketDataProvider.Coins.Values.Select(x => new CoinGeckoCoin
            {
                Id = x.Id,
                Name = x.Name,
                Symbol = x.Symbol
            }).ToList();
        }

        /// <summary>
        /// Fiat currencies come back as key/value pairs: the key becomes both Id and the
        /// upper-cased Symbol, and the value becomes Name, so "usd" gives Id "usd" and Symbol
        /// "USD".
        /// </summary>
        public async Task<List<CoinGeckoCoin>> GetFiatCurrencies()
        {
            var currencies = await CoinGeckoMarketDataProvider.GetFiatCurrencies();
            return currencies.Select(x => new CoinGeckoCoin
            {
                Id = x.Key,
                Name = x.Value,
                Symbol = x.Key.ToUpperInvariant()
            }).ToList();
        }

        /// <summary>
        /// Passing null as the id filter requests an unfiltered page; the provider's total count is
        /// passed through next to the mapped coins.
        /// </summary>
        public async Task<CoinGeckoMarketCoinPage> GetMarketCoins(int page, int perPage)
        {
            var (coins, total) = await CoinGeckoMarketDataProvider.GetMarketCoins(page, perPage, null);
            return new CoinGeckoMarketCoinPage
            {
                Coins = coins.Select(ToMarketCoin).ToList(),
                Total = total
            };
        }

        /// <summary>
        /// Merges the API's search hits with a case-insensitive substring match on the local coin
        /// cache, then fetches market data for the surviving ids. The results keep the order of the
        /// merged list.
        /// </summary>
        public async Task<List<CoinGeckoMarketCoin>> SearchMarketCoins(string query, int maximumResults)
        {
            // The local half of the search needs the coin cache, so it is loaded on first use.
            if (HasCoinsPopulated == false)
            {
                await UpdateCoins();
            }

            var apiResults = await CoinGeckoMarketDataProvider.SearchCoins(query);
            var localResults = CoinGeckoMarketDataProvider.Coins.Values
                .Where(x => ContainsSearchText(x.Id, query) || ContainsSearchText(x.Symbol, query) || ContainsSearchText(x.Name, query))
                .Select(x => new CoinGecko_SearchCoin
                {
                    Id = x.Id,
                    Symbol = x.Symbol,
                    Name = x.Name
                });

            // Concat puts API results before local ones, so GroupBy plus First keeps the API entry
            // when both sources return the same Id.
            var searchCoins = apiResults.Concat(localResults)
                .Where(x => string.IsNullOrWhiteSpace(x.Id) == false)
                .GroupBy(x => x.Id)
                .Select(x => x.First())
                .ToList();

            var ids = searchCoins
                .Select(x => x.Id)
                .Where(x => string.IsNullOrWhiteSpace(x) == false)
                .Distinct()
                .Take(Math.Clamp(maximumResults, 1, 250))
                .ToList();

            if (ids.Count == 0)
            {
                return new List<CoinGeckoMarketCoin>();
            }

            // Asking for page 1 with a page size equal to the id count should return every
            // requested coin in one call. ToDictionary needs each returned Id to be unique.
            var (marketCoins, _) = await CoinGeckoMarketDataProvider.GetMarketCoins(1, ids.Count, ids);
            var marketCoinsById = marketCoins.ToDictionary(x => x.Id);
            var searchCoinsById = searchCoins
                .Where(x => string.IsNullOrWhiteSpace(x.Id) == false)
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.First());

            return ids.Select(id =>
            {
                // Coins the market call did not return fall back to the search entry, which has no
                // market cap, volume or price change.
                if (marketCoinsById.TryGetValue(id, out var marketCoin))
                {
                    return ToMarketCoin(marketCoin);
                }

                // This lookup cannot miss, because every id in the list was taken from
                // searchCoins.
                var searchCoin = searchCoinsById[id];
                return new CoinGeckoMarketCoin
                {
                    Id = searchCoin.Id,
                    Name = searchCoin.Name,
                    Symbol = searchCoin.Symbol?.ToUpperInvariant(),
                    MarketCapRank = searchCoin.MarketCapRank
                };
            }).ToList();
        }

        private static CoinGeckoMarketCoin ToMarketCoin(CoinGecko_MarketCoin coin)
        {
            return new CoinGeckoMarketCoin
            {
                Id = coin.Id,
                Name = coin.Name,
                Symbol = coin.Symbol?.ToUpperInvariant(),
                MarketCapRank = coin.MarketCapRank,
                MarketCap = coin.MarketCap,
                TotalVolume = coin.TotalVolume,
                PriceChangePercentage24H = coin.PriceChangePercentage24H / 100
            };
        }

        private static bool ContainsSearchText(string value, string query)
        {
            // A null value counts as no match instead of throwing.
            return value?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
        }
        #endregion ICoinGeckoBob

        /// <summary>
        /// Builds a fresh currency set from the provider's vs currencies, keyed by the upper-cased
        /// code, and replaces the current set with it.
        /// </summary>
        protected override async Task UpdateSWCurrencies()
        {
            var newCurrencies = new SWConcDictionary<string, SWCurrency>();
            var vsCurrencies = CoinGeckoMarketDataProvider.VsCurrencies;
            foreach (var currencyExchange in vsCurrencies)
            {
                var swCurrency = new SWCurrency();
                swCurrency.BobId = this.Id;
                swCurrency.CurrencyExchange = currencyExchange;
                swCurrency.CurrencySW = currencyExchange.ToUpper();

                // Codes that differ only in case collide after upper-casing. The first one is kept
                // and the clash is logged once.
                if (newCurrencies.TryAdd(swCurrency.CurrencySW, swCurrency) == false)
                {
                    await Logger.LogWarningMessageOnce("CoinGeckoBob encountered duplicate symbol for currency " + swCurrency);
                }
            }

            await UpdateSWCurrenciesToOnlyAndNotify(newCurrencies);
        }

        /// <summary>
        /// Creates one BTC-quoted instrument per vs currency and replaces the current instrument
        /// set with the new one.
        /// </summary>
        protected override async Task UpdateSWInstruments()
        {
            var newSWInstruments = new SWConcDictionary<string, SWInstrument>();
            var vsCurrencies = CoinGeckoMarketDataProvider.VsCurrencies;
            foreach (var currencyExchange in vsCurrencies)
            {
                var swInstrument = new SWInstrument();
                swInstrument.BobId = this.Id;
                swInstrument.ExchangeName = WebService.Models.ExchangeName.CoinGecko;
                swInstrument.ExchangeSite = ExchangeSite.None;
                // The lower-case "btc" prefix plus the exchange code, for example "btcusd", is the
                // symbol that TryParseCurrencyConversionPrice rebuilds from a price's base and
                // quote symbols to find this instrument.
                swInstrument.SymbolExchange = "btc" + currencyExchange;
                swInstrument.ExchangeInstrumentKind = ExchangeInstrumentKind.Unknown;
                swInstrument.InstrumentKind = InstrumentKind.Fiat;
                swInstrument.BaseCurrency = "BTC";
                swInstrument.QuoteCurrency = currencyExchange.ToUpper();
                SetSymbolSW(swInstrument);

                // SymbolSW is set by SetSymbolSW just above; if two instruments share a SymbolSW,
                // the later one is dropped without logging.
                newSWInstruments.TryAdd(swInstrument.SymbolSW, swInstrument);
            }

            await UpdateSWInstrumentsToOnlyAndNotify(newSWInstruments);
        }

        protected override async Task SubscribeToCurrencyConverterPriceInternal(SWSubscribeType subscribeType, SWInstrument swInstrument)
        {
            // Unsubscribing needs no provider call here and returns at once.
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                return;
            }

            var exchangeSymbolBase = "";
            // Only a BTC base can be mapped to a CoinGecko coin id. Any other base is logged once
            // and skipped.
            if (swInstrument.BaseCurrency.ToUpper() == "BTC")
            {
                exchangeSymbolBase = "bitcoin";
            }
            else
            {
                await Logger.LogWarningMessageOnce("Unhandled BaseCurrency in CoinGeckoBob SubscribeToCurrencyConverterPrice: " + swInstrument.BaseCurrency);
                return;
            }

            if (TryGetSWCurrency(swInstrument.QuoteCurrency, out var swCurrency) == false)
            {
                await Logger.LogWarningMessageOnce("Could not retrieve SWCurrency from currencySW " + swInstrument.QuoteCurrency + " on Exchange " + this.ExchangeName.ToString() + ". Could not subscribe to its CurrencyConverterPrice.");
                return;
            }

            // The quote sent is the exchange-side code stored on the SWCurrency, not the
            // upper-cased MITEVEX code.
            await CoinGeckoMarketDataProvider.SubscribeToSimplePrices(exchangeSymbolBase, swCurrency.CurrencyExchange, OnCurrencyConverterPrice);
        }

        /// <summary>
        /// Callback passed to SubscribeToSimplePrices. It handles a batch of prices, skips entries
        /// that match no known instrument, and notifies only symbols that have subscribers.
        /// </summary>
        private async Task OnCurrencyConverterPrice(List<CoinGecko_SimplePrice> simplePrices)
        {
            foreach (var simplePrice in simplePrices)
            {
                var currencyConverterPrice = await TryParseCurrencyConversionPrice(simplePrice);
                if (currencyConverterPrice == null)
                {
                    continue;
                }

                if (_currencyConverterSubscribers.TryGetValue(currencyConverterPrice.SymbolSW, out var subscribers))
                {
                    await NotifyChangedWithoutBuffers(subscribers, currencyConverterPrice);
                }
            }            
        }

        public override Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping()
        {
            // Returns a completed task whose result is null, so no prices are offered for volume
            // mapping.
            return Task.FromResult<List<CurrencyConverterPriceDTO>>(null);
        }

        /// <summary>
        /// Makes a one-off REST lookup of bitcoin against the instrument's lower-cased quote
        /// currency. The result is parsed through the same cache the subscription path uses, and
        /// null is returned if the instrument is unknown or cannot be matched.
        /// </summary>
        public override async Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
        {
            if (TryGetSWInstrumentInternal(symbolSW, out var swInstrument) == false)
            {
                await Logger.LogWarningMessageOnce("Could not look up swInstrument from SymbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString() + ". CurrencyConverterPrices might not be available for this instrument.");
                return null;
            }

            var simplePrice = await CoinGeckoMarketDataProvider.GetSimplePrice("bitcoin", swInstrument.QuoteCurrency.ToLower());
            var currencyConverterPrice = await TryParseCurrencyConversionPrice(simplePrice);
            if (currencyConverterPrice == null)
            {
                return null;
            }

            return currencyConverterPrice.GetDTO();
        }

        /// <summary>
        /// Returns the single cached CurrencyConverterPrice for the matched instrument, creating it
        /// on first sight. Callers therefore share and mutate one object per SymbolSW, and null
        /// comes back when no instrument matches the price's symbols.
        /// </summary>
        private async Task<CurrencyConverterPrice> TryParseCurrencyConversionPrice(CoinGecko_SimplePrice simplePrice)
        {
            CurrencyConverterPrice ccp = null;

            var uniqueExchangeSymbol = new UniqueExchangeSymbol(simplePrice.BaseCurrencySymbol + simplePrice.QuoteCurrencySymbol, ExchangeInstrumentKind.Unknown);
            if (GetSWInstrumentFromUniqueExchangeSymbolInternal(uniqueExchangeSymbol, out var swInstrument) == false)
            {
                await Logger.LogWarningMessageOnce("Could not retrieve swInstrument from UniqueExchangeSymbol " + uniqueExchangeSymbol + " on Exchange " + ExchangeName.ToString() + ". CurrencyConverterPrices might not be available for this instrument.");
                return ccp;
            }

            if (_currencyConverterPrices.TryGetValue(swInstrument.SymbolSW, out ccp) == false)
            {
                ccp = new CurrencyConverterPrice();
                ccp.BobId = Id;
                ccp.BaseCurrency = swInstrument.BaseCurrency;
                ccp.QuoteCurrency = swInstrument.QuoteCurrency;
                ccp.SymbolSW = swInstrument.SymbolSW;
                _currencyConverterPrices.TryAdd(swInstrument.SymbolSW, ccp);
            }

            // Only the last price changes on later updates; the identity fields stay as they were
            // set at creation.
            ccp.LastPrice = simplePrice.Price;
            return ccp;
        }

        protected override Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument)
        {
            return Task.CompletedTask;
        }

        public override async Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTime, DateTime endDateTime)
        {
            if (TryGetSWInstrumentInternal(symbolSW, out var swInstrument) == false)
            {
                throw new Exception("Could not retrieve SWInstrument from symbolSW " + symbolSW + " on Exchange " + ExchangeName.ToString());
            }

            // The comparison is case-sensitive; instruments created in UpdateSWInstruments always
            // carry "BTC".
            if (swInstrument.BaseCurrency != "BTC")
            {
                throw new Exception("Only BTC is supported as base currency for market candle history on CoinGecko at this time.");
            }

            // The first mapping whose engine interval matches is used. If none matches, the
            // interval is reported as unsupported.
            var candleMapping = CoinGeckoMarketDataProvider.CandleMapping.Values.Where(x => x.SWInterval == interval).FirstOrDefault();
            if (candleMapping == null)
            {
                throw new NotImplementedException("CoinGecko does not support the interval " + interval.ToString());
            }

            var marketCandles = await CoinGeckoMarketDataProvider.GetMarketCandles("bitcoin", swInstrument.QuoteCurrency, startDateTime, endDateTime, candleMapping.CoinGeckoInterval);
            // The provider's candles are stamped with the engine symbol and interval before they
            // are returned.
            marketCandles.ForEach(x =>
            {
                x.SymbolSW = swInstrument.SymbolSW;
                x.Interval = interval;
            });

            return marketCandles;
        }

        protected override Task QueryBobStabilityAndUpdateBobInfo()
        {
            // nothing required for CoinGecko at present
            return Task.CompletedTask;
        }
    }
}
