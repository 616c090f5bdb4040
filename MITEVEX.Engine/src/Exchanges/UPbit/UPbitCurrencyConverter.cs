/*
 * Uses the shared exchange currency conversion logic unchanged for UPbit, handing the engine and
 * the exchange service package to its base.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public class UPbitCurrencyConverter : ExchangeCurrencyConverter
    {
        public UPbitCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }
    }
}
