namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Snapshot is zero, so an unset update type reads as a full snapshot.
    /// </summary>
    public enum OrderbookUpdateType
    {
        Snapshot = 0,
        Update = 1,

        // Names other parts of the program give these values, and values only they use.
        SNAPSHOT = Snapshot,
        Modify = Update
    }
}
