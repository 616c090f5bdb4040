/*
 * Turns order, position and fill records into chart-facing projection records for a single account
 * and instrument context. CreateState filters orders and positions to that context through
 * MatchesContext and CreateOrder or CreatePosition, and builds an account projection next to them.
 * Executions are handled separately: CreateExecutionSnapshot builds a capped full list, and
 * CreateExecutionDelta turns one fill notification into changed records and deleted keys. Every
 * entity key has the form "accountId|type|uniqueId" from BuildEntityId, and CreateState parses
 * that form back to recognise orders the caller already holds. All members are static and share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart;

public static class TradingViewTradingProjector
{
    /// <summary>
    /// Default cap for CreateExecutionSnapshot. When more fills qualify, only the newest this many
    /// are kept.
    /// </summary>
    public const int MaximumExecutionSnapshotCount = 1000;

    public static TradingViewTradingState CreateState(
        TradingViewAccountContext? context,
        IEnumerable<SWOrderDTO> orders,
        IEnumerable<SWPositionDTO> positions,
        IReadOnlySet<string>? knownOrderIds = null)
    {
        // A null context gives a state with no account projection and empty order and position
        // lists.
        if (context == null)
        {
            return new TradingViewTradingState(null, [], []);
        }

        // Recovers order unique ids from keys the caller already holds. With account "A1", the key
        // "A1|order|42" adds 42. Keys for other accounts, other entity types, or with a
        // non-integer suffix are skipped.
        HashSet<int> knownUniqueIds = [];
        if (knownOrderIds != null && knownOrderIds.Count > 0)
        {
            string prefix = context.AccountId + "|order|";
            foreach (string knownOrderId in knownOrderIds)
            {
                if (knownOrderId.StartsWith(prefix, StringComparison.Ordinal)
                    && int.TryParse(knownOrderId.AsSpan(prefix.Length), out int uniqueId))
                {
                    knownUniqueIds.Add(uniqueId);
                }
            }
        }

        // Orders that are active and in an active state always pass. Filled, cancelled or trashed
        // orders pass only when their id was already known, so the chart receives the final state
        // of orders it already shows but never gains finished orders it never saw. Orders that
        // CreateOrder rejects are dropped by OfType.
        List<TradingViewOrderProjection> orderProjections = orders
            .Where(order => MatchesContext(order, context))
            .Where(order => (order.IsActive && IsActiveOrderState(order.OrderState))
                || ((order.OrderState == OrderState.Filled
                        || order.OrderState == OrderState.Cancelled
                        || order.OrderState == OrderState.Trashed)
                    && knownUniqueIds.Contains(order.UniqueId)))
            .Select(order => CreateOrder(order, context))
            .OfType<TradingViewOrderProjection>()
            .ToList();

        List<TradingViewPositionProjection> positionProjections = positions
            .Where(position => MatchesContext(position, context))
            .Select(position => CreatePosition(position, context))
            .OfType<TradingViewPositionProjection>()
            .ToList();

        // The last argument is true only when at least one position survives and every one of them
        // can be closed. With no positions it is false.
        TradingViewAccountProjection account = new(
            context.AccountId,
            context.AccountName,
            context.Symbol,
            context.TradingEnabled,
            context.TradingDisabledReason,
            context.PriceStepSize,
            context.QuantityStepSize,
            context.MinimumQuantity,
            context.MaximumQuantity,
            context.QuantityUnit,
            context.BaseCurrency,
            context.QuoteCurrency,
            positionProjections.Count > 0 && positionProjections.All(position => position.CanClose));

        return new TradingViewTradingState(account, orderProjections, positionProjections);
    }

    public static bool MatchesContext(SWOrderDTO order, TradingViewAccountContext context)
    {
        // The account id must match exactly before instrument matching is tried.
        return order.ApiKeyUniqueId == context.AccountId
            && MatchesInstrument(
                order.InstrumentHashCode,
                order.ExchangeName,
                order.ExchangeSite,
                order.SymbolSW,
                context);
    }

    public static bool MatchesContext(SWPositionDTO position, TradingViewAccountContext context)
    {
        return position.ApiKeyUniqueId == context.AccountId
            && MatchesInstrument(
                position.InstrumentHashCode,
                position.ExchangeName,
                position.ExchangeSite,
                position.SymbolSW,
                context);
    }

    public static bool MatchesContext(SWFillDTO fill, TradingViewAccountContext context)
    {
        // Fills are matched on exchange name, site and symbol only. No instrument hash takes part.
        return fill.ApiKeyUniqueId == context.AccountId
            && fill.ExchangeName == context.ExchangeName
            && fill.ExchangeSite == context.ExchangeSite
            && fill.SymbolSW == context.SymbolSW;
    }

    /// <summary>
    /// Returns null when the order type has no chart mapping, when no limit or stop price is
    /// available, or when status or side cannot be mapped.
    /// </summary>
    public static TradingViewOrderProjection? CreateOrder(SWOrderDTO order, TradingViewAccountContext context)
    {
        string? type = MapOrderType(order.OrderType);
        if (type == null)
        {
            return null;
        }

        (decimal? limitPrice, decimal? stopPrice) = GetOrderPrices(order, type);
        if (limitPrice == null && stopPrice == null)
        {
            return null;
        }

        string? status = MapOrderStatus(order.OrderState);
        string? side = MapOrderSide(order);
        if (status == null || side == null)
        {
            return null;
        }

        // Routed orders fail IsInteractiveOrderState, so they show as "placing" but are not
        // active. A null ExecutionAlgoOrder counts as an execution order. Dragging also requires
        // the order to be amendable and to have a limit price, so stop orders are never draggable.
        bool active = context.TradingEnabled && IsInteractiveOrderState(order.OrderState) && order.IsActive;
        bool isExecutionOrder = !order.ExecutionAlgoOrder.GetValueOrDefault();
        bool draggable = active && order.CanAmendOrder && isExecutionOrder && HasDraggablePrice(type, limitPrice, stopPrice);

        // Quantities are sent as absolute values, and a null filled quantity becomes 0.
        return new TradingViewOrderProjection(
            BuildEntityId(context.AccountId, "order", order.UniqueId),
            context.Symbol,
            type,
            side,
            Math.Abs(order.QuantityExchange),
            Math.Abs(order.FilledQuantity.GetValueOrDefault()),
            status,
            limitPrice,
            stopPrice,
            ToUnixTimeMilliseconds(order.LastUpdateTimeUTC),
            draggable,
            active && isExecutionOrder,
            order.AccountName,
            BuildOrderDescription(order));
    }

    public static TradingViewPositionProjection? CreatePosition(SWPositionDTO position, TradingViewAccountContext context)
    {
        // A flat position with zero quantity gets no projection.
        if (position.QuantityExchange == 0)
        {
            return null;
        }

        // The description is trimmed so that an empty unit leaves no trailing space.
        return new TradingViewPositionProjection(
            BuildEntityId(context.AccountId, "position", position.UniqueId),
            context.Symbol,
            MapPositionSide(position),
            Math.Abs(position.QuantityExchange),
            position.EntryPriceQuoteCurrency,
            position.UnrealisedPnLQuoteCurrency.GetValueOrDefault(),
            ToUnixTimeMilliseconds(position.LastUpdateTimeUTC),
            CanClosePosition(position, context),
            position.AccountName,
            $"{position.PositionSide} {position.QuantityExchangeUnit}".Trim());
    }

    public static TradingViewExecutionProjection? CreateExecution(SWFillDTO fill, TradingViewAccountContext context)
    {
        // A fill is rejected when it is outside the context, has a non-positive price or zero
        // quantity, or has a default execution time. Its side must also be Buy or Sell.
        if (!MatchesContext(fill, context)
            || fill.Price <= 0
            || fill.FilledQuantity == 0
            || fill.ExecutionTimeUTC == default)
        {
            return null;
        }

        string? side = fill.BuySell switch
        {
            BuySell.Buy => "buy",
            BuySell.Sell => "sell",
            _ => null
        };
        if (side == null)
        {
            return null;
        }

        // The key uses the fill's HashCode, so repeated reports of the same fill collapse onto one
        // key.
        return new TradingViewExecutionProjection(
            BuildEntityId(context.AccountId, "execution", fill.HashCode),
            context.Symbol,
            fill.Price,
            Math.Abs(fill.FilledQuantity),
            side,
            ToUnixTimeMilliseconds(fill.ExecutionTimeUTC));
    }

    public static IReadOnlyList<TradingViewExecutionProjection> CreateExecutionSnapshot(
        TradingViewAccountContext context,
        IEnumerable<SWFillDTO> fills,
        int maximumCount = MaximumExecutionSnapshotCount)
    {
        // A null context or a non-positive cap returns an empty list.
        if (context == null || maximumCount <= 0)
        {
            return [];
        }

        // Keeps the latest record per key. It then sorts newest first, with the key descending as
        // tie-break, takes the cap, and re-sorts oldest first for output. Example: 1500 distinct
        // fills with a cap of 1000 give the newest 1000, returned in ascending time.
        return fills
            .Select(fill => CreateExecution(fill, context))
            .OfType<TradingViewExecutionProjection>()
            .GroupBy(execution => execution.Key, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(execution => execution.Time)
                .First())
            .OrderByDescending(execution => execution.Time)
            .ThenByDescending(execution => execution.Key, StringComparer.Ordinal)
            .Take(maximumCount)
            .OrderBy(execution => execution.Time)
            .ThenBy(execution => execution.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A null context yields an empty delta.
    /// </summary>
    public static TradingViewExecutionDelta CreateExecutionDelta(
        TradingViewAccountContext context,
        SWFillNotification notification)
    {
        if (context == null)
        {
            return new TradingViewExecutionDelta([], []);
        }

        // Keys of deleted fills are built exactly as CreateExecution builds them, so they line up
        // with keys sent earlier.
        HashSet<string> deletedKeys = notification.Deleted
            .Where(fill => MatchesContext(fill, context))
            .Select(fill => BuildEntityId(context.AccountId, "execution", fill.HashCode))
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);

        // The key is kept even when CreateExecution returns null, so an invalid update can be
        // turned into a deletion.
        List<(string Key, TradingViewExecutionProjection? Execution)> updates = notification.AddedOrUpdated
            .Where(fill => MatchesContext(fill, context))
            .Select(fill => (
                Key: BuildEntityId(context.AccountId, "execution", fill.HashCode),
                Execution: CreateExecution(fill, context)))
            .ToList();

        // An added or updated fill that no longer qualifies, such as one with zero quantity,
        // removes its earlier projection.
        deletedKeys.UnionWith(updates
            .Where(item => item.Execution == null)
            .Select(item => item.Key));

        // Any key in the deleted set is left out of the changed list. So a deletion wins when a
        // key is both deleted and updated, or when one of two updates for a key is invalid.
        // Duplicates keep the latest time and are output in ascending time then key order.
        List<TradingViewExecutionProjection> changed = updates
            .Select(item => item.Execution)
            .OfType<TradingViewExecutionProjection>()
            .Where(execution => !deletedKeys.Contains(execution.Key))
            .GroupBy(execution => execution.Key, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(execution => execution.Time)
                .First())
            .OrderBy(execution => execution.Time)
            .ThenBy(execution => execution.Key, StringComparer.Ordinal)
            .ToList();

        // Deleted keys are returned in ordinal order.
        return new TradingViewExecutionDelta(
            changed,
            deletedKeys.Order(StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// Requires trading to be enabled, close-at-market allowed, a nonzero id and quantity, a known
    /// side, and a matching context.
    /// </summary>
    public static bool CanClosePosition(SWPositionDTO position, TradingViewAccountContext context)
    {
        return context.TradingEnabled
            && position.CanCloseAtMarket
            && position.UniqueId != 0
            && position.QuantityExchange != 0
            && position.PositionSide != PositionSide.Unknown
            && MatchesContext(position, context);
    }

    public static decimal RoundPriceToStep(decimal price, decimal step)
    {
        // A zero or negative step returns the price unchanged.
        if (step <= 0)
        {
            return price;
        }

        // Example: price 100.37 with step 0.05 gives 2007.4, which rounds to 2007 and returns
        // 100.35. Price 100.375 gives exactly 2007.5, which rounds away from zero to 2008 and
        // returns 100.40.
        return Math.Round(price / step, 0, MidpointRounding.AwayFromZero) * step;
    }

    public static string BuildEntityId(string accountId, string entityType, int uniqueId)
    {
        return $"{accountId}|{entityType}|{uniqueId}";
    }

    /// <summary>
    /// Returns null when trading can be enabled. Otherwise it returns a sentence naming the first
    /// blocking problem, or listing both step-size problems together.
    /// </summary>
    public static string? GetTradingDisabledReason(MITEVEX.Models.DTO.Private.AccountInstrumentDTO? accountInstrument)
    {
        if (accountInstrument == null)
        {
            return "No account instrument is selected.";
        }

        if (string.IsNullOrWhiteSpace(accountInstrument.ApiKeyUniqueId))
        {
            return "The selected account instrument has no account identifier.";
        }

        List<string> invalidValues = [];
        if (accountInstrument.PriceStepSize == null)
        {
            invalidValues.Add("price step size is missing");
        }
        else if (accountInstrument.PriceStepSize <= 0)
        {
            invalidValues.Add($"price step size must be positive (received {accountInstrument.PriceStepSize})");
        }

        if (accountInstrument.QuantityStepSize == null)
        {
            invalidValues.Add("quantity step size is missing");
        }
        else if (accountInstrument.QuantityStepSize <= 0)
        {
            invalidValues.Add($"quantity step size must be positive (received {accountInstrument.QuantityStepSize})");
        }

        if (invalidValues.Count == 0)
        {
            return null;
        }

        // Example: a missing price step with a quantity step of 0 gives "price step size is
        // missing; quantity step size must be positive (received 0)."
        return string.Join("; ", invalidValues) + ".";
    }

    private static bool MatchesInstrument(
        int entityInstrumentHashCode,
        MITEVEX.WebService.Models.ExchangeName entityExchangeName,
        MITEVEX.WebService.Models.ExchangeSite entityExchangeSite,
        string? entitySymbol,
        TradingViewAccountContext context)
    {
        // The hash decides only when both sides have a nonzero value. Otherwise exchange name,
        // site and symbol must all match, using ordinal string equality, where two null symbols
        // count as equal.
        if (entityInstrumentHashCode != 0 && context.InstrumentHashCode != 0)
        {
            return entityInstrumentHashCode == context.InstrumentHashCode;
        }

        return entityExchangeName == context.ExchangeName
            && entityExchangeSite == context.ExchangeSite
            && entitySymbol == context.SymbolSW;
    }

    private static string? MapOrderType(OrderType orderType)
    {
        return orderType switch
        {
            OrderType.Limit => "limit",
            OrderType.StopMarket or OrderType.TakeProfitMarket or OrderType.EntryIfTouchedMarket => "stop",
            OrderType.StopLimit or OrderType.TakeProfitLimit or OrderType.EntryIfTouchedLimit => "stopLimit",
            _ => null
        };
    }

    /// <summary>
    /// Stop orders fall back to Price when no trigger price is set. A stop-limit with both prices
    /// null is later dropped by CreateOrder.
    /// </summary>
    private static (decimal? LimitPrice, decimal? StopPrice) GetOrderPrices(SWOrderDTO order, string type)
    {
        return type switch
        {
            "limit" => (order.Price, null),
            "stop" => (null, order.TriggerPrice ?? order.Price),
            "stopLimit" => (order.Price, order.TriggerPrice),
            _ => (null, null)
        };
    }

    /// <summary>
    /// Only limit prices can be dragged. A stop-limit with only a trigger price is not draggable.
    /// </summary>
    private static bool HasDraggablePrice(string type, decimal? limitPrice, decimal? stopPrice)
    {
        return type switch
        {
            "limit" => limitPrice != null,
            "stop" => false,
            "stopLimit" => limitPrice != null,
            _ => false
        };
    }

    /// <summary>
    /// Includes Routed, unlike IsInteractiveOrderState. This keeps routed orders visible in
    /// CreateState while CreateOrder marks them inactive.
    /// </summary>
    private static bool IsActiveOrderState(OrderState state)
    {
        return state is OrderState.Ready
            or OrderState.Routed
            or OrderState.Accepted
            or OrderState.PartiallyFilled
            or OrderState.OrderBook;
    }

    private static bool IsInteractiveOrderState(OrderState state)
    {
        return state is OrderState.Ready or OrderState.Accepted or OrderState.PartiallyFilled or OrderState.OrderBook;
    }

    /// <summary>
    /// States outside this list map to null, which makes CreateOrder drop the order.
    /// </summary>
    private static string? MapOrderStatus(OrderState state)
    {
        return state switch
        {
            OrderState.Ready or OrderState.Routed => "placing",
            OrderState.Accepted or OrderState.OrderBook => "working",
            OrderState.PartiallyFilled => "working",
            OrderState.Filled => "filled",
            OrderState.Cancelled => "canceled",
            OrderState.Trashed => "rejected",
            _ => null
        };
    }

    /// <summary>
    /// BuySell takes precedence, and OrderSide is consulted only when it is neither Buy nor Sell.
    /// </summary>
    private static string? MapOrderSide(SWOrderDTO order)
    {
        if (order.BuySell == BuySell.Buy)
        {
            return "buy";
        }

        if (order.BuySell == BuySell.Sell)
        {
            return "sell";
        }

        return order.OrderSide switch
        {
            OrderSide.Buy or OrderSide.BuyToOpen or OrderSide.BuyToClose => "buy",
            OrderSide.Sell or OrderSide.SellToOpen or OrderSide.SellToClose => "sell",
            _ => null
        };
    }

    /// <summary>
    /// An unknown side falls back on the quantity sign: negative gives "sell", otherwise "buy".
    /// </summary>
    private static string MapPositionSide(SWPositionDTO position)
    {
        return position.PositionSide switch
        {
            PositionSide.Long => "buy",
            PositionSide.Short => "sell",
            _ => position.QuantityExchange < 0 ? "sell" : "buy"
        };
    }

    private static string BuildOrderDescription(SWOrderDTO order)
    {
        // Trimming removes the space left when either enum prints as empty.
        string side = $"{order.OrderType} {order.OrderSide}".Trim();
        return order.ReduceOnly ? side + " Reduce-only" : side;
    }

    private static long ToUnixTimeMilliseconds(DateTime dateTime)
    {
        // A value of Unspecified kind is taken as already being UTC and is not converted from
        // local time.
        DateTime utc = dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime,
            DateTimeKind.Local => dateTime.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
        };

        return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
    }
}
