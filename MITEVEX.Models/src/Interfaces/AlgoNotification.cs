/*
 * A notification about an algo on one instrument: the algo info, order side, optional filled
 * percentage, error text and notification type, with shared notification data handed to
 * NotificationBase.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces;

public class AlgoNotification(
        IRequiredInstrumentPropertiesForSymbolDisplay symbol,
        AlgoInfoDTO algoInfo,
        decimal? filledPercentage,
        string error,
        AlgoNotificationType algoNotificationType,
        OrderSide orderSide,
        NotificationInfo info)
    : NotificationBase(info)
{
    public IRequiredInstrumentPropertiesForSymbolDisplay Symbol { get; init; } = symbol;
    public AlgoInfoDTO AlgoInfo { get; init; } = algoInfo;
    public OrderSide OrderSide { get; init; } = orderSide;
    /// <summary>
    /// Nullable, so a notification can carry no filled percentage.
    /// </summary>
    public decimal? FilledPercentage { get; init; } = filledPercentage;
    public string Error { get; init; } = error;
    public AlgoNotificationType Type { get; init; } = algoNotificationType;
}
