/*
 * Plugs VALR into the shared exchange currency converter unchanged; its constructor only hands
 * both services to the base.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.VALR;

internal class VALRCurrencyConverter : ExchangeCurrencyConverter
{
    public VALRCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage)
        : base(bob, exchangeServicePackage)
    {
    }
}
