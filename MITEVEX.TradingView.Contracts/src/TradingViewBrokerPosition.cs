/*
 * Holds one broker position's side, size, average price, profit or loss, and whether it can be
 * closed.
 */
namespace MITEVEX.TradingView;

public sealed record TradingViewBrokerPosition(
    string Id,
    string Symbol,
    string Side,
    double Quantity,
    double AveragePrice,
    double ProfitLoss,
    long UpdateTime,
    bool CanClose,
    string? AccountName,
    string? Description);
