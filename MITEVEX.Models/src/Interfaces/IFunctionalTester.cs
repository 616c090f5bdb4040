/*
 * Declares a disposable set of async exchange checks, from listing tradeable instruments and
 * testing public data to switching position modes and opening small positions by several order
 * styles. The factory builds such a tester from a logger, an exchange, an execution algo helper
 * and a currency converter.
 */
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.Models.Interfaces
{
    public interface IFunctionalTesterBase : IDisposable
    {
        Task ListTradeableExchangeInstrumentKindsFromSWInstruments();

        Task ListTradeablePerpsWithTheSmallestMinValue();

        Task TestPublicData();

        Task SwitchPositionModeToOneWay();

        Task SwitchPositionModeToHedgeMode();

        Task OpenOutTheMoneyOrders();

        Task OpenSmallPositionsUsingMarketOrders();

        Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders();

        Task TradeIntoSmallPositionUsingSmartTWAP();

    }

    public interface IFunctionalTesterFactory
    {
        /// <summary>
        /// The tester comes back inside a Task, so building it can itself await.
        /// </summary>
        Task<IFunctionalTesterBase> GetFunctionalTester(ILogger logger, ISWExchange swExchange,
            IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter);

    }
}
