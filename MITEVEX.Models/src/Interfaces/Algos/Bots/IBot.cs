using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces.Algos.Bots;

/// <summary>
/// One bot of this session. Each Subscribe method adds the callback, or removes it with
/// UnSubscribe, and returns whether that was done.
/// </summary>
public interface IBot
{
    Guid GetBotGuid();

    BotInfoDTO GetBotInfo();

    BotParametersDTO GetParams();

    /// <summary>
    /// Validates the parameters and sets the bot up; registerAsSessionBot also adds it to this
    /// session's bots.
    /// </summary>
    Task<BotCreationFeedback> Create(BotParametersDTO parameters, OrderCreationSource creationSource, bool registerAsSessionBot = true);

    /// <summary>
    /// An empty list when the new parameters were taken.
    /// </summary>
    Task<List<ValidationFeedback>> TryEditParams(BotParametersDTO prms);

    Task<bool> StartMonitoringOnly();

    Task<bool> StartRunning();

    Task<bool> Stop(BotStopReason reason);

    bool IsInTerminalState();

    List<BotLogEntryDTO> GetRecentBotLogEntries();

    Task<List<BotLogEntryDTO>> GetAllLogEntriesFromFile();

    Task WriteBotLogsToCSV();

    BotOrdersDTO GetBotOrderSnapshots();

    BotFillsDTO GetBotFillsSnapshot();

    List<BotTradeFeedbackDTO> GetTradeFeedbacks();

    /// <summary>
    /// The subscriptions the bot holds on behalf of invocationTargetClass.
    /// </summary>
    List<SWSubscription> GetSWSubscriptions(object invocationTargetClass);

    Task<bool> SubscribeToBotInfoNotifications(SWSubscribeType subscribe, Func<BotInfoDTO, Task> callback);

    Task<bool> SubscribeToBotFeedbackNotifications(SWSubscribeType subscribe, Func<BotFeedbackDTO, Task> callback);

    Task<bool> SubscribeToBotOrderDeltas(SWSubscribeType subscribe, Func<BotOrdersDTO, Task> callback);

    Task<bool> SubscribeToBotFillDeltas(SWSubscribeType subscribe, Func<BotFillsDTO, Task> callback);

    Task<bool> SubscribeToBotTradeFeedback(SWSubscribeType subscribe, Func<BotTradeFeedbackDTO, Task> callback);

    Task<bool> SubscribeToLogNotifications(SWSubscribeType subscribe, Func<BotLogEntryDTO, Task> callback);
}
