using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.UIModels;

/// <summary>
/// A trade the user is about to make on one account and instrument: an order or an algo. The
/// volume is signed (negative sells) in the instrument's default quantity currency.
/// </summary>
public abstract class TradeAction
{
    protected TradeAction(ApiKeyDTO apiKeyDTO, AccountInstrumentDTO accountInstrument)
    {
        ApiKeyDTO = apiKeyDTO;
        AccountInstrument = accountInstrument;
    }

    public ApiKeyDTO ApiKeyDTO { get; }
    public AccountInstrumentDTO AccountInstrument { get; }
    public string SymbolSW => AccountInstrument.SymbolSW;
    public ExchangeName ExchangeName => AccountInstrument.ExchangeName;

    /// <summary>
    /// What the trade is, for titles ("Market", "Smart TWAP").
    /// </summary>
    public abstract string Type { get; }
    public abstract decimal OrderVolume { get; }
    public abstract OrderSide OrderSide { get; }
    public abstract bool ReduceOnly { get; }
    public BuySell BuySell => OrderVolume >= 0 ? BuySell.Buy : BuySell.Sell;

    /// <summary>
    /// Takes the side, volume and reduce-only setting of an edit.
    /// </summary>
    public abstract void Update(UpdateTradeActionParameters parameters);
}

/// <summary>
/// An edit of a trade: side and unsigned volume, reduce-only, and whether the account trades the
/// instrument in hedge mode, where the side also says whether a position is opened or closed.
/// </summary>
public record UpdateTradeActionParameters(BuySell BuySell, decimal OrderVolume, bool IsReduceOnly, bool HedgeMode)
{
    public decimal GetOrderVolumeBasedOnBuySell() => BuySell == BuySell.Sell ? -Math.Abs(OrderVolume) : Math.Abs(OrderVolume);

    public OrderSide GetOrderSide()
    {
        if (!HedgeMode)
            return BuySell == BuySell.Sell ? OrderSide.Sell : OrderSide.Buy;
        if (BuySell == BuySell.Sell)
            return IsReduceOnly ? OrderSide.SellToClose : OrderSide.SellToOpen;
        return IsReduceOnly ? OrderSide.BuyToClose : OrderSide.BuyToOpen;
    }
}

/// <summary>
/// An order; its volume and side are the order's.
/// </summary>
public class PlaceOrderTradeAction : TradeAction
{
    public PlaceOrderTradeAction(ApiKeyDTO apiKeyDTO, AccountInstrumentDTO accountInstrument, SWPlaceOrder order)
        : base(apiKeyDTO, accountInstrument)
    {
        Order = order;
    }

    public SWPlaceOrder Order { get; }

    public override string Type => Order switch
    {
        SWPlaceMarketOrder => "Market",
        SWPlaceLimitOrder => "Limit",
        SWPlaceMaxPercentSlippageIOCLimitOrder => "Max Slippage",
        _ => "Order",
    };

    public override decimal OrderVolume => Order.Quantity;
    public override OrderSide OrderSide => Order.OrderSide;
    public override bool ReduceOnly => Order.ReduceOnly;

    public override void Update(UpdateTradeActionParameters parameters)
    {
        Order.Quantity = parameters.GetOrderVolumeBasedOnBuySell();
        Order.OrderSide = parameters.GetOrderSide();
        Order.ReduceOnly = parameters.IsReduceOnly;
    }
}

/// <summary>
/// An order with the orders it is split into to stay within the instrument's limits.
/// </summary>
public class PlaceOrderTradeActionWithCorrectlySizedOrders : PlaceOrderTradeAction
{
    public PlaceOrderTradeActionWithCorrectlySizedOrders(ApiKeyDTO apiKeyDTO, AccountInstrumentDTO accountInstrument, SWPlaceOrder order, List<SWPlaceOrder> correctlySizedOrders)
        : base(apiKeyDTO, accountInstrument, order)
    {
        CorrectlySizedOrders = correctlySizedOrders;
    }

    public List<SWPlaceOrder> CorrectlySizedOrders { get; }
}

/// <summary>
/// An algo; its volume and side are those of its parameters. Without an account the parameters'
/// own key is used.
/// </summary>
public class AlgoTradeAction : TradeAction
{
    public AlgoTradeAction(ExecutionAlgoName algoName, ExecutionAlgoParameters parameters, AccountInstrumentDTO accountInstrument)
        : this(algoName, parameters, parameters.ApiKeyDTO, accountInstrument)
    {
    }

    public AlgoTradeAction(ExecutionAlgoName algoName, ExecutionAlgoParameters parameters, ApiKeyDTO apiKeyDTO, AccountInstrumentDTO accountInstrument)
        : base(apiKeyDTO, accountInstrument)
    {
        AlgoName = algoName;
        Parameters = parameters;
    }

    public ExecutionAlgoName AlgoName { get; }
    public ExecutionAlgoParameters Parameters { get; }

    public override string Type => AlgoName.SeparateOnCapitalLetters();
    public override decimal OrderVolume => Parameters.TotalOrderQuantity;
    public override OrderSide OrderSide => Parameters.OrderSide;
    public override bool ReduceOnly => Parameters.ReduceOnly;

    public override void Update(UpdateTradeActionParameters parameters)
    {
        Parameters.TotalOrderQuantity = parameters.GetOrderVolumeBasedOnBuySell();
        Parameters.OrderSide = parameters.GetOrderSide();
        Parameters.ReduceOnly = parameters.IsReduceOnly;
    }
}

/// <summary>
/// An algo that closes (part of) a position.
/// </summary>
public class ClosePositionAlgoTradeAction : AlgoTradeAction
{
    public ClosePositionAlgoTradeAction(ExecutionAlgoName algoName, ExecutionAlgoParameters parameters, SWPositionDTO position, AccountInstrumentDTO accountInstrument)
        : base(algoName, parameters, accountInstrument)
    {
        Position = position;
    }

    public SWPositionDTO Position { get; }
}

/// <summary>
/// A market order that closes (part of) a position, with the orders it is split into.
/// </summary>
public class ClosePositionPlaceOrderTradeAction : PlaceOrderTradeActionWithCorrectlySizedOrders
{
    public ClosePositionPlaceOrderTradeAction(ApiKeyDTO apiKeyDTO, AccountInstrumentDTO accountInstrument, SWPlaceOrder order, List<SWPlaceOrder> correctlySizedOrders, SWPositionDTO position)
        : base(apiKeyDTO, accountInstrument, order, correctlySizedOrders)
    {
        Position = position;
    }

    public SWPositionDTO Position { get; }
}
