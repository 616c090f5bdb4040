/*
 * The shared exchange currency converter used unchanged for Binance, built over the Binance bob
 * and service package.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.Binance;

internal class BinanceCurrencyConverter : ExchangeCurrencyConverter
{
    public BinanceCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage)
        : base(bob, exchangeServicePackage)
    {
    }
}
