namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// What the automation list shows of a saved automation without loading it. LastRevision is when
/// its current revision was made.
/// </summary>
public class AutomationModelOverview
{
    public Guid AutomationID { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public DateTime? LastRevision { get; set; }
    public DateTime? lastExecutionUtc { get; set; }
    public DateTime? ExpireyDateUtc { get; set; }
}
