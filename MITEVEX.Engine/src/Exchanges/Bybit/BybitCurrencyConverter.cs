/*
 * Builds the exchange-rate graph used for Bybit currency conversion, then attaches 24-hour
 * base-currency volumes to its nodes. Init sets the state to Initialising, runs the currency and
 * instrument checks, and takes every perpetual that is either tradeable or flagged as a derivative
 * underlying for conversion. It keys one node per base/quote pair, hands the node set to
 * _exchangeRateNodes, and then copies volumes from the converter prices onto matching nodes before
 * marking the converter Initialised.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.Bybit;
public class BybitCurrencyConverter : ExchangeCurrencyConverter
{
    public BybitCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
    {
    }
    public async override Task Init()
    {
        CurrencyConverterState = CurrencyConverterState.Initialising;

        await CheckSWCurrencies();
        await CheckSWInstruments();

        List<SWInstrument> tradingCrossingInstruments = Bob.GetSWInstrumentsInternal()
            .Where(i => i.InstrumentKind == InstrumentKind.Perpetual && i.SWInstrumentTradeable).ToList();

        // instruments used for currencyConversion using theoretical price
        List<SWInstrument> derivativeCrossingInstruments = Bob.GetSWInstrumentsInternal()
            .Where(i => i.InstrumentKind == InstrumentKind.Perpetual && !i.SWInstrumentTradeable
            && i.DerivativeUnderlyingForCurrencyConversion).ToList();

        // Tradeable perpetuals come first in the combined list, so when both kinds share a
        // base/quote pair, TryAdd below keeps the node from the tradeable one.
        tradingCrossingInstruments.AddRange(derivativeCrossingInstruments);

        SWConcDictionary<string, ExchangeRateNode> currentNodes = new SWConcDictionary<string, ExchangeRateNode>();

        foreach (SWInstrument ins in tradingCrossingInstruments)
        {
            string key = GetKey(ins.BaseCurrency, ins.QuoteCurrency);
            currentNodes.TryAdd(key, new ExchangeRateNode(ins.BaseCurrency, ins.QuoteCurrency,
                    false));
        }

        // check added trading crossing instruments first
        _exchangeRateNodes.UpdateToOnly(currentNodes);

        var prices = await Bob.TryGetAllCurrencyConverterPricesForVolumeMapping();
        foreach (var price in prices)
        {
            string key = GetKey(price.BaseCurrency, price.QuoteCurrency);
            // A price is applied only when it has a non-null, non-zero volume and its pair already
            // has a node; prices for any other pair are ignored.
            if (price.BaseCurrency24HrVolume is decimal volume && volume != default)
            {
                if (_exchangeRateNodes.TryGetValue(key, out ExchangeRateNode? node))
                {
                    if (node != null)
                    {
                        node.BaseCurrency24HrVolume = volume;
                    }
                }
            }
        }

        // This line is reached only if no step above throws; an exception leaves the state at
        // Initialising.
        CurrencyConverterState = CurrencyConverterState.Initialised;

    }
}
