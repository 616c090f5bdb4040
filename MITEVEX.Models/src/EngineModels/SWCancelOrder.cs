using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A request to cancel one order of one account.
/// </summary>
public class SWCancelOrder
{
    public string ApiKeyUniqueId { get; set; }
    public string OrderId { get; set; }
    public bool ProvideTradingFeedback { get; set; } = true;
    public OrderCreationSource OrderCreationSource { get; set; }

    public void AddOrderCreationSource(OrderCreationSource source) => OrderCreationSource |= source;
}
