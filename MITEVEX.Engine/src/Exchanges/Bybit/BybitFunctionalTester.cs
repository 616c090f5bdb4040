/*
 * Supplies the Bybit-specific steps that FunctionalTesterBase runs against a live account. The
 * public-data test covers the instrument kinds that are tradeable among the SW instruments. Both
 * position-mode switches act on one fixed linear BTC perpetual. The order and position tests use
 * fixed BTC symbols, and the TWAP test uses one ADA perpetual. Dispose releases nothing, since the
 * class holds no resources of its own.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;
namespace MITEVEX.Engine.Exchanges.Bybit;
public class BybitFunctionalTester : FunctionalTesterBase
{
    public BybitFunctionalTester(ISWExchange swExchange, ILogger logger, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter) : base(logger, swExchange, executionAlgoHelper, currencyConverter)
    {
    }
    public override async Task TestPublicData()
    {
        // Only instrument kinds that have tradeable SW instruments are tested, so kinds with no
        // tradeable instrument are skipped.
        List<ExchangeInstrumentKind> tradeableExchangeInstrumentKinds = GetTradeableExchangeInstrumentKindsFromSWInstruments();
        await TestPublicDataByExchangeInstrumentKind(tradeableExchangeInstrumentKinds);
    }
    public async override Task SwitchPositionModeToOneWay()
    {
        string symbolSW = "BTCUSDT-Perp(USDT)";
        AccountInstrumentDTO accountInstrument;
        // A missing account instrument is a hard failure that throws. A rejected mode change below
        // is only logged as an error.
        if (!_swExchange.TryGetAccountInstrument(symbolSW, out accountInstrument))
        {
            throw new Exception("Could not find AccountInstrument " + symbolSW + " on Exchange " + _swExchange.IBob.ExchangeName.ToString());
        }
        // The change is requested only when the instrument is currently in Hedge mode. If it is
        // already one-way, no call is made, but the info line is still written.
        if (accountInstrument.PositionMode == MITEVEX.Models.EngineModels.PositionMode.Hedge)
        {
            SWPositionModeFeedback res = await _swExchange.ChangePositionMode(symbolSW, MITEVEX.Models.EngineModels.PositionMode.OneWay, true);
            if (!res.Success)
            {
                await _logger.Error($"Failed to switch positionMode to One-way mode for symbol {symbolSW}. Error message: {res.ErrorMessage}", nameof(SwitchPositionModeToOneWay));
            }
        }
        // This info line is written even after a failed switch has been logged, because it only
        // reports that nothing threw.
        await _logger.Info($"No exceptions when switching positionMode to One-way mode on Exchange {_swExchange.IBob.ExchangeName.ToString()}");
    }
    public async override Task SwitchPositionModeToHedgeMode()
    {
        string symbolSW = "BTCUSDT-Perp(USDT)";
        AccountInstrumentDTO accountInstrument;
        if (!_swExchange.TryGetAccountInstrument(symbolSW, out accountInstrument))
        {
            throw new Exception("Could not find AccountInstrument " + symbolSW + " on Exchange " + _swExchange.IBob.ExchangeName.ToString());
        }
        // This mirrors the one-way switch: the change is requested only from OneWay, and the info
        // line is written either way.
        if (accountInstrument.PositionMode == MITEVEX.Models.EngineModels.PositionMode.OneWay)
        {
            SWPositionModeFeedback res = await _swExchange.ChangePositionMode(symbolSW, MITEVEX.Models.EngineModels.PositionMode.Hedge, true);
            if (!res.Success)
            {
                await _logger.Error($"Failed to switch positionMode to Hedge mode for symbol {symbolSW}. Error message: {res.ErrorMessage}", nameof(SwitchPositionModeToHedgeMode));
            }
        }
        await _logger.Info($"No exceptions when switching positionMode to Hedge mode on Exchange {_swExchange.IBob.ExchangeName.ToString()}");
    }
    public override async Task OpenOutTheMoneyOrders()
    {
        // The three symbols are awaited one after another: spot, the USDT-settled perpetual and
        // the BTC-settled perpetual. An exception on one symbol stops the later ones.
        await OpenTwoOutTheMoneyOrders("BTCUSDT");
        await OpenTwoOutTheMoneyOrders("BTCUSDT-Perp(USDT)");
        await OpenTwoOutTheMoneyOrders("BTCUSD-Perp(BTC)");
    }
    public override async Task OpenSmallPositionsUsingMarketOrders()
    {
        // The two perpetuals are tested concurrently, and the combined await goes through
        // WithAggregatedExceptions.
        await Task.WhenAll(
            OpenSmallPositionsUsingMarketOrders("BTCUSDT-Perp(USDT)"),
            OpenSmallPositionsUsingMarketOrders("BTCUSD-Perp(BTC)")
        ).WithAggregatedExceptions();
    }
    public override async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
    {
        // Same concurrent pattern as the market-order test, but using into-the-money IOC limit
        // orders on the same two perpetuals.
        await Task.WhenAll(
            OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("BTCUSDT-Perp(USDT)"),
            OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders("BTCUSD-Perp(BTC)")
            ).WithAggregatedExceptions();
    }
    public override async Task TradeIntoSmallPositionUsingSmartTWAP()
    {
        await TradeIntoSmallPositionUsingSmartTWAP("ADAUSDT-Perp(USDT)");
    }
    public override void Dispose()
    {
        // do nothing
    }
}
