/*
 * Runs live Bitget functional tests through FunctionalTesterBase helpers on hard-coded symbols:
 * public data on random instruments, position-mode switches on three perpetuals, out-of-the-money
 * orders, small positions opened by market and IOC limit orders, and a SmartTWAP trade. Each
 * position-mode method repeats one block per symbol: look up the account instrument, throw if it
 * is missing, and request a change only from the one opposite mode. A failed change is logged as
 * an error, not thrown, so the remaining symbols are still processed. Order placement runs one
 * symbol at a time, while the position-opening tests run their symbols concurrently.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.EngineModels.GeneralFeedback;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    /// <summary>
    /// These tests run live against the account on fixed MITEVEX symbol names. Each name must
    /// match an account instrument exactly, or the position mode tests throw.
    /// </summary>
    public class BitgetFunctionalTester : FunctionalTesterBase
    {
        public BitgetFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
            : base(logger, swExchange, executionAlgoHelper, currencyConverter)
        {

        }

        public override async Task TestPublicData()
        {
            // Five instruments are picked at random by the base class, so each run can touch
            // different symbols.
            List<string> symbolSWs = GetRandomInstruments(5);

            await TestPublicDataOnSymbols(symbolSWs);

            // This line is reached only if TestPublicDataOnSymbols did not throw.
            await _logger.Info($"No exceptions encountered when retrieving public data on exchange {_swExchange.IBob.ExchangeName}.");
        }

        public override async Task SwitchPositionModeToOneWay()
        {
            // The first of three symbols. Each following block reuses symbolSW and
            // accountInstrument and repeats the same lookup, check and switch.
            string symbolSW = "BTCUSDT-Perp(USDT)";

            if (!_swExchange.TryGetAccountInstrument(symbolSW, out var accountInstrument))
            { 
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            // Only an instrument in Hedge is changed; one already in OneWay, or in any other mode,
            // is left alone. The null-forgiving operator relies on TryGetAccountInstrument having
            // returned true.
            if (accountInstrument!.PositionMode == PositionMode.Hedge)
            {
                SWPositionModeFeedback swPositionModeFeedback = await _swExchange.ChangePositionMode(symbolSW, PositionMode.OneWay);

                // A failed switch is only logged, so the method goes on to the next symbol instead
                // of stopping.
                if (!swPositionModeFeedback.Success)
                    await _logger.Error($"Failed to switch positionMode to One-way mode for symbol {symbolSW}. Error message: {swPositionModeFeedback.ErrorMessage}", "SwitchPositionModeToOneWay");
            }

            symbolSW = "BTCUSDC-Perp(USDC)";

            if (!_swExchange.TryGetAccountInstrument(symbolSW, out accountInstrument))
            {
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            if (accountInstrument!.PositionMode == PositionMode.Hedge)
            {
                SWPositionModeFeedback swPositionModeFeedback = await _swExchange.ChangePositionMode(symbolSW, PositionMode.OneWay);

                if (!swPositionModeFeedback.Success)
                    await _logger.Error($"Failed to switch positionMode to One-way mode for symbol {symbolSW}. Error message: {swPositionModeFeedback.ErrorMessage}", "SwitchPositionModeToOneWay");
            }

            symbolSW = "ETHUSD-Perp(ETH)";

            if (!_swExchange.TryGetAccountInstrument(symbolSW, out accountInstrument))
            {
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            if (accountInstrument!.PositionMode == PositionMode.Hedge)
            {
                SWPositionModeFeedback swPositionModeFeedback = await _swExchange.ChangePositionMode(symbolSW, PositionMode.OneWay);

                if (!swPositionModeFeedback.Success)
                    await _logger.Error($"Failed to switch positionMode to One-way mode for symbol {symbolSW}. Error message: {swPositionModeFeedback.ErrorMessage}", "SwitchPositionModeToOneWay");
            }

            // This message is logged even when a switch above failed and logged an error; it
            // reports only that nothing threw.
            await _logger.Info($"No exceptions when switching positionMode to One-way mode on Exchange {_swExchange.IBob.ExchangeName}");
        }

        public override async Task SwitchPositionModeToHedgeMode()
        {
            string symbolSW = "BTCUSDT-Perp(USDT)";

            if (!_swExchange.TryGetAccountInstrument(symbolSW, out var accountInstrument))
            {
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            // This mirrors the one-way method: only an instrument currently in OneWay is asked to
            // move to Hedge.
            if (accountInstrument!.PositionMode == PositionMode.OneWay)
            {
                SWPositionModeFeedback swPositionModeFeedback = await _swExchange.ChangePositionMode(symbolSW, PositionMode.Hedge);

                // As above, a failure is logged and the remaining symbols are still switched.
                if (!swPositionModeFeedback.Success)
                    await _logger.Error($"Failed to switch positionMode to Hedge mode for symbol {symbolSW}. Error message: {swPositionModeFeedback.ErrorMessage}", "SwitchPositionModeToHedgeMode");
            }

            symbolSW = "BTCUSDC-Perp(USDC)";

            if (!_swExchange.TryGetAccountInstrument(symbolSW, out accountInstrument))
            {
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            if (accountInstrument!.PositionMode == PositionMode.OneWay)
            {
                SWPositionModeFeedback swPositionModeFeedback = await _swExchange.ChangePositionMode(symbolSW, PositionMode.Hedge);

                if (!swPositionModeFeedback.Success)
                    await _logger.Error($"Failed to switch positionMode to Hedge mode for symbol {symbolSW}. Error message: {swPositionModeFeedback.ErrorMessage}", "SwitchPositionModeToHedgeMode");
            }

            symbolSW = "ETHUSD-Perp(ETH)";

            if (!_swExchange.TryGetAccountInstrument(symbolSW, out accountInstrument))
            {
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            if (accountInstrument!.PositionMode == PositionMode.OneWay)
            {
                SWPositionModeFeedback swPositionModeFeedback = await _swExchange.ChangePositionMode(symbolSW, PositionMode.Hedge);

                if (!swPositionModeFeedback.Success)
                    await _logger.Error($"Failed to switch positionMode to Hedge mode for symbol {symbolSW}. Error message: {swPositionModeFeedback.ErrorMessage}", "SwitchPositionModeToHedgeMode");
            }

            // This is logged after all three symbols, whether or not each switch succeeded.
            await _logger.Info($"No exceptions when switching positionMode to Hedge mode on Exchange {_swExchange.IBob.ExchangeName}");
        }

        public override async Task OpenOutTheMoneyOrders()
        {
            // Each symbol is awaited before the next begins, so an exception on one symbol stops
            // the rest. Unlike the others, this first symbol has no -Perp suffix.
            await OpenTwoOutTheMoneyOrders("BTCUSDT");
            await OpenTwoOutTheMoneyOrders("BTCUSDT-Perp(USDT)");
            await OpenTwoOutTheMoneyOrders("BTCUSDC-Perp(USDC)");
            await OpenTwoOutTheMoneyOrders("ETHUSD-Perp(ETH)");
        }

        public override async Task OpenSmallPositionsUsingMarketOrders()
        {
            // The three symbols run concurrently and are awaited together, so a failure on one
            // does not prevent the others from being started.
            await Task.WhenAll(new List<Task>()
            {
                OpenSmallPositionsUsingMarketOrders("BTCUSDT-Perp(USDT)"),
                OpenSmallPositionsUsingMarketOrders("BTCUSDC-Perp(USDC)"),
                OpenSmallPositionsUsingMarketOrders("ETHUSD-Perp(ETH)")
            }).WithAggregatedExceptions();
        }

        public override async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
        {
            // This has the same concurrent layout as the market-order test, with each symbol
            // opened by an into-the-money IOC limit order.
            await Task.WhenAll(new List<Task>()
            {
                OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("BTCUSDT-Perp(USDT)"),
                OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("BTCUSDC-Perp(USDC)"),
                OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("ETHUSD-Perp(ETH)")
            }).WithAggregatedExceptions();
        }

        public override async Task TradeIntoSmallPositionUsingSmartTWAP()
        {
            // The SmartTWAP test runs on a single symbol.
            await TradeIntoSmallPositionUsingSmartTWAP("ADAUSDT-Perp(USDT)");
        }

        public override void Dispose()
        {

        }
    }
}
