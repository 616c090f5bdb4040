/*
 * Builds the HyperLiquid exchange-rate graph from perpetual instruments and then attaches 24-hour
 * base-currency volumes to it. Init first awaits the currency and instrument checks in turn. It
 * then collects tradeable perpetuals plus non-tradeable perpetuals flagged for currency
 * conversion, turns each into a base/quote node in a fresh dictionary, and passes that set to
 * _exchangeRateNodes before the volume pass. CurrencyConverterState reaches Initialised only if
 * every step completes, and an exception leaves it at Initialising.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.WebService.Models;


namespace MITEVEX.Engine.Exchanges.HyperLiquid;

public class HyperLiquidCurrencyConverter : ExchangeCurrencyConverter
{
    public HyperLiquidCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) 
        : base(bob, exchangeServicePackage)
    {
    }

    public override async Task Init()
    {
        CurrencyConverterState = CurrencyConverterState.Initialising;
        await CheckSWCurrencies();
        await CheckSWInstruments();

        List<SWInstrument> instruments = Bob.GetSWInstrumentsInternal().Where(i => i.InstrumentKind == InstrumentKind.Perpetual && i.SWInstrumentTradeable).ToList();
        List<SWInstrument> derivativeUnderlyingForCurrencyConversion = Bob.GetSWInstrumentsInternal().Where(i => i.InstrumentKind == InstrumentKind.Perpetual && !i.SWInstrumentTradeable && i.DerivativeUnderlyingForCurrencyConversion).ToList();
        instruments.AddRange(derivativeUnderlyingForCurrencyConversion);

        var result = new SWConcDictionary<string, ExchangeRateNode>();
        foreach (SWInstrument inst in instruments)
        {
            string key = GetKey(inst.BaseCurrency, inst.QuoteCurrency);
            // TryAdd keeps the first node for a key, so two instruments with the same base and
            // quote give one node.
            result.TryAdd(key, new ExchangeRateNode(inst.BaseCurrency, inst.QuoteCurrency, false));
        }
        _exchangeRateNodes.UpdateToOnly(result);

        // Match base currency volumes.
        List<CurrencyConverterPriceDTO> pricesWithVolume = await Bob.TryGetAllCurrencyConverterPricesForVolumeMapping();
        foreach (CurrencyConverterPriceDTO price in pricesWithVolume)
        {
            string thisNodeKey = GetKey(price.BaseCurrency, price.QuoteCurrency);
            // A price with a null or zero volume, or with no matching node, is skipped and leaves
            // node volumes untouched.
            if (price.BaseCurrency24HrVolume is decimal volume && volume != 0 && _exchangeRateNodes.TryGetValue(thisNodeKey, out ExchangeRateNode node))
            {
                node.BaseCurrency24HrVolume = volume;
            }
        }

        CurrencyConverterState = CurrencyConverterState.Initialised;
    }
}
