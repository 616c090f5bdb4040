/*
 * Feeds live trade prices for one instrument into the price-condition logic of its base class.
 * Initialize creates a buffer and subscribes to the trade feed. Each trade callback enqueues into
 * that buffer, and the buffer's handler passes the trade price on to NumberChangeCallBack.
 * Shutdown undoes this: it unsubscribes, cancels any pending hold timer and disposes of the
 * buffer.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using System.Text.Json;

namespace MITEVEX.Engine.Automations.Conditions;

internal class PriceBasedConditionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, IBob bob, LastPriceBasedConditionModel pricedBasedConditionModel, AutomationServicePackage automationServicePackage) : PriceOverTimeBasedConditionWorker(logger, bob, pricedBasedConditionModel, automationServicePackage)
{
    /// <summary>
    /// Set only in Initialize, and only when ConditionModelBase is a LastPriceBasedConditionModel,
    /// so CallBack_Trades checks for null before enqueuing.
    /// </summary>
    private SWBuffer<SWTradeDTO>? _tradesBuffer;

    public LastPriceBasedConditionModel PricedBasedConditionModel { get; init; } = pricedBasedConditionModel;

    protected override async Task Initialize()
    {
        if (ConditionModelBase is not LastPriceBasedConditionModel pricedBasedConditionModel)
        {
            return;
        }

        // The buffer is created before subscribing so that CallBack_Trades has somewhere to put
        // trades as soon as the feed starts delivering them.
        _tradesBuffer = AutomationServicePackage.BufferManager.CreateAllItemsBuffer<SWTradeDTO>(TradesBufferMethod, "Automations|Trades");

        AddLogEntry($"Subscribing to Trade feed for {pricedBasedConditionModel.Instrument.SymbolSW}", AutomationLogLevel.Info);

        if (Bob is not null)
        {
            await Bob.SubscribeToSWTrades(SWSubscribeType.Subscribe, pricedBasedConditionModel.Instrument.SymbolSW, CallBack_Trades);
        }
    }

    /// <summary>
    /// Handed to the feed as the subscriber; it only enqueues, and price evaluation happens later
    /// in TradesBufferMethod when the buffer processes the item.
    /// </summary>
    private Task CallBack_Trades(SWTradeDTO trade)
    {
        return _tradesBuffer?.Enqueue(trade) ?? Task.CompletedTask;
    }

    private Task TradesBufferMethod(SWTradeDTO trade)
    {
        // Only the trade price is used; no other trade field takes part in the condition.
        return NumberChangeCallBack(trade.Price);
    }

    protected override async Task ShutdownCondition_Internal()
    {
        AddLogEntry($"Unsubscribing to Trade feed for {PricedBasedConditionModel.Instrument.SymbolSW}", AutomationLogLevel.Info);

        if (Bob is not null)
        {
            try
            {
                // The same callback passed at subscribe time is passed again to unsubscribe.
                await Bob.SubscribeToSWTrades(SWSubscribeType.Unsubscribe, PricedBasedConditionModel.Instrument.SymbolSW, CallBack_Trades);
            }
            catch (Exception exception)
            {
                // A failed unsubscribe is logged with the symbol, exchange and site values from
                // both the parameters and the instrument, and shutdown carries on so the timer and
                // buffer below are still released.
                await AutomationServicePackage.Logger.Error(
                    $"Trade feed unsubscribe failed for automation {AutomationModel?.Name} ({AutomationModel?.Id}), condition {ConditionModelBase.Id}; continuing shutdown. " +
                    $"Parameters.SymbolSW={JsonSerializer.Serialize(PricedBasedConditionModel.Parameters.SymbolSW)}, " +
                    $"Instrument.SymbolSW={JsonSerializer.Serialize(PricedBasedConditionModel.Instrument.SymbolSW)}, " +
                    $"Parameters.ExchangeName={PricedBasedConditionModel.Parameters.ExchangeName}, Parameters.Site={PricedBasedConditionModel.Parameters.Site}, " +
                    $"Instrument.ExchangeName={PricedBasedConditionModel.Instrument.ExchangeName}, Instrument.ExchangeSite={PricedBasedConditionModel.Instrument.ExchangeSite}. " +
                    $"Exception: {exception}",
                    nameof(ShutdownCondition_Internal));
            }
        }

        // Stops any pending hold-period timer started by the base class before the buffer is
        // disposed of.
        ClearTimer();
        AutomationServicePackage.BufferManager.DisposeOfBuffer(_tradesBuffer);
    }
}
