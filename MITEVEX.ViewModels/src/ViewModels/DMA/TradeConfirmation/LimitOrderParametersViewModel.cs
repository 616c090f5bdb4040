/*
 * Confirmation parameters for a limit order, adding price, time in force and post-only to the
 * base. They are built either from a placement request with its split quantities or from an
 * existing order DTO.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;

public class LimitOrderParametersViewModel : OrderParametersViewModelBase
{
    public decimal? Price { get; }

    public TimeInForce TimeInForce { get; }

    public bool PostOnly { get; }

    public LimitOrderParametersViewModel(SWPlaceLimitOrder originalLimitOrder, IEnumerable<decimal> correctlySizedQuantities, string symbolSW, ApiKeyDTO keyDTO) : base(originalLimitOrder, correctlySizedQuantities, symbolSW, keyDTO)
    {
        Price = originalLimitOrder.Price;

        TimeInForce = originalLimitOrder.TimeInForce;

        PostOnly = originalLimitOrder.PostOnly;
    }

    /// <summary>
    /// For an existing order, the base treats its exchange quantity as the single individual
    /// quantity.
    /// </summary>
    public LimitOrderParametersViewModel(SWOrderDTO limitOrder, string symbolSW, ApiKeyDTO apiKey) : base(limitOrder, symbolSW, apiKey)
    {
        Price = limitOrder.Price;

        TimeInForce = limitOrder.TimeInForce;

        PostOnly = limitOrder.PostOnly;
    }

    /// <summary>
    /// A missing limit price falls back to the given best bid. For example, a null Price with
    /// bestBid 100 yields 100.
    /// </summary>
    protected override decimal GetPriceForParameters(decimal bestBid)
    {
        return Price ?? bestBid;
    }
}
