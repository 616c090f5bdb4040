/*
 * Runs the Lighter steps of the shared functional trade test by passing fixed instrument symbols
 * to the base-class routines. Public data is checked on five random instruments. The position-mode
 * switches only log that the exchange does not support them. The order and position tests call
 * base routines on named perpetual and spot symbols, and the market-order and IOC steps each run
 * two symbols concurrently.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Exchanges.Lighter;

public class LighterFunctionalTester : FunctionalTesterBase
{
    public LighterFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter) : base(logger, swExchange, executionAlgoHelper, currencyConverter)
    {
    }

    public override async Task TestPublicData()
    {
        var instruments = GetRandomInstruments(5);
        await TestPublicDataOnSymbols(instruments);

        // This line is reached only when TestPublicDataOnSymbols finished without throwing.
        await _logger.Info("No exceptions encountered when retrieving public data on exchange " + _swExchange.IBob.ExchangeName + ".");
    }

    public override async Task SwitchPositionModeToOneWay()
    {
        // The step logs a pass instead of switching, so the test sequence carries on.
        await _logger.Info(_swExchange.IBob.ExchangeName + " does not support switching PositionMode. No exceptions when switching positionMode to One-way mode on Exchange " + _swExchange.IBob.ExchangeName);
    }

    public override async Task SwitchPositionModeToHedgeMode()
    {
        await _logger.Info(_swExchange.IBob.ExchangeName + " does not support switching PositionMode. No exceptions when switching positionMode to Hedge mode on Exchange " + _swExchange.IBob.ExchangeName);
    }

    public override async Task OpenOutTheMoneyOrders()
    {
        await OpenTwoOutTheMoneyOrders("BTCUSD-Perp(USDC)");
        await OpenTwoOutTheMoneyOrders("ETHUSDC");
    }

    public override async Task OpenSmallPositionsUsingMarketOrders()
    {
        // Task.WhenAll waits for both symbols to finish even if one of them fails first.
        await Task.WhenAll(new List<Task>
        {
            OpenSmallPositionsUsingMarketOrders("LITUSD-Perp(USDC)"),
            OpenSmallPositionsUsingMarketOrders("SAMSUNGUSDUSD-Perp(USDC)"),
        }).WithAggregatedExceptions();
    }

    public override async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
    {
        await Task.WhenAll(new List<Task>
        {
            OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("LITUSD-Perp(USDC)"),
            OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("SAMSUNGUSDUSD-Perp(USDC)"),
        }).WithAggregatedExceptions();
    }

    public override async Task TradeIntoSmallPositionUsingSmartTWAP()
    {
        await TradeIntoSmallPositionUsingSmartTWAP("ADAUSD-Perp(USDC)");
    }

    /// <summary>
    /// The class declares no fields of its own, so there is nothing to release here.
    /// </summary>
    public override void Dispose()
    {
    }
}
