/*
 * A quantity orderbook widget wired for instrument linking. One local selection service is created
 * and shared by the content and the base, next to the shared service from the provider. The widget
 * also installs and shows its own header view model.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
/// <summary>
/// Instrument-link-aware Quantity Orderbook widget.
/// </summary>
public class LinkQuantityOrderbookWidgetViewModel : InstrumentAwareWidgetViewModel<QuantityOrderbookViewModel>
{
    public LinkQuantityOrderbookWidgetViewModel(IServiceProvider provider)
            : this(provider, new InstrumentSelectionService()) { }
    /// <summary>
    /// GetRequiredService throws if any of these services is not registered, so the widget cannot
    /// be built without all of them.
    /// </summary>
    private LinkQuantityOrderbookWidgetViewModel(
            IServiceProvider provider,
            InstrumentSelectionService localSelection)
            : base(
                    provider,
                    new QuantityOrderbookViewModel(localSelection,
                        provider.GetRequiredService<ITheCurrencyConverter>(),
                        provider.GetRequiredService<MITEVEX.Models.Interfaces.Algos.Execution.IExecutionAlgoHelper>(),
                        provider.GetRequiredService<ICredentialsManager>(),
                        provider.GetRequiredService<IClock>()),
                    provider.GetRequiredService<InstrumentSelectionService>(),
                    localSelection,
                    "Quantity Orderbook")
    {
        // Sets a header view model and makes it visible; the other link widgets shown here leave
        // the header unset.
        HeaderContent = new QuantityOrderbookWidgetHeaderViewModel();
        HeaderVisible = true;
    }
}
