using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.Engine.Exchanges.Coinbase
{
    /// <summary>
    /// Live checks on Coinbase spot, on the pair the rate-limit exerciser trades.
    /// </summary>
    public class CoinbaseFunctionalTester : SpotOnlyFunctionalTester
    {
        public CoinbaseFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
            : base("BTCUSDC", swExchange, logger, executionAlgoHelper, currencyConverter)
        {
        }
    }
}
