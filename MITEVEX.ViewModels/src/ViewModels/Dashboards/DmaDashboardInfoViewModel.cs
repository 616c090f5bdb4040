/*
 * Mirrors the exchange, symbol and API key of a DMA dashboard info model into observable
 * properties. Whenever any of those three values changes, it resolves a display symbol through the
 * instruments service. The constructor puts every model subscription into one CompositeDisposable,
 * and Dispose tears that down before the base class. InstantiateDashboard builds the real
 * dashboard by resolving a DMAViewModel from the service provider and passing it the mirrored
 * exchange, symbol and key.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;
using ReactiveUI;

public partial class DmaDashboardInfoViewModel : DashboardInfoViewModel
{
    private readonly IServiceProvider _provider;
    private CompositeDisposable subscriptions = null!;

    public DmaDashboardInfoViewModel(IServiceProvider provider, ITabManager tabManager, DashboardManager manager, DmaDashboardInfo model) : base(provider, tabManager, manager, model)
    {
        _provider = provider;
        subscriptions = [];

        // Each change of exchange (Property1), symbol (Property2) or key (Property3) yields an
        // inner lookup. A lookup is made only when the symbol is non-empty and the exchange is not
        // None. Take(1) keeps just the first instrument reply and pairs it with the key current at
        // that change.
        var lookups = model.WhenAnyValue(x => x.ExchangeName, x => x.SymbolSW, x => x.ApiKeyUniqueId)
            .Where(x => !string.IsNullOrEmpty(x.Property2) && x.Property1 != ExchangeName.None)
            .Select(x => DesktopServices.InstrumentsService.GetInstrument(x.Property2, x.Property1)
                .Take(1).Select(y => SymbolDisplayValue.From(y.Instrument, y.Instrument.SymbolSW, x.Property3)));
        // Switch unsubscribes from a lookup still pending when a newer one arrives, so a slow
        // reply for an earlier symbol cannot overwrite Symbol.
        Observable.Switch(lookups)
            .BindTo(this, x => x.Symbol)
            .DisposeWith(subscriptions!);

        model.WhenAnyValue(x => x.ExchangeName)
            .BindTo(this, x => x.ExchangeName)
            .DisposeWith(subscriptions!);

        model.WhenAnyValue(x => x.ApiKeyUniqueId)
            .BindTo(this, x => x.ApiKeyUniqueId)
            .DisposeWith(subscriptions!);

        model.WhenAnyValue(x => x.SymbolSW)
            .BindTo(this, x => x.SymbolSW)
            .DisposeWith(subscriptions!);

        // Also assigned directly so these properties hold the model's values once the constructor
        // returns, whatever the bindings have delivered so far.
        ExchangeName = model.ExchangeName;
        SymbolSW = model.SymbolSW;
        ApiKeyUniqueId = model.ApiKeyUniqueId;
    }

    [ObservableProperty]
    public partial ExchangeName ExchangeName { get; private set; }

    [ObservableProperty]
    public partial string SymbolSW { get; private set; }

    [ObservableProperty]
    private string apiKeyUniqueId = null!;

    [ObservableProperty]
    public partial SymbolDisplayValue Symbol { get; private set; }

    // Setters for the generated one-way bindings in TelroRelGeneratedBindings.cs, which cannot
    // reach the private setters.
    internal static void __SWBindingSet_Symbol(DmaDashboardInfoViewModel host, SymbolDisplayValue value) => host.Symbol = value;

    internal static void __SWBindingSet_ExchangeName(DmaDashboardInfoViewModel host, ExchangeName value) => host.ExchangeName = value;

    internal static void __SWBindingSet_SymbolSW(DmaDashboardInfoViewModel host, string value) => host.SymbolSW = value;

    /// <summary>
    /// The DMA view model gets the values mirrored at the moment of this call; it is not bound to
    /// later model changes.
    /// </summary>
    protected override UserDashboardBaseViewModel InstantiateDashboard()
    {
        var dma = _provider.GetRequiredService<DMAViewModel>();
        dma.InstrumentRequested(ExchangeName, SymbolSW, ApiKeyUniqueId);
        return dma;
    }

    public override void Dispose()
    {
        // The null check skips this on a repeated Dispose, since the field is set to null
        // afterwards.
        subscriptions?.Dispose();
        subscriptions = null!;
        base.Dispose();
    }
}
