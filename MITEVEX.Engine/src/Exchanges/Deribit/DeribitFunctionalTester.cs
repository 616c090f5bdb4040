/*
 * Deribit test script run on top of FunctionalTesterBase. Each override picks fixed instrument
 * symbols, or a random sample, and hands them to the base class helpers, which place the orders
 * and check the results. The two position-mode overrides only log a message and make no exchange
 * call. Some tests run their instruments one after another, while others start both instruments at
 * once and await them together.
 */
using MITEVEX.Models.Interfaces.Algos.Execution;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.TradeTesting;

namespace MITEVEX.Engine.Exchanges.Deribit
{ 
    public class DeribitFunctionalTester : FunctionalTesterBase
    {
        public DeribitFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter) : base(logger, swExchange, executionAlgoHelper, currencyConverter)
        {
        }

        public override async Task TestPublicData()
        {
            // Checks public data on five instruments picked by the base helper. The success
            // message is logged only if TestPublicDataOnSymbols returns without throwing.
            var instruments = GetRandomInstruments(5);
            await TestPublicDataOnSymbols(instruments);
            await _logger.Info("No exceptions encountered when retrieving public data on exchange " + _swExchange.IBob.ExchangeName + ".");
        }

        public override async Task SwitchPositionModeToOneWay()
        {
            // Only logs that the switch is not supported; no request is sent to the exchange.
            await _logger.Info(_swExchange.IBob.ExchangeName + " does not support switching PositionMode. No exceptions when switching positionMode to One-way mode on Exchange " + _swExchange.IBob.ExchangeName);
        }

        public override async Task SwitchPositionModeToHedgeMode()
        {
            await _logger.Info(_swExchange.IBob.ExchangeName + " does not support switching PositionMode. No exceptions when switching positionMode to Hedge mode on Exchange " + _swExchange.IBob.ExchangeName);
        }

        public override async Task OpenOutTheMoneyOrders()
        {
            await OpenTwoOutTheMoneyOrders("USDCUSDT"); //This instrument used to fail to open Out the Money orders as it is very close to the opposing spot rate of 1, which at time of testing was outside the 10% allowable difference, when doing the above Out of The Money test.
            await OpenTwoOutTheMoneyOrders("BTCUSDC-Perp(USDC)");
            // The three calls are awaited in sequence, so an exception on one instrument skips the
            // ones after it.
            await OpenTwoOutTheMoneyOrders("BTCUSD-Perp(BTC)");
        }

        public override async Task OpenSmallPositionsUsingMarketOrders()
        {
            // Both tasks are created, and so started, before anything is awaited. A failure on one
            // instrument therefore does not stop the other from running.
            var tasks = new List<Task>()
            {
                OpenSmallPositionsUsingMarketOrders("BTCUSDC-Perp(USDC)"),
                OpenSmallPositionsUsingMarketOrders("BTCUSD-Perp(BTC)"),
            };


            await Task.WhenAll(tasks).WithAggregatedExceptions();
        }

        public override async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
        {
            var tasks = new List<Task>()
            {
                OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("BTCUSDC-Perp(USDC)"),
                OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("BTCUSD-Perp(BTC)"),
            };

            await Task.WhenAll(tasks).WithAggregatedExceptions();
        }

        public override async Task TradeIntoSmallPositionUsingSmartTWAP()
        {
            // Only the USDC perpetual is used for the SmartTWAP test.
            await TradeIntoSmallPositionUsingSmartTWAP("BTCUSDC-Perp(USDC)");
        }

        public override void Dispose()
        {

        }
    }
}
