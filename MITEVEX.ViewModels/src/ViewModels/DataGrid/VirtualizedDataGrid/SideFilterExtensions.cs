using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

/// <summary>
/// Provides extension methods for adding position side filtering capabilities to DataGrid view models.
/// </summary>
/// <remarks>Use these extension methods to enable filtering of DataGrid rows based on position side. This is
/// useful for scenarios where grid data includes a property representing a long or short position and you want to allow
/// users to filter the displayed rows accordingly. The filter can be customized with a title and is automatically
/// integrated into the grid's filtering UI.</remarks>
public static class SideFilterExtensions
{
    /// <summary>
    /// Applies a filter to the data grid that restricts displayed rows based on the specified position side.
    /// </summary>
    /// <remarks>A filter section is added to the grid's filters, allowing users to select one or more
    /// position sides. Only rows matching the selected sides are displayed. The filter state is managed automatically
    /// and updates the grid view when selections change.</remarks>
    /// <typeparam name="TModel">The type of the model objects in the grid. Must be a reference type.</typeparam>
    /// <typeparam name="TKey">The type of the key used to identify each model in the grid.</typeparam>
    /// <typeparam name="TRowViewModel">The type of the row view model associated with each model in the grid.</typeparam>
    /// <param name="grid">The data grid to which the side filter will be applied.</param>
    /// <param name="sideSelector">A function that extracts the position side from a model instance. Cannot be null.</param>
    /// <param name="title">An optional title for the filter section. If not specified, a default title is used.</param>
    /// <returns>The same data grid with the side filter applied, allowing for fluent method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if grid is null or if sideSelector is null.</exception>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithSideFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        Func<TModel, PositionSide?> sideSelector,
        string? title = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(sideSelector);

        return grid.ConfigureGrid(gridInstance =>
        {
            // "Side" is used only when title is null.
            var filter = new SideFilterViewModel(title ?? "Side");
            grid.Filters.AddFilter(filter);

            // Re-evaluated each time SelectionChanged fires.
            var definitions = new[]
            {
                new VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                    row =>
                    {
                        // There is no IsActive short-circuit here. Every row, including one whose
                        // side is null, goes through Matches, so Matches alone decides both the
                        // inactive case and how a null side is treated.
                        var side = sideSelector(row);
                        return filter.Matches(side);
                    },
                    filter.SelectionChanged)
            };

            // The definitions are attached to the grid instance, while the filter view model sits
            // in the outer grid's Filters.
            gridInstance.AddFilters(definitions);
        });
    }

}
