using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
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

    /// <summary>
    /// Values the automation publishes while it runs, such as a condition's trigger price under
    /// "[@Name]", for its notifications to quote. They are not saved.
    /// </summary>
    [JsonIgnore]
    public ConcurrentDictionary<string, object?> RuntimeValues { get; } = new();

    public object? this[string key]
    {
        get => RuntimeValues.TryGetValue(key, out var value) ? value : null;
        set => RuntimeValues[key] = value;
    }
}
