/*
 * Holds the outcome of an amend the exchange applies directly. Unlike the cancel-and-replace form,
 * it carries no separate cancel or new-order feedback, only the order that was changed.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.TradingFeedback;

/// <summary>
/// An amend done natively by the exchange.
/// </summary>
public class SWNativeAmendOrderFeedback : SWTradeFeedback
{
    public SWNativeAmendOrderFeedback(SWAmendOrder amendOrder, ExchangeName exchangeName, ExchangeSite exchangeSite)
        : base(exchangeName, exchangeSite)
    {
        AmendOrder = amendOrder;
        TradeType = TradeType.Amend;
        // A null amendOrder gives the source None rather than an exception.
        OrderCreationSource = amendOrder?.OrderCreationSource ?? OrderCreationSource.None;
    }

    public SWAmendOrder AmendOrder { get; }
    public SWOrderDTO? OriginalOrder { get; private set; }
    protected override string Action => "Amend order";

    /// <summary>
    /// Copies the symbol and ids from the order, so order must not be null.
    /// </summary>
    public void SetOriginalOrder(SWOrderDTO order)
    {
        OriginalOrder = order;
        SymbolSW = order.SymbolSW;
        ClientOrderId = order.ClientOrderId;
        ExchangeOrderId = order.Id;
    }
}
