/*
 * Kraken spot's currency converter adds nothing of its own and passes the bob and service package
 * to ExchangeCurrencyConverter.
 */
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    public class KrakenSpotCurrencyConverter : ExchangeCurrencyConverter
    {
        public KrakenSpotCurrencyConverter(Bob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }
    }
}
