/*
 * A dialog view model that lists instruments from the exchanges returned by the credentials
 * service, so the user can mark favourites for a watchlist. Each exchange's instruments are
 * fetched in a background task and placed in one keyed source cache. One sorted, filtered view of
 * that cache feeds Instruments, and every exchange helper gets its own filtered collection.
 * Symbol, kind, quote currency and exchange filters are observables that produce predicates, so
 * changing a filter property re-runs the pipelines. The count of finished loads is compared with
 * the exchange count to set IsFullyLoaded, and DoYesWork hands the favourited instruments to the
 * favourites service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.WebService.Models;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;

namespace MITEVEX.ViewModels.ViewModels.Watchlist;

public partial class AddWatchlistItemViewModel : ViewModelBase, IDoWorkDialogContent, ICanProceedDialog
{
    private readonly IFavouriteInstrumentsService _favouriteInstrumentsService;

    [ObservableProperty]
    public partial string FilterSymbol { get; set; }

    [ObservableProperty]
    public partial bool FilterUSDT { get; set; }

    [ObservableProperty]
    public partial bool FilterUSDC { get; set; }

    [ObservableProperty]
    public partial bool FilterOtherCoins { get; set; }

    [ObservableProperty]
    public partial InstrumentKindFilter FilterInstrumentKind { get; set; }

    [ObservableProperty]
    public partial ExchangeFilterHelper FilterExchange { get; set; }

    public ObservableCollection<ExchangeFilterHelper> Exchanges { get; } = [];
    public ObservableCollection<InstrumentKindFilter> InstrumentKinds { get; } = [];
    public ObservableCollectionExtended<InstrumentViewModel> Instruments { get; } = [];

    [ObservableProperty]
    public partial int LoadedExchangesCount { get; set; }

    [ObservableProperty]
    public partial int TradeableExchangesCount { get; set; }

    [ObservableProperty]
    private bool isFullyLoaded;

    /// <summary>
    /// Keyed by Instrument.HashCode, so AddOrUpdate with an instrument whose hash is already
    /// present replaces that entry instead of adding a duplicate.
    /// </summary>
    private readonly SourceCache<InstrumentViewModel, int> _sourceCache =
        new(x => x.Instrument.HashCode);

    public AddWatchlistItemViewModel(IFavouriteInstrumentsService favouriteInstrumentsService)
    {
        // 1. Setup inline filtering rules (reacts to property changes)
        var symbolFilter = this.WhenAnyValue(x => x.FilterSymbol)
            .Select(filter => (global::System.Func<InstrumentViewModel, bool>)(x => InstrumentMatches(x, filter)));

        // A null selection or the All entry lets every instrument through; otherwise the exchange
        // name must match exactly.
        var exchangeFilter = this.WhenAnyValue(x => x.FilterExchange)
            .Select(filter => (global::System.Func<InstrumentViewModel, bool>)(x => filter is null || filter.Filter is ExchangeName.All || x.ExchangeName == filter.Filter));

        var kindFilter = this.WhenAnyValue(x => x.FilterInstrumentKind)
                  .Select(filter => (global::System.Func<InstrumentViewModel, bool>)(x => x.InstrumentKind.IsInFilter(filter)));

        var quoteCurrencyFilter =
            this.WhenAnyValue(x => x.FilterUSDT, x => x.FilterUSDC, x => x.FilterOtherCoins)
                .Select(tuple =>
                {
                    var (usdt, usdc, other) = (tuple.Property1, tuple.Property2, tuple.Property3);

                    return (global::System.Func<InstrumentViewModel, bool>)(x =>
                    {
                        // If none are selected? Return everything
                        if ((!usdt && !usdc && !other))
                            return true;

                        // Futures are judged by their quote currency and every other kind by its
                        // settlement currency. For example, with only USDT checked, a future
                        // quoted in USDC is hidden.
                        var quote = x.InstrumentKind == InstrumentKind.Future ? x.Instrument.QuoteCurrency : x.Instrument.SettlementCurrency;

                        // If the setting is specifically checked, only show matching currencies
                        if (usdt && quote == "USDT") return true;
                        if (usdc && quote == "USDC") return true;
                        // Any quote that is neither USDT nor USDC counts as other, null included.
                        if (other && quote is not "USDT" and not "USDC") return true;

                        return false;
                    });
                });


        // The count is taken before All is inserted, so TradeableExchangesCount counts only real
        // exchanges, which the loaded check depends on.
        var exchanges = DesktopServices.Credentials.GetPermissionedFullTradeExchanges().OrderBy(x => x.ToString()).ToList();

        TradeableExchangesCount = exchanges.Count;
        exchanges.Insert(0, ExchangeName.All);

        foreach (var ex in exchanges)
        {
            var exchangeFilterVM = new ExchangeFilterHelper(ex);
            Exchanges.Add(exchangeFilterVM);

            // Each exchange helper gets its own pipeline with a fixed exchange predicate plus the
            // symbol, kind and quote filters, but not the selected exchange filter.
            var cache = _sourceCache
                .Connect()
                .Filter(x => ex == ExchangeName.All || x.ExchangeName == ex)
                .Filter(symbolFilter)
                .Filter(kindFilter)
                .Filter(quoteCurrencyFilter);

            // Changes are marshalled to the UI thread before they reach the bound collection.
            cache
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(exchangeFilterVM.FilterInstruments)
                .Subscribe();
        }


        var kinds = Enum.GetValues<InstrumentKindFilter>().ToList();
        InstrumentKinds.AddRange(kinds);

        // Have to do this at the end, caused bugs otherwise
        FilterExchange = Exchanges.First();
        FilterInstrumentKind = InstrumentKinds.First();

        ObservableEx.CombineLatest(
             this.WhenAnyValue(x => x.TradeableExchangesCount),
             this.WhenAnyValue(x => x.LoadedExchangesCount))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(x =>
            {
                // True only when at least one exchange exists and all of them have reported. With
                // 3 tradeable and 2 loaded it is false, and with 0 exchanges it can never become
                // true.
                IsFullyLoaded = (x.Item1 != 0 && x.Item1 == x.Item2);
            })
            .Subscribe();


        // 2. Cache configuration
        var sortedCache = _sourceCache
            .Connect()
            .Filter(symbolFilter)
            .Filter(exchangeFilter)
            .Filter(kindFilter)
            .Filter(quoteCurrencyFilter)
            .ObserveOn(RxApp.MainThreadScheduler)
            .SortAndBind(
                Instruments,
                SortExpressionComparer<InstrumentViewModel>.Descending(x => x.IsFavourite)
                    .ThenBy(x => x.SymbolExchange)
                    .ThenBy(x => x.ExchangeName.ToString()));

        // Subscribing is what starts the pipeline; without it Instruments would stay empty.
        sortedCache.Subscribe();

        _favouriteInstrumentsService = favouriteInstrumentsService;

        Init();
    }


    /// <summary>
    /// Starts one background fetch per exchange and skips All. A null result still counts as
    /// loaded. An exception is only logged and does not raise the count, so IsFullyLoaded stays
    /// false.
    /// </summary>
    private void Init()
    {
        foreach (var ex in Exchanges.Select(x => x.Filter))
        {
            if (ex is ExchangeName.All)
                continue;

            Task.Run(async () =>
            {
                try
                {
                    var result = await DesktopServices.InstrumentsService.GetInstrumentsList(ex);

                    if (result is not null)
                    {
                        _sourceCache.AddOrUpdate(result);
                    }

                    // Schedule on the UI thread to ensure safe mutation
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        LoadedExchangesCount++;
                    });
                }
                catch (Exception ex2)
                {
                    await GlobalServices.Logger.Error_UI(ex2);
                }
            });
        }
    }

    /// <summary>
    /// A null or empty search matches everything. Otherwise the text is lower-cased and compared
    /// with three lower-cased fields, and a match in any one is enough. For example, "btc*" matches
    /// a main text of "btcusdt" by prefix.
    /// </summary>
    private bool InstrumentMatches(InstrumentViewModel instrument, string? searchText)
    {
        if (string.IsNullOrEmpty(searchText))
        {
            return true;
        }

        // Convert the search text and the properties you want to search to lower case
        // for case-insensitive search
        searchText = searchText.ToLower();
        var exchange = instrument.SymbolExchange.ToLower();
        var swName = instrument.SymbolSW.ToLower();
        var symbol1 = instrument.SymbolDisplay.SymbolMainText?.ToLower() ?? "";

        return
            // Filter matches
            MatchesWildcardFilter(symbol1, searchText) ||
            MatchesWildcardFilter(exchange, searchText) ||
            MatchesWildcardFilter(swName, searchText);
    }

    /// <summary>
    /// Only a leading or trailing asterisk changes the mode, and every asterisk is stripped before
    /// comparing. A leading asterisk takes priority, so "*btc*" becomes EndsWith("btc").
    /// </summary>
    private bool MatchesWildcardFilter(string text, string searchText)
    {
        if (searchText.StartsWith("*"))
        {
            // Remove the asterisk and check for ending with this part of the text
            return text.EndsWith(searchText.Replace("*", ""));
        }
        else if (searchText.EndsWith("*"))
        {
            // Remove the asterisk and check for starting with this part of the text
            return text.StartsWith(searchText.Replace("*", ""));
        }
        else
        {
            // Standard search without wildcards, checking if the instrument contains the search text
            return text.Contains(searchText);
        }
    }


    /// <summary>
    /// Collects favourites from the whole cache, not only the filtered view. Returns Yes on
    /// success, and No after logging any failure.
    /// </summary>
    public async Task<DialogResult> DoYesWork()
    {
        try
        {

            var all = _sourceCache.KeyValues.Values
                 .Where(x => x.IsFavourite)
                 .Select(x => x.Instrument);

            // Save favourites to service...
            await _favouriteInstrumentsService.UpdateTo(all);

            return DialogResult.Yes;
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);

            return DialogResult.No;
        }
    }
}
