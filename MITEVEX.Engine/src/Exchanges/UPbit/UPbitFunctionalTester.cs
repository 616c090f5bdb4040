/*
 * Plugs UPbit into the shared functional-test base by passing the exchange, logger, execution algo
 * helper and currency converter through the constructor.
 */
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using System;
using System.Threading.Tasks;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public class UPbitFunctionalTester : FunctionalTesterBase
    {
        /// <summary>
        /// The base constructor takes the logger first and the exchange second, so the order
        /// differs from this constructor's own parameters.
        /// </summary>
        public UPbitFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter) : base(logger, swExchange, executionAlgoHelper, currencyConverter)
        {
        }

        public override async Task TestPublicData()
        {
            throw new NotImplementedException("No API keys for testing");
        }

        public override async Task OpenOutTheMoneyOrders()
        {
            throw new NotImplementedException("No API keys for testing");
        }

        public override Task SwitchPositionModeToOneWay()
        {
            throw new NotImplementedException();
        }

        public override Task SwitchPositionModeToHedgeMode()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Nothing is held here that needs releasing.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
