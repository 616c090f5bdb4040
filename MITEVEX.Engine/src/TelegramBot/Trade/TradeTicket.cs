using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Core.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot.Trade;

/// <summary>
/// The order types a Telegram trade ticket offers; their order is the order of the ticket buttons.
/// </summary>
public enum TicketType
{
    Limit,
    Market,
    SmartTWAP,
    AdaptiveChase
}

/// <summary>
/// Which value the chat's next typed message fills in on the ticket.
/// </summary>
public enum TicketInput
{
    None,
    QuantityValue,
    Price,
    SmartTwapTime
}

/// <summary>
/// The instrument kinds the trade and watchlist lists can be narrowed to.
/// </summary>
public enum InstrumentFilter
{
    All,
    Perps,
    Spot,
    Futures
}

/// <summary>
/// One order type of the trade ticket: what it shows, needs and supports.
/// </summary>
public interface ITradeTicket
{
    TicketType Type { get; }
    TicketType Ticket => Type;
    string DisplayName { get; }
    bool IsVisibleInTelegram { get; }
    bool IsExecutable { get; }
    bool UsesQuantity { get; }
    bool UsesBboForQuantity { get; }
    ExecutionAlgoName? AlgoName { get; }
    bool IsAvailable(ICredentials credentials, ExchangeName exchangeName);
    bool SupportsReduceOnly(AccountInstrumentDTO instrument, IExecutionAlgoHelper executionAlgoHelper, TimeInForce? timeInForce);
}

/// <summary>
/// Short one-use tokens that stand for a trade entry in a button's callback data.
/// </summary>
public interface ITradeEntrySessionStore
{
    string Create(string apiKeyUniqueId, string symbolSW);
    string CreateInstrumentEntry(ExchangeName exchangeName, ExchangeSite exchangeSite, string symbolSW, string backCallbackData);
    bool TryTake(string token, out TradeEntry entry);
}

public static class TicketValueFormatter
{
    /// <summary>
    /// The label of a time-in-force button, e.g. GoodTillVolumeClockTime gives "Volume Clock Time".
    /// </summary>
    public static string FormatTimeInForce(TimeInForce timeInForce) =>
        timeInForce.ToString().Replace("GoodTill", string.Empty).SeparateOnCapitalLetters();
}
