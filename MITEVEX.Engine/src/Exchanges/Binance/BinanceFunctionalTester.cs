/*
 * Runs live checks of the Binance adapter through the shared functional tester. Public data is
 * checked on five randomly picked instruments, and two out-of-the-money orders are opened on each
 * of three fixed symbols, one per market. Position-mode switches only log a message, and Dispose
 * has nothing to release.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.Engine.Exchanges.Binance
{
    /// <summary>
    /// Live checks on the three Binance markets the rate-limit exerciser trades: USDT-margined,
    /// coin-margined and spot.
    /// </summary>
    public class BinanceFunctionalTester : FunctionalTesterBase
    {
        public BinanceFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
            : base(logger, swExchange, executionAlgoHelper, currencyConverter)
        {
        }

        public override async Task TestPublicData()
        {
            await TestPublicDataOnSymbols(GetRandomInstruments(5));
            // Reached only if every public-data call returned without throwing.
            await _logger.Info($"No exceptions encountered when retrieving public data on exchange {_swExchange.IBob.ExchangeName}.");
        }

        /// <summary>
        /// The Binance adapter does not switch position modes: this only logs.
        /// </summary>
        public override Task SwitchPositionModeToOneWay()
            => _logger.Info($"{_swExchange.IBob.ExchangeName} does not support switching PositionMode. No exceptions when switching positionMode to One-way mode on Exchange {_swExchange.IBob.ExchangeName}");

        public override Task SwitchPositionModeToHedgeMode()
            => _logger.Info($"{_swExchange.IBob.ExchangeName} does not support switching PositionMode. No exceptions when switching positionMode to Hedge mode on Exchange {_swExchange.IBob.ExchangeName}");

        public override async Task OpenOutTheMoneyOrders()
        {
            // Runs sequentially: each market's orders wait for the previous market, so an
            // exception stops the later ones.
            await OpenTwoOutTheMoneyOrders("BTCUSDT-Perp(USDT)");
            await OpenTwoOutTheMoneyOrders("BTCUSD-Perp(BTC)");
            await OpenTwoOutTheMoneyOrders("BTCUSDT");
        }

        public override void Dispose()
        {
        }
    }
}
