using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces.Automations;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// The automation manager the program hands the view models (IAutomationManager), keeping each
/// automation's parameters as the revisions the editors save, until the engine's manager is in
/// the build.
/// </summary>
public sealed class TestAutomationManager : IAutomationManager
{
    private readonly List<TestAutomationWorker> _workers = [];
    private readonly List<Func<AutomationAddedOrRemoved, Task>> _changed = [];

    public IReadOnlyList<TestAutomationWorker> Workers => _workers;

    private async Task Raise(TestAutomationWorker worker, AutomationChangeType type)
    {
        foreach (var callback in _changed.ToList())
            await callback(new AutomationAddedOrRemoved(worker.Model.Id, worker.Model, type));
    }

    public bool SubscribeToAutomationAddUpdateRemove(SWSubscribeType subscribe, Func<AutomationAddedOrRemoved, Task> callback)
    {
        if (subscribe == SWSubscribeType.Unsubscribe) _changed.Remove(callback);
        else _changed.Add(callback);
        return true;
    }

    public Task<List<IAutomationWorker>> GetAutomationWorkers() => Task.FromResult(_workers.Cast<IAutomationWorker>().ToList());

    public bool TryGetAutomationWorkerFromAlgoGuid(Guid algoGuid, [MaybeNullWhen(false)] out IAutomationWorker worker)
    {
        worker = null;
        return false;
    }

    public Task<List<AutomationModelOverview>> GetAutomationOverviews() => Task.FromResult(new List<AutomationModelOverview>());

    public async Task<IAutomationWorker> CreateAutomation(AutomationParameters parameters)
    {
        var worker = new TestAutomationWorker(new AutomationModel { CurrentRevision = new AutomationModelRevision { Parameters = parameters } });
        _workers.Add(worker);
        await Raise(worker, AutomationChangeType.Added);
        return worker;
    }

    public async Task UpdateAutomation(Guid automationId, AutomationParameters parameters)
    {
        var worker = _workers.Single(x => x.Model.Id == automationId);
        worker.Model.CurrentRevision = new AutomationModelRevision { Parameters = parameters };
        await Raise(worker, AutomationChangeType.Updated);
    }

    public Task<AutomationRevisionValidationResult> ValidateParameters(Guid automationId, AutomationParameters parameters) =>
        Task.FromResult(new AutomationRevisionValidationResult { WouldFireImidiately = false });

    public Task<bool> StartAutomation(Guid automationId)
    {
        _workers.Single(x => x.Model.Id == automationId).Started = true;
        return Task.FromResult(true);
    }

    public Task DisableAutomation(Guid automationId) => Task.CompletedTask;

    public async Task TryStopAndRemoveAutomation(Guid automationId)
    {
        var worker = _workers.SingleOrDefault(x => x.Model.Id == automationId);
        if (worker is null) return;
        _workers.Remove(worker);
        await Raise(worker, AutomationChangeType.Removed);
    }

    public Task ForceRunActions(Guid automationId, bool forceCompletion = false) => Task.CompletedTask;
    public Task<bool> SendLogs(Guid automationId, string userText) => Task.FromResult(true);
    public List<ApiKeyDTO> GetNecessaryAccounts(Guid automationId) => [];

    public bool CanUnloadOrReloadKeysBecauseOfRunningAutomations(List<ApiKeyDTO> apiKeyDTOs, out string message)
    {
        message = string.Empty;
        return true;
    }
}

public sealed class TestAutomationWorker(AutomationModel model) : IAutomationWorker
{
    public AutomationModel Model { get; } = model;
    public bool Started { get; set; }

    public bool SubscribeToFeedback(SWSubscribeType subscribe, Func<AutomationLogItemBase, Task> callback) => true;
    public bool SubscribeToConditionUpdate(SWSubscribeType subscribe, Func<ConditionUpdateDTO, Task> callback) => true;
    public bool SubscribeToAutomationRevisionUpdate(SWSubscribeType subscribe, Func<AutomationRevisionUpdateDTO, Task> callback) => true;
    public bool SubscribeToAutomationUpdate(SWSubscribeType subscribe, Func<AutomationUpdateDTO, Task> callback) => true;
    public bool SubscribeToAutomationReadyStateChanged(SWSubscribeType subscribe, Func<AutomationNotReadyReasonsDTO, Task> callback) => true;
    public Task<AutomationModel> GetLatestAutomationModel() => Task.FromResult(Model);
    public Task<List<AutomationLogItemBase>> GetRecentLogs() => Task.FromResult(new List<AutomationLogItemBase>());
    public Task<List<AutomationLogItemBase>> GetFullLogHistory() => Task.FromResult(new List<AutomationLogItemBase>());
    public Task<List<KeyValuePair<AutomationNotReadyReason, object>>> GetAutomationNotReadyReason() => Task.FromResult(new List<KeyValuePair<AutomationNotReadyReason, object>>());
    public Task<AutomationRevisionValidationResult> ValidateRevision(AutomationModelRevision? newAutomationModelRevision) => Task.FromResult(new AutomationRevisionValidationResult());
    public Task<bool> StartAutomationProcesses() => Task.FromResult(true);
}
