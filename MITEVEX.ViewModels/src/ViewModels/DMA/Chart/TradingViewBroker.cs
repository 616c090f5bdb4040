/*
 * Exposes the app's cached orders, positions, fills, order-ticket preview and persistence service
 * through the TradingView broker interface. The read methods build projections through
 * TradingViewTradingProjector from the live cache contents and convert decimals to doubles for the
 * chart. The amend, cancel and close commands find their target by chart ID in the current context
 * and take a snapshot of it. Each stage callback then checks the context and the target before and
 * after reporting progress. A detected change throws OperationCanceledException, which each
 * command turns into a not-successful result instead of letting it propagate. The context delegate
 * is called again on every operation, so no selection is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.TradingView;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart;

public sealed class TradingViewBroker : ITradingViewBroker
{
    /// <summary>
    /// Persistence results are sent back to the chart with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions PersistenceJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Returns null when there is no usable account or instrument context; reads then give empty or
    /// null data and commands fail early.
    /// </summary>
    private readonly Func<TradingViewAccountContext?> _getContext;
    private readonly ISWFunnel _funnel;
    private readonly OrdersDTOSource _orders;
    private readonly PositionsDTOSource _positions;
    private readonly PositionCloseCommandService _positionCommands;
    private readonly TradingViewOrderTicketPreviewService _ticketPreview;
    private readonly ITradingViewPersistenceService _persistence;

    public TradingViewBroker(
        Func<TradingViewAccountContext?> getContext,
        ISWFunnel funnel,
        OrdersDTOSource orders,
        PositionsDTOSource positions,
        PositionCloseCommandService positionCommands,
        TradingViewOrderTicketPreviewService ticketPreview,
        ITradingViewPersistenceService persistence)
    {
        _getContext = getContext;
        _funnel = funnel;
        _orders = orders;
        _positions = positions;
        _positionCommands = positionCommands;
        _ticketPreview = ticketPreview;
        _persistence = persistence;
    }

    /// <summary>
    /// Passes an empty set, so the projector is given no previously known order IDs.
    /// </summary>
    public ValueTask<TradingViewBrokerState> GetStateAsync(CancellationToken cancellationToken = default) =>
        GetStateAsync(new HashSet<string>(), cancellationToken);

    public ValueTask<TradingViewBrokerState> GetStateAsync(IReadOnlySet<string> knownOrderIds, CancellationToken cancellationToken)
    {
        // Cancellation is checked only once, because the rest of the work is synchronous and the
        // result is wrapped in an already completed ValueTask.
        cancellationToken.ThrowIfCancellationRequested();
        var state = TradingViewTradingProjector.CreateState(
            _getContext(),
            _orders.Cache.Items,
            _positions.Cache.Items,
            knownOrderIds);
        return ValueTask.FromResult(new TradingViewBrokerState(
            state.Account is null ? null : ToBroker(state.Account),
            state.Orders.Select(ToBroker).ToArray(),
            state.Positions.Select(ToBroker).ToArray()));
    }

    public ValueTask<IReadOnlyList<TradingViewBrokerExecution>> GetExecutionsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Flattens the AddedOrUpdated items of every fill notification into one sequence before
        // the projector filters and builds the snapshot.
        var fills = _funnel.GetFills().SelectMany(notification => notification.AddedOrUpdated);
        var executions = TradingViewTradingProjector.CreateExecutionSnapshot(
            _getContext(),
            fills,
            1000)
            .Select(static execution => ToBroker(execution))
            .ToArray();
        return ValueTask.FromResult<IReadOnlyList<TradingViewBrokerExecution>>(executions);
    }

    public ValueTask<TradingViewTicketPreview?> GetTicketPreviewAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var context = _getContext();
        // A missing preview service and an empty preview both lead to a null result.
        var preview = _ticketPreview?.Current;
        // Rejects a preview built for a different account, instrument hash or SymbolSW, so that a
        // ticket from another chart is never drawn on this one.
        if (context is null ||
            preview is null ||
            preview.AccountId != context.AccountId ||
            preview.InstrumentHashCode != context.InstrumentHashCode ||
            preview.SymbolSW != context.SymbolSW)
        {
            return ValueTask.FromResult<TradingViewTicketPreview?>(null);
        }

        // A line without a quantity is sent as 0, and both the price and the quantity are
        // converted from decimal to double.
        var lines = preview.Lines
            .Select(static (line) => new TradingViewTicketPreviewLine(
                line.Id,
                line.Role,
                line.Side,
                (double)line.Price,
                (double)line.Quantity.GetValueOrDefault(),
                line.Label,
                line.Tooltip,
                line.Editable))
            .ToArray();
        return ValueTask.FromResult<TradingViewTicketPreview?>(new TradingViewTicketPreview(lines));
    }

    public async ValueTask<TradingViewBrokerCommandResult> ModifyOrderPriceAsync(
        string orderId,
        double requestedPrice,
        Func<string, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken = default)
    {
        // Checked before the cast to decimal below, which would throw for NaN, infinity or any
        // value above decimal.MaxValue (about 7.9e28); a request of 1e30, for example, is rejected
        // here.
        if (!double.IsFinite(requestedPrice) || requestedPrice <= 0 || requestedPrice > (double)decimal.MaxValue)
        {
            return TradingViewBrokerCommandResult.Failed("The requested price is invalid.");
        }

        var context = _getContext();
        var order = FindOrder(context, orderId);
        // The `is not > 0m` pattern also rejects a null step, and a positive step is needed
        // because the requested price is rounded to it. The projector must also report that the
        // order's price can still be modified.
        if (context is null || order is null || context.PriceStepSize is not > 0m ||
            TradingViewTradingProjector.CreateOrder(order, context)?.CanModifyPrice != true)
        {
            return TradingViewBrokerCommandResult.Failed("The order is no longer available for amendment.");
        }

        // A copy of the order as found at the start; every stage check compares the live order
        // against it by UniqueId and SourceGuid.
        var expectedOrder = order with { };
        var price = TradingViewTradingProjector.RoundPriceToStep((decimal)requestedPrice, context.PriceStepSize.Value);
        try
        {
            // The boolean result from AmendOrderPrice decides success. The stage callback can
            // abort the amendment by throwing from inside it.
            return await _orders.AmendOrderPrice(
                order,
                price,
                OrderCreationSource.TradingView,
                stage => ReportOrderStageAsync(
                    context,
                    orderId,
                    expectedOrder,
                    requireAmendment: true,
                    stage,
                    onProgress,
                    cancellationToken)).ConfigureAwait(false)
                ? new TradingViewBrokerCommandResult(true)
                : TradingViewBrokerCommandResult.Failed("The order price was not changed.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the stage checks or from the caller's token ends up here, and the
            // message tells the chart that its selection went stale.
            return new TradingViewBrokerCommandResult(
                false,
                true,
                "The selected order changed before the command completed.");
        }
    }

    public async ValueTask<TradingViewBrokerCommandResult> CancelOrderAsync(
        string orderId,
        Func<string, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken = default)
    {
        var context = _getContext();
        var order = FindOrder(context, orderId);
        if (context is null ||
            order is null ||
            TradingViewTradingProjector.CreateOrder(order, context)?.CanCancel != true)
        {
            return TradingViewBrokerCommandResult.Failed("The order is no longer available for cancellation.");
        }

        // A snapshot of the order for the identity checks at each stage, as in the amend command.
        var expectedOrder = order with { };
        try
        {
            // CancelOrders takes a list, so the single target order is wrapped in a one-item list.
            return await _orders.CancelOrders(
                new List<SWOrderDTO>(1) { order },
                OrderCreationSource.TradingView,
                stage => ReportOrderStageAsync(
                    context,
                    orderId,
                    expectedOrder,
                    requireAmendment: false,
                    stage,
                    onProgress,
                    cancellationToken)).ConfigureAwait(false)
                ? new TradingViewBrokerCommandResult(true)
                : TradingViewBrokerCommandResult.Failed("The order was not canceled.");
        }
        catch (OperationCanceledException)
        {
            return new TradingViewBrokerCommandResult(
                false,
                true,
                "The selected order changed before the command completed.");
        }
    }

    public async ValueTask<TradingViewBrokerCommandResult> ClosePositionAsync(
        string positionId,
        Func<string, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken = default)
    {
        var context = _getContext();
        var position = FindPosition(context, positionId);
        // The projector decides whether this position may be closed in the current context before
        // any command is sent.
        if (context is null || position is null || !TradingViewTradingProjector.CanClosePosition(position, context))
        {
            return TradingViewBrokerCommandResult.Failed("The position is no longer available for closing.");
        }

        // Compared against the live position through PositionCloseCommandService.MatchesSnapshot
        // at each stage.
        var expectedPosition = position with { };
        try
        {
            var result = await _positionCommands.CloseAtMarket(
                position,
                OrderCreationSource.TradingView,
                async stage =>
                {
                    // The position is checked again after awaiting onProgress, because the chart
                    // callback can take long enough for the position or the context to change.
                    cancellationToken.ThrowIfCancellationRequested();
                    ThrowIfPositionChanged(context, positionId, expectedPosition);
                    await onProgress(MapStage(stage), cancellationToken).ConfigureAwait(false);
                    ThrowIfPositionChanged(context, positionId, expectedPosition);
                }).ConfigureAwait(false);

            // A Canceled close result sets the second flag without a message. Any result other
            // than Succeeded or Canceled counts as a failure.
            return result switch
            {
                PositionCloseCommandResult.Succeeded => new TradingViewBrokerCommandResult(true),
                PositionCloseCommandResult.Canceled => new TradingViewBrokerCommandResult(false, true),
                _ => TradingViewBrokerCommandResult.Failed("The position was not closed.")
            };
        }
        catch (OperationCanceledException)
        {
            return new TradingViewBrokerCommandResult(
                false,
                true,
                "The selected position changed before the command completed.");
        }
    }

    public ValueTask MoveTicketPreviewLinePriceAsync(
        string lineId,
        double requestedPrice,
        CancellationToken cancellationToken = default)
    {
        // Only cancellation throws here. A missing context or an invalid price is silently
        // ignored, and the outcome of TryRequestPriceChange is discarded, so the caller never
        // learns whether the line moved.
        cancellationToken.ThrowIfCancellationRequested();
        var context = _getContext();
        if (context is not null &&
            double.IsFinite(requestedPrice) &&
            requestedPrice > 0 &&
            requestedPrice <= (double)decimal.MaxValue)
        {
            _ticketPreview?.TryRequestPriceChange(
                context.AccountId,
                context.InstrumentHashCode,
                context.SymbolSW,
                lineId,
                (decimal)requestedPrice);
        }

        return ValueTask.CompletedTask;
    }

    public async ValueTask<JsonElement> ExecutePersistenceCommandAsync(
        string operation,
        JsonElement payload,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The operation name is matched case-insensitively. Enum.TryParse also accepts numeric
        // strings.
        if (!Enum.TryParse(operation, ignoreCase: true, out TradingViewPersistenceOperation persistenceOperation))
        {
            // An unknown operation throws instead of returning an error value, unlike the trading
            // commands.
            throw new InvalidDataException($"Unsupported TradingView persistence operation '{operation}'.");
        }

        var result = await _persistence.ExecuteAsync(persistenceOperation, payload).ConfigureAwait(false);
        // Serializing as object makes System.Text.Json write the runtime type's properties, not
        // those of a declared base type.
        return JsonSerializer.SerializeToElement<object>(result, PersistenceJsonOptions);
    }

    /// <summary>
    /// Turns one incoming fill notification into upserts and deleted keys for the chart, using the
    /// context current at the time of the call. Deleted keys are passed through unchanged.
    /// </summary>
    public TradingViewBrokerExecutionDelta CreateExecutionDelta(SWFillNotification notification)
    {
        var delta = TradingViewTradingProjector.CreateExecutionDelta(_getContext(), notification);
        return new TradingViewBrokerExecutionDelta(
            delta.Upserts.Select(ToBroker).ToArray(),
            delta.DeletedKeys);
    }

    /// <summary>
    /// Called for each command stage. The order of steps is check, report, check again, so a change
    /// during the awaited progress report still aborts the command before the next stage.
    /// </summary>
    private async Task ReportOrderStageAsync(
        TradingViewAccountContext? expectedContext,
        string orderId,
        SWOrderDTO expectedOrder,
        bool requireAmendment,
        TradingCommandStage stage,
        Func<string, CancellationToken, ValueTask> onProgress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfOrderChanged(expectedContext, orderId, expectedOrder, requireAmendment);
        await onProgress(MapStage(stage), cancellationToken).ConfigureAwait(false);
        ThrowIfOrderChanged(expectedContext, orderId, expectedOrder, requireAmendment);
    }

    /// <summary>
    /// Order identity is judged only by UniqueId and SourceGuid, so changes to other fields, such
    /// as the price after an amendment, do not count as a different order. Whether the order can
    /// still be amended or canceled is computed again from its live state.
    /// </summary>
    private void ThrowIfOrderChanged(
        TradingViewAccountContext? expectedContext,
        string orderId,
        SWOrderDTO expectedOrder,
        bool requireAmendment)
    {
        // The lookup uses the context captured at the start of the command. Whether the selection
        // has since changed is tested separately against the live context.
        var current = FindOrder(expectedContext, orderId);
        if (!MatchesCurrentContext(expectedContext) ||
            current is null ||
            current.UniqueId != expectedOrder.UniqueId ||
            current.SourceGuid != expectedOrder.SourceGuid)
        {
            throw new OperationCanceledException("The selected TradingView order changed.");
        }

        var order = TradingViewTradingProjector.CreateOrder(current, expectedContext);
        // Amend commands need CanModifyPrice and cancel commands need CanCancel; a null projection
        // fails either test.
        if (requireAmendment ? order?.CanModifyPrice != true : order?.CanCancel != true)
        {
            throw new OperationCanceledException("The selected TradingView order is no longer interactive.");
        }
    }

    private void ThrowIfPositionChanged(
        TradingViewAccountContext? expectedContext,
        string positionId,
        SWPositionDTO expectedPosition)
    {
        var current = FindPosition(expectedContext, positionId);
        if (!MatchesCurrentContext(expectedContext) ||
            current is null ||
            !PositionCloseCommandService.MatchesSnapshot(expectedPosition, current))
        {
            throw new OperationCanceledException("The selected TradingView position changed.");
        }
    }

    /// <summary>
    /// A linear scan of the order cache. It returns the first order in the context whose ID, built
    /// from account, kind "order" and UniqueId, equals the chart's ID, or null if none matches.
    /// </summary>
    private SWOrderDTO? FindOrder(TradingViewAccountContext? context, string orderId)
    {
        if (context is null)
        {
            return null;
        }

        return _orders.Cache.Items.FirstOrDefault(order =>
            TradingViewTradingProjector.MatchesContext(order, context) &&
            TradingViewTradingProjector.BuildEntityId(context.AccountId, "order", order.UniqueId) == orderId);
    }

    /// <summary>
    /// Same lookup as for orders, but over the position cache and with kind "position".
    /// </summary>
    private SWPositionDTO? FindPosition(TradingViewAccountContext? context, string positionId)
    {
        if (context is null)
        {
            return null;
        }

        return _positions.Cache.Items.FirstOrDefault(position =>
            TradingViewTradingProjector.MatchesContext(position, context) &&
            TradingViewTradingProjector.BuildEntityId(context.AccountId, "position", position.UniqueId) == positionId);
    }

    /// <summary>
    /// Any difference in account, instrument hash, exchange, site or either symbol field, such as
    /// switching the chart to another symbol, makes the captured context count as stale.
    /// </summary>
    private bool MatchesCurrentContext(TradingViewAccountContext expected)
    {
        var context = _getContext();
        return context is not null &&
               context.AccountId == expected.AccountId &&
               context.InstrumentHashCode == expected.InstrumentHashCode &&
               context.ExchangeName == expected.ExchangeName &&
               context.ExchangeSite == expected.ExchangeSite &&
               context.SymbolSW == expected.SymbolSW &&
               context.Symbol == expected.Symbol;
    }

    /// <summary>
    /// Produces the stage names passed to onProgress. An unknown stage throws
    /// ArgumentOutOfRangeException, which the commands' catch blocks do not catch because it is not
    /// an OperationCanceledException.
    /// </summary>
    private static string MapStage(TradingCommandStage stage) =>
        stage switch
        {
            TradingCommandStage.Preparing => "preparing",
            TradingCommandStage.AwaitingConfirmation => "awaitingConfirmation",
            TradingCommandStage.Executing => "executing",
            _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, null)
        };

    /// <summary>
    /// Null price and quantity limits stay null; values that are present are converted from decimal
    /// to double.
    /// </summary>
    private static TradingViewBrokerAccount ToBroker(TradingViewAccountProjection account) =>
        new(
            account.Id,
            account.Name,
            account.Symbol,
            account.TradingEnabled,
            account.TradingDisabledReason,
            account.PriceStep is null ? null : (double)account.PriceStep.Value,
            account.QuantityStep is null ? null : (double)account.QuantityStep.Value,
            account.MinimumQuantity is null ? null : (double)account.MinimumQuantity.Value,
            account.MaximumQuantity is null ? null : (double)account.MaximumQuantity.Value,
            account.QuantityUnit,
            account.BaseCurrency,
            account.QuoteCurrency,
            account.SupportsPositionClose);

    /// <summary>
    /// Quantities and prices are converted to double, and a missing limit or stop price stays null.
    /// </summary>
    private static TradingViewBrokerOrder ToBroker(TradingViewOrderProjection order) =>
        new(
            order.Id,
            order.Symbol,
            order.Type,
            order.Side,
            (double)order.Quantity,
            (double)order.FilledQuantity,
            order.Status,
            order.LimitPrice is null ? null : (double)order.LimitPrice.Value,
            order.StopPrice is null ? null : (double)order.StopPrice.Value,
            order.UpdateTime,
            order.CanModifyPrice,
            order.CanCancel,
            order.AccountName,
            order.Description);

    /// <summary>
    /// Quantity, average price and profit or loss are all converted from decimal to double for the
    /// chart.
    /// </summary>
    private static TradingViewBrokerPosition ToBroker(TradingViewPositionProjection position) =>
        new(
            position.Id,
            position.Symbol,
            position.Side,
            (double)position.Quantity,
            (double)position.AveragePrice,
            (double)position.ProfitLoss,
            position.UpdateTime,
            position.CanClose,
            position.AccountName,
            position.Description);

    /// <summary>
    /// Price and quantity become doubles; the key, symbol, side and time pass through unchanged.
    /// </summary>
    private static TradingViewBrokerExecution ToBroker(TradingViewExecutionProjection execution) =>
        new(
            execution.Key,
            execution.Symbol,
            (double)execution.Price,
            (double)execution.Quantity,
            execution.Side,
            execution.Time);
}
