/*
 * Immutable record shapes for a chart's trading data. They cover an account context with symbol
 * and trading limits, decimal projections of account, orders, positions and executions, a combined
 * state grouping one account with its order and position lists, and an execution delta. The
 * records hold no logic: positional parameters become init-only properties with value equality,
 * though list members compare by reference.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart {
    /// <summary>
    /// Only this record carries JsonPropertyName attributes, so System.Text.Json writes these three
    /// properties as account, orders and positions regardless of naming policy, while nested
    /// records follow the serializer options.
    /// </summary>
    public sealed record TradingViewTradingState(
        [property: JsonPropertyName("account")] TradingViewAccountProjection Account,
        [property: JsonPropertyName("orders")] IReadOnlyList<TradingViewOrderProjection> Orders,
        [property: JsonPropertyName("positions")] IReadOnlyList<TradingViewPositionProjection> Positions);

    /// <summary>
    /// The step sizes, quantity bounds and currencies are nullable, so consumers must handle their
    /// absence.
    /// </summary>
    public sealed record TradingViewAccountContext(
        string AccountId,
        string AccountName,
        string Symbol,
        string SymbolSW,
        int InstrumentHashCode,
        ExchangeName ExchangeName,
        ExchangeSite ExchangeSite,
        bool TradingEnabled,
        string? TradingDisabledReason,
        decimal? PriceStepSize,
        decimal? QuantityStepSize,
        decimal? MinimumQuantity,
        decimal? MaximumQuantity,
        string? QuantityUnit,
        string? BaseCurrency,
        string? QuoteCurrency);

    /// <summary>
    /// Decimal forms of the chart's broker records (TradingViewBroker*): the projector computes in
    /// decimal, and the broker converts to the chart's doubles.
    /// </summary>
    public sealed record TradingViewAccountProjection(
        string Id,
        string Name,
        string Symbol,
        bool TradingEnabled,
        string? TradingDisabledReason,
        decimal? PriceStep,
        decimal? QuantityStep,
        decimal? MinimumQuantity,
        decimal? MaximumQuantity,
        string? QuantityUnit,
        string? BaseCurrency,
        string? QuoteCurrency,
        bool SupportsPositionClose);

    /// <summary>
    /// Type, Side and Status are plain strings, so any value passes through unchecked.
    /// </summary>
    public sealed record TradingViewOrderProjection(
        string Id,
        string Symbol,
        string Type,
        string Side,
        decimal Quantity,
        decimal FilledQuantity,
        string Status,
        decimal? LimitPrice,
        decimal? StopPrice,
        long UpdateTime,
        bool CanModifyPrice,
        bool CanCancel,
        string? AccountName,
        string? Description);

    public sealed record TradingViewPositionProjection(
        string Id,
        string Symbol,
        string Side,
        decimal Quantity,
        decimal AveragePrice,
        decimal ProfitLoss,
        long UpdateTime,
        bool CanClose,
        string? AccountName,
        string? Description);

    /// <summary>
    /// Key lets a later delta replace this execution or remove it through DeletedKeys.
    /// </summary>
    public sealed record TradingViewExecutionProjection(string Key, string Symbol, decimal Price, decimal Quantity, string Side, long Time);

    /// <summary>
    /// Nothing here stops one key appearing in both Upserts and DeletedKeys.
    /// </summary>
    public sealed record TradingViewExecutionDelta(
        IReadOnlyList<TradingViewExecutionProjection> Upserts,
        IReadOnlyList<string> DeletedKeys);
}
