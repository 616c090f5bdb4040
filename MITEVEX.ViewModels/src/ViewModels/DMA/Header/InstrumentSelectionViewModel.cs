/*
 * Drives an instrument picker dialog: choosing an exchange account (or an exchange with no
 * account) in ExchangeAccounts loads that exchange's instruments into Instruments and
 * CloseInstruments, filtered live by search text, kind, favourites and settlement currency, and
 * ordered by a nested comparer. The account list merges two DynamicData streams, permissioned
 * exchanges that lack a loaded API key and the loaded API keys passed through a permission
 * predicate, then sorts and binds them on the main thread. The selection service's instrument and
 * account streams keep SelectedInstrument and the account filter in step, with an account id held
 * pending until its item appears. Picking an instrument runs the caller's command and then closes
 * the dialog with it, and Dispose tears everything down once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI.Binding;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.DMA.Header
{
    using ReactiveUI;
    public partial class InstrumentSelectionViewModel : DialogViewModelBase<InstrumentViewModel>, IDisposable
    {
        /// <summary>
        /// Owns every long-lived subscription created in SetupExchangeAccountObservables, including
        /// _instrumentSubscriptions, so one Dispose call releases them all.
        /// </summary>
        private readonly CompositeDisposable _disposeAll = new();
        /// <summary>
        /// Holds the instrument pipeline for the currently chosen account; assigning a new
        /// Disposable disposes the previous one, so switching accounts stops the old feed.
        /// </summary>
        private readonly SerialDisposable _instrumentSubscriptions = new();
        private readonly InstrumentSelectionService? _selectionService;
        /// <summary>
        /// Null when the constructor without an API key provider is used; code that reads it checks
        /// for null first.
        /// </summary>
        private readonly ApiKeyWithExchangeSource? _apiKeyViewModelProvider;
        private readonly DataGridConfigurationManager? _dataGridConfigurationManager;
        /// <summary>
        /// Keyed by the exchange's friendly name, so each exchange appears at most once; it holds
        /// permissioned exchanges that have no loaded API key, each shown as an account-less entry.
        /// </summary>
        private readonly SourceCache<ExchangeName, string> _exchangesWithoutAccounts = new(x => x.ToFriendlyName());
        /// <summary>
        /// Starts as a predicate that rejects every account, so no API key passes before
        /// permissions are read; each OnNext replaces the predicate and makes the Filter in
        /// SetupExchangeAccountObservables re-evaluate all keys.
        /// </summary>
        private readonly BehaviorSubject<Func<ApiKeyWithExchange, bool>> _accountPermissionFilter = new(_ => false);
        private HashSet<ExchangeName> _permissionedExchanges = [];
        /// <summary>
        /// UniqueId of an API key the selection service chose before a matching item existed in
        /// ExchangeAccounts; the CollectionChanged handler resolves it once the item arrives.
        /// </summary>
        private string? _pendingSelectedAccountId;
        /// <summary>
        /// Stays 0 until Dispose runs; Interlocked.Exchange sets it to 1 so a second Dispose call
        /// returns immediately.
        /// </summary>
        private int _disposed;

        [ObservableProperty]
        private DashboardViewModel? dashboard;

        public ObservableCollectionExtended<InstrumentViewModel> Instruments { get; } = new ObservableCollectionExtended<InstrumentViewModel>();
        public ObservableCollectionExtended<InstrumentViewModel> CloseInstruments { get; } = [];

        [ObservableProperty]
        public partial InstrumentViewModel? SelectedInstrument { get; private set; }

        [ObservableProperty]
        public partial bool IsLoadingInstruments { get; private set; }

        [ObservableProperty]
        public partial string SearchText { get; set; } = string.Empty;

        [ObservableProperty]
        public partial bool FilterUSDT { get; set; }

        [ObservableProperty]
        public partial bool FilterUSDC { get; set; }

        [ObservableProperty]
        public partial bool FilterOtherCoins { get; set; }

        [ObservableProperty]
        public partial bool FilterFavourites { get; set; }

        [ObservableProperty]
        public partial InstrumentKindFilter FilterKind { get; set; } = InstrumentKindFilter.All;

        [ObservableProperty]
        public partial AccountSelectionViewModelItem? FilterExchangeAccount { get; set; }

        public ObservableCollectionExtended<AccountSelectionViewModelItem> ExchangeAccounts { get; } = [];
        public ObservableCollection<InstrumentKindFilter> Filters { get; } = new(Enum.GetValues<InstrumentKindFilter>());

        public ICommand? LoadAccountCommand { get; init; }

        /// <summary>
        /// Link color this dialog pushed to the dashboard preview in OnShow, remembered so OnClose
        /// clears only what this dialog set.
        /// </summary>
        private InstrumentLinkColor _highlightedColor = InstrumentLinkColor.None;

        [ObservableProperty]
        private bool isDialogMode;

        /// <summary>
        /// True only for the constructor that takes an API key provider; the value is passed into
        /// every account-less AccountSelectionViewModelItem.
        /// </summary>
        public bool IsAccountAware { get; }

        public ICommand SelectInstrumentCommand { get; }

        public InstrumentSelectionViewModel(
            InstrumentSelectionService selectionService,
            ICommand selectInstrumentCommand,
            ApiKeyWithExchangeSource apiKeyViewModelProvider,
            DataGridConfigurationManager dataGridConfigurationManager,
            DashboardViewModel? dashboard = null)
        {
            this.Dashboard = dashboard;
            _selectionService = selectionService;
            _apiKeyViewModelProvider = apiKeyViewModelProvider;
            _dataGridConfigurationManager = dataGridConfigurationManager;
            SelectInstrumentCommand = CreateSelectInstrumentCommand(selectInstrumentCommand);
            IsAccountAware = true;
            // Opens the API key dialog with a fresh table view model; any exception is logged, and
            // the finally block disposes the view model whether the dialog succeeded or threw.
            LoadAccountCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                KeyFileAndApiKeyTableViewModel? vm = null;
                try
                {
                    vm = new KeyFileAndApiKeyTableViewModel(apiKeyViewModelProvider, dataGridConfigurationManager);
                    await DesktopServices.WindowDialogService.ShowDialog("API Keys", vm, new DialogSize(980, 575));
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error_UI(e);
                }
                finally
                {
                    vm?.Dispose();
                }
            });
            // Must run after _selectionService is assigned, because the setup dereferences it with
            // the null-forgiving operator.
            SetupExchangeAccountObservables();
        }

        protected override void OnShow()
        {
            base.OnShow();

            // Apply hover preview: mark the dashboard with the source service's link color
            if (_selectionService is not null &&
                Dashboard is InstrumentLinkDashboardViewModel linkDashboard)
            {
                // Uses the redirect target's color when one is set, otherwise the service's own
                // color.
                var sourceService = _selectionService.RedirectTarget ?? _selectionService;
                var sourceColor = linkDashboard.LinkManager.GetColorForService(sourceService);
                // A color of None means the service has no link, so nothing is previewed and
                // _highlightedColor stays None, which turns OnClose into a no-op.
                if (sourceColor != InstrumentLinkColor.None)
                {
                    _highlightedColor = sourceColor;
                    linkDashboard.PreviewedLinkColor = sourceColor;
                }
            }
        }

        protected override void OnClose()
        {
            base.OnClose();

            // Clear hover preview so the source dashboard returns to its normal appearance
            if (_highlightedColor != InstrumentLinkColor.None && Dashboard is not null)
            {
                // Clears the preview only if it still shows this dialog's color, so a preview set
                // by another source in the meantime is left alone.
                if (Dashboard.PreviewedLinkColor == _highlightedColor)
                    Dashboard.PreviewedLinkColor = InstrumentLinkColor.None;
                _highlightedColor = InstrumentLinkColor.None;
            }
        }
        
        /// <summary>
        /// Without an API key provider the account stream becomes a single empty change set, so
        /// ExchangeAccounts only ever holds account-less exchange entries and LoadAccountCommand
        /// stays null.
        /// </summary>
        public InstrumentSelectionViewModel(
            InstrumentSelectionService selectionService,
            ICommand selectInstrumentCommand,
            DashboardViewModel? dashboard = null)
        {
            this.Dashboard = dashboard;
            _selectionService = selectionService;
            SelectInstrumentCommand = CreateSelectInstrumentCommand(selectInstrumentCommand);
            IsAccountAware = false;
            SetupExchangeAccountObservables();
        }

        private ICommand CreateSelectInstrumentCommand(ICommand selectInstrumentCommand)
        {
            // A null instrument or one the wrapped command refuses leaves the dialog open; async
            // commands are awaited so Close runs only after the selection has completed.
            return new RelayCommand<InstrumentViewModel>(async instrument =>
            {
                if (instrument == null || !selectInstrumentCommand.CanExecute(instrument))
                    return;

                if (selectInstrumentCommand is IAsyncRelayCommand asyncCommand)
                    await asyncCommand.ExecuteAsync(instrument);
                else
                    selectInstrumentCommand.Execute(instrument);
                    
                Close(instrument);
            });
        }
        
        private void SetupExchangeAccountObservables()
        {
            // Registers the serial disposable with _disposeAll first so the current instrument
            // pipeline is disposed together with everything else.
            _instrumentSubscriptions.DisposeWith(_disposeAll);

            // Unsubscribed in Dispose; the handler refreshes permissions when the signed-in user
            // changes.
            DesktopServices.Credentials.OnSignedInUserChanged += Credentials_OnSignedInUserChanged;
            _permissionedExchanges = DesktopServices.Credentials
                .GetPermissionedFullTradeExchanges()
                .ToHashSet();
            // Replaces the reject-all predicate only after the permissioned set is loaded; the
            // lambda reads the field at call time, so later reassignments of
            // _permissionedExchanges are seen.
            _accountPermissionFilter.OnNext(account => _permissionedExchanges.Contains(account.ExchangeName));
            _exchangesWithoutAccounts.AddOrUpdate(_permissionedExchanges);

            // Every non-null account choice rebuilds the instrument pipeline; null values are
            // dropped, so clearing the filter keeps the current list.
            this.WhenAnyValue(x => x.FilterExchangeAccount)
                .WhereNotNull()
                .Subscribe(x =>
                {
                    SetUpInstruments(x.ApiKey, x.Exchange);
                })
                .DisposeWith(_disposeAll);

            // Marshals selection changes to the UI thread before writing SelectedInstrument, whose
            // setter is private.
            _selectionService!.SelectedInstrumentChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .BindTo(this, x => x.SelectedInstrument)
                .DisposeWith(_disposeAll);
            
            _selectionService.SelectedExchangeAccountChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(SynchronizeFilterWithSelection)
                .DisposeWith(_disposeAll);
            
            // Sorting on ApiKey == null puts items with a key (false) before account-less ones
            // (true); ties break by friendly exchange name and then account name.
            var comparer = SortExpressionComparer<AccountSelectionViewModelItem>
                .Ascending(x => x.ApiKey == null)
                .ThenByAscending(x => x.Exchange.ToFriendlyName())
                .ThenByAscending(x => x.ApiKey?.AccountName ?? string.Empty);
            
            var accountItems = _apiKeyViewModelProvider?.LoadedApiKeys.Connect() ?? Observable.Return(ChangeSet<ApiKeyWithExchange, string>.Empty);
            var exchangeItems = _exchangesWithoutAccounts.Connect().ObserveOn(RxApp.MainThreadScheduler);
            var transformedExchanges = exchangeItems
                .TransformWithInlineUpdate(exchange => new AccountSelectionViewModelItem(exchange, IsAccountAware), static (_, _) => { });
            // The Do step recomputes the account-less exchanges each time the filtered key set
            // changes; the inline update keeps the existing item and only refreshes its loaded
            // status, so selection references stay valid.
            var transformedAccounts = accountItems.Filter(_accountPermissionFilter)
                .Do(_ => UpdateExchangesWithoutAccounts())
                .ObserveOn(RxApp.MainThreadScheduler).
                TransformWithInlineUpdate(model => new AccountSelectionViewModelItem(model.ApiKey!, model.LoadedStatus),
                    (viewModel, model) => viewModel.Update(model.LoadedStatus));
            // Both item streams are merged into one sorted, bound collection; Subscribe is what
            // activates the pipeline.
            transformedExchanges.MergeChangeSets(transformedAccounts)
                .SortAndBind(ExchangeAccounts, comparer)
                .Subscribe()
                .DisposeWith(_disposeAll);
            
            // After each change a pending account id wins; otherwise the first entry is chosen
            // only while nothing is selected yet.
            ExchangeAccounts.CollectionChanged += (_, _) =>
            {
                if (!TryResolvePendingSelectedAccount() && FilterExchangeAccount == null && ExchangeAccounts.Count > 0)
                    FilterExchangeAccount = ExchangeAccounts[0];
            };
                
            // Initial sync with the service's current account; if the list already has items but
            // nothing matched, the first entry becomes the default.
            SynchronizeFilterWithSelection(_selectionService.SelectedExchangeAccount);
            if (FilterExchangeAccount == null && ExchangeAccounts.Count > 0)
                FilterExchangeAccount = ExchangeAccounts[0];
        }
        
        private bool MatchesKind(InstrumentViewModel x, InstrumentKindFilter kind)
        {
            return x.InstrumentKind.IsInFilter(kind);
        }

        private bool MatchesSettlement(InstrumentViewModel x, bool includeUsdt, bool includeUsdc, bool includeOther)
        {
            // The label is the quote currency for spot and perpetual instruments and the
            // settlement currency for every other kind.
            string instrumentLabel = x.Instrument.InstrumentKind switch
            {
                InstrumentKind.Spot or InstrumentKind.Perpetual => x.Instrument.QuoteCurrency,
                InstrumentKind.ExpiringFuture or InstrumentKind.Option => x.Instrument.SettlementCurrency,
                _ => x.Instrument.SettlementCurrency
            };

            // All three toggles off means no settlement filtering; with only USDC on, an
            // instrument labelled USDT falls through every check and returns false.
            if (!includeUsdt && !includeUsdc && !includeOther)
                return true;

            if (includeUsdt && instrumentLabel == "USDT")
                return true;

            if (includeUsdc && instrumentLabel == "USDC")
                return true;

            if (includeOther && instrumentLabel != "USDT" && instrumentLabel != "USDC")
                return true;

            return false;
        }

        private bool InstrumentMatches(InstrumentViewModel instrument, string searchText)
        {
            // An empty search matches every instrument.
            if (string.IsNullOrEmpty(searchText))
                return true;

            // Lowercasing all sides makes the match case-insensitive; a hit on any of the three
            // symbols is enough.
            searchText = searchText.ToLower();
            var exchangeSymbol = instrument.SymbolExchange.ToLower();
            var shortSymbol = instrument.SymbolSW.ToLower();
            var displaySymbol = instrument.SymbolDisplay.SymbolMainText?.ToLower() ?? "";
            return MatchesWildcardFilter(displaySymbol, searchText) ||
                   MatchesWildcardFilter(exchangeSymbol, searchText) ||
                   MatchesWildcardFilter(shortSymbol, searchText);
        }

        /// <summary>
        /// A leading * means a suffix match with every * removed, a trailing * alone means a prefix
        /// match, and anything else is a plain substring test; "*btc*" starts with *, so it becomes
        /// EndsWith("btc").
        /// </summary>
        private bool MatchesWildcardFilter(string text, string searchText)
        {
            if (searchText.StartsWith("*"))
            {
                return text.EndsWith(searchText.Replace("*", ""));
            }
            else if (searchText.EndsWith("*"))
            {
                return text.StartsWith(searchText.Replace("*", ""));
            }
            return text.Contains(searchText);
        }

        private void SetUpInstruments(ApiKeyDTO keyDTO, ExchangeName exchange)
        {
            // The old pipeline is disposed before the collections are cleared, so the previous
            // feed cannot write into the emptied lists.
            _instrumentSubscriptions.Disposable = Disposable.Empty;
            CloseInstruments.Clear();
            Instruments.Clear();
            IsLoadingInstruments = true;

            // With an API key the account-specific instrument list is requested; otherwise
            // instruments are fetched by exchange alone.
            var observable = keyDTO != null ? DesktopServices.InstrumentsService.GetInstruments(keyDTO) : DesktopServices.InstrumentsService.GetInstruments(exchange);
            // Each filter stream emits a fresh predicate when its property changes; WhenAnyValue
            // emits the current value at once, so CombineLatest produces the AND of all four
            // predicates right away.
            var searchFilter = this.WhenAnyValue(x => x.SearchText).Select(filter => new Func<InstrumentViewModel, bool>(x => InstrumentMatches(x, filter)));
            var kindFilter = this.WhenAnyValue(x => x.FilterKind).Select(filter => new Func<InstrumentViewModel, bool>(x => MatchesKind(x, filter)));
            var favouriteFilter = this.WhenAnyValue(x => x.FilterFavourites).Select(filter => new Func<InstrumentViewModel, bool>(x => !filter || x.IsFavourite));
            var settlementFilter = this.WhenAnyValue(x => x.FilterUSDT, x => x.FilterUSDC, x => x.FilterOtherCoins)
                .Select(filter => new Func<InstrumentViewModel, bool>(x => MatchesSettlement(x, filter.Property1, filter.Property2, filter.Property3)));
            var combinedFilter = searchFilter.CombineLatest(kindFilter, favouriteFilter, settlementFilter, 
                (search, kind, favourite, settlement) => 
                    new Func<InstrumentViewModel, bool>(instrument => 
                        search(instrument) && kind(instrument) && favourite(instrument) && settlement(instrument)));

            // The loading callback lets the subscription object drive IsLoadingInstruments, which
            // SetUpInstruments sets to true beforehand; UI updates are scheduled on the main
            // thread.
            _instrumentSubscriptions.Disposable = new InstrumentPickerSubscriptions(
                observable,
                _selectionService!.SelectedInstrumentChanged,
                combinedFilter,
                InstrumentViewModelComparer.Instance,
                Instruments,
                CloseInstruments,
                loading => IsLoadingInstruments = loading,
                RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Compares InstrumentViewModel instances for binary search insertion.
        /// Orders by: Favourite (fav, not fav) → ActiveInterest (opt only, active, other) → SymbolMainText → InstrumentKind → Expiry → SymbolSubText.
        /// </summary>
        private sealed class InstrumentViewModelComparer : IComparer<InstrumentViewModel>
        {
            public static readonly InstrumentViewModelComparer Instance = new();

            /// <summary>
            /// Maps instrument kinds to sort order for list display (4 categories).
            /// Option = 0, ExpiringOption = 1, Perpetual = 2, everything else = 3.
            /// </summary>
            private static int GetInstrumentKindSortOrder(InstrumentKind kind)
            {
                // ExpiringFuture and any unlisted kind share 3, so they tie here and are ordered
                // by expiry and then sub text.
                return kind switch
                {
                    InstrumentKind.Option => 0,                    // Highest priority
                    InstrumentKind.ExpiringOption => 1,            // Second priority
                    InstrumentKind.Perpetual => 2,                 // Third priority
                    InstrumentKind.ExpiringFuture => 3,            // Lowest priority
                    _ => 3                                         // Lowest priority
                };
            }

            public int Compare(InstrumentViewModel? x, InstrumentViewModel? y)
            {
                // The same reference compares equal, and a null instance sorts before any non-null
                // one.
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                // 1. Favourite first
                int cmp = x.IsFavourite == y.IsFavourite ? 0 : x.IsFavourite ? -1 : 1;
                if (cmp != 0) return cmp;

                // 2. ActiveInterest (meaningful for options only): active first, other
                cmp = x.IsActiveInterest == y.IsActiveInterest ? 0 : x.IsActiveInterest ? -1 : 1;
                if (cmp != 0) return cmp;

                // 3. SymbolMainText
                cmp = string.Compare(
                    x.SymbolDisplay.SymbolMainText,
                    y.SymbolDisplay.SymbolMainText,
                    StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;

                // 4. Instrument kind (options, then perpetuals, then the rest)
                cmp = GetInstrumentKindSortOrder(x.Instrument.InstrumentKind)
                    .CompareTo(GetInstrumentKindSortOrder(y.Instrument.InstrumentKind));
                if (cmp != 0) return cmp;

                // 5. Expiry date, only when both have one
                if (x.Instrument.ExpiryDateTime != null && y.Instrument.ExpiryDateTime != null)
                {
                    cmp = DateTime.Compare(
                        x.Instrument.ExpiryDateTime.Value,
                        y.Instrument.ExpiryDateTime.Value);
                    if (cmp != 0) return cmp;
                }

                // 6. SymbolSubText (secondary "ending" text, e.g. for options)
                return string.Compare(
                    x.SymbolDisplay.SymbolSubText,
                    y.SymbolDisplay.SymbolSubText,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Matches by API key UniqueId first; otherwise it falls back to the first item of the same
        /// exchange, which under the list's sort order is a keyed account of that exchange before
        /// its account-less entry. A null argument returns null.
        /// </summary>
        private AccountSelectionViewModelItem? TryGetAccountItem(
            (ApiKeyDTO? apiKey, ExchangeName exchange)? exchangeAccount)
        {
            if (exchangeAccount == null)
                return null;

            AccountSelectionViewModelItem? matched = null;
            if (exchangeAccount.Value.apiKey != null)
            {
                matched = ExchangeAccounts.FirstOrDefault(x =>
                    x.ApiKey?.UniqueId == exchangeAccount.Value.apiKey.UniqueId);
            }

            return matched ?? ExchangeAccounts.FirstOrDefault(x => x.Exchange == exchangeAccount.Value.exchange);
        }

        private void SynchronizeFilterWithSelection((ApiKeyDTO? apiKey, ExchangeName exchange)? exchangeAccount)
        {
            _pendingSelectedAccountId = null;
            if (_apiKeyViewModelProvider != null && exchangeAccount?.apiKey is { } apiKey)
            {
                var existing = ExchangeAccounts.FirstOrDefault(x => x.ApiKey?.UniqueId == apiKey.UniqueId);
                if (existing != null)
                {
                    FilterExchangeAccount = existing;
                    return;
                }
                _pendingSelectedAccountId = apiKey.UniqueId;
            }

            FilterExchangeAccount = TryGetAccountItem(exchangeAccount);
        }

        /// <summary>
        /// Returns true only when the pending id was found; clearing it afterwards stops later
        /// collection changes from overriding the user's own choice.
        /// </summary>
        private bool TryResolvePendingSelectedAccount()
        {
            if (_pendingSelectedAccountId == null)
                return false;
            var resolved = ExchangeAccounts.FirstOrDefault(x => x.ApiKey?.UniqueId == _pendingSelectedAccountId);
            if (resolved == null)
                return false;
            _pendingSelectedAccountId = null;
            FilterExchangeAccount = resolved;
            return true;
        }

        /// <summary>
        /// Rebuilds the permissioned set and pushes a new predicate so the account filter re-runs;
        /// errors are logged rather than thrown, since the handler is async void.
        /// </summary>
        private async void Credentials_OnSignedInUserChanged(object? sender, EventArgs e)
        {
            try
            {
                _permissionedExchanges = DesktopServices.Credentials
                    .GetPermissionedFullTradeExchanges()
                    .ToHashSet();
                _accountPermissionFilter.OnNext(account => _permissionedExchanges.Contains(account.ExchangeName));
                UpdateExchangesWithoutAccounts();
            }
            catch (Exception exception)
            {
                await GlobalServices.Logger.Error_UI(exception);
            }
        }

        /// <summary>
        /// Computes permissioned exchanges minus those with a loaded key. With permissions {A, B}
        /// and a key for A the result is {B}; if the cache held {A, B}, A is removed. Doing the add
        /// and the remove in one Edit emits a single change set.
        /// </summary>
        private void UpdateExchangesWithoutAccounts()
        {
            var accountsExchangeNames = _apiKeyViewModelProvider?.LoadedApiKeys.Items
                .Where(x=>x.ApiKey != null)
                .Select(x=>x.ExchangeName)
                .ToHashSet() ?? [];
            var exchangesWithoutAccounts = _permissionedExchanges.Except(accountsExchangeNames).ToHashSet();
            var itemsToRemove = _exchangesWithoutAccounts.Items.Except(exchangesWithoutAccounts).ToList();
            _exchangesWithoutAccounts.Edit(updater =>
            {
                updater.AddOrUpdate(exchangesWithoutAccounts);
                updater.Remove(itemsToRemove);
            });
        }

        private AccountSelectionViewModelItem? GetDefaultOkxItem()
        {
            // Prefer OKX with account; else OKX without account; else first entry
            return ExchangeAccounts
                       .FirstOrDefault(x => x.ApiKey is not null && x.Exchange == ExchangeName.Okx)
                   ?? ExchangeAccounts.FirstOrDefault(x => x.Exchange == ExchangeName.Okx)
                   ?? ExchangeAccounts.FirstOrDefault();
        }

        /// <summary>
        /// Restores the search and coin toggles; FilterKind is left unchanged.
        /// </summary>
        public void Reset()
        {
            SearchText = string.Empty;
             // A known exchange on the service restores that account; Unknown or no selection
             // falls back to the default entry.
             if (_selectionService!.SelectedExchangeAccount is { exchange: var exchange } 
                 && exchange != ExchangeName.Unknown)
             {
                 FilterExchangeAccount =  TryGetAccountItem(_selectionService.SelectedExchangeAccount);
             }
             else
             {
                 FilterExchangeAccount = GetDefaultOkxItem();
             }
            FilterUSDC = false;
            FilterUSDT = false;
            FilterOtherCoins = false;
            FilterFavourites = false;
        }

        public void Dispose()
        {
            // Only the first call proceeds; unsubscribing the credentials event keeps the service
            // from calling into a disposed instance.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
                
            DesktopServices.Credentials.OnSignedInUserChanged -= Credentials_OnSignedInUserChanged;

            // Disposing _disposeAll also disposes the serial disposable and with it the current
            // instrument pipeline.
            _disposeAll.Dispose();
            _accountPermissionFilter.Dispose();
            _exchangesWithoutAccounts.Dispose();
        }

        [RelayCommand]
        public void Cancel()
        {
            Close(null);
        }
    }
}
