/*
 * Backs the trade sidebar. It mirrors the dashboard manager's DMA dashboards as a bound collection
 * of view models, creates new DMA dashboards and opens their tabs, and tracks which tool tabs are
 * open through tab manager events. The last activated DMA view is remembered so that a new
 * dashboard can start from its exchange, symbol and API key. Closing a dashboard tab outside
 * shutdown deletes that dashboard unless it is set to save on close, and Dispose detaches every
 * event handler the constructor added.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Controls;
using Dock.Model.Core.Events;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using MITEVEX.WebService.Models;
using System.Collections.ObjectModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Documents;

namespace MITEVEX.ViewModels.ViewModels.Trade
{
    public partial class TradeViewModel : SideBarItemContentBase, IDisposable
    {
        private readonly ITabManager _tabManager;
        readonly DashboardManager _dashboardManager;
        readonly IDisposable _dashboardSubscription;

        /// <summary>
        /// Set by OnDocumentActivated and read by AddNewDashboard; it stays null until a DMA view
        /// has been activated.
        /// </summary>
        private DMAViewModel _lastSelectedDMAViewModel;

        [ObservableProperty]
        private bool isAlgoDetailsOpen;

        [ObservableProperty]
        private bool isAlgoManagerOpen;

        [ObservableProperty]
        private bool isAutomationsOpen;

        [ObservableProperty]
        private bool isDMAOpen;

        [ObservableProperty]
        private bool isWatchlistOpen;

        public TradeViewModel(IServiceProvider provider,
                              ITabManager tabManager,
                              DashboardManager dashboardManager)
        {
            _tabManager = tabManager;
            this._dashboardManager = dashboardManager;

            // Keeps only DmaDashboardInfo entries, wraps each in a DmaDashboardInfoViewModel and
            // binds them to a read-only collection. DisposeMany disposes each wrapper when its
            // entry is removed or when the subscription is disposed.
            _dashboardSubscription = _dashboardManager.Dashboards
                .ToObservableChangeSet()
                .Filter(x => x is DmaDashboardInfo)
                .Cast(x => (DmaDashboardInfo)x)
                .Transform(x => new DmaDashboardInfoViewModel(provider, tabManager, dashboardManager, x))
                .DisposeMany()
                .Bind(out var d)
                .Subscribe();

            this.Dashboards = d;

            NewDashboardCommand = ReactiveCommand.CreateFromTask<object>(AddNewDashboard);

            // Every handler attached here is detached again in Dispose, because through these
            // delegates the tab manager keeps this instance referenced.
            _tabManager.DocumentActivated += OnDocumentActivated;
            _tabManager.DocumentClosed += OnDocumentClosed;
            _tabManager.DocumentAdded += OnDocumentCountChanged;
            _tabManager.DocumentRemoved += OnDocumentCountChanged;
            _tabManager.DocumentInitialised += OnDocumentCountChanged;
            _tabManager.WindowAdded += OnDocumentCountChanged;
            _tabManager.WindowRemoved += OnDocumentCountChanged;
        }

        private void OnDocumentClosed(object? sender, DockableClosedEventArgs e)
        {
            // Returns early during shutdown, so closing tabs on exit removes no dashboards.
            if (MainViewModel.IsAppInShutdownProcess)
                return;

            // The closed item may be the dashboard itself or a document dock whose active item is
            // a dashboard; anything else, or null event args, gives null.
            UserDashboardBaseViewModel? vm = e?.Dockable switch
            {
                UserDashboardBaseViewModel userDash => userDash,
                IDocumentDock { ActiveDockable: UserDashboardBaseViewModel activeDash } => activeDash,
                _ => null
            };

            if (vm is null || vm.SaveOnClose)
                return;

            // Removal is reached only for dashboards with SaveOnClose false whose info is still
            // registered under their LayoutId.
            var info = _dashboardManager.GetDashboardInfo<DashboardInfo>(vm.LayoutId);
            if (info != null)
                _dashboardManager.RemoveAsync(info);
        }

        /// <summary>
        /// Copies exchange, symbol and API key from the last activated DMA view. If no DMA view has
        /// been activated yet, only the exchange is set, to Binance.
        /// </summary>
        public Task AddNewDashboard(object dockContext)
        {
            var dashboardInfo = new DmaDashboardInfo();
            if (_lastSelectedDMAViewModel != null)
            {
                dashboardInfo.ExchangeName = _lastSelectedDMAViewModel.ExchangeName;
                dashboardInfo.SymbolSW = _lastSelectedDMAViewModel.SymbolSW;
                dashboardInfo.ApiKeyUniqueId = _lastSelectedDMAViewModel.ApiKeyUniqueId;
            }
            else
            {
                dashboardInfo.ExchangeName = MITEVEX.WebService.Models.ExchangeName.Binance;
            }

            return AddNewDashboard(dockContext, dashboardInfo);
        }

        public async Task AddNewDashboard(object dockContext, DmaDashboardInfo dashboardInfo)
        {
            // First throws unless Dashboards already holds a view model with the new LayoutId, so
            // this Add must have reached the bound collection before the tab is opened; saving
            // happens only after the tab opens.
            _dashboardManager.Add(dashboardInfo);

            // Select and open the layout for the user
            this.Dashboards.First(x => x.LayoutId == dashboardInfo.LayoutId).OpenOrSelectDashboardTab(dockContext);
            await _dashboardManager.SaveAsync();
        }

        public ReadOnlyObservableCollection<DmaDashboardInfoViewModel> Dashboards { get; }

        /// <summary>
        /// Recomputes all five open flags from scratch on any document or window change, so the
        /// result does not depend on which event fired.
        /// </summary>
        private void OnDocumentCountChanged(object? sender, EventArgs e)
        {
            IsAlgoDetailsOpen = _tabManager.TabExists<AlgoDetailsDocumentViewModel>();
            IsAlgoManagerOpen = _tabManager.TabExists<AlgoManagerDocumentViewModel>();
            IsAutomationsOpen = _tabManager.TabExists<AutomationsDocumentViewModel>();
            IsDMAOpen = _tabManager.TabExists<DMAViewModel>();
            IsWatchlistOpen = _tabManager.TabExists<WatchlistDocumentViewModel>();
        }

        private void OnDocumentActivated(object? sender, ActiveDockableChangedEventArgs e)
        {
            if (e.Dockable is not DMAViewModel dmaViewModel)
                return;

            _lastSelectedDMAViewModel = dmaViewModel;
        }

        public ICommand NewDashboardCommand { get; }

        [RelayCommand]
        private void OpenOrSelectTab(OpenTabCommandParameters parameters)
        {
            // Accepts either a MainViewModel with a non-null Layout or a root dock directly, plus
            // a non-null TabType. Any other parameters open nothing, but the menu is still closed.
            if (parameters is { DockContext: MainViewModel { Layout: { } dockContext }, TabType: { } tabType })
            {
                _tabManager.SelectOrCreateTab(dockContext, tabType);
            }
            else if (parameters is { DockContext: IRootDock rootDockContext, TabType: { } tabType2 })
            {
                _tabManager.SelectOrCreateTab(rootDockContext, tabType2);
            }

            // OK, we want to trigger the closure of the menu to detect that they want to open it.
            TriggerMenuClosure();
        }

        /// <summary>
        /// Implemented explicitly, so it can be called only through IDisposable.
        /// </summary>
        void IDisposable.Dispose()
        {
            _tabManager.DocumentActivated -= OnDocumentActivated;
            _tabManager.DocumentClosed -= OnDocumentClosed;
            _tabManager.DocumentAdded -= OnDocumentCountChanged;
            _tabManager.DocumentRemoved -= OnDocumentCountChanged;
            _tabManager.DocumentInitialised -= OnDocumentCountChanged;
            _tabManager.WindowAdded -= OnDocumentCountChanged;
            _tabManager.WindowRemoved -= OnDocumentCountChanged;
            _dashboardSubscription?.Dispose();
        }
    }
}
