using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

namespace MITEVEX.Engine.Automations.Conditions;

/// <summary>
/// Watches one condition of an automation. The worker that owns it hears when the condition
/// fires and each time its state is worked out again.
/// </summary>
internal abstract class BaseConditionWorker
{
    /// <summary>
    /// The most distance snapshots a condition keeps.
    /// </summary>
    private const int MaxSnapshots = 500;

    protected BaseConditionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, ConditionModelBase conditionModelBase, AutomationServicePackage automationServicePackage)
    {
        Logger = logger;
        ConditionModelBase = conditionModelBase;
        AutomationServicePackage = automationServicePackage;
    }

    protected IFilePerProcessLogger<AutomationLogItemBase> Logger { get; }
    protected AutomationServicePackage AutomationServicePackage { get; }
    public ConditionModelBase ConditionModelBase { get; }

    /// <summary>
    /// The automation the condition belongs to, once its worker has set it.
    /// </summary>
    public AutomationModel? AutomationModel { get; set; }

    /// <summary>
    /// The value the condition last compared: a price, or the seconds left until a time. Each new
    /// value works the condition out again.
    /// </summary>
    public object? LastValue
    {
        get => _lastValue;
        protected set
        {
            _lastValue = value;
            UpdateConditionIsMet();
        }
    }

    private object? _lastValue;

    /// <summary>
    /// Null until the condition has a value to judge.
    /// </summary>
    public bool? ConditionIsMet { get; private set; }

    public bool IsRunning { get; private set; }

    internal event Func<BaseConditionWorker, Task>? ConditionFired;
    internal event Func<ConditionUpdateDTO, Task>? ConditionUpdated;

    protected abstract Task Initialize();
    protected abstract bool? EvaluateConditionIsMet();
    protected abstract decimal? GetDistanceToConditionMet_Internal();
    protected abstract Task StartConditionProcess_Internal();
    protected abstract Task ShutdownCondition_Internal();

    public decimal? GetDistanceToConditionMet() => ConditionIsMet == true ? 0 : GetDistanceToConditionMet_Internal();

    public async Task StartConditionProcess()
    {
        if (IsRunning)
        {
            return;
        }
        IsRunning = true;
        AddLogEntry($"Starting condition {ConditionModelBase.Name}: {ConditionModelBase.GetShortMessage()}", AutomationLogLevel.Info);
        await StartConditionProcess_Internal();
    }

    public async Task ShutdownCondition()
    {
        if (!IsRunning)
        {
            return;
        }
        IsRunning = false;
        await ShutdownCondition_Internal();
    }

    /// <summary>
    /// Works the condition out again, keeps a snapshot of how far it is from being met and tells
    /// the owning worker.
    /// </summary>
    protected void UpdateConditionIsMet()
    {
        ConditionIsMet = EvaluateConditionIsMet();
        var distance = GetDistanceToConditionMet();
        lock (ConditionModelBase.ConditionStateSnapshots)
        {
            ConditionModelBase.ConditionStateSnapshots.Add(new ConditionStateSnapshot { DistanceToConditionMet = distance });
            if (ConditionModelBase.ConditionStateSnapshots.Count > MaxSnapshots)
            {
                ConditionModelBase.ConditionStateSnapshots.RemoveAt(0);
            }
        }
        _ = ConditionUpdated?.Invoke(new ConditionUpdateDTO { ConditionId = ConditionModelBase.Id, IsMet = ConditionIsMet, LastValue = LastValue, ConditionDistanceToTrigger = distance });
    }

    protected async Task RaiseConditionFired()
    {
        UpdateConditionIsMet();
        if (ConditionModelBase is TimeBasedConditionModel timeBased)
        {
            timeBased.LastConditionMetTimeUtc = DateTime.UtcNow;
        }
        AddLogEntry($"Condition {ConditionModelBase.Name} fired.", AutomationLogLevel.Info);
        if (ConditionFired != null)
        {
            await ConditionFired.Invoke(this);
        }
    }

    protected void AddLogEntry(string message, AutomationLogLevel logLevel)
    {
        AutomationLogItemBase item = new(message, logLevel, AutomationLogType.ConditionWorker);
        _ = Logger.LogItem(item, logLevel.GetLoggerLevel());
        LogItemAdded?.Invoke(item);
    }

    internal event Action<AutomationLogItemBase>? LogItemAdded;
}
