/*
 * Builds the exchange-rate graph for Lighter from its perpetual instruments and gives each node a
 * 24-hour base-currency volume. Init marks the converter as initialising and refreshes currencies
 * and instruments through the base class. It then builds a new node dictionary from the perpetual
 * pairs and applies it in one call. Finally it copies non-zero volumes onto matching nodes and
 * marks the converter initialised.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Models.EngineModels;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;

namespace MITEVEX.Engine.Exchanges.Lighter;
public class LighterCurrencyConverter : ExchangeCurrencyConverter
{
    public LighterCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
    {
    }

    public override async Task Init()
    {
        CurrencyConverterState = CurrencyConverterState.Initialising;
        await CheckSWCurrencies();
        await CheckSWInstruments();
        // Only perpetuals become nodes, so spot instruments are left out of this graph.
        var perpInstruments = Bob.GetSWInstrumentsInternal().Where(i => i.InstrumentKind == InstrumentKind.Perpetual).ToList();
        var exchangeRateNodes = new SWConcDictionary<string, ExchangeRateNode>();

        foreach (var perpInstrument in perpInstruments)
        {
            var key = GetKey(perpInstrument.BaseCurrency, perpInstrument.QuoteCurrency);
            // TryAdd keeps the first node when two perpetuals share a base/quote key, so a
            // duplicate pair does not throw.
            exchangeRateNodes.TryAdd(key, new ExchangeRateNode(perpInstrument.BaseCurrency, perpInstrument.QuoteCurrency));
        }
        _exchangeRateNodes.UpdateToOnly(exchangeRateNodes);

        var volume24hs = await Bob.TryGetAllCurrencyConverterPricesForVolumeMapping();
        foreach (var volume24h in volume24hs)
        {
            var key = GetKey(volume24h.BaseCurrency, volume24h.QuoteCurrency);
            // A volume that is null or zero, or whose pair has no node, is skipped and leaves that
            // node's volume unchanged.
            if (volume24h.BaseCurrency24HrVolume is decimal volume && volume != 0m && _exchangeRateNodes.TryGetValue(key, out var exchangeRateNode))
            {
                exchangeRateNode.BaseCurrency24HrVolume = volume;
            }  
        }
        CurrencyConverterState = CurrencyConverterState.Initialised;
    }
}
