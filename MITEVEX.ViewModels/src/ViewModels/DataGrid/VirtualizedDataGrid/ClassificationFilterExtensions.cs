using DynamicData;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

/// <summary>
/// Provides extension methods for applying coin classification-based filtering to DataGrid view models.
/// </summary>
/// <remarks>Use these extension methods to enable filtering functionality in DataGrid controls based on a coin
/// classification property. This is useful for applications that need to display only specific subsets of coin data
/// according to user-selected filter criteria. All members are static and can be called directly on a compatible
/// DataGridViewModel instance.</remarks>
public static class ClassificationFilterExtensions
{
    /// <summary>
    /// Applies a coin classification filter to the specified data grid using the provided selector function.
    /// </summary>
    /// <remarks>Filtering is based on the coin classification value obtained from the selector function for
    /// each model in the grid. Only rows with a matching classification are displayed when filtering is active. The
    /// method adds a filter section to the grid's filter UI and manages filter state changes
    /// automatically.</remarks>
    /// <typeparam name="TModel">The type of the model objects in the grid. Must be a reference type.</typeparam>
    /// <typeparam name="TKey">The type of the key used to identify each model in the grid.</typeparam>
    /// <typeparam name="TRowViewModel">The type of the row view model used to display each model in the grid. Must inherit from VirtualizedRowViewModel of
    /// TModel and TKey.</typeparam>
    /// <param name="grid">The data grid to which the filter will be applied.</param>
    /// <param name="classificationSelector">A function that extracts the coin classification from a model instance. Cannot be null.</param>
    /// <param name="title">An optional title to display above the filter controls. If not specified, a default title is used.</param>
    /// <returns>The same data grid instance with the coin classification filter applied, allowing for method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if grid is null or if classificationSelector is null.</exception>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithClassificationFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        Func<TModel, CoinClassification> classificationSelector,
        string? title = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(classificationSelector);

        // The filter is created and registered inside the ConfigureGrid callback, next to the
        // predicate that captures it.
        return grid.ConfigureGrid(gridInstance =>
        {
            // "Classification" is used only when no title is passed. An empty string is kept as
            // given.
            var filter = new ClassificationFilterViewModel(title ?? "Classification");
            // Added to the outer grid's Filters so that it appears in the filter panel.
            grid.Filters.AddFilter(filter);

            // SelectionChanged drives re-filtering, so rows update as soon as the user changes the
            // selection.
            var definitions = new[]
            {
                new VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                    row =>
                    {
                        // An inactive filter shows all rows without reading their classification.
                        if (!filter.IsActive)
                        {
                            return true;
                        }

                        // This filter has no item source built from the rows, so the
                        // classification is read directly on each evaluation.
                        var classification = classificationSelector(row);

                        return filter.IsSelected(classification);
                    },
                    filter.SelectionChanged)
            };

            gridInstance.AddFilters(definitions);
        });
    }
}
