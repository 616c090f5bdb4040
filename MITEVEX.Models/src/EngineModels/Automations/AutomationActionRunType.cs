/*
 * How automation actions are set off: manually, automatically, or manually to force completion.
 */
namespace MITEVEX.Models.EngineModels.Automations
{
    public enum AutomationActionRunType
    {
        Manual = 0,
        Automatic = 1,
        ManualToForceCompletion = 2
    }
}
