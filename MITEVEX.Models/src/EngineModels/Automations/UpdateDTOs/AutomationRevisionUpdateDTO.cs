namespace MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

/// <summary>
/// Sent when an automation's parameters were replaced by a new revision.
/// </summary>
public class AutomationRevisionUpdateDTO
{
    public AutomationState CurrentState { get; set; }
    public AutomationModelRevision LatestRevision { get; set; }
    public DateTime UpdateUtc { get; set; } = DateTime.UtcNow;
}
