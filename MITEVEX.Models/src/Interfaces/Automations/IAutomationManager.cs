using System.Diagnostics.CodeAnalysis;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;

namespace MITEVEX.Models.Interfaces.Automations;

/// <summary>
/// Creates, keeps and saves the automations, one worker each.
/// </summary>
public interface IAutomationManager
{
    bool SubscribeToAutomationAddUpdateRemove(SWSubscribeType subscribe, Func<AutomationAddedOrRemoved, Task> callback);

    Task<List<IAutomationWorker>> GetAutomationWorkers();

    /// <summary>
    /// The worker of the automation that started the algo; false when no automation did.
    /// </summary>
    bool TryGetAutomationWorkerFromAlgoGuid(Guid algoGuid, [MaybeNullWhen(false)] out IAutomationWorker worker);

    Task<List<AutomationModelOverview>> GetAutomationOverviews();

    Task<IAutomationWorker> CreateAutomation(AutomationParameters parameters);

    /// <summary>
    /// Replaces the automation's parameters with a new revision.
    /// </summary>
    Task UpdateAutomation(Guid automationId, AutomationParameters parameters);

    Task<AutomationRevisionValidationResult> ValidateParameters(Guid automationId, AutomationParameters parameters);

    Task<bool> StartAutomation(Guid automationId);

    Task DisableAutomation(Guid automationId);

    Task TryStopAndRemoveAutomation(Guid automationId);

    /// <summary>
    /// Runs the actions now, whatever the conditions; forceCompletion also completes the
    /// automation afterwards.
    /// </summary>
    Task ForceRunActions(Guid automationId, bool forceCompletion = false);

    /// <summary>
    /// Sends the automation's log with the user's note; true when it was sent.
    /// </summary>
    Task<bool> SendLogs(Guid automationId, string userText);

    List<ApiKeyDTO> GetNecessaryAccounts(Guid automationId);

    /// <summary>
    /// False, with a message naming them, while automations that need any of the keys run.
    /// </summary>
    bool CanUnloadOrReloadKeysBecauseOfRunningAutomations(List<ApiKeyDTO> apiKeyDTOs, out string message);
}
