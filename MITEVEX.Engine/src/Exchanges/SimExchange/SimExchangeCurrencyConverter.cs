using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.SimExchange
{
    /// <summary>
    /// Converts between the simulated exchange's currencies through its spot and perpetual pairs,
    /// priced from its tickers.
    /// </summary>
    public class SimExchangeCurrencyConverter : ExchangeCurrencyConverter
    {
        public SimExchangeCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }
    }
}
