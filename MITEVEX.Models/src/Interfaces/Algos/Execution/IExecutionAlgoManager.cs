using System.Diagnostics.CodeAnalysis;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Models.Interfaces.Algos.Execution;

/// <summary>
/// Keeps this session's execution algos and the saved (historical) ones, and relays what they
/// report to subscribers.
/// </summary>
public interface IExecutionAlgoManager
{
    List<ISessionAlgo> GetSessionAlgos();

    bool TryGetSessionAlgo(Guid algoGuid, [MaybeNullWhen(false)] out ISessionAlgo sessionAlgo);

    /// <summary>
    /// A saved algo loaded from its file; null when there is none.
    /// </summary>
    Task<ISessionAlgo?> GetHistoricalAlgo(Guid algoGuid);

    /// <summary>
    /// The overviews of the saved algos, without loading each one.
    /// </summary>
    Task<List<AlgoOverview>> GetCachedHistoricalAlgos();

    Task<bool> ArchiveAlgo(ISessionAlgo algo);

    Task RemoveArchivedAlgoFromCache(Guid algoGuid);

    Task SaveAlgoWithNotesChanges(Guid algoGuid, string notes);

    /// <summary>
    /// False, with a message naming them, while algos run on any of the keys.
    /// </summary>
    bool CanUnloadOrReloadKeysBecauseOfRunningAlgos(List<ApiKeyDTO> apiKeyDTOs, out string message);

    void SubscribeToAlgoInfoNotifications(SWSubscribeType subscribeType, Func<AlgoInfoDTO, Task> callback);

    void SubscribeToAlgoFeedbackNotifications(SWSubscribeType subscribeType, Func<ExecutionAlgoFeedbackDTO, Task> callback);

    void SubscribeToAlgoTradeFeedbackNotifications(SWSubscribeType subscribeType, Func<AlgoOrderPlacementFeedback, Task> callback);

    void SubscribeToAlgosChangedNotifications(SWSubscribeType subscribeType, Func<AlgosChanged, Task> callback);
}
