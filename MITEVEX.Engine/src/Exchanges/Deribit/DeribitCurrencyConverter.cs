using System;
using System.Collections.Generic;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Utilities;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.Deribit
{ 
    /// <summary>
    /// Rate converter for this exchange. Its nodes come only from the exchange's spot instruments,
    /// and their 24h volumes come from the shared converter prices.
    /// </summary>
    public class DeribitCurrencyConverter : ExchangeCurrencyConverter
    {
        public DeribitCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {

        }

        public override async Task Init()
        {
            // The state moves to Initialised only at the end, so if any step below throws, the
            // converter stays in Initialising.
            CurrencyConverterState = CurrencyConverterState.Initialising;
            await CheckSWCurrencies();
            await CheckSWInstruments();

            var swInstruments = Bob.GetSWInstrumentsInternal().Where(i => i.InstrumentKind == InstrumentKind.Spot).ToList();

            var conversionRatesPair = new SWConcDictionary<string, ExchangeRateNode>();

            foreach (var swInstrument in swInstruments)
            {
                var key = GetKey(swInstrument.BaseCurrency, swInstrument.QuoteCurrency);
                // TryAdd keeps the first node for a base/quote pair, so a duplicate spot
                // instrument does not replace it.
                conversionRatesPair.TryAdd(key, new ExchangeRateNode(swInstrument.BaseCurrency, swInstrument.QuoteCurrency, false));
            }

            //Check the key pairs we have.
            _exchangeRateNodes.UpdateToOnly(conversionRatesPair);

            //Need perpetual ticker Data for volume mapping if its not provided via another exchange min volume mapping
            var allExchangeCurrencyConverterPrices = await Bob.TryGetAllCurrencyConverterPricesForVolumeMapping();
            foreach (CurrencyConverterPriceDTO price in allExchangeCurrencyConverterPrices)
            {
                var key = GetKey(price.BaseCurrency, price.QuoteCurrency);
                ExchangeRateNode exchangeRateNode;

                // This part is to check if the BaseCurrency 24 hr volumne has been already populated, mainly for Crypto.com.
                // $CRX has two perpetual markets. Since Crypto.com do not split the 24HrVolume by BaseCurrency, this part helps to prevent 
                // $CRX's 24HrVolume from being double counted.
                if (price.BaseCurrency24HrVolume is decimal volume && volume != 0m &&
                   _exchangeRateNodes.TryGetValue(key, out exchangeRateNode))
                {
                    // This assignment overwrites rather than adds. A zero volume is never written,
                    // and prices whose pair has no spot node here are ignored.
                    exchangeRateNode.BaseCurrency24HrVolume = volume;
                }
            }

            CurrencyConverterState = CurrencyConverterState.Initialised;
        }
    }
}
