/*
 * Describes one broker account: whether trading is allowed, price and quantity increments, and its
 * currency pair.
 */
namespace MITEVEX.TradingView;

/// <summary>
/// The steps and quantity limits are nullable, so any of them may be absent.
/// </summary>
public sealed record TradingViewBrokerAccount(
    string Id,
    string Name,
    string Symbol,
    bool TradingEnabled,
    string? TradingDisabledReason,
    double? PriceStep,
    double? QuantityStep,
    double? MinimumQuantity,
    double? MaximumQuantity,
    string? QuantityUnit,
    string BaseCurrency,
    string QuoteCurrency,
    bool SupportsPositionClose);
