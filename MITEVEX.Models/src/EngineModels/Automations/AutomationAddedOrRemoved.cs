/*
 * Change notice for one automation; the model is nullable, so a notice may carry only its Id and
 * ChangeType.
 */
namespace MITEVEX.Models.EngineModels.Automations;

public class AutomationAddedOrRemoved
{
    public AutomationAddedOrRemoved(Guid automationId, AutomationModel? automationModel, AutomationChangeType changeType)
    {
        AutomationId = automationId;
        AutomationModel = automationModel;
        ChangeType = changeType;
    }

    public Guid AutomationId { get; }
    public AutomationModel? AutomationModel { get; }
    public AutomationChangeType ChangeType { get; }
}
