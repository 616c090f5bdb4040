/*
 * Values for an automation action button. LoadKeys equals LoadAccounts (2); every other name has
 * its own value, with Stop to FinishedAwaitingActions numbered 9 to 24 in order.
 */
namespace MITEVEX.Models.EngineModels.Automations
{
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
        RunActions = 8,

        // Names other parts of the program give these values, and values only they use.
        LoadKeys = LoadAccounts,
        Stop = 9,
        UnlockKeys = 10,
        Waiting = 11,
        Start = 12,
        ForceActions = 13,
        Force = 14,
        Suspend = 15,
        Synchronizing = 16,
        WaitingForData = 17,
        PreparingToSend = 18,
        Running = 19,
        Ready = 20,
        Stopping = 21,
        Stopped = 22,
        ExpiredAwaitingActions = 23,
        FinishedAwaitingActions = 24
    }
}
