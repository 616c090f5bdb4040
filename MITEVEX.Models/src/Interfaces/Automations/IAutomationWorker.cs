using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

namespace MITEVEX.Models.Interfaces.Automations;

/// <summary>
/// Runs one automation: watches its conditions, runs its actions and notifications, and reports
/// on them. Each Subscribe method adds the callback, or removes it with UnSubscribe, and returns
/// whether the set changed.
/// </summary>
public interface IAutomationWorker
{
    bool SubscribeToFeedback(SWSubscribeType subscribe, Func<AutomationLogItemBase, Task> callback);

    bool SubscribeToConditionUpdate(SWSubscribeType subscribe, Func<ConditionUpdateDTO, Task> callback);

    bool SubscribeToAutomationRevisionUpdate(SWSubscribeType subscribe, Func<AutomationRevisionUpdateDTO, Task> callback);

    bool SubscribeToAutomationUpdate(SWSubscribeType subscribe, Func<AutomationUpdateDTO, Task> callback);

    bool SubscribeToAutomationReadyStateChanged(SWSubscribeType subscribe, Func<AutomationNotReadyReasonsDTO, Task> callback);

    Task<AutomationModel> GetLatestAutomationModel();

    Task<List<AutomationLogItemBase>> GetRecentLogs();

    Task<List<AutomationLogItemBase>> GetFullLogHistory();

    Task<List<KeyValuePair<AutomationNotReadyReason, object>>> GetAutomationNotReadyReason();

    /// <summary>
    /// Whether the revision's conditions would fire at once; null checks the current revision.
    /// </summary>
    Task<AutomationRevisionValidationResult> ValidateRevision(AutomationModelRevision? newAutomationModelRevision);

    Task<bool> StartAutomationProcesses();
}
