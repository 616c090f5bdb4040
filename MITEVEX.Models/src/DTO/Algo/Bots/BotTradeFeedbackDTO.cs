namespace MITEVEX.Models.DTO.Algo.Bots;

/// <summary>
/// What the exchange answered to an order a bot sent on one of its legs, as text.
/// </summary>
public class BotTradeFeedbackDTO
{
    public Guid BotGuid { get; set; }
    public Guid BotLegGuid { get; set; }
    public DateTime DateTimeUTC { get; set; }
    public string TradeFeedback { get; set; } = "";
}
