using DynamicData;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

 /// <summary>
 /// Provides extension methods for adding coin filtering capabilities to DataGrid view models.
 /// </summary>
 /// <remarks>The CoinFilterExtensions class enables users to integrate coin-specific filtering into
 /// DataGridViewModels by registering a filter that evaluates rows by coin identifier and classification.
 /// This is useful for applications that need to filter financial or asset data grids by coin
 /// properties. All filter logic is encapsulated within the extension method, allowing for streamlined integration into
 /// existing DataGrid implementations.</remarks>
public static class CoinFilterExtensions
{
    /// <summary>
    /// Applies a coin-based filter to the specified data grid using the provided selectors.
    /// </summary>
    /// <remarks>A 'Coin' filter section is added to the grid's filters, allowing users to filter rows by
    /// coin. A row is shown when its coin and classification are selected in the filter. This method
    /// does not modify the source collection; instead, it updates the filter state and triggers a grid
    /// filter refresh.</remarks>
    /// <typeparam name="TModel">The type of model objects in the grid.</typeparam>
    /// <typeparam name="TKey">The type of the key used to identify each model.</typeparam>
    /// <typeparam name="TRowViewModel">The type of the row view model used to display each model in the grid.</typeparam>
    /// <param name="grid">The data grid to which the coin filter will be applied.</param>
    /// <param name="displayCurrencySelector">A function that selects the display currency value from each model. When it is blank,
    /// the coin value is shown instead.</param>
    /// <param name="coinSelector">A function that selects the coin value from each model.</param>
    /// <param name="classificationSelector">A function that selects the classification value from each model.</param>
    /// <param name="navSelector">A function that selects the net asset value from each model. A missing value is treated as zero.</param>
    /// <param name="title">An optional title to display above the filter controls. If not specified, a default title is used.</param>
    /// <returns>The same <see cref="DataGridViewModel{TModel, TKey, TRowViewModel}"/> instance with the coin filter applied,
    /// enabling method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="grid"/> or any of the selector parameters are <see langword="null"/>.</exception>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithCoinFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        Func<TModel, string> displayCurrencySelector,
        Func<TModel, string> coinSelector,
        Func<TModel, CoinClassification> classificationSelector,
        Func<TModel, decimal?> navSelector,
        string? title = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(displayCurrencySelector);
        ArgumentNullException.ThrowIfNull(coinSelector);
        ArgumentNullException.ThrowIfNull(classificationSelector);
        ArgumentNullException.ThrowIfNull(navSelector);

        return grid.ConfigureGrid(gridInstance =>
        {
            // Each prefiltered model becomes a CoinFilterItem that is updated in place rather than
            // replaced. Its label is the display currency unless that is null or whitespace, in
            // which case the coin is used. A null coin becomes an empty string and a missing NAV
            // becomes 0. For example, display currency null, coin "X" and NAV null give label "X",
            // coin "X" and NAV 0.
            var source = gridInstance.PrefilteredChanges
                .TransformWithInlineUpdate(
                    x => new CoinFilterItem<TKey>(!string.IsNullOrWhiteSpace(displayCurrencySelector(x)) ? displayCurrencySelector(x) ?? string.Empty : coinSelector(x) ?? string.Empty, coinSelector(x) ?? string.Empty, classificationSelector(x), navSelector(x) ?? 0m),
                    (item, model) => item.Update(!string.IsNullOrWhiteSpace(displayCurrencySelector(model)) ? displayCurrencySelector(model) ?? string.Empty : coinSelector(model) ?? string.Empty, coinSelector(model) ?? string.Empty, classificationSelector(model), navSelector(model) ?? 0));

            // The filter's choices come from the projected items above, not from the grid's final
            // rows.
            var filter = new CoinFilterViewModel<TKey>(source, title ?? "Coin");
            // Registered on the outer grid's Filters, not on gridInstance, so it shows in that
            // grid's filter panel.
            grid.Filters.AddFilter(filter);

            // The predicate is re-run whenever the filter raises SelectionChanged.
            var definitions = new[]
            {
                new VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                    row =>
                    {
                        // An inactive filter lets every row through without consulting the
                        // selection.
                        if (!filter.IsActive)
                        {
                            return true;
                        }

                        // Coin and classification are read fresh from the row on every evaluation,
                        // not taken from the cached filter items.
                        var coin = coinSelector(row);
                        var classification = classificationSelector(row);

                        return filter.IsSelected(coin, classification);
                    },
                    filter.SelectionChanged)
            };

            gridInstance.AddFilters(definitions);
        });
    }
}
