using DynamicData;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

/// <summary>
/// Provides extension methods for applying expiry-based filtering to DataGrid view models.
/// </summary>
/// <remarks>Use these extension methods to enable filtering of DataGrid rows based on expiration dates. This
/// extension integrates with the standard DataGrid filter infrastructure and requires a
/// lambda to extract the expiry value from each model instance.</remarks>
public static class ExpiryFilterExtensions
{
    /// <summary>
    /// Applies an expiry date filter to the specified data grid using the provided expiry selector function.
    /// </summary>
    /// <remarks>A filter section for expiry dates is added to the grid's filter UI. Only rows whose expiry
    /// matches the filter are displayed.</remarks>
    /// <typeparam name="TModel">The type of the model objects displayed in the grid. Must be a reference type.</typeparam>
    /// <typeparam name="TKey">The type of the key used to uniquely identify each row in the grid.</typeparam>
    /// <typeparam name="TRowViewModel">The type of the row view model used to display each row in the grid.</typeparam>
    /// <param name="grid">The data grid to which the expiry filter will be applied.</param>
    /// <param name="expirySelector">A function that returns the expiry date for each model instance. Returns null if the model has no expiry date.</param>
    /// <param name="title">An optional title for the expiry filter section. If not specified, a default title is used.</param>
    /// <returns>The same DataGridViewModel instance with the expiry filter applied, allowing for method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if grid or expirySelector is null.</exception>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithExpiryFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        Func<TModel, DateTime?> expirySelector,
        string? title = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(expirySelector);

        return grid.ConfigureGrid(gridInstance =>
        {
            // Each prefiltered model becomes an ExpiryFilterItem that is updated in place, so the
            // filter can build its options from the rows' current expiries. A null expiry is
            // passed through unchanged.
            var source = gridInstance.PrefilteredChanges
                .TransformWithInlineUpdate(
                    x => new ExpiryFilterItem<TKey>(expirySelector(x)),
                    (item, model) => item.Update(expirySelector(model)));

            // "Expiry" is used only when title is null.
            var filter = new ExpiryFilterViewModel<TKey>(source, title ?? "Expiry");
            grid.Filters.AddFilter(filter);

            // Re-evaluated whenever SelectionChanged fires.
            var definitions = new[]
            {
                new VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                    row =>
                    {
                        // There is no IsActive check here. Every row, including one with a null
                        // expiry, goes through Matches, which decides both the inactive case and
                        // how a missing expiry is treated.
                        var expiry = expirySelector(row);
                        return filter.Matches(expiry);
                    },
                    filter.SelectionChanged)
            };

            gridInstance.AddFilters(definitions);
        });
    }
}
