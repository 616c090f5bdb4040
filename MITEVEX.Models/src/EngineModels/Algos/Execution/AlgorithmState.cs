/*
 * States of an execution algorithm. Many names share a value: for example, Created, CREATED, NEW
 * and Uninitialized all equal None (0), which is also the default of an unset field. A comparison
 * therefore matches every alias, and ToString may return any name of a shared value.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    public enum AlgorithmState
    {
        None = 0,
        Ready = 1,
        Running = 2,
        Stopped = 3,
        FinishedRunning = 4,
        Error = 5,
        Disrupted = 6,

        // Names other parts of the program give these values, and values only they use.
        Completed = FinishedRunning,
        Working = Running,
        Created = None,
        Failed = Error,
        Finished = FinishedRunning,
        Active = Running,
        Crashed = Error,
        CREATED = None,
        READY = Ready,
        RUNNING = Running,
        STOPPED = Stopped,
        COMPLETED = FinishedRunning,
        NEW = None,
        ERROR = Error,
        DISRUPTED = Disrupted,
        Started = Running,
        UserStopped = Stopped,
        Uninitialized = None,
        NotStarted = Ready,
        /// <summary>
        /// Case counts here: Sleeping (7) and Sleep (27) are distinct values, as are PAUSED (16)
        /// and Paused (24). START (18) is not Started, which equals Running.
        /// </summary>
        Sleeping = 7,
        Starting = 8,
        Instantiated = 9,
        Shelved = 10,
        Shutdown_Invalid_State_After_Restart = 11,
        SendingLogs = 12,
        Pending = 13,
        Inactive = 14,
        ShuttingDown = 15,
        PAUSED = 16,
        NotAllowed = 17,
        START = 18,
        STOPPING = 19,
        StartingUp = 20,
        StopRequested = 21,
        Requested = 22,
        Waiting = 23,
        Paused = 24,
        Initialized = 25,
        Terminal = 26,
        Sleep = 27,
        CancelRequested = 28,
        Initializing = 29
    }
}
