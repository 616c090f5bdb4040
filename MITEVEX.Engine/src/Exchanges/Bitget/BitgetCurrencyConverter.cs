/*
 * Rebuilds the converter's exchange-rate nodes from every tradeable, non-index-fund instrument,
 * then copies each pair's non-zero 24-hour base-currency volume onto its node. The state is set to
 * Initialising first and set to Initialised only after both steps finish, so an exception partway
 * leaves it at Initialising.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;
using System.Linq;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    public class BitgetCurrencyConverter : ExchangeCurrencyConverter
    {
        public BitgetCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }

        /// <summary>
        /// The currency and instrument checks are awaited before Bob's instrument list is read, so
        /// the nodes are built from the checked data.
        /// </summary>
        public override async Task Init()
        {
            CurrencyConverterState = CurrencyConverterState.Initialising;

            await CheckSWCurrencies();
            await CheckSWInstruments();

            List<SWInstrument> swInstruments = Bob.GetSWInstrumentsInternal().Where(i => i.ExchangeInstrumentKind != ExchangeInstrumentKind.IndexFund && i.SWInstrumentTradeable).ToList();

            // The node map is built in full off to the side and applied to _exchangeRateNodes in
            // one UpdateToOnly call.
            SWConcDictionary<string, ExchangeRateNode> temp = new SWConcDictionary<string, ExchangeRateNode>();

            foreach (SWInstrument swInstrument in swInstruments)
            {
                string key = GetKey(swInstrument.BaseCurrency, swInstrument.QuoteCurrency);

                // There is one node per base/quote key; if two instruments share a pair, TryAdd
                // keeps the first and ignores the rest.
                temp.TryAdd(key, new ExchangeRateNode(swInstrument.BaseCurrency, swInstrument.QuoteCurrency, false));
            }

            _exchangeRateNodes.UpdateToOnly(temp);

            List<MITEVEX.Models.DTO.Public.CurrencyConverterPriceDTO> prices = await Bob.TryGetAllCurrencyConverterPricesForVolumeMapping();

            foreach (var price in prices)
            {
                string key = GetKey(price.BaseCurrency, price.QuoteCurrency);

                // Only update if exchange rate node is available and volume is not zero.
                if (price.BaseCurrency24HrVolume is decimal volume && volume != 0 && _exchangeRateNodes.TryGetValue(key, out ExchangeRateNode? exchangeRateNode))
                {
                    // Prices with a null or zero volume, or with no matching node, leave the node
                    // untouched in this loop.
                    exchangeRateNode.BaseCurrency24HrVolume = volume;
                }
            }

            CurrencyConverterState = CurrencyConverterState.Initialised;
        }
    }
}
