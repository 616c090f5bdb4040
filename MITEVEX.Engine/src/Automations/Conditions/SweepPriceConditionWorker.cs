/*
 * Watches the instrument's full order book and fires when a market order of the configured size
 * would fill completely past TargetPrice. Each snapshot goes from the feed callback into a buffer,
 * and the buffer method estimates the fill, stores the average price in LastValue and may raise
 * the condition. EvaluateConditionIsMet reads that stored price with inclusive comparisons.
 * Initialize must run before snapshots can be queued. ShutdownCondition_Internal unsubscribes with
 * the same subscription object, clears the timer and disposes the buffer.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Automations.Conditions;

/// <summary>
/// Fires when a market order of the configured size would fill completely at an average price
/// beyond TargetPrice.
/// </summary>
internal class SweepPriceConditionWorker : PriceOverTimeBasedConditionWorker
{
    private readonly SweepPriceConditionModel _sweepPriceConditionModel;
    private readonly SWOrderBookSubscription _orderbookSubscription;

    /// <summary>
    /// Stays null until Initialize runs for a sweep model, and until then every incoming snapshot
    /// is dropped.
    /// </summary>
    private SWBuffer<OrderBookSnapshot>? _orderBookSnapshotBuffer;

    public SweepPriceConditionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, IBob bob, SweepPriceConditionModel sweepPriceConditionModel, AutomationServicePackage automationServicePackage) : base(logger, bob, sweepPriceConditionModel, automationServicePackage)
    {
        _sweepPriceConditionModel = sweepPriceConditionModel;
        // Built once so the same subscription instance is passed to both subscribe and
        // unsubscribe.
        _orderbookSubscription = new(OrderBookSnapshotCallback, _sweepPriceConditionModel.Instrument, _sweepPriceConditionModel.Instrument.DefaultQuantityCurrencyType);
    }

    protected override async Task Initialize()
    {
        // With any other model type, no buffer is created and nothing subscribes, so this
        // condition never receives a snapshot.
        if (ConditionModelBase is not SweepPriceConditionModel)
        {
            return;
        }

        _orderBookSnapshotBuffer = AutomationServicePackage.BufferManager.CreateAllItemsBuffer<OrderBookSnapshot>(OrderBookSnapshotBufferMethod, "Automations|OrderBook");

        AddLogEntry($"Subscribing to Order Book feed for {_sweepPriceConditionModel.Instrument.SymbolSW}", AutomationLogLevel.Info);

        if (Bob is not null)
        {
            await Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, _sweepPriceConditionModel.Instrument.SymbolSW, _orderbookSubscription);
        }
    }

    protected override bool? EvaluateConditionIsMet()
    {
        // A null LastValue means no snapshot has been processed yet, so the result is left
        // undecided rather than false.
        if(LastValue is not decimal lastPrice)
        {
            return null;
        }

        if(_sweepPriceConditionModel.Parameters.PriceBasedConditionOperator == PriceBasedConditionOperators.LessThan)
        {
            // The comparison is inclusive: a stored price of 100 against a target of 100 counts as
            // met, although the snapshot path would not fire on it.
            return lastPrice <= _sweepPriceConditionModel.Parameters.TargetPrice;
        }

        if (_sweepPriceConditionModel.Parameters.PriceBasedConditionOperator == PriceBasedConditionOperators.GreaterThan)
        {
            return lastPrice >= _sweepPriceConditionModel.Parameters.TargetPrice;
        }

        // Any operator other than LessThan or GreaterThan is never met.
        return false;
    }

    /// <summary>
    /// The feed callback only enqueues, and the estimate runs later in
    /// OrderBookSnapshotBufferMethod.
    /// </summary>
    private Task OrderBookSnapshotCallback(OrderBookSnapshot snapshot)
    {
        return _orderBookSnapshotBuffer?.Enqueue(snapshot) ?? Task.CompletedTask;
    }

    private async Task OrderBookSnapshotBufferMethod(OrderBookSnapshot snapshot)
    {
        try
        {
            decimal quantity = _sweepPriceConditionModel.SweepPriceParameters.Quantity;

            if(_sweepPriceConditionModel.SweepPriceParameters.Side == BuySell.Sell)
            {
                // The sign carries the side into EstimateMarketFill. A sell of 2 or -2 becomes -2,
                // and buy quantities pass through as configured.
                quantity = -1 * Math.Abs(quantity);
            }

            // FilledSize is compared with this signed quantity below, so for a sell a full fill
            // has to come back as the negative size.
            EstimatedMarketFill estimatedMarketFill = snapshot.EstimateMarketFill(quantity);

            // LastValue is stored before the comparisons, so EvaluateConditionIsMet sees the
            // latest estimate even when nothing fires.
            LastValue = estimatedMarketFill.AveragePrice;

            if (_sweepPriceConditionModel.Parameters.PriceBasedConditionOperator == PriceBasedConditionOperators.LessThan)
            {
                // Strict comparison, unlike EvaluateConditionIsMet. The whole quantity must fill,
                // so a book too thin for the full size never fires.
                if (estimatedMarketFill.AveragePrice < _sweepPriceConditionModel.Parameters.TargetPrice &&
                    estimatedMarketFill.FilledSize == quantity)
                {
                    // Calls RaiseConditionFired directly. This bypasses the base class's
                    // once-per-crossing flag and hold timer.
                    await RaiseConditionFired();
                    return;
                }
            }
            else if (_sweepPriceConditionModel.Parameters.PriceBasedConditionOperator == PriceBasedConditionOperators.GreaterThan)
            {
                // Same strict, full-fill test as the LessThan branch: with a target of 50, an
                // average of exactly 50 does not fire.
                if (estimatedMarketFill.AveragePrice > _sweepPriceConditionModel.Parameters.TargetPrice &&
                    estimatedMarketFill.FilledSize == quantity)
                {
                    await RaiseConditionFired();
                }
            }

            // Operators other than LessThan or GreaterThan update LastValue here but never fire.
            return;
        }
        catch (Exception exception)
        {
            // The exception is logged and not rethrown, so it does not propagate out of the buffer
            // method.
            await AutomationServicePackage.Logger.LogErrorMessageOnce($"There was an error with the automations processing an orderbook snapshot on {snapshot.ExchangeName}.", nameof(OrderBookSnapshotBufferMethod));
            await AutomationServicePackage.Logger.LogDebugMessageOnce($"There was an error with the automations processing an orderbook snapshot on {snapshot.ExchangeName}. Ex: {exception.Message}. Stack: {exception.StackTrace}");
        }
    }

    protected override async Task ShutdownCondition_Internal()
    {
        AddLogEntry($"Unsubscribing to Order Book feed for {_sweepPriceConditionModel.Instrument.SymbolSW}", AutomationLogLevel.Info);

        if (Bob is not null)
        {
            // Unsubscribing first stops the feed before the buffer it enqueues into is disposed
            // below.
            await Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, _sweepPriceConditionModel.Instrument.SymbolSW, _orderbookSubscription);
        }

        ClearTimer();
        AutomationServicePackage.BufferManager.DisposeOfBuffer(_orderBookSnapshotBuffer);
    }
}
