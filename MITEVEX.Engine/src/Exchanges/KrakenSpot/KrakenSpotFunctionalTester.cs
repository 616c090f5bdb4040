using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    /// <summary>
    /// Live checks on Kraken spot, on the pair the rate-limit exerciser trades.
    /// </summary>
    public class KrakenSpotFunctionalTester : SpotOnlyFunctionalTester
    {
        public KrakenSpotFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
            : base("BTCUSDT", swExchange, logger, executionAlgoHelper, currencyConverter)
        {
        }
    }
}
