using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

/// <summary>
/// Provides extension methods for filtering DataGridViewModel instances by data type.
/// </summary>
/// <remarks>Use these extension methods to apply data type-based filtering to a DataGrid, enabling users to
/// view only rows that match specific data categories. This is useful when working with heterogeneous data sources
/// where filtering by a discriminator property is required. All filtering logic is centralized, ensuring consistent
/// behavior across the grid.</remarks>
public static class DataTypeFilterExtensions
{
    /// <summary>
    /// Applies a data type filter to the specified data grid using the provided data type selector function.
    /// </summary>
    /// <remarks>A 'Data Type' filter section is added to the grid's filters. Users can select one or more
    /// data types to include; only rows matching the selected data types are displayed. The filter state is
    /// managed automatically and updates the grid view when changed.</remarks>
    /// <typeparam name="TModel">The type of the data model objects displayed in the grid. Must be a reference type.</typeparam>
    /// <typeparam name="TKey">The type of the key used to uniquely identify each data item in the grid.</typeparam>
    /// <typeparam name="TRowViewModel">The type of the row view model used to display each data item in the grid.</typeparam>
    /// <param name="grid">The data grid to which the data type filter will be applied.</param>
    /// <param name="dataTypeSelector">A function that selects the data type from a model instance. Cannot be null.</param>
    /// <returns>The data grid with the data type filter applied, allowing for method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if grid is null or dataTypeSelector is null.</exception>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithDataTypeFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        Func<TModel, SWDataType> dataTypeSelector)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(dataTypeSelector);

        // Unlike the other filters here, this one is created and registered when the method is
        // called, outside the ConfigureGrid callback, and it takes no title.
        var filter = new DataTypeFilterViewModel();
        grid.Filters.AddFilter(filter);

        return grid.ConfigureGrid(gridInstance =>
        {
            // Passing SelectionChanged makes the grid re-evaluate rows when the user changes the
            // chosen data types.
            var definitions = new[]
            {
                new VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                    row =>
                    {
                        // While the filter is inactive, every row passes and dataTypeSelector is
                        // not called.
                        if (!filter.IsActive)
                        {
                            return true;
                        }

                        // The selector runs on each evaluation, so its value must reflect the
                        // row's current state. Deciding which types match is left to the filter.
                        var dataType = dataTypeSelector(row);
                        return filter.Matches(dataType);
                    },
                    filter.SelectionChanged)
            };

            gridInstance.AddFilters(definitions);
        });
    }
}
