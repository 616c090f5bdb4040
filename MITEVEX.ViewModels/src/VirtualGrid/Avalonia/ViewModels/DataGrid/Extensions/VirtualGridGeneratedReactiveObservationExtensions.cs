/*
 * Exposes a data grid view model's LeafCount as an observable of int, so callers can subscribe to
 * its value.
 */
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

/// <summary>
/// Extension methods for subscribing properties and observing changes.
/// </summary>
public static class VirtualGridGeneratedReactiveObservationExtensions
{
    public static System.IObservable<int> ObserveLeafCount<TModel, TKey, TRowViewModel>(this DataGridViewModel<TModel, TKey, TRowViewModel> source)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        // A null source throws here, when the call is made, not later when someone subscribes.
        System.ArgumentNullException.ThrowIfNull(source);
        // The getter lambda is static and casts its object argument back to the grid type, so it
        // captures nothing from this call.
        return new ReactiveUI.Binding.Observables.PropertyObservable<int>(source, "LeafCount", static candidate => ((DataGridViewModel<TModel, TKey, TRowViewModel>)candidate).LeafCount, true);
    }
}
