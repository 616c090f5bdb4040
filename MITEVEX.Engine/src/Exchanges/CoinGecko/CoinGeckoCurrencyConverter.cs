/*
 * Builds the currency conversion graph for a CoinGecko Bob. After checking currencies, Init adds
 * one exchange rate node per base/quote pair for every instrument of unknown exchange kind, which
 * is the kind CoinGeckoBob gives to all its instruments. It then replaces the node set and marks
 * the converter as initialised.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;

namespace MITEVEX.Engine.Exchanges.CoinGecko
{
    public class CoinGeckoCurrencyConverter : ExchangeCurrencyConverter
    {
        public CoinGeckoCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }

        public override async Task Init()
        {
            CurrencyConverterState = CurrencyConverterState.Initialising;
            await CheckSWCurrencies();

            var instruments = Bob.GetSWInstrumentsInternal().Where(i => i.ExchangeInstrumentKind == WebService.Models.ExchangeInstrumentKind.Unknown).ToList();

            var newExchangeRateNodes = new SWConcDictionary<string, ExchangeRateNode>();
            foreach (var instrument in instruments)
            {
                var key = GetKey(instrument.BaseCurrency, instrument.QuoteCurrency);
                // Pairs that produce the same key are added only once, with the first instrument
                // winning.
                newExchangeRateNodes.TryAdd(key, new ExchangeRateNode(instrument.BaseCurrency, instrument.QuoteCurrency, false));
            }

            // Replacing the whole set drops nodes for pairs that are no longer listed.
            _exchangeRateNodes.UpdateToOnly(newExchangeRateNodes);

            CurrencyConverterState = CurrencyConverterState.Initialised;
        }
    }
}
