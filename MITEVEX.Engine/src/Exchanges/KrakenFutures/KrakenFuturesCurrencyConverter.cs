/*
 * Connects the futures Bob and an ExchangeServicePackage to ExchangeCurrencyConverter; it declares
 * no members, so all conversion behaviour is inherited unchanged.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.KrakenFutures
{
    public class KrakenFuturesCurrencyConverter : ExchangeCurrencyConverter
    {
        public KrakenFuturesCurrencyConverter(Bob bob, ExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }
    }
}
