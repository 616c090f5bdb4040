/*
 * Runs the shared functional test routines against OKX using fixed symbols: a USDT-margined ADA
 * perp, a coin-margined ADA perp and a USDC/USDT pair. Public data is checked on five random
 * instruments. Each position-mode switch changes only the fixed perp, and only when its current
 * mode differs from the target. A failed exchange response there is logged rather than thrown, and
 * the success message is still logged afterwards. Out-of-the-money orders run one symbol after
 * another. The two small-position tests start both symbols at once and wait on them together.
 */
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKXFunctionalTester : FunctionalTesterBase
    {
        public OKXFunctionalTester(ISWExchange swExchange, ILogger logger,
                                                     IExecutionAlgoHelper executionAlgoHelper,
                                                     ITheCurrencyConverter currencyConverter)
            : base(logger, swExchange, executionAlgoHelper, currencyConverter)
        {
        }

        public override async Task TestPublicData()
        {
            // Picks five instruments at random, so each run can cover different symbols.
            var symbols = GetRandomInstruments(5);

            await TestPublicDataOnSymbols(symbols);

            await _logger.Info($"No exceptions encountered when retrieving public data on exchange {_swExchange.IBob.ExchangeName}.");
        }

        public override async Task SwitchPositionModeToOneWay()
        {
            var symbolSW = "ADAUSDT-Perp(USDT)";

            // A missing account instrument is the only case here that throws; the method stops
            // before any mode change is attempted.
            if (!_swExchange.TryGetAccountInstrument(symbolSW, out var ai))
            {
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            // If the symbol is already in one-way mode, no request is sent and only the info
            // message is logged.
            if (ai.PositionMode == MITEVEX.Models.EngineModels.PositionMode.Hedge)
            {
                var response = await _swExchange.ChangePositionMode(symbolSW, MITEVEX.Models.EngineModels.PositionMode.OneWay, true);

                if (!response.Success)
                {
                    await _logger.Error($"Failed to switch positionMode to One-way mode for symbol {symbolSW}. Error message: {response.ErrorMessage}", nameof(SwitchPositionModeToOneWay));
                }
            }

            await _logger.Info($"No exceptions when switching positionMode to One-way mode on Exchange {_swExchange.IBob.ExchangeName}");
        }

        public override async Task SwitchPositionModeToHedgeMode()
        {
            var symbolSW = "ADAUSDT-Perp(USDT)";

            if (!_swExchange.TryGetAccountInstrument(symbolSW, out var ai))
            {
                throw new Exception($"Could not find AccountInstrument {symbolSW} on Exchange {_swExchange.IBob.ExchangeName}");
            }

            // Mirror of the one-way switch: the request is sent only from one-way mode.
            if (ai.PositionMode == MITEVEX.Models.EngineModels.PositionMode.OneWay)
            {
                var response = await _swExchange.ChangePositionMode(symbolSW, MITEVEX.Models.EngineModels.PositionMode.Hedge, true);

                if (!response.Success)
                {
                    await _logger.Error($"Failed to switch positionMode to Hedge mode for symbol {symbolSW}. Error message: {response.ErrorMessage}", nameof(SwitchPositionModeToHedgeMode));
                }
            }

            await _logger.Info($"No exceptions when switching positionMode to Hedge mode on Exchange {_swExchange.IBob.ExchangeName}");
        }

        public override async Task OpenOutTheMoneyOrders()
        {
            // Awaited in sequence, so orders for the next symbol are placed only after the
            // previous symbol's pair completes.
            await OpenTwoOutTheMoneyOrders("USDCUSDT");
            await OpenTwoOutTheMoneyOrders("ADAUSDT-Perp(USDT)");
            await OpenTwoOutTheMoneyOrders("ADAUSD-Perp(ADA)");
        }

        public override async Task OpenSmallPositionsUsingMarketOrders()
        {
            // Both symbols run concurrently; WithAggregatedExceptions is applied to the combined
            // task so a failure on either symbol surfaces when it is awaited.
            await Task.WhenAll(new List<Task>
            {
                OpenSmallPositionsUsingMarketOrders("ADAUSDT-Perp(USDT)"),
                OpenSmallPositionsUsingMarketOrders("ADAUSD-Perp(ADA)")
            })
            .WithAggregatedExceptions();
        }

        public override async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
        {
            await Task.WhenAll(new List<Task>
            {
                OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("ADAUSDT-Perp(USDT)"),
                OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("ADAUSD-Perp(ADA)")
            })
            .WithAggregatedExceptions();
        }

        public override async Task TradeIntoSmallPositionUsingSmartTWAP()
        {
            // Only the USDT-margined perp is exercised for the TWAP test.
            await TradeIntoSmallPositionUsingSmartTWAP("ADAUSDT-Perp(USDT)");
        }

        public override void Dispose()
        {
        }
    }
}
