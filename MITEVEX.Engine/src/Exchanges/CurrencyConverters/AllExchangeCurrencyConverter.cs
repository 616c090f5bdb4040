/*
 * Stands in for a converter with no real exchange behind it. Init only logs a one-time warning,
 * and ConvertCurrency returns a completed task without doing any lookup.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    public class AllExchangeCurrencyConverter : ExchangeCurrencyConverter
    {
        public AllExchangeCurrencyConverter(Bob bob, ExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }

        public override async Task Init()
        {
            await _logger.LogWarningMessageOnce("We should not make requests to AllExchangeCurrencyConverter. Make use of the explicit exchange name where you want to do the conversion. Default to Binance if you don't know.");
        }

        /// <summary>
        /// The result only copies fromCurrency, toCurrency and value into From, To and
        /// Initialvalue. The exchange name, site and recursion level are ignored.
        /// </summary>
        public override Task<CurrencyConversion> ConvertCurrency(string fromCurrency, string toCurrency, decimal? value, ExchangeName exchangeName, ExchangeSite site, int recursionLevel)
        {
            return Task.FromResult(new CurrencyConversion
            {
                From = fromCurrency,
                To = toCurrency,
                Initialvalue = value
            });
        }
    }
}
