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
        Added = 4
    }
}
