namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// Exchange order ids of one account whose reconciliation gave up after too many tries.
/// </summary>
public class ReconTriesExceeded
{
    public string ApiKeyUniqueId { get; set; }
    public List<string> ExchangeOrderIds { get; set; } = new();
}
