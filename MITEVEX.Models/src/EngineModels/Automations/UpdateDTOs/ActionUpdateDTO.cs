namespace MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

/// <summary>
/// How often an action has run and its results so far (a List&lt;RunActionResult&gt;).
/// </summary>
public class ActionUpdateDTO
{
    public Guid ActionId { get; set; }
    public int TimesExecuted { get; set; }
    public object? LastState { get; set; }
}
