/*
 * Holds the outcome of an amend carried out as two exchange requests. It starts from the amend
 * request, and the caller fills it in through three setters: one for the order being replaced, one
 * for the cancel's own feedback and one for the new order's feedback. The symbol and order ids
 * stay null until SetOriginalOrder runs, so DisplayString shows no symbol before that.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.TradingFeedback;

/// <summary>
/// An amend done as a cancel of the original order followed by a new order.
/// </summary>
public class SWAmendOrderCancelReplaceFeedback : SWTradeFeedback
{
    public SWAmendOrderCancelReplaceFeedback(SWAmendOrder amendOrder, ExchangeName exchangeName, ExchangeSite exchangeSite)
        : base(exchangeName, exchangeSite)
    {
        AmendOrder = amendOrder;
        TradeType = TradeType.Amend;
        // A null amendOrder is stored as given, and the creation source then falls back to None
        // instead of throwing.
        OrderCreationSource = amendOrder?.OrderCreationSource ?? OrderCreationSource.None;
    }

    public SWAmendOrder AmendOrder { get; }
    public SWOrderDTO? OriginalOrder { get; private set; }
    public SWCancelOrderFeedback? CancelOrderFeedback { get; private set; }
    public SWPlaceOrderFeedback? PlaceOrderFeedback { get; private set; }
    protected override string Action => "Amend order";

    /// <summary>
    /// Copies the symbol and both ids from the replaced order into the base fields, so the feedback
    /// refers to that order and not to the new one.
    /// </summary>
    public void SetOriginalOrder(SWOrderDTO order)
    {
        OriginalOrder = order;
        SymbolSW = order.SymbolSW;
        ClientOrderId = order.ClientOrderId;
        ExchangeOrderId = order.Id;
    }

    public void SetCancelOrderFeedback(SWCancelOrderFeedback cancelOrderFeedback) => CancelOrderFeedback = cancelOrderFeedback;

    public void SetPlaceOrderFeedback(SWPlaceOrderFeedback placeOrderFeedback) => PlaceOrderFeedback = placeOrderFeedback;
}
