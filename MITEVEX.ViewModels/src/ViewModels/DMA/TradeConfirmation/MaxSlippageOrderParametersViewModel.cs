/*
 * Confirmation parameters for a max-slippage order. Time in force is fixed to instant-or-cancel,
 * and the price is shown as text relative to the best quote.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;

public class MaxSlippageOrderParametersViewModel : OrderParametersViewModelBase
{
    public MaxSlippageOrderParametersViewModel(SWPlaceMaxPercentSlippageIOCLimitOrder maxSlippageOrder, IEnumerable<decimal> correctlySizedQuantities, string symbolSW, ApiKeyDTO keyDTO) : base(maxSlippageOrder, correctlySizedQuantities, symbolSW, keyDTO)
    {
        TimeInForce = TimeInForce.INSTANT_OR_CANCEL;

        // The stored slippage value is scaled by 100/100000. For example, 500 becomes 0.5, shown
        // as "Best Offer + 0.5%" for a buy and "Best Bid - 0.5%" for a sell.
        Price = maxSlippageOrder.BuySell == BuySell.BUY ? $"Best Offer + {maxSlippageOrder.MaxSlippageInPercent *100.0m / 100000m}%" : $"Best Bid - {maxSlippageOrder.MaxSlippageInPercent * 100.0m / 100000m}%";
    }

    public TimeInForce TimeInForce { get; }

    public string Price { get; }

}
