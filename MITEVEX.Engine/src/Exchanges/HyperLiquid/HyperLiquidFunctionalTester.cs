/*
 * Runs HyperLiquid versions of the shared functional trade tests by choosing the symbols each test
 * uses, while the FunctionalTesterBase helpers do the order placement. Public data is checked on
 * five random instruments, and position-mode switches only log because no switch is sent.
 * Out-the-money, market, IOC and SmartTWAP tests run on fixed symbols. The short out-the-money
 * override builds its own post-only IOC limit order instead of using the base version.
 */
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using static MITEVEX.Core.Utilities.Extensions;

namespace MITEVEX.Engine.Exchanges.HyperLiquid;

public class HyperLiquidFunctionalTester : FunctionalTesterBase
{
    public HyperLiquidFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter) : base(logger, swExchange, executionAlgoHelper, currencyConverter)
    {
        // Replaces the base data timeout with 3,000.
        _dataTimeoutMilliseconds = 3_000;
    }

    public override async Task TestPublicData()
    {
        List<string> instruments = GetRandomInstruments(5);
        await TestPublicDataOnSymbols(instruments);
        await _logger.Info("No exceptions encountered when retrieving public data on exchange " + _swExchange.IBob.ExchangeName + ".");
    }
    public override async Task SwitchPositionModeToOneWay()
    {
        // No request reaches the exchange, so this step finishes without an exception. The
        // hedge-mode override below does the same.
        await _logger.Info(_swExchange.IBob.ExchangeName + " does not support switching PositionMode. No exceptions when switching positionMode to One-way mode on Exchange " + _swExchange.IBob.ExchangeName);
    }

    public override async Task SwitchPositionModeToHedgeMode()
    {
        await _logger.Info(_swExchange.IBob.ExchangeName + " does not support switching PositionMode. No exceptions when switching positionMode to Hedge mode on Exchange " + _swExchange.IBob.ExchangeName);
    }
    public override async Task OpenOutTheMoneyOrders()
    {
        // These four calls run one after another: a single long and a single short on the same
        // symbol, then the two-order test on two perpetuals.
        await OpenOutTheMoneyLong("USDEUSDC");
        await OpenOutTheMoneyShort("USDEUSDC");
        await OpenTwoOutTheMoneyOrders("BTCUSDC-Perp(USDC)");
        await OpenTwoOutTheMoneyOrders("XYZ:SP500USDC-Perp(USDC)");
    }

    public override async Task OpenSmallPositionsUsingMarketOrders()
    {
        // Both symbols are traded concurrently through Task.WhenAll, and the combined task is
        // passed to WithAggregatedExceptions.
        await WithAggregatedExceptions(Task.WhenAll(new List<Task> { OpenSmallPositionsUsingMarketOrders("BTCUSDC-Perp(USDC)"),
                                                                     OpenSmallPositionsUsingMarketOrders("XYZ:SP500USDC-Perp(USDC)")}));
    }

    public override async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
    {
        await WithAggregatedExceptions(Task.WhenAll(new List<Task> { OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("BTCUSDC-Perp(USDC)"), 
                                                                     OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("XYZ:SP500USDC-Perp(USDC)")}));
    }

    protected override async Task OpenOutTheMoneyShort(string symbolSW)
    {
        // Throws before any price is fetched when the account instrument is unknown.
        if (!_swExchange.TryGetAccountInstrument(symbolSW, out AccountInstrumentDTO instrument))
        {
            throw new Exception("Could not find AccountInstrument " + symbolSW + " on Exchange " + _swExchange.IBob.ExchangeName);
        }

        decimal markPrice = await GetLastPrice(symbolSW);
        // Must open as post-only and IOC because there may not be an order book.
        var order = new SWPlaceLimitOrder();
        order.AddOrderCreationSource(OrderCreationSource.LocalHost);
        order.SymbolSW = symbolSW;
        order.Price = InstrumentHelper.GetHighestOutTheMoneySellPrice(instrument, markPrice);
        // The minimum quantity at the last price is negated, so a minimum of 0.001 gives -0.001.
        // The next line reads order.BuySell only after this assignment.
        order.Quantity = (-1) * (await GetMinQuantity(instrument, markPrice));
        // Without hedge mode the side uses PositionSide.Both, and otherwise it uses
        // PositionSide.Short.
        order.OrderSide = instrument.HedgeMode == false ? ExchangeUtils.GetOrderSide(order.BuySell, PositionSide.Both) : ExchangeUtils.GetOrderSide(order.BuySell, PositionSide.Short);
        order.PostOnly = true;
        order.TimeInForce = TimeInForce.Ioc;
        await _swExchange.PlaceOrder(order);
    }

    public override async Task TradeIntoSmallPositionUsingSmartTWAP()
    {
        await TradeIntoSmallPositionUsingSmartTWAP("ADAUSDC-Perp(USDC)");
    }

    public override void Dispose() { }
}
