/*
 * Shared base for order confirmation parameters. It passes the side, total quantity and
 * reduce-only flag to TradeParametersViewModelBase. It also turns the list of individual order
 * sizes into counted groups for display. Create selects the concrete subclass from the request's
 * runtime type.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;

/// <summary>
/// One display row: GroupCount orders, each of OrderQuantity, in the given currency and side.
/// </summary>
public record IndividualOrderQuantity(int GroupCount, decimal OrderQuantity, string QuantityCurrency, BuySell BuySell);

public abstract class OrderParametersViewModelBase : TradeParametersViewModelBase
{
    public List<IndividualOrderQuantity> IndividualOrderQuantities { get; private set; } = new List<IndividualOrderQuantity>();

    /// <summary>
    /// Only the three order types shown here are mapped. Any other SWPlaceOrder type throws
    /// NotImplementedException.
    /// </summary>
    public static OrderParametersViewModelBase Create(SWPlaceOrder originalOrder, IEnumerable<decimal> correctlySizedQuantities, string symbolSW, ApiKeyDTO apiKeyDTO)
    {
        return originalOrder switch
        {
            SWPlaceLimitOrder o => new LimitOrderParametersViewModel(o, correctlySizedQuantities, symbolSW, apiKeyDTO),
            SWPlaceMarketOrder o => new MarketOrderParametersViewModel(o, correctlySizedQuantities, symbolSW, apiKeyDTO),
            SWPlaceMaxPercentSlippageIOCLimitOrder o => new MaxSlippageOrderParametersViewModel(o, correctlySizedQuantities, symbolSW, apiKeyDTO),
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// The total quantity goes to the base, while the per-order sizes are passed separately and may
    /// differ from it.
    /// </summary>
    protected OrderParametersViewModelBase(SWPlaceOrder orignalOrder, IEnumerable<decimal> correctlySizedQuantities, string symbolSW, ApiKeyDTO keyDTO) : base(symbolSW, keyDTO, orignalOrder.OrderSide, orignalOrder.Quantity, orignalOrder.ReduceOnly)
    {
        SetIndividualOrderQuantities(correctlySizedQuantities);
    }

    protected OrderParametersViewModelBase(SWOrderDTO orderDTO, string symbolSW, ApiKeyDTO keyDTO) : base(symbolSW, keyDTO, orderDTO.OrderSide, orderDTO.QuantityExchange, orderDTO.ReduceOnly)
    {
        SetIndividualOrderQuantities([orderDTO.QuantityExchange]);
    }

    private void SetIndividualOrderQuantities(IEnumerable<decimal> correctlySizedQuantities)
    {
        // Sizes are made absolute, then grouped by equal value in order of first appearance. For
        // example, [5, 5, -2] gives (2 × 5) then (1 × 2). QuantityCurrency and BuySell are read
        // from the base, which is already constructed at this point. Empty input leaves the list
        // empty.
        IndividualOrderQuantities.AddRange(correctlySizedQuantities.Select(x => Math.Abs(x)).GroupBy(x => x).Select(g => new IndividualOrderQuantity(g.Count(), g.Key, QuantityCurrency, BuySell)));
    }
}
