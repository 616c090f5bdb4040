namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// Lives in SW.Models.Interfaces, not the Execution namespace its file path suggests.
    /// </summary>
    public enum AlgoNotificationType
    {
        StateChanged = 0,
        ProgressUpdate = 1,
        Error = 2,
        ErrorCleared = 3,
        Added = 4,
        Try_Handoff_Order = 5,

        // Names other parts of the program give these values.
        State = StateChanged,
        Update = ProgressUpdate,
        ErrorRemoved = ErrorCleared,
        Inserted = Added,
        Created = Added,
        Exception = Error
    }
}
