/*
 * Packages an orderbook content view model as an instrument widget with a fixed title and a
 * settings header.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.Services;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

public class QuantityOrderbookWidgetViewModel : InstrumentWidgetViewModel<QuantityOrderbookViewModel>
{
    /// <summary>
    /// Content and selection service go unchanged to the base, along with the fixed title.
    /// </summary>
    public QuantityOrderbookWidgetViewModel(QuantityOrderbookViewModel content, InstrumentSelectionService selectionService) : base(content, selectionService, "Quantity Orderbook")
    {
        HeaderContent = new QuantityOrderbookWidgetHeaderViewModel();
        HeaderVisible = true;
    }
}
