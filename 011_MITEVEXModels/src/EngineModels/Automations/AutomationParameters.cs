using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// What an automation is created from: its name, the conditions that fire it, and what it does.
/// </summary>
public class AutomationParameters
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public DateTime? ExpiryDateUtc { get; set; }
    public OrderCreationSource CreationSource { get; set; }
    public List<IConditionParameters> ConditionParameters { get; set; } = new();
    public List<IActionParameters> ActionParameters { get; set; } = new();
    public List<INotificationParameters> NotificationParameters { get; set; } = new();
}
