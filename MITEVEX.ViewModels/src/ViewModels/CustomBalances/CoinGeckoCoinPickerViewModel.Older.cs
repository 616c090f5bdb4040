/*
 * Filters the picker's rows by search text, matching the text against each coin's name or symbol
 * without regard to case, and then recomputes the select-all state from the rows now shown.
 */
using System.Linq;

using System.Reactive.Linq;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.CustomBalances;

public partial class CoinGeckoCoinPickerViewModel : BaseViewModel {
    public CoinGeckoCoinPickerViewModel() {
        // Throttle waits for a 300 ms pause in typing and emits on a timer thread, so ObserveOn
        // moves the filter back to the UI thread.
        this.WhenAnyValue(r => r.SearchText)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(searchText => ApplyFilter());
    }

    private void ApplyFilter() {
        Rows.RowSource.RemoveAll();

        // Empty or whitespace-only text shows every selectable row.
        if (string.IsNullOrWhiteSpace(SearchText)) {
            Rows.RowSource?.AddOrUpdate(SelectableRows);
        }
        else {
            var searchLower = SearchText.ToLowerInvariant();
            var filteredRows = SelectableRows.Where(item =>
                    item.Symbol.Name.ToLowerInvariant().Contains(searchLower) ||
                    item.Symbol.Symbol.ToLowerInvariant().Contains(searchLower))
                .ToArray();

            Rows.RowSource?.AddOrUpdate(filteredRows);
        }

        // The seed is true, so the result is true only when all of the first LimitCoinsPerRequest
        // rows are checked. Once an unchecked row turns it to null, it stays null. No rows yields
        // null too, because DefaultIfEmpty adds one null item, which is read as unchecked.
        CheckAll = Rows.RowSource.Items.Take(CoinGeckoApiRateLimiter.LimitCoinsPerRequest)
            .DefaultIfEmpty()
            .Aggregate((bool?)true, (s, i) => (s == (i?.IsChecked ?? false)) ? s : null);
    }
}
