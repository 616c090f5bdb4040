/*
 * Receiver contract for one bot's stream, with one async handler per message kind: logs, info,
 * feedback, orders, trade feedback, feedback snapshots, spreader candles and spread orderbook
 * snapshots.
 */
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSideBotPipeline
{
    internal Task HandleBotLogs(BotLogEntryDTO logs);
    internal Task HandleBotInfo(BotInfoDTO info);
    internal Task HandleBotFeedback(BotFeedbackDTO bf);
    internal Task HandleBotOrders(BotOrdersDTO bo);
    internal Task HandleBotOrderPlacementFeedback(BotTradeFeedbackDTO bopf);
    /// <summary>
    /// Snapshots arrive as the same BotFeedbackDTO type as live feedback, so only the handler they
    /// reach tells the two apart.
    /// </summary>
    internal Task HandleBotFeedbackSnapshots(BotFeedbackDTO bfs);
    internal Task HandleSpreaderBotCandles(SpreadCandleDTOExtended sbc);
    internal Task HandleSpreadOrderbookSnapshots(SpreadOrderbookSnapshot sobs);
}
