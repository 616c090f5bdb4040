/*
 * Shared base for live checks on spot-only venues. Public data is fetched for five random
 * instruments, and the two position-mode switches only write a log line because spot has no
 * position mode. Out-of-the-money orders go on the one symbol given to the constructor. Every
 * other check comes from FunctionalTesterBase.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.Engine.Exchanges.TradeTesting
{
    /// <summary>
    /// Live checks on a spot-only venue, on the one pair its rate-limit exerciser trades.
    /// </summary>
    public abstract class SpotOnlyFunctionalTester : FunctionalTesterBase
    {
        /// <summary>
        /// Set once in the constructor; it is the only symbol the out-of-the-money order check
        /// uses.
        /// </summary>
        private readonly string _symbolSW;

        protected SpotOnlyFunctionalTester(string symbolSW, ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
            : base(logger, swExchange, executionAlgoHelper, currencyConverter)
        {
            _symbolSW = symbolSW;
        }

        public override async Task TestPublicData()
        {
            // The success line below is written only if this awaited check finishes without
            // throwing; an exception skips the log and reaches the caller.
            await TestPublicDataOnSymbols(GetRandomInstruments(5));
            await _logger.Info($"No exceptions encountered when retrieving public data on exchange {_swExchange.IBob.ExchangeName}.");
        }

        /// <summary>
        /// Spot only: there is no position mode to switch, so this only logs.
        /// </summary>
        public override Task SwitchPositionModeToOneWay()
            => _logger.Info($"{_swExchange.IBob.ExchangeName} only supports spot trading at the moment and as such does not support switching PositionMode. No exceptions when switching positionMode to One-way mode on Exchange {_swExchange.IBob.ExchangeName}");

        /// <summary>
        /// Like the one-way switch, this changes nothing and only writes a log line.
        /// </summary>
        public override Task SwitchPositionModeToHedgeMode()
            => _logger.Info($"{_swExchange.IBob.ExchangeName} only supports spot trading at the moment and as such does not support switching PositionMode. No exceptions when switching positionMode to Hedge mode on Exchange {_swExchange.IBob.ExchangeName}");

        public override Task OpenOutTheMoneyOrders() => OpenTwoOutTheMoneyOrders(_symbolSW);

        public override void Dispose()
        {
        }
    }
}
