using System.Text.Json.Serialization;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.UtilitiesModels;

namespace MITEVEX.Models.DTO.Algo.Bots;

/// <summary>
/// A bot's running results: whether its connections are up and what each leg can still trade.
/// Sent as its concrete kind.
/// </summary>
[JsonDerivedType(typeof(BotFeedbackDTO), nameof(BotFeedbackDTO))]
[JsonDerivedType(typeof(SpreaderBotFeedbackDTO), nameof(SpreaderBotFeedbackDTO))]
public class BotFeedbackDTO
{
    public Guid BotGuid { get; set; }
    public DateTime UpdatedDateTimeUTC { get; set; }
    public OnlineStatus OnlineStatus { get; set; }
    public Dictionary<Guid, AvailableBalanceDTO> BotLegAvailableBalances { get; set; } = new();
}
