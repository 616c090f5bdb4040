using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.Models.Interfaces.Algos.Bots;

/// <summary>
/// A bot that trades the spread between two legs.
/// </summary>
public interface ISpreaderBot : IBot
{
    /// <summary>
    /// The spread candles at an interval, one list per spread side.
    /// </summary>
    List<List<SpreadCandleDTO>> GetCandles(Interval interval);

    Task ClosePositionsAtMarket();

    /// <summary>
    /// A market order of size (signed, in the user's currency) on one leg.
    /// </summary>
    Task PlaceManualMarketOrderOnBotLeg(Guid botLegGuid, decimal size);

    Task<bool> SubscribeToBotFeedbackSnapshot(SWSubscribeType subscribe, Func<BotFeedbackDTO, Task> callback);

    Task<bool> SubscribeToBotLegInfoNotifications(SWSubscribeType subscribe, Func<BotLegInfoDTO, Task> callback);

    Task<bool> SubscribeToBotLegFeedbackNotifications(SWSubscribeType subscribe, Func<BotLegFeedbackDTO, Task> callback);

    Task<bool> SubscribeToSpreadOrderBookSnapshots(SWSubscribeType subscribe, Func<SpreadOrderbookSnapshot, Task> callback);

    Task<bool> SubscribeToSpreaderBotCandles(SWSubscribeType subscribe, Func<SpreadCandleDTOExtended, Task> callback);
}
