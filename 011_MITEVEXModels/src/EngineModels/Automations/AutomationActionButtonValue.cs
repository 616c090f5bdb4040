namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// None is zero, so an unset button value shows no action.
    /// </summary>
    public enum AutomationActionButtonValue
    {
        None = 0,
        Error = 1,
        LoadAccounts = 2,
        Loading = 3,
        Delete = 4,
        Resume = 5,
        Enable = 6,
        Disable = 7,
        RunActions = 8
    }
}
