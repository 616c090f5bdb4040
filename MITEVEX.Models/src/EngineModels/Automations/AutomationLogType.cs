/*
 * Which automation worker a log entry belongs to: automation, condition, action or notification.
 */
namespace MITEVEX.Models.EngineModels.Automations
{
    public enum AutomationLogType
    {
        AutomationWorker = 0,
        ConditionWorker = 1,
        ActionWorker = 2,
        NotificationWorker = 3
    }
}
