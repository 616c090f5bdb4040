/*
 * Builds the converter's set of exchange-rate nodes from OKX perpetual instruments and then
 * attaches 24-hour base-currency volumes to them. Init first refreshes currencies and instruments,
 * then keeps one node per base/quote pair, then replaces the node set. The state is Initialising
 * throughout and becomes Initialised only after volumes are applied.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKXCurrencyConverter : ExchangeCurrencyConverter
    {
        public OKXCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }

        public override async Task Init()
        {
            CurrencyConverterState = CurrencyConverterState.Initialising;

            await CheckSWCurrencies();
            await CheckSWInstruments();

            // Tradeable perpetuals are always candidates for conversion.
            var instrumentsToConsiderForConversions = Bob
                .GetSWInstrumentsInternal()
                .Where(i => i.InstrumentKind == InstrumentKind.Perp && i.SWInstrumentTradeable)
                .ToList();

            // Non-tradeable perpetuals join the list only when flagged as a conversion underlying.
            var currencyConverterInstruments = Bob
                .GetSWInstrumentsInternal()
                .Where(i => i.InstrumentKind == InstrumentKind.Perp && !i.SWInstrumentTradeable && i.DerivativeUnderlyingForCurrencyConversion)
                .ToList();

            instrumentsToConsiderForConversions.AddRange(currencyConverterInstruments);

            SWConcDictionary<string, ExchangeRateNode> validNodes = [];

            foreach (var instrument in instrumentsToConsiderForConversions)
            {
                var directKey = GetKey(instrument.BaseCurrency, instrument.QuoteCurrency);
                // TryAdd keeps the first node per base/quote key, so a second perp with the same
                // pair adds nothing.
                validNodes.TryAdd(directKey, new ExchangeRateNode(instrument.BaseCurrency, instrument.QuoteCurrency, false));
            }

            _exchangeRateNodes.UpdateToOnly(validNodes);

            var currencyConverterPricesForVolume = await Bob.TryGetAllCurrencyConverterPricesForVolumeMapping();

            foreach (var ccpv in currencyConverterPricesForVolume)
            {
                var key = GetKey(ccpv.BaseCurrency, ccpv.QuoteCurrency);

                // Volume is set only when it is non-null and non-zero and a node exists for the
                // pair, so other pairs are ignored.
                if (ccpv.BaseCurrency24HrVolume is decimal volume && volume != 0 && _exchangeRateNodes.TryGetValue(key, out var node))
                {
                    node.BaseCurrency24HrVolume = volume;
                }
            }

            CurrencyConverterState = CurrencyConverterState.Initialised;
        }
    }
}
