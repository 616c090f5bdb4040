using MITEVEX.Models.EngineModels.TradingFeedback;

namespace MITEVEX.Models.DTO.Algo.Bots;

/// <summary>
/// The exchange's answer to an order a bot sent on one of its legs.
/// </summary>
public class BotTradeFeedbackDTO
{
    public Guid BotGuid { get; set; }
    public Guid BotLegGuid { get; set; }
    public DateTime DateTimeUTC { get; set; }
    public SWTradeFeedback TradeFeedback { get; set; }
}
