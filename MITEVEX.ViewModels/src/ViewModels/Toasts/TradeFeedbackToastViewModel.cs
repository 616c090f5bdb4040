/*
 * Turns a TradeFeedbackNotification into a toast model by checking the concrete type of its
 * feedback. Place, native amend and cancel-replace amend feedback each choose their own success
 * and failure labels, error text, order type and side. IsSuccessful, the symbol display and IsBuy
 * are worked out the same way for every kind. For feedback of any other type, the labels and error
 * text stay null and OrderSide keeps its default before IsBuy is computed.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.Toasts;

public sealed class TradeFeedbackToastViewModel : ViewModelBase
{
    public TradeFeedbackToastViewModel(TradeFeedbackNotification notification)
    {
        var tradeFeedback = notification.Feedback;
        IsSuccessful = tradeFeedback.TradeState == TradeState.Successful;

        // The symbol display falls back to SymbolDisplayValue.Empty when either the feedback's
        // SymbolSW or the notification's symbol is missing.
        if (tradeFeedback.SymbolSW == null || notification.Symbol == null)
        {
            SymbolDisplay = SymbolDisplayValue.Empty;
        }
        else
        {
            SymbolDisplay= SymbolDisplayValue.From(notification.Symbol, tradeFeedback.SymbolSW, string.Empty);
        }

        // Only limit and market place orders set OrderType here, while the side is taken from the
        // placed order itself.
        if (tradeFeedback is SWPlaceOrderFeedback placeOrderFeedback)
        {
            if (placeOrderFeedback.PlaceOrder is SWPlaceLimitOrder)
            {
                OrderType = OrderType.Limit;
            }
            else if (placeOrderFeedback.PlaceOrder is SWPlaceMarketOrder)
            {
                OrderType = OrderType.Market;
            }

            OrderSide = placeOrderFeedback.PlaceOrder.OrderSide;
            SuccessMessage = "Placed";
            ErrorMessage = "Failed";
            ErrorFeedback = tradeFeedback.ErrorMessage;
        }
        else if (tradeFeedback is SWNativeAmendOrderFeedback nativeAmendOrderFeedback)
        {
            SuccessMessage = "Amended";
            ErrorMessage = "Amend Failed";
            ErrorFeedback = tradeFeedback.ErrorMessage;
            OrderType = nativeAmendOrderFeedback.OriginalOrder.OrderType;
            OrderSide = nativeAmendOrderFeedback.OriginalOrder.OrderSide;
        }
        else if (tradeFeedback is SWAmendOrderCancelReplaceFeedback swAmendOrderCancelReplaceFeedback)
        {
            SuccessMessage = "Amended";
            ErrorMessage = "Amend Failed";

            // Starts from the overall error text and replaces it with the message of the first
            // failing leg, checking the cancel before the place. If the cancel failed, its message
            // wins even when the place also failed.
            string errorFeedback = tradeFeedback.ErrorMessage;

            if (swAmendOrderCancelReplaceFeedback.CancelOrderFeedback != null && swAmendOrderCancelReplaceFeedback.CancelOrderFeedback.TradeState == TradeState.Failed)
            {
                errorFeedback = swAmendOrderCancelReplaceFeedback.CancelOrderFeedback.ErrorMessage;
            }
            else if (swAmendOrderCancelReplaceFeedback.PlaceOrderFeedback != null && swAmendOrderCancelReplaceFeedback.PlaceOrderFeedback.TradeState == TradeState.Failed)
            {
                errorFeedback = swAmendOrderCancelReplaceFeedback.PlaceOrderFeedback.ErrorMessage;
            }

            ErrorFeedback = errorFeedback;
            OrderType = swAmendOrderCancelReplaceFeedback.OriginalOrder.OrderType;
            OrderSide = swAmendOrderCancelReplaceFeedback.OriginalOrder.OrderSide;
        }

        // Runs after every branch, so IsBuy reflects whatever OrderSide was set above.
        this.IsBuy = ExchangeUtils.GetBuySellFromOrderSide(OrderSide) == BuySell.BUY;
    }

    public bool IsSuccessful { get; }
    public bool IsBuy { get; }
    public string ErrorMessage { get; }
    public string ErrorFeedback { get; }
    public string SuccessMessage { get; }
    public SymbolDisplayValue SymbolDisplay { get; }
    public OrderType OrderType { get; }
    public OrderSide OrderSide { get; }
}
