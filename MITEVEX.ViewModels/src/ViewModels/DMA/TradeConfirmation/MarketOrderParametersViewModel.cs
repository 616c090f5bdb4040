/*
 * Confirmation parameters for a market order. Side, quantity, reduce-only and the split quantities
 * all come from the base constructor.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;

public class MarketOrderParametersViewModel : OrderParametersViewModelBase
{
    public MarketOrderParametersViewModel(SWPlaceMarketOrder marketOrder, IEnumerable<decimal> correctlySizedQuantities, string symbolSW, ApiKeyDTO keyDTO) : base(marketOrder, correctlySizedQuantities, symbolSW, keyDTO)
    {
    }
}
