using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;

namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// What an automation is created from: its name, the conditions that fire it, and what it does.
/// </summary>
public class AutomationParameters
{
    public string Name { get; set; }
    public List<IConditionParameters> ConditionParameters { get; set; } = new();
}
