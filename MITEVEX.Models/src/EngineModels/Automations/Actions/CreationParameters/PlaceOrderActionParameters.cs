/*
 * Parameters for an automation action that places one order on one account; the display name,
 * side, symbol and summary line are all derived from the wrapped order.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;

public class PlaceOrderActionParameters: IActionParameters
{
    public ActionType ActionType => ActionType.PlaceOrder;
    
    public required SWPlaceOrder PlaceOrder { get; init; }
    public required ApiKeyDTO Account { get; init; }

    public OrderCreationSource CreationSource => PlaceOrder.OrderCreationSource;

    /// <summary>
    /// The arms are tried in order, and any other order type, including a null order, falls back to
    /// "Order".
    /// </summary>
    public string GetActionFriendlyName() => PlaceOrder switch
    {
        SWPlaceMarketOrder => "Market Order",
        SWPlaceLimitOrder => "Limit Order",
        SWPlaceMaxPercentSlippageIOCLimitOrder => "Max Slippage Order",
        _ => "Order",
    };

    public BuySell GetBuySell() => PlaceOrder.BuySell;

    public string GetDisplaySymbol() => PlaceOrder.SymbolSW;

    /// <summary>
    /// The quantity is shown without a sign through Math.Abs, with the side given separately by
    /// GetBuySell, and a null Account leaves the account name blank.
    /// </summary>
    public string GetDisplayString() =>
        $"{GetActionFriendlyName()}: {GetBuySell()} {Math.Abs(PlaceOrder.Quantity)} {PlaceOrder.SymbolSW} on {Account?.AccountName}";
}
