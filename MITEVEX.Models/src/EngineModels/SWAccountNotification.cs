namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A change to one account's items (orders, fills, positions, balances, exposures), naming the
/// API key it belongs to.
/// </summary>
public class SWAccountNotification<T> : SWNotification<T>
{
    public string ApiKeyUniqueId { get; set; }
}
