namespace MITEVEX.Models.EngineModels;

/// <summary>
/// Added, updated and deleted items of one kind, as handed to subscribers.
/// </summary>
public class SWNotification<T>
{
    public List<T> AddedOrUpdated { get; set; } = new();
    public List<T> Deleted { get; set; } = new();
}
