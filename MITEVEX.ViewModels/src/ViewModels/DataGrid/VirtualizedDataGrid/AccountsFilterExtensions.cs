/*
 * Adds an account filter to a grid. It builds filter items from the loaded API keys, registers the
 * filter view model with the grid's filters, and installs a row predicate that checks that filter,
 * paired with the filter's SelectionChanged signal.
 */
using System;
using DynamicData;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

public static class AccountsFilterExtensions
{
    public static DataGridViewModel<TModel, TKey, TRowViewModel> WithAccountsFilter<TModel, TKey, TRowViewModel>(
        this DataGridViewModel<TModel, TKey, TRowViewModel> grid,
        ApiKeyWithExchangeSource apiKeySource,
        Func<TModel, string> accountIdSelector)
        where TModel : class
        where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
    {
        // Null arguments fail fast here, before any stream or filter is created.
        if (grid == null) throw new ArgumentNullException(nameof(grid));
        if (apiKeySource == null) throw new ArgumentNullException(nameof(apiKeySource));
        if (accountIdSelector == null) throw new ArgumentNullException(nameof(accountIdSelector));

        // The live key list is mapped to filter items carrying each key's unique id, account and
        // exchange name, and DynamicData's Connect yields it as a change stream.
        var accounts = apiKeySource.FullyLoadedApiKeys
            .Connect()
            .Transform(x => new AccountFilterItem(x.UniqueId, x.Account, x.ExchangeName));

        var filter = new AccountsFilterViewModel(accounts);

        grid.Filters.AddFilter(filter);

        return grid.ConfigureGrid(gridInstance =>
        {
            var filterDefinition = new VirtualGrid.Common.VirtualGrid<TModel, TKey, TRowViewModel>.FilterDefinition(
                row =>
                {
                    // While the filter is inactive every row passes, and the selection is not
                    // consulted.
                    if (!filter.IsActive)
                    {
                        return true;
                    }

                    var accountId = accountIdSelector(row);
                    return filter.IsSelected(accountId);
                },
                filter.SelectionChanged);

            gridInstance.AddFilters(filterDefinition);
        });
    }
}
