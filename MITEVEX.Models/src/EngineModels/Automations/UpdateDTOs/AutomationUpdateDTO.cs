namespace MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

/// <summary>
/// The automation's state with its conditions, actions and readiness, sent whenever one of them
/// changes.
/// </summary>
public class AutomationUpdateDTO
{
    public AutomationState State { get; set; }
    public List<ConditionUpdateDTO> ConditionUpdates { get; set; } = new();
    public List<ActionUpdateDTO> ActionUpdates { get; set; } = new();
    public List<DateTime> ActionExecutionTimesUtc { get; set; } = new();
    public AutomationNotReadyReasonsDTO AutomationNotReadyReasons { get; set; } = new();
}
