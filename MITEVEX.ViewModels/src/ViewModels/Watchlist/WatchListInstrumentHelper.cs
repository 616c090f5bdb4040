/*
 * Pairs a filter value with its own instrument collection. ExchangeFilterHelper fixes the filter
 * type to an exchange name for use in the exchange list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using MITEVEX.ViewModels.ViewModels.Instruments;

namespace MITEVEX.ViewModels.ViewModels.Watchlist;

/// <summary>
/// Bundles data used to filter down exchanges and instruments
/// </summary>
public partial class WatchListInstrumentHelper<T> : ObservableObject
{
    public T Filter { get; private set; }

    /// <summary>
    /// Filled by an external binding; this class only exposes it.
    /// </summary>
    public ObservableCollectionExtended<InstrumentViewModel> FilterInstruments { get; } = new();

    public WatchListInstrumentHelper(T filter)
    {
        Filter = filter;
    }
}

public class ExchangeFilterHelper : WatchListInstrumentHelper<WebService.Models.ExchangeName>
{

    public ExchangeFilterHelper(WebService.Models.ExchangeName filter) : base(filter)
    {
    }
}
