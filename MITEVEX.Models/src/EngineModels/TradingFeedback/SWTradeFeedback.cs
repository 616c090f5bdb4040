using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.TradingFeedback;

/// <summary>
/// The outcome of a trading request (place, cancel or amend) on one exchange.
/// </summary>
public abstract class SWTradeFeedback
{
    protected SWTradeFeedback(ExchangeName exchangeName, ExchangeSite exchangeSite)
    {
        ExchangeName = exchangeName;
        ExchangeSite = exchangeSite;
        DateTimeUTC = DateTime.UtcNow;
    }

    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public DateTime DateTimeUTC { get; set; }
    public TradeState TradeState { get; set; } = TradeState.Requested;
    public string? SymbolSW { get; set; }
    public string? ClientOrderId { get; set; }
    public string? ExchangeOrderId { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ExchangeFeedback { get; set; }
    public ErrorSeverity ErrorSeverity { get; set; } = ErrorSeverity.Low;

    protected abstract string Action { get; }

    /// <summary>
    /// One line for logs and toasts: the action, the symbol, the state and any error.
    /// </summary>
    public string DisplayString => string.IsNullOrEmpty(ErrorMessage)
        ? $"{Action} {SymbolSW} on {ExchangeName}: {TradeState}"
        : $"{Action} {SymbolSW} on {ExchangeName}: {TradeState} - {ErrorMessage}";

    /// <summary>
    /// Marks the request failed with the exchange's error message and the full error report.
    /// </summary>
    public void PopulateFailedTradeFeedbackFromExchangeException(ExchangeException exchangeException)
    {
        TradeState = TradeState.Failed;
        ErrorMessage = exchangeException.ExchangeError.ExchangeErrorMessage;
        ExchangeFeedback = exchangeException.ExchangeError.ToString();
        ErrorSeverity = exchangeException.ExchangeError.Severity;
    }

    public TradeType TradeType { get; set; }
    public OrderCreationSource OrderCreationSource { get; set; }
}
