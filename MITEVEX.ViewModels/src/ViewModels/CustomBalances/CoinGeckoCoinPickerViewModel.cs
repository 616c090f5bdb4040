/*
 * Lets the user pick one CoinGecko coin, either from a paged market list or from search results;
 * the selection drives CanProceed. Pages of 250 coins are fetched through _coinGeckoBob and cached
 * by page number. Typed text is normalized, debounced and resolved to cached or fetched search
 * results merged with fiat currencies. Each load starts with StartRequest, which cancels the
 * previous request, so only the newest request may publish rows or end loading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.CustomBalances;

public partial class CoinGeckoCoinPickerViewModel : ViewModelBase, ICanProceedDialog, IDisposable
{
    /// <summary>
    /// Also used as the next-page test: a page with exactly 250 coins is taken to have a successor,
    /// and one with fewer is the last.
    /// </summary>
    public const int PageSize = 250;
    /// <summary>
    /// Queries of two or more characters wait this long after the last keystroke; shorter ones
    /// apply at once.
    /// </summary>
    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(750);
    private readonly ICoinGeckoBob _coinGeckoBob;
    private readonly SourceCache<CoinGeckoMarketCoin, string> _coinRows = new(x => x.Id);
    /// <summary>
    /// Kept for the view model's lifetime, so revisiting a page or clearing the search needs no new
    /// fetch.
    /// </summary>
    private readonly Dictionary<int, CoinGeckoMarketCoinPage> _pageCache = [];
    /// <summary>
    /// Started once in the constructor and awaited by every search. A failed load yields an empty
    /// list, so search still works with market coins only.
    /// </summary>
    private readonly Task<List<CoinGeckoMarketCoin>> _fiatCurrenciesTask;
    private readonly Dictionary<string, List<CoinGeckoMarketCoin>> _searchCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly IDisposable _searchSubscription;
    /// <summary>
    /// The only request allowed to publish results. It is replaced or cancelled by any newer
    /// request, by a search text change or by Dispose.
    /// </summary>
    private CancellationTokenSource? _activeRequest;
    /// <summary>
    /// Set only when the latest request fails; cleared when another request starts or the search
    /// text changes.
    /// </summary>
    private Func<Task>? _retryAction;
    private bool _isDisposed;

    public DataGridViewModel<CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel> DataGrid { get; }

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    private bool _canProceed;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int? _totalPages;

    [ObservableProperty]
    private bool _hasNextPage = true;

    [ObservableProperty]
    private CoinGeckoMarketCoin? _selectedCoin;

    public bool IsSearchMode => !string.IsNullOrWhiteSpace(SearchText);
    public bool CanGoPrevious => !IsLoading && !IsSearchMode && CurrentPage > 1;
    public bool CanGoNext => !IsLoading && !IsSearchMode && HasNextPage;
    public bool CanRetry => !IsLoading && _retryAction != null;

    public string PageDisplay => TotalPages.HasValue
        ? $"Page {CurrentPage} of {TotalPages.Value}"
        : $"Page {CurrentPage}";

    public CoinGeckoCoinPickerViewModel(ICoinGeckoBob coinGeckoBob)


    {
        _coinGeckoBob = coinGeckoBob;

        DataGrid = CoinGeckoCoinPickerGridMetadata.CreateDataGrid()
            .Configure(settings =>
            {
                settings.ShowToolbox = false;
                settings.UserCanGroupColumns = false;
                settings.UserCanArrangeColumns = false;
                settings.ShowColumnSeparators = true;
                settings.ShowHeader = false;
                settings.IsRowSmall = true;
            })
            .WithSort((CoinGeckoCoinPickerGridMetadata.Columns.MarketCap, ListSortDirection.Descending))
            .WithSelectionMode(VirtualGrid.Common.GridSelectionMode.SingleToggle)
            .Connect(_coinRows);

        DataGrid.SelectionChanged += OnGridSelectionChanged;
        DataGrid.ResumeUpdates();

        _fiatCurrenciesTask = LoadFiatCurrenciesAsync();
        // Switch drops a pending timer when newer text arrives, so only text left unchanged for
        // 750 ms is searched. Skip(1) ignores the initial empty value, and ApplySearchTextAsync is
        // started without being awaited.
        _searchSubscription = Observable.Switch(this.WhenAnyValue(x => x.SearchText)
            .Skip(1)
            .Select(value => value.Trim().ToLowerInvariant())
            .Select(query => query.Length >= 2
                ? Observable.Timer(SearchDelay, RxApp.MainThreadScheduler).Select(_ => query)
                : Observable.Return(query)))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(query => _ = ApplySearchTextAsync(query));

        _ = LoadPageAsync(1);
    }

    [RelayCommand]
    private async Task PreviousPage()
    {
        if (!_isDisposed && CanGoPrevious)
            await LoadPageAsync(CurrentPage - 1);
    }

    [RelayCommand]
    private async Task NextPage()
    {
        if (!_isDisposed && CanGoNext)
            await LoadPageAsync(CurrentPage + 1);
    }

    [RelayCommand]
    private async Task Retry()
    {
        if (!_isDisposed && CanRetry && _retryAction is not null)
            await _retryAction();
    }

    private async Task ApplySearchTextAsync(string query)
    {
        // Discards a query that no longer matches the current normalized text, which can happen
        // when the text changed between emission and this call.
        if (_isDisposed || query != SearchText.Trim().ToLowerInvariant())
            return;

        if (query.Length == 0)
        {
            RestoreBrowseRows();
            return;
        }

        if (query.Length < 2)
        {
            StatusMessage = "Enter at least 2 characters to search.";
            ReplaceRows([]);
            return;
        }

        await LoadSearchAsync(query);
    }

    private void RestoreBrowseRows()
    {
        if (_isDisposed)
            return;

        // A cached page is shown without a request, so the loading state and the retry action are
        // left untouched.
        if (_pageCache.TryGetValue(CurrentPage, out var page))
        {
            UpdateTotalPages(page.Total);
            HasNextPage = page.Coins.Count == PageSize;
            StatusMessage = page.Coins.Count == 0 ? "No coins found." : "";
            ReplaceRows(page.Coins);
        }
        else
        {
            _ = LoadPageAsync(CurrentPage);
        }
    }

    private async Task LoadSearchAsync(string query)
    {
        if (_isDisposed)
            return;

        var request = StartRequest();
        try
        {
            // A cache hit skips all network work. A miss fetches market coins, then awaits the
            // shared fiat list, and after each await checks that no newer request has replaced
            // this one.
            if (!_searchCache.TryGetValue(query, out var rows))
            {
                var marketCoins = await _coinGeckoBob.SearchMarketCoins(query, PageSize);
                if (!IsCurrent(request))
                    return;

                var fiatCurrencies = await _fiatCurrenciesTask;
                if (!IsCurrent(request))
                    return;

                var matchingFiatCurrencies = fiatCurrencies.Where(x =>
                    Contains(x.Id, query) || Contains(x.Symbol, query) || Contains(x.Name, query));

                // Market coins come first, so when a fiat entry shares an Id ignoring case, the
                // market coin is kept. Entries without a rank sort after all ranked ones, and ties
                // are ordered by name.
                rows = marketCoins
                    .Concat(matchingFiatCurrencies)
                    .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .OrderBy(x => x.MarketCapRank ?? int.MaxValue)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (!IsCurrent(request))
                    return;

                _searchCache[query] = rows;
            }

            if (!IsCurrent(request))
                return;

            ReplaceRows(rows);
            StatusMessage = rows.Count switch
            {
                0 => "No matching coins found.",
                1 => "1 result",
                _ => $"{rows.Count} results"
            };
        }
        catch (Exception ex)
        {
            if (!IsCurrent(request))
                return;

            ReplaceRows([]);
            ErrorMessage = "Unable to search CoinGecko. Check your connection and try again.";
            _retryAction = () => LoadSearchAsync(query);
            await LogErrorAsync(ex);
        }
        finally
        {
            FinishRequest(request);
        }
    }

    private async Task LoadPageAsync(int pageNumber)
    {
        // Ignored while searching or while any load is in progress, so navigation clicks during a
        // load do nothing. OnSearchTextChanged resets IsLoading so that the browse page can load
        // after a search is cleared.
        if (_isDisposed || IsSearchMode || IsLoading)
            return;

        var request = StartRequest();
        try
        {
            var fromCache = _pageCache.TryGetValue(pageNumber, out var page);
            if (!fromCache)
            {
                page = await _coinGeckoBob.GetMarketCoins(pageNumber, PageSize);
                // A fetch that was superseded, or that finished after the user started searching,
                // is discarded without being cached.
                if (!IsCurrent(request) || IsSearchMode)
                    return;

                _pageCache[pageNumber] = page;
            }

            if (!IsCurrent(request) || IsSearchMode)
                return;

            if (!fromCache || TotalPages is null)
                UpdateTotalPages(page!.Total);

            var rows = page!.Coins;
            // An empty page past the first keeps the current page and rows and only marks that no
            // next page exists. For example, with exactly 750 coins page 3 is full, so Next stays
            // enabled; page 4 then comes back empty and the view stays on page 3.
            if (pageNumber > 1 && rows.Count == 0)
            {
                HasNextPage = false;
                StatusMessage = "No more coins.";
                return;
            }

            CurrentPage = pageNumber;
            HasNextPage = rows.Count == PageSize;
            StatusMessage = rows.Count == 0 ? "No coins found." : "";
            ReplaceRows(rows);
        }
        catch (Exception ex)
        {
            if (!IsCurrent(request))
                return;

            ErrorMessage = "Unable to load coins. Check your connection and try again.";
            _retryAction = () => LoadPageAsync(pageNumber);
            await LogErrorAsync(ex);
        }
        finally
        {
            FinishRequest(request);
        }
    }

    private async Task<List<CoinGeckoMarketCoin>> LoadFiatCurrenciesAsync()
    {
        try
        {
            var fiatCurrencies = await _coinGeckoBob.GetFiatCurrencies();
            // Fiat currencies become coin rows carrying only Id, name and symbol; any error is
            // logged and gives an empty list.
            return fiatCurrencies.Select(x => new CoinGeckoMarketCoin
            {
                Id = x.Id,
                Name = x.Name,
                Symbol = x.Symbol
            }).ToList();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex);
            return [];
        }
    }

    private void UpdateTotalPages(int? total)
    {
        // Rounds up to whole pages, with at least one: 1001 coins gives ceil(4.004) = 5, and 0
        // coins gives 1. A missing or negative total gives null.
        TotalPages = total is null or < 0
            ? null
            : Math.Max(1, (int)Math.Ceiling(total.Value / (decimal)PageSize));
    }

    private CancellationTokenSource StartRequest()
    {
        // The old request is cancelled before the new one becomes active, so its pending
        // continuations fail IsCurrent.
        CancelActiveRequest();
        var request = new CancellationTokenSource();
        _activeRequest = request;
        _retryAction = null;
        BeginLoading();
        return request;
    }

    /// <summary>
    /// A request stays current only while it is the active one, has not been cancelled, and the
    /// view model is not disposed.
    /// </summary>
    private bool IsCurrent(CancellationTokenSource request)
        => !_isDisposed && ReferenceEquals(_activeRequest, request) && !request.IsCancellationRequested;

    private void FinishRequest(CancellationTokenSource request)
    {
        // A superseded request was already cancelled and disposed by CancelActiveRequest, and the
        // loading state belongs to the newer request, so nothing is done.
        if (!IsCurrent(request))
            return;

        _activeRequest = null;
        request.Dispose();
        EndLoading();
    }

    private void CancelActiveRequest()
    {
        var request = _activeRequest;
        _activeRequest = null;
        if (request is null)
            return;

        request.Cancel();
        request.Dispose();
    }

    private static async Task LogErrorAsync(Exception ex)
    {
        try
        {
            await GlobalServices.Logger.Error(ex);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clearing the selection also clears CanProceed, so nothing can be confirmed while the rows
    /// are about to change.
    /// </summary>
    private void BeginLoading()
    {
        IsLoading = true;
        ErrorMessage = "";
        StatusMessage = "Loading…";
        ClearSelection();
        OnPropertyChanged(nameof(CanRetry));
    }

    private void EndLoading()
    {
        IsLoading = false;
        OnPropertyChanged(nameof(CanRetry));
    }

    private void ReplaceRows(IEnumerable<CoinGeckoMarketCoin> rows)
    {
        ClearSelection();
        _coinRows.Edit(updater =>
        {
            updater.Clear();
            updater.AddOrUpdate(rows);
        });
    }

    private void ClearSelection()
    {
        DataGrid.Grid.ClearSelection();
        SelectedCoin = null;
    }

    private void OnGridSelectionChanged(object? sender, EventArgs e)
    {
        if (!_isDisposed)
            SelectedCoin = DataGrid.SelectedRows.LastOrDefault()?.Row;
    }

    private void NotifyNavigationChanged()
    {
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanRetry));
    }

    private static bool Contains(string? value, string query)
        => value?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

    public void Dispose()
    {
        if (_isDisposed)
            return;

        // The flag is set first so that callbacks still in flight return early instead of touching
        // disposed objects.
        _isDisposed = true;
        _searchSubscription.Dispose();
        CancelActiveRequest();
        DataGrid.SelectionChanged -= OnGridSelectionChanged;
        DataGrid.Dispose();
        _coinRows.Dispose();
    }

    /// <summary>
    /// Runs on every keystroke, before the debounce. It cancels any load and resets IsLoading
    /// itself, because the cancelled request's FinishRequest will not end loading.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_isDisposed)
            return;

        CancelActiveRequest();
        IsLoading = false;
        ErrorMessage = "";
        StatusMessage = "";
        _retryAction = null;
        ClearSelection();
        OnPropertyChanged(nameof(IsSearchMode));
        NotifyNavigationChanged();
    }

    partial void OnIsLoadingChanged(bool value) => NotifyNavigationChanged();

    partial void OnCurrentPageChanged(int value)
    {
        OnPropertyChanged(nameof(PageDisplay));
        NotifyNavigationChanged();
    }

    partial void OnTotalPagesChanged(int? value) => OnPropertyChanged(nameof(PageDisplay));
    partial void OnHasNextPageChanged(bool value) => NotifyNavigationChanged();
    /// <summary>
    /// CanProceed follows the selection, so any path that clears SelectedCoin also disables
    /// proceeding.
    /// </summary>
    partial void OnSelectedCoinChanged(CoinGeckoMarketCoin? value) => CanProceed = value != null;
}
