namespace MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

/// <summary>
/// The automation's state and what keeps it from running, each reason with its detail (such as
/// the account it waits for).
/// </summary>
public class AutomationNotReadyReasonsDTO
{
    public AutomationState State { get; set; }
    public List<KeyValuePair<AutomationNotReadyReason, object>> AutomationNotReadyReasons { get; set; } = new();
}
