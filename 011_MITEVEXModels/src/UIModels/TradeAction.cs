using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.UIModels;

/// <summary>
/// A trade a ticket, an automation or a position closure has validated and is about to run: an
/// order to place or an execution algo to start, for one account and instrument.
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
    /// Signed: negative sells.
    /// </summary>
    public abstract decimal OrderVolume { get; }
    public abstract OrderSide OrderSide { get; }
    public abstract bool ReduceOnly { get; }
    public BuySell BuySell => OrderVolume >= 0 ? BuySell.Buy : BuySell.Sell;

    /// <summary>
    /// The kind of trade as a title shows it: "Limit", "Market", "Max Slippage" or the algo's name.
    /// </summary>
    public abstract string Type { get; }
}

public class PlaceOrderTradeAction : TradeAction
{
    public PlaceOrderTradeAction(ApiKeyDTO apiKeyDTO, AccountInstrumentDTO accountInstrument, SWPlaceOrder order)
        : base(apiKeyDTO, accountInstrument)
    {
        Order = order;
    }

    public SWPlaceOrder Order { get; }
    public override decimal OrderVolume => Order.Quantity;
    public override OrderSide OrderSide => Order.OrderSide;
    public override bool ReduceOnly => Order.ReduceOnly;

    public override string Type => Order switch
    {
        SWPlaceLimitOrder => "Limit",
        SWPlaceMarketOrder => "Market",
        SWPlaceMaxPercentSlippageIOCLimitOrder => "Max Slippage",
        _ => "Order",
    };
}

/// <summary>
/// An order together with the orders it is split into so that each fits the instrument's size
/// limits; the split orders are the ones placed.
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

public class AlgoTradeAction : TradeAction
{
    /// <summary>
    /// The account is the one the parameters name.
    /// </summary>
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
    public override decimal OrderVolume => Parameters.TotalOrderQuantity;
    public override OrderSide OrderSide => Parameters.OrderSide;
    public override bool ReduceOnly => Parameters.ReduceOnly;
    public override string Type => AlgoName.SeparateOnCapitalLetters();
}

public class ClosePositionPlaceOrderTradeAction : PlaceOrderTradeActionWithCorrectlySizedOrders
{
    public ClosePositionPlaceOrderTradeAction(ApiKeyDTO apiKeyDTO, AccountInstrumentDTO accountInstrument, SWPlaceOrder order, List<SWPlaceOrder> correctlySizedOrders, SWPositionDTO position)
        : base(apiKeyDTO, accountInstrument, order, correctlySizedOrders)
    {
        Position = position;
    }

    public SWPositionDTO Position { get; }
}

public class ClosePositionAlgoTradeAction : AlgoTradeAction
{
    public ClosePositionAlgoTradeAction(ExecutionAlgoName algoName, ExecutionAlgoParameters parameters, SWPositionDTO position, AccountInstrumentDTO accountInstrument)
        : base(algoName, parameters, accountInstrument)
    {
        Position = position;
    }

    public SWPositionDTO Position { get; }
}
