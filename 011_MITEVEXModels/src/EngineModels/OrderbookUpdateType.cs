namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Snapshot is zero, so an unset update type reads as a full snapshot.
    /// </summary>
    public enum OrderbookUpdateType
    {
        Snapshot = 0,
        Update = 1,
    }
}
