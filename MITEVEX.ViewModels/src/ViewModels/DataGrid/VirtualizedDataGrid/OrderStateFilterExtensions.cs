using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

/// <summary>
/// Provides extension methods for adding order state filtering capabilities to DataGrid view models.
/// </summary>
/// <remarks>Use these extension methods to enable filtering of DataGrid rows based on order state. This is useful
/// for scenarios where grid data includes an order state property and you want to allow users to filter the displayed
/// rows accordingly. The filter can be customized with a title and is automatically integrated into the grid's filtering
/// UI.</remarks>
public static class OrderStateFilterExtensions
{
    /// <summary>
    /// Applies an order state filter to the specified data grid using the provided selector function.
    /// </summary>
    /// <remarks>A filter section is added to the grid's filters, allowing users to filter rows by order
    /// state. The filtering logic uses the selector function to determine the order state for each row. The filter can be
    /// customized with a title and is fully integrated with the grid's filtering UI.</remarks>
    /// <typeparam name="TModel">The type of the data model objects in the grid. Must be a reference type.</typeparam>
    /// <typeparam name="TKey">The type of the key used to identify each data item in the grid.</typeparam>
    /// <typeparam name="TRowViewModel">The type of the row view model used to display each data item in the grid.</typeparam>
    /// <param name="grid">The data grid to which the order state filter will be applied.</param>
    /// <param name="orderStateSelector">A function that retrieves the order state from a data item. This function is used to evaluate filter conditions for
    /// each row.</param>
    /// <param name="title">An optional title to display above the filter controls. If not specified, a default title is used.</param>
    /// <returns>The same <see cref="DataGridViewModel{TModel, TKey, TRowViewModel}"/> instance with the order state filter
    /// applied, enabling method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="grid"/> is null or if <paramref name="orderStateSelector"/> is null.</exception>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithOrderStateFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        Func<TModel, OrderState?> orderStateSelector,
        string? title = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(orderStateSelector);

        return grid.ConfigureGrid(gridInstance =>
        {
            // "Order State" is used only when title is null.
            var filter = new OrderStateFilterViewModel(title ?? "Order State");
            grid.Filters.AddFilter(filter);

            // The predicate is re-run whenever SelectionChanged fires on the filter.
            var definitions = new[]
            {
                new VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                    row =>
                    {
                        // When the filter is inactive, every row is shown, including rows with no
                        // order state.
                        if (!filter.IsActive)
                        {
                            return true;
                        }

                        // A null state is passed to IsSelected as it is, so whether stateless rows
                        // appear while filtering is up to IsSelected.
                        var state = orderStateSelector(row);
                        return filter.IsSelected(state);
                    },
                    filter.SelectionChanged)
            };

            // Added to the grid instance, while the filter itself is registered on the outer
            // grid's Filters above.
            gridInstance.AddFilters(definitions);
        });
    }
}
