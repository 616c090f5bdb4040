using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.Models.DTO.Algo.Bots;

/// <summary>
/// What a bot is and where it stands.
/// </summary>
public class BotInfoDTO
{
    public Guid BotGuid { get; set; }
    public BotName BotName { get; set; }
    public BotState State { get; set; }
    public BotDisplayState DisplayState { get; set; }
    public DateTime? StartedUTC { get; set; }

    /// <summary>
    /// How many feedback snapshots the views keep for this bot.
    /// </summary>
    public int MaxNumberOfItemsInFeedbackSnapshots { get; set; }
}
