using MITEVEX.Engine.Exchanges.CoinGecko;
using MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Query;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.CustomBalance
{
    /// <summary>
    /// Prices the holdings users enter, on CoinGecko's data: any listed coin (by its upper-case
    /// id or symbol) in any of CoinGecko's vs currencies. A price's SymbolSW is the two codes
    /// joined, e.g. "ETHUSD".
    /// </summary>
    public class CustomBalanceBob : CoinGeckoBob
    {
        private readonly SWConcDictionary<string, (string CoinId, string VsCurrency, string BaseCurrency, string QuoteCurrency)> _customPairs = new();

        public CustomBalanceBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        private CoinGeckoMarketDataProvider CoinGeckoMarketDataProvider => (CoinGeckoMarketDataProvider)MarketDataProvider;

        /// <summary>
        /// The coins a holding may be in: upper-case coin id or symbol, to CoinGecko's coin id. Ids
        /// come first, then the symbols of the coins with the largest market caps, then the rest,
        /// so a symbol that several coins share names the largest.
        /// </summary>
        public SWConcDictionary<string, string> FromCoins { get; } = new();

        /// <summary>
        /// The currencies a holding may be valued in: upper-case code to CoinGecko's vs currency.
        /// </summary>
        public SWConcDictionary<string, string> ToCurrencies { get; } = new();

        public override async Task Init()
        {
            await base.Init();
            await UpdateCoins();
            foreach (var coin in CoinGeckoMarketDataProvider.Coins.Values)
            {
                FromCoins.TryAdd(coin.Id.ToUpperInvariant(), coin.Id);
            }
            var (largest, _) = await CoinGeckoMarketDataProvider.GetMarketCoins(1, 250, null);
            foreach (var coin in largest.Concat(CoinGeckoMarketDataProvider.Coins.Values).Where(c => !string.IsNullOrEmpty(c.Symbol)))
            {
                FromCoins.TryAdd(coin.Symbol.ToUpperInvariant(), coin.Id);
            }
            foreach (var vsCurrency in CoinGeckoMarketDataProvider.VsCurrencies)
            {
                ToCurrencies.TryAdd(vsCurrency.ToUpperInvariant(), vsCurrency);
            }
        }

        /// <summary>
        /// Follows the coin's price in the currency (in BTC when the currency isn't one CoinGecko
        /// prices in).
        /// </summary>
        public async Task SubscribeToCustomBalancePrice(string fromCurrency, string toCurrency)
        {
            if (!FromCoins.TryGetValue(fromCurrency, out var coinId))
            {
                throw new Exception($"{fromCurrency} is not a coin CoinGecko lists.");
            }
            if (!ToCurrencies.TryGetValue(toCurrency, out var vsCurrency))
            {
                (toCurrency, vsCurrency) = ("BTC", "btc");
            }
            _customPairs.TryAdd(fromCurrency + toCurrency, (coinId, vsCurrency, fromCurrency, toCurrency));
            await CoinGeckoMarketDataProvider.SubscribeToSimplePrices(coinId, vsCurrency, OnCustomBalancePrices);
        }

        private async Task OnCustomBalancePrices(List<CoinGecko_SimplePrice> simplePrices)
        {
            foreach (var simplePrice in simplePrices)
            {
                foreach (var pair in _customPairs.Where(p => p.Value.CoinId == simplePrice.CoinId && p.Value.VsCurrency == simplePrice.QuoteCurrencySymbol))
                {
                    var ccp = SetCustomBalancePrice(pair.Key, pair.Value.BaseCurrency, pair.Value.QuoteCurrency, simplePrice.Price);
                    if (_currencyConverterSubscribers.TryGetValue(pair.Key, out var subscribers))
                    {
                        await NotifyChangedWithoutBuffers(subscribers, ccp);
                    }
                }
            }
        }

        private CurrencyConverterPrice SetCustomBalancePrice(string symbolSW, string baseCurrency, string quoteCurrency, decimal price)
        {
            var ccp = _currencyConverterPrices.GetOrAdd(symbolSW, _ => new CurrencyConverterPrice { BobId = Id, BaseCurrency = baseCurrency, QuoteCurrency = quoteCurrency, SymbolSW = symbolSW });
            ccp.LastPrice = price;
            return ccp;
        }

        /// <summary>
        /// A holding's price is asked of CoinGecko now; other symbols are the BTC/fiat instruments.
        /// </summary>
        public override async Task<CurrencyConverterPriceDTO> GetCurrencyConverterPrice(string symbolSW)
        {
            if (!_customPairs.TryGetValue(symbolSW, out var pair))
            {
                return await base.GetCurrencyConverterPrice(symbolSW);
            }
            var simplePrice = await CoinGeckoMarketDataProvider.GetSimplePrice(pair.CoinId, pair.VsCurrency);
            return SetCustomBalancePrice(symbolSW, pair.BaseCurrency, pair.QuoteCurrency, simplePrice.Price).GetDTO();
        }
    }
}
