using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A request to change the price or quantity of one order; null leaves that field as it is.
/// </summary>
public class SWAmendOrder
{
    public string OrderId { get; set; }
    public decimal? Price { get; set; }
    public decimal? Quantity { get; set; }
    public Guid? SourceGuid { get; set; }
    public bool ProvideTradingFeedback { get; set; } = true;
    public OrderCreationSource OrderCreationSource { get; set; }

    public void AddOrderCreationSource(OrderCreationSource source) => OrderCreationSource |= source;
}
