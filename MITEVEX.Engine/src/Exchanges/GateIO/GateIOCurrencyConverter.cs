/*
 * Gate.io currency converter with no logic of its own: its constructor hands both dependencies
 * straight to ExchangeCurrencyConverter, which does all the work.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.GateIO
{
    internal class GateIOCurrencyConverter : ExchangeCurrencyConverter
    {
        public GateIOCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage)
        : base(bob, exchangeServicePackage)
        {
        }
    }
}
