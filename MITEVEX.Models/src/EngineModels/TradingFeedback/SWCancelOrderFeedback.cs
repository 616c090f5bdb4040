/*
 * Holds the outcome of cancelling one order on one exchange. It is built from the cancel request,
 * and SetSWOrder later attaches the order found, copying its symbol and ids into the base fields
 * that DisplayString and callers read.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.TradingFeedback;

public class SWCancelOrderFeedback : SWTradeFeedback
{
    public SWCancelOrderFeedback(SWCancelOrder cancelOrder, ExchangeName exchangeName, ExchangeSite exchangeSite)
        : base(exchangeName, exchangeSite)
    {
        CancelOrder = cancelOrder;
        TradeType = TradeType.Cancel;
        // With a null cancel request the source falls back to None rather than throwing.
        OrderCreationSource = cancelOrder?.OrderCreationSource ?? OrderCreationSource.None;
    }

    public SWCancelOrder CancelOrder { get; }
    public SWOrderDTO? SWOrder { get; private set; }
    /// <summary>
    /// Nothing in this class sets this flag.
    /// </summary>
    public bool OrderStateIsCancelledInSWExchange { get; set; }
    protected override string Action => "Cancel order";

    /// <summary>
    /// Records the order being cancelled and takes its symbol and ids.
    /// </summary>
    public void SetSWOrder(SWOrderDTO order)
    {
        SWOrder = order;
        SymbolSW = order.SymbolSW;
        ClientOrderId = order.ClientOrderId;
        ExchangeOrderId = order.Id;
    }
}
