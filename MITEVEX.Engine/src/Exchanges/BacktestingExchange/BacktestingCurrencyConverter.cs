using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    /// <summary>
    /// Converts between a backtest's currencies through the instruments it was given, priced from
    /// the last candle the backtest has reached.
    /// </summary>
    public class BacktestingCurrencyConverter : ExchangeCurrencyConverter
    {
        public BacktestingCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
        {
        }
    }
}
