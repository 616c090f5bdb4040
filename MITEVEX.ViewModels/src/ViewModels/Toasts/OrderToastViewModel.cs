/*
 * Wraps one order's instrument, fill fraction, state, type and side for a toast, with every value
 * fixed at construction and IsCompleted derived from the state.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.Toasts;

public sealed class OrderToastViewModel : ViewModelBase
{
    public OrderToastViewModel(SymbolDisplayValue instrument, decimal fillPercent, OrderState orderState, OrderType orderType, MITEVEX.Models.EngineModels.OrderSide orderSide)
    {
        this.Instrument = instrument;
        // The fraction is scaled to percent and floored, so 0.755 becomes 75 and only exactly 1
        // reaches 100.
        this.FillPercent = (int)Math.Floor(fillPercent * 100);
        this.OrderState = orderState;
        this.OrderType = orderType;
        this.OrderSide = orderSide;
        this.IsBuy = Utilities.ExchangeUtils.GetBuySellFromOrderSide(orderSide) == BuySell.BUY;
    }

    public SymbolDisplayValue Instrument { get; }
    public int FillPercent { get; }
    public OrderState OrderState { get; }
    public OrderType OrderType { get; }
    public OrderSide OrderSide { get; }
    public bool IsBuy { get; }

    /// <summary>
    /// Only OrderState.Complete counts; every other state reads as not completed.
    /// </summary>
    public bool IsCompleted => OrderState == OrderState.Complete;
}
