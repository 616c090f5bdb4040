/*
 * Holds the outcome of placing one order. The symbol and client order id come straight from the
 * request, while ExchangeOrderId is never set here.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.TradingFeedback;

public class SWPlaceOrderFeedback : SWTradeFeedback
{
    public SWPlaceOrderFeedback(SWPlaceOrder placeOrder, ExchangeName exchangeName, ExchangeSite exchangeSite)
        : base(exchangeName, exchangeSite)
    {
        PlaceOrder = placeOrder;
        // A null placeOrder leaves the symbol and client id null and the source None.
        SymbolSW = placeOrder?.SymbolSW;
        ClientOrderId = placeOrder?.ClientOrderId;
        TradeType = TradeType.Place;
        OrderCreationSource = placeOrder?.OrderCreationSource ?? OrderCreationSource.None;
    }

    public SWPlaceOrder PlaceOrder { get; }
    public bool OrderAddedToSWExchange { get; set; }
    protected override string Action => "Place order";
}
