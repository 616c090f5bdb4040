using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.Notifications;

namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// One version of an automation's parameters with the models built from them.
/// </summary>
public class AutomationModelRevision
{
    public AutomationParameters Parameters { get; set; }
    public List<ConditionModelBase> ConditionModels { get; set; } = new();
    public List<ActionModelBase> ActionsModels { get; set; } = new();
    public List<NotificationModelBase> NotificationModels { get; set; } = new();
}
