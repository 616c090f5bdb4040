namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A change to one account's data: ApiKeyUniqueId names the account.
/// </summary>
public class SWAccountNotification<T> : SWNotification<T>
{
    public string ApiKeyUniqueId { get; set; }
}
