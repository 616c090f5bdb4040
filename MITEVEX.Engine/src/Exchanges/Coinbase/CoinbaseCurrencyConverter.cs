/*
 * Coinbase's currency converter, with nothing of its own: the constructor only passes its
 * arguments to the shared base.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.Coinbase
{
    public class CoinbaseCurrencyConverter : ExchangeCurrencyConverter
    {
        public CoinbaseCurrencyConverter(Bob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }
    }
}
