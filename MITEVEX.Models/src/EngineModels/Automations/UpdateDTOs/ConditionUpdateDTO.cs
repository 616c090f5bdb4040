namespace MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

/// <summary>
/// A condition's latest reading. LastValue is what it watches (a price as decimal, seconds left as
/// double); distances are fractions still to go before the trigger, 0 once met. The automation's
/// distance is that of its nearest condition.
/// </summary>
public class ConditionUpdateDTO
{
    public Guid ConditionId { get; set; }
    public DateTime UpdateUtc { get; set; } = DateTime.UtcNow;
    public bool? IsMet { get; set; }
    public object? LastValue { get; set; }
    public decimal? ConditionDistanceToTrigger { get; set; }
    public decimal? AutomationDistanceToTrigger { get; set; }
}
