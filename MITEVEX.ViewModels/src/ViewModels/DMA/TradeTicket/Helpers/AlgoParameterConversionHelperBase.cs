/*
 * Holds one parameter value in two currencies, a default and an alternate, plus a copy in
 * whichever currency is selected, with a rounding step for each currency. One reactive
 * subscription rebuilds the list of selectable currencies whenever either currency changes.
 * Another picks the step that matches the selection. Subclasses implement SyncValues to recompute
 * the paired values from one side.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI.Binding;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

public abstract partial class AlgoParameterConversionHelperBase : ObservableObject
{
    /// <summary>
    /// Re-entrancy flag that derived sync methods set while they write both values, so the
    /// property-change syncs those writes trigger return early instead of recursing.
    /// </summary>
    protected bool _changing;

    [ObservableProperty] public partial string SelectedCurrency { get; set; }
    [ObservableProperty] public partial decimal? ValueInDefaultCurrency { get; set; }
    [ObservableProperty] public partial decimal? ValueInAlternateCurrency { get; set; }
    [ObservableProperty] public partial decimal? ValueInSelectedCurrency { get; set; }
    [ObservableProperty] public partial string DefaultCurrency { get; set; }
    [ObservableProperty] public partial string AlternateCurrency { get; set; }
    [ObservableProperty] private decimal? _incrementSizeDefaultCurrency;
    [ObservableProperty] private decimal? _incrementSizeAlternateCurrency;
    [ObservableProperty] private decimal? _incrementSizeSelected;


    public ObservableCollection<string> AvailableCurrencies { get; } = new ObservableCollection<string>();

    protected AlgoParameterConversionHelperBase()
    {
        this.WhenAnyValue(x => x.DefaultCurrency, x => x.AlternateCurrency)
            .Do(x => UpdateAvailableCurrencies(x.Property1, x.Property2))
            .Subscribe();


        // Runs on the initial value and on each change of SelectedCurrency only. Any selection
        // other than the default, including null, takes the alternate step, and later step changes
        // are not applied until the selection changes again.
        this.WhenAnyValue(x => x.SelectedCurrency)
            .Do(x => IncrementSizeSelected = x == DefaultCurrency ? IncrementSizeDefaultCurrency : IncrementSizeAlternateCurrency)
            .Subscribe();
    }

    private void UpdateAvailableCurrencies(string defaultCurrency, string alternateCurrency)
    {
        AvailableCurrencies.Clear();
        AvailableCurrencies.Add(defaultCurrency);
        // When both currencies are equal, the list holds a single entry rather than a duplicate
        // choice.
        if (defaultCurrency != alternateCurrency)
        {
            AvailableCurrencies.Add(alternateCurrency);
        }
    }

    protected abstract Task SyncValues(string fromCurrency, decimal? fromValue);
}
