namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// One entry of an automation's log. Entries travel to the client and are read back as this
/// class, whatever worker wrote them.
/// </summary>
public class AutomationLogItemBase
{
    public AutomationLogItemBase()
    {
    }

    public AutomationLogItemBase(string message, AutomationLogLevel logLevel, AutomationLogType automationLogType)
    {
        Message = message;
        LogLevel = logLevel;
        AutomationLogType = automationLogType;
    }

    public Guid LogId { get; init; } = Guid.NewGuid();
    public DateTime LogEntryUtc { get; init; } = DateTime.UtcNow;
    public AutomationLogType AutomationLogType { get; init; }
    public AutomationLogLevel LogLevel { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// A log entry written by the worker of one action.
/// </summary>
public class AutomationActionLogItem : AutomationLogItemBase
{
    public AutomationActionLogItem()
    {
    }

    public AutomationActionLogItem(string message, AutomationLogLevel logLevel, Guid actionId)
        : base(message, logLevel, AutomationLogType.ActionWorker)
    {
        ActionId = actionId;
    }

    public Guid ActionId { get; init; }
}

public class AutomationLogItemAddedEventArgs<T> : EventArgs where T : AutomationLogItemBase
{
    public AutomationLogItemAddedEventArgs(T item) => Item = item;

    public T Item { get; }
}
