namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// Whether the conditions of a revision are already met, so its actions would run as soon as it
/// starts; null when that could not be checked.
/// </summary>
public class AutomationRevisionValidationResult
{
    public bool? WouldFireImidiately { get; set; }
}
