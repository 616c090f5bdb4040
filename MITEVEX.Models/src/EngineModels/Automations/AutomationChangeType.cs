/*
 * Kind of change reported for an automation: added, removed or updated.
 */
namespace MITEVEX.Models.EngineModels.Automations
{
    public enum AutomationChangeType
    {
        Added = 0,
        Removed = 1,
        Updated = 2
    }
}
