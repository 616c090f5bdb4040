/*
 * Holds a snapshot of one broker order: its type, side, quantities, prices and the actions it
 * permits.
 */
namespace MITEVEX.TradingView;

/// <summary>
/// LimitPrice and StopPrice are nullable.
/// </summary>
public sealed record TradingViewBrokerOrder(
    string Id,
    string Symbol,
    string Type,
    string Side,
    double Quantity,
    double FilledQuantity,
    string Status,
    double? LimitPrice,
    double? StopPrice,
    long UpdateTime,
    bool CanModifyPrice,
    bool CanCancel,
    string? AccountName,
    string? Description);
