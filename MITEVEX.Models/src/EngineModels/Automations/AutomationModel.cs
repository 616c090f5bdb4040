using System.Text.Json.Serialization;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.Notifications;

namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// An automation as the engine keeps and saves it: its current revision (parameters and the
/// condition, action and notification models built from them), when it ran, and its earlier
/// revisions keyed by the time they were replaced. The other members read the current revision.
/// </summary>
public class AutomationModel
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public AutomationModelRevision CurrentRevision { get; set; }

    public DateTime CreationDateUtc { get; init; } = DateTime.UtcNow;
    public DateTime? FirstStartTimeUtc { get; set; }
    public DateTime? LastExecutionUtc { get; set; }

    /// <summary>
    /// The worker's state when it was last saved, which it takes again when the program restarts.
    /// </summary>
    public AutomationState State { get; set; }

    /// <summary>
    /// When the actions ran, and whether by the conditions or by hand.
    /// </summary>
    public SWConcDictionary<DateTime, AutomationActionRunType> ActionsExecutionTimesUtc { get; init; } = new();

    public SWConcDictionary<DateTime, AutomationModelRevision> HistoricalRevisions { get; init; } = new();

    [JsonIgnore]
    public AutomationParameters Parameters => CurrentRevision.Parameters;
    [JsonIgnore]
    public string Name => Parameters.Name;
    [JsonIgnore]
    public string? Description => Parameters.Description;
    [JsonIgnore]
    public DateTime? ExpireyDateUtc => Parameters.ExpiryDateUtc;
    [JsonIgnore]
    public List<ConditionModelBase> ConditionModels => CurrentRevision.ConditionModels;
    [JsonIgnore]
    public List<ActionModelBase> ActionsModels => CurrentRevision.ActionsModels;
    [JsonIgnore]
    public List<NotificationModelBase> NotificationModels => CurrentRevision.NotificationModels;
}
