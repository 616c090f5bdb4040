/*
 * Declares one execution algo's whole surface. It covers the lifecycle through Create, Start and
 * Stop, read-only views of its info, parameters, feedback, orders, fills and logs, a serialised
 * form for persisting it, and subscriptions to its notifications. Parameters and feedback are
 * returned as base types, and GetParamType gives the concrete parameter type so callers can work
 * with the specific kind.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces.Algos.Execution;

/// <summary>
/// One execution algo of this session.
/// </summary>
public interface ISessionAlgo : IDisposable
{
    Guid GetAlgoGuid();
    AlgoInfoDTO GetAlgoInfo();
    Type GetParamType();
    ExecutionAlgoParameters GetParamsBase();
    ExecutionAlgoFeedbackDTO GetFeedbackBase();
    AccountInstrumentDTO? GetAccountInstrumentAtCreation();
    IReadOnlyList<string> GetExchangeOrderIds();
    List<AlgoLogEntryDTO> GetRecentAlgoLogs();
    List<SWOrderDTO> GetOrders();
    List<SWFillDTO> GetFills();
    /// <summary>
    /// Returns the algo as a string for saving. WasLoadedFromCache below reports whether this
    /// instance was restored from such a saved form.
    /// </summary>
    string GetSerialisedAlgoToPersist();
    Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms, OrderCreationSource creationSource);
    Task Start();
    Task Stop(AlgorithmStopReason stopReason);
    /// <summary>
    /// Marks the algo's failed orders as seen, so they stop being reported as new.
    /// </summary>
    Task AcknowledgeFailedAlgoOrders();
    /// <summary>
    /// Cancels any open orders left on an algo that has already finished and returns its info
    /// afterwards.
    /// </summary>
    Task<AlgoInfoDTO> CancelAllOpenOrdersForAlgoInTerminalStateAndReturnAlgoInfo();
    /// <summary>
    /// userExplanation defaults to null even though its type is not marked nullable, so
    /// implementations receive null when it is left out.
    /// </summary>
    Task<SendAlgoLogsFeedback> SendAlgoLogs(string userExplanation = null);
    Task<bool> SubscribeToLogNotifications(SWSubscribeType subscribe, Func<AlgoLogEntryDTO, Task> callback);
    Task<bool> SubscribeToInfoNotifications(SWSubscribeType subscribe, Func<AlgoInfoDTO, Task> callback);
    Task<bool> SubscribeToFeedbackNotifications(SWSubscribeType subscribe, Func<ExecutionAlgoFeedbackDTO, Task> callback);
    Task<bool> SubscribeToOrderDeltaNotifications(SWSubscribeType subscribe, Func<AlgoOrders, Task> callback);
    Task<bool> SubscribeToOrderPlacementFeedbackNotifications(SWSubscribeType subscribe, Func<AlgoOrderPlacementFeedback, Task> callback);
    AlgoExpectations? GetAlgoExpectationsBase();
    IReadOnlyList<ExecutionAlgoFeedbackDTO> GetFeedbackSnapshotBases();
    Task<List<AlgoLogEntryDTO>> GetAllLogEntriesFromFile();
    /// <summary>
    /// Returns only the trades within two minutes of the algo's start time.
    /// </summary>
    List<SWTradeDTO> GetSWTradesInTheFirstTwoMinutesFromStartTime();
    List<SWSubscription> GetSWSubscriptions();
    /// <summary>
    /// Overload of the one above that limits the result to the subscriptions held for
    /// invocationTargetClass.
    /// </summary>
    List<SWSubscription> GetSWSubscriptions(object invocationTargetClass);
    bool WasLoadedFromCache();
    bool Completed();
}
