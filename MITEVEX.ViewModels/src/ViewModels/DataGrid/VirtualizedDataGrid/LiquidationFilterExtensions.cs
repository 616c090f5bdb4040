using DynamicData;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

/// <summary>
/// Provides extension methods for applying liquidation percentage filtering to DataGrid view models.
/// </summary>
/// <remarks>Use these extension methods to enable filtering of DataGrid rows based on liquidation percentage
/// values. This is useful for scenarios where grid data represents financial positions or similar entities with
/// liquidation thresholds. The filter is added to the grid's filter UI and applies to all rows in the grid.</remarks>
public static class LiquidationFilterExtensions
{
    /// <summary>
    /// Applies a liquidation percentage filter to the specified data grid using the provided percentage selector
    /// function.
    /// </summary>
    /// <remarks>A filter section for liquidation percentages is added to the grid's filter UI. Only rows whose
    /// liquidation percentage matches the filter are displayed.</remarks>
    /// <typeparam name="TModel">The type of the model objects in the grid. Must be a reference type.</typeparam>
    /// <typeparam name="TKey">The type of the key used to identify each row in the grid.</typeparam>
    /// <typeparam name="TRowViewModel">The type of the row view model associated with each model in the grid.</typeparam>
    /// <param name="grid">The data grid to which the liquidation filter will be applied.</param>
    /// <param name="liquidationPercentageSelector">A function that extracts the liquidation percentage from a model instance. Returns null if the model has no liquidation percentage.</param>
    /// <param name="title">An optional title for the liquidation filter section. If not specified, a default title is used.</param>
    /// <returns>The same data grid instance with the liquidation filter applied, allowing for method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if grid or liquidationPercentageSelector is null.</exception>
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithLiquidationFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        Func<TModel, decimal?> liquidationPercentageSelector,
        string? title = null)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(liquidationPercentageSelector);

        return grid.ConfigureGrid(gridInstance =>
        {
            // Each prefiltered model becomes a LiquidationFilterItem that is updated in place when
            // the model changes, so the filter's options follow current values. A null percentage
            // is passed through, not turned into zero.
            var source = gridInstance.PrefilteredChanges
                .TransformWithInlineUpdate(
                    x => new LiquidationFilterItem<TKey>(liquidationPercentageSelector(x)),
                    (item, model) => item.Update(liquidationPercentageSelector(model)));

            // "Liquidation %" is used only when title is null.
            var filter = new LiquidationFilterViewModel<TKey>(source, title ?? "Liquidation %");
            grid.Filters.AddFilter(filter);

            // The predicate is re-run whenever SelectionChanged fires.
            var definitions = new[]
            {
                new VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                    row =>
                    {
                        // There is no IsActive check here. Every row, including one with a null
                        // percentage, goes through Matches, so Matches alone decides both the
                        // inactive case and how a missing value is treated.
                        var percentage = liquidationPercentageSelector(row);
                        return filter.Matches(percentage);
                    },
                    filter.SelectionChanged)
            };

            gridInstance.AddFilters(definitions);
        });
    }
}
