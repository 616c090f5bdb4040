/*
 * Drives one DMA trading dashboard: it registers the widget catalogue, builds the default dock
 * layout, and wires each widget to the dashboard's currently selected exchange, account and
 * symbol. Selection changes arrive from the scoped InstrumentSelectionService on the UI thread.
 * They are copied into the observable properties ExchangeName, ApiKeyUniqueId, SymbolSW and
 * Symbol, which feed two consumers: the DmaDashboardInfo record saved through DashboardManager,
 * and the filters on the positions, balances, orders and algos grids. OnInitialized reads the
 * saved record back and restores the selection in the background. OnClosed stops that restoration
 * before tearing down subscriptions, so a late restore cannot touch a closed dashboard.
 */
using System.CodeDom.Compiler;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Algos.TableHeader;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;
using MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA
{
    [DataContract]
    public partial class DMAViewModel : UserDashboardBaseViewModel
    {
        protected override string ResetConfirmationMessage => string.Empty;
        public override bool ShowWidgetInstrumentSelection => false;
        readonly ApiKeyWithExchangeSource _apiKeyWithExchangeSource;
        readonly DashboardManager _dashboardManager;
        readonly ITabManager _tabManager;
        readonly InstrumentSelectionService _selectionService;
        readonly DataGridConfigurationManager _dataGridConfigurationManager;
        /// <summary>
        /// Owns the background selection restore started in OnInitialized; OnClosed awaits
        /// StopAsync on it before anything else is torn down.
        /// </summary>
        readonly DashboardRestorationLifetime _restorationLifetime = new();

        /// <summary>
        /// The base receives a fresh DI scope from provider.CreateScope(), so services resolved
        /// through ServiceProvider, such as the selection service below, come from that scope.
        /// </summary>
        public DMAViewModel(
            IServiceProvider provider,
            ApiKeyWithExchangeSource apiKeyWithExchangeSource,
            DashboardManager dashboardManager,
            ITabManager tabManager,
            DataGridConfigurationManager dataGridConfigurationManager)
            : base(provider.CreateScope(), DashboardType.Dma, "DMA", "iconDma")
        {
            _selectionService = ServiceProvider.GetRequiredService<InstrumentSelectionService>();
            _apiKeyWithExchangeSource = apiKeyWithExchangeSource;
            _dashboardManager = dashboardManager;
            _tabManager = tabManager;
            _dataGridConfigurationManager = dataGridConfigurationManager;

            // SaveOnClose is off, so on close the dashboard info is written only when the app is
            // shutting down (see OnClosed).
            SaveOnClose = false;
            CanUseLayoutTemplates = true;
            HeaderContent = new DMAHeaderViewModel(_selectionService, apiKeyWithExchangeSource, dataGridConfigurationManager, this);

            // Filter flags start from a clone of the UI settings; later edits to the settings
            // arrive through OnSettingsChanged.
            var settings = DesktopServices.UISettingsService.GetUISettingsClone();
            FilterOnSymbol = settings.FilterOnSymbolOnDMA;
            FilterOnAccount = settings.FilterOnAccountOnDMA;

            _disposables = new CompositeDisposable();
            // When the account changes, a null event clears ExchangeName to Unknown and falls back
            // to the selection service's persisted key id, so ApiKeyUniqueId can stay set with no
            // live account.
            _selectionService.SelectedExchangeAccountChanged
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    ExchangeName = x?.Item2 ?? ExchangeName.Unknown;
                    ApiKeyUniqueId = x?.Item1?.UniqueId ?? _selectionService.PersistedApiKey;
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // An instrument change overwrites all four selection properties at once; a null event
            // yields Unknown, a null SymbolSW and the persisted key id, and Symbol is rebuilt from
            // whatever parts are non-null.
            _selectionService.SelectedInstrumentChanged
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    SymbolSW = x?.SymbolSW;
                    ExchangeName = x?.ExchangeName ?? ExchangeName.Unknown;
                    ApiKeyUniqueId = x?.ApiKey?.UniqueId ?? _selectionService.PersistedApiKey;
                    Symbol = SymbolDisplayValue.From(x?.Instrument, x?.SymbolSW, x?.ApiKey?.UniqueId);
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // WhenAnyValue emits the current values as soon as it is subscribed; Skip(1) drops
            // that first emission, so only later changes to exchange, symbol or key trigger a
            // save.
            this.WhenAnyValue(x => x.ExchangeName, x => x.SymbolSW, x => x.ApiKeyUniqueId)
                .Skip(1)
                .SelectMany(async (_, cancellationToken) =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        await SaveDashboardInfoAsync();
                    }

                    return Unit.Default;
                })
                .Subscribe()
                .DisposeWith(_disposables);

            // Template id and divergence changes are persisted separately, by
            // OnDashboardPropertyChanged, rather than through the WhenAnyValue pipeline above.
            PropertyChanged += OnDashboardPropertyChanged;
            // Emits a Unit whenever the key id, symbol or either filter flag changes, including
            // once on subscription. Each grid given this stream in OnInitialiseWidget re-runs its
            // filter predicate on each emission.
            _refreshTableFilters =
                this.WhenAnyValue(x => x.ApiKeyUniqueId, x => x.SymbolSW, x => x.FilterOnSymbol, x => x.FilterOnAccount)
                    .Select(_ => Unit.Default);
        }

        /// <summary>
        /// When true, the positions, orders and algos grids show only rows whose SymbolSW equals
        /// this dashboard's SymbolSW; balances ignore it.
        /// </summary>
        [ObservableProperty]
        public partial bool FilterOnSymbol { get; set; }

        /// <summary>
        /// When true, the positions, balances, orders and algos grids show only rows whose
        /// ApiKeyUniqueId equals this dashboard's ApiKeyUniqueId.
        /// </summary>
        [ObservableProperty]
        public partial bool FilterOnAccount { get; set; }

        [ObservableProperty]
        public partial ExchangeName ExchangeName { get; set; }

        [ObservableProperty]
        public partial string? ApiKeyUniqueId { get; set; }

        [ObservableProperty]
        public partial string? SymbolSW { get; set; }

        /// <summary>
        /// Set only from the instrument-change subscription in the constructor.
        /// </summary>
        [ObservableProperty]
        public partial SymbolDisplayValue? Symbol { get; private set; }


        /// <summary>
        /// Copies the current selection and template state onto the stored DmaDashboardInfo for
        /// this LayoutId and queues a save. If no record exists for the layout, nothing is written
        /// or queued. The work is synchronous and a completed task is returned.
        /// </summary>
        Task SaveDashboardInfoAsync()
        {
            var info = _dashboardManager.GetDashboardInfo<DmaDashboardInfo>(LayoutId);

            if (info != null)
            {
                info.ExchangeName = ExchangeName;
                info.SymbolSW = SymbolSW;
                info.ApiKeyUniqueId = ApiKeyUniqueId;
                info.TemplateLayoutId = SelectedTemplateLayoutId;
                info.IsLayoutDivergedFromTemplate = IsLayoutDivergedFromTemplate;
                _dashboardManager.QueueSave();
            }
            return Task.CompletedTask;
        }



        /// <summary>
        /// Registers eleven widgets. Any widget ConfigureDefaultLayout looks up must appear here,
        /// because its catalogue lookups index by type.
        /// </summary>
        protected override void InitialiseWidgetInformation(IList<WidgetInfoViewModel> widgetInfo)
        {
            widgetInfo.Add(new WidgetInfoViewModel<TradeTicketWidgetViewModel>("Trade Ticket", "TradeTicket"));
            widgetInfo.Add(new WidgetInfoViewModel<TradingViewChartWidgetViewModel>("Chart", "Chart"));
            widgetInfo.Add(new WidgetInfoViewModel<OrderbookWidgetViewModel>("Orderbook", "Orderbook"));
            widgetInfo.Add(new WidgetInfoViewModel<RecentTradesWidgetViewModel>("Recent Trades", "RecentTrades"));
            widgetInfo.Add(new WidgetInfoViewModel<WatchlistWidgetViewModel>("Watchlist", "Watchlist"));
            widgetInfo.Add(new WidgetInfoViewModel<BalancesWidgetViewModel>("Balances", "Balances"));
            widgetInfo.Add(new WidgetInfoViewModel<PositionsWidgetViewModel>("Positions", "Positions"));
            widgetInfo.Add(new WidgetInfoViewModel<OrdersWidgetViewModel>("Orders", "Orders"));
            widgetInfo.Add(new WidgetInfoViewModel<CompletedOrdersWidgetViewModel>("Completed Orders", "CompletedOrders"));
            widgetInfo.Add(new WidgetInfoViewModel<AlgoDetailsTableWidgetViewModel>("Algos", "Algos"));
            widgetInfo.Add(new WidgetInfoViewModel<QuantityOrderbookWidgetViewModel>("Quantity Orderbook", "QuantityOrderbook"));
        }

        /// <summary>
        /// Default arrangement: the trade ticket takes 0.15 of the width, the centre column 0.65
        /// and the watchlist 0.2. Within the centre, the chart row takes 0.75 of the height, and
        /// that row splits 0.7 chart to 0.3 orderbook/recent-trades tabs. The positions, orders,
        /// completed orders and algos tabs take the remaining 0.25. Balances and the quantity
        /// orderbook are registered but not placed here.
        /// </summary>
        protected override void ConfigureDefaultLayout(
            IFactory factory,
            IDock mainLayout,
            IReadOnlyDictionary<Type, WidgetInfoViewModel> widgetCatalog)
        {
            // Each lookup indexes the catalogue directly, so a type missing from
            // InitialiseWidgetInformation raises KeyNotFoundException rather than being skipped.
            var watchlist = widgetCatalog[typeof(WatchlistWidgetViewModel)];
            var orderbook = widgetCatalog[typeof(OrderbookWidgetViewModel)];
            var recentTrades = widgetCatalog[typeof(RecentTradesWidgetViewModel)];
            var chart = widgetCatalog[typeof(TradingViewChartWidgetViewModel)];
            var tradeTicket = widgetCatalog[typeof(TradeTicketWidgetViewModel)];
            var positions = widgetCatalog[typeof(PositionsWidgetViewModel)];
            var orders = widgetCatalog[typeof(OrdersWidgetViewModel)];
            var completedOrders = widgetCatalog[typeof(CompletedOrdersWidgetViewModel)];
            var algos = widgetCatalog[typeof(AlgoDetailsTableWidgetViewModel)];

            var chartAndTrading = factory.HorizontalLayout(
                chart.WithProportion(0.7),
                factory.Tools(orderbook, recentTrades)
                    .WithActive(orderbook)
                    .WithProportion(0.3))
                .WithProportion(0.75);

            var positionsAndOrdersLayout = factory.Tools(positions, orders, completedOrders, algos)
                .WithActive(positions)
                .WithProportion(0.25);

            var tradeTicketLayout = factory.VerticalLayout(tradeTicket);
            // Keeps the ticket column at least 300 wide, whatever its 0.15 proportion works out
            // to.
            tradeTicketLayout.MinWidth = 300;

            var leftDockable = factory.VerticalLayout(chartAndTrading, positionsAndOrdersLayout);

            factory.HorizontalFill(
                mainLayout,
                tradeTicketLayout.WithProportion(0.15),
                leftDockable.WithProportion(0.65),
                watchlist.WithProportion(0.2));
        }

        /// <summary>
        /// Hooks every new widget to this dashboard. The first step gives instrument-requesting
        /// widgets this dashboard's InstrumentRequestedCommand under the "Trade DMA" label. The
        /// switch then adds type-specific behaviour, such as grid filters or the account dialog,
        /// before the base initialisation runs.
        /// </summary>
        protected override void OnInitialiseWidget(WidgetViewModel widget)
        {

            // Instrument-aware widgets receive the command only as a fallback. Other dockable
            // widgets whose content can request a trade get the command and menu header assigned
            // directly.
            if (widget is InstrumentAwareWidgetViewModel instrumentAwareWidget)
            {
                instrumentAwareWidget.SetFallbackTradeCommand(InstrumentRequestedCommand, "Trade DMA");
            }
            else if (widget is IDockableWidgetViewModel dockableWidget
                     && dockableWidget.DockableContent is ICanRequestToTrade dockableTradeWidget)
            {
                dockableTradeWidget.RequestInstrumentCommand = InstrumentRequestedCommand;
                dockableTradeWidget.RequestInstrumentMenuHeader = "Trade DMA";
            }


            switch (widget)
            {
                case TradeTicketWidgetViewModel tradeTicketWidgetViewModel:
                    // Opens the API key table in a modal dialog of 980 by 575. Errors are logged
                    // rather than rethrown, and the view model is disposed in finally whether the
                    // dialog succeeded, threw or was never created.
                    tradeTicketWidgetViewModel.Content.LoadAccountCommand = ReactiveCommand.CreateFromTask(async () =>
                        {
                            KeyFileAndApiKeyTableViewModel? vm = null;
                            try
                            {
                                vm = new KeyFileAndApiKeyTableViewModel(_apiKeyWithExchangeSource, _dataGridConfigurationManager);
                                await DesktopServices.WindowDialogService.ShowDialog("API Keys", vm, new DialogSize(980, 575));
                            }
                            catch (global::System.Exception ex)
                            {
                                await GlobalServices.Logger.Error_UI(ex);
                            }
                            finally
                            {
                                vm?.Dispose();
                            }
                        });
                    tradeTicketWidgetViewModel.ScrollBarEnabled = true;
                    break;
                case PositionsWidgetViewModel positionsWidgetViewModel:
                    // The grid keeps only rows passing PositionsFilter and re-evaluates them each
                    // time _refreshTableFilters emits. The header's FilterOn control is made
                    // visible so the filter state can be seen in this dashboard.
                    positionsWidgetViewModel.Content.DataGrid.Grid.WithFilter(PositionsFilter, _refreshTableFilters);
                    if (positionsWidgetViewModel.HeaderContent is PositionsWidgetHeaderViewModel positionsWidgetHeaderViewModel)
                    {
                        positionsWidgetHeaderViewModel.FilterOn.IsVisible = true;
                    }
                    break;
                case BalancesWidgetViewModel balancesWidgetViewModel:
                    // Balances filter by account only, and their header gets no visibility change.
                    balancesWidgetViewModel.Content.DataGrid.Grid.WithFilter(BalancesFilter, _refreshTableFilters);
                    break;
                case OrdersWidgetViewModel ordersWidgetViewModel:
                    ordersWidgetViewModel.Content.DataGrid.Grid.WithFilter(OrdersFilter, _refreshTableFilters);
                    if (ordersWidgetViewModel.HeaderContent is OrdersWidgetHeaderViewModel ordersWidgetHeaderViewModel)
                    {
                        ordersWidgetHeaderViewModel.FilterOn.IsVisible = true;
                    }
                    break;
                case CompletedOrdersWidgetViewModel completedOrdersWidgetViewModel:
                    // Completed orders reuse OrdersFilter, so they follow the same account and
                    // symbol rules as open orders.
                    completedOrdersWidgetViewModel.Content.DataGrid.Grid.WithFilter(OrdersFilter, _refreshTableFilters);
                    if (completedOrdersWidgetViewModel.HeaderContent is CompletedOrdersWidgetHeaderViewModel completedOrdersWidgetHeaderViewModel)
                    {
                        completedOrdersWidgetHeaderViewModel.FilterOn.IsVisible = true;
                    }
                    break;
                case AlgoDetailsTableWidgetViewModel algoDetailsTableWidgetViewModel:
                    // AlgosFilter also hides archived algos, regardless of the two flags.
                    algoDetailsTableWidgetViewModel.Content.DataGrid.Grid.WithFilter(AlgosFilter, _refreshTableFilters);
                    if (algoDetailsTableWidgetViewModel.HeaderContent is AlgoDetailsTableWidgetHeaderViewModel algoDetailsTableWidgetHeaderViewModel)
                    {
                        algoDetailsTableWidgetHeaderViewModel.ShowAll.IsVisible = true;
                    }
                    break;
                case WatchlistWidgetViewModel watchlistWidget:
                    // Gives the watchlist a menu entry that opens the chosen instrument in a
                    // separate DMA tab via CreateNewDMACommand, instead of changing this
                    // dashboard's selection.
                    watchlistWidget.AddNewDMAMenuItem = new MenuItemViewModel()
                    {
                        Header = "Open DMA in New Tab",
                        IconResourceName = "iconDmaOutline",
                        Command = CreateNewDMACommand
                    };
                    break;
            }
            base.OnInitialiseWidget(widget);
        }


        /// <summary>
        /// Subscribed in OnInitialized. Changing the flags here makes _refreshTableFilters emit, so
        /// open grids refilter immediately.
        /// </summary>
        Task OnSettingsChanged(UISettingsDTO dto)
        {
            FilterOnSymbol = dto.FilterOnSymbolOnDMA;
            FilterOnAccount = dto.FilterOnAccountOnDMA;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Account check first, then symbol. String comparison is ordinal and null-aware: with
        /// FilterOnAccount on and ApiKeyUniqueId "A", a row with "B" is dropped. If ApiKeyUniqueId
        /// is null, only rows whose key is also null pass.
        /// </summary>
        bool PositionsFilter(SWPositionDTO dto)
        {
            if (FilterOnAccount && dto.ApiKeyUniqueId != ApiKeyUniqueId)
            {
                return false;
            }

            if (FilterOnSymbol && dto.SymbolSW != SymbolSW)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only the account flag applies here; FilterOnSymbol has no effect on balances.
        /// </summary>
        bool BalancesFilter(SWBalanceDTO dto)
        {
            if (FilterOnAccount && dto.ApiKeyUniqueId != ApiKeyUniqueId)
            {
                return false;
            }
            return true;
        }

        bool OrdersFilter(SWOrderDTO dto)
        {
            if (FilterOnAccount && dto.ApiKeyUniqueId != ApiKeyUniqueId)
            {
                return false;
            }

            if (FilterOnSymbol && dto.SymbolSW != SymbolSW)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Archived algos are always excluded. Live algos then pass the same account and symbol
        /// checks used for positions and orders.
        /// </summary>
        bool AlgosFilter(UIAlgoRepresentation algo)
        {
            if (algo.Archived)
            {
                return false;
            }

            if (FilterOnAccount && algo.ApiKeyUniqueId != ApiKeyUniqueId)
            {
                return false;
            }

            if (FilterOnSymbol && algo.SymbolSW != SymbolSW)
            {
                return false;
            }
            return true;
        }

        [RelayCommand]
        public Task InstrumentRequested(IRequestDMAParameters parameters)
        {
            try
            {
                if (string.IsNullOrEmpty(parameters.SymbolSW))
                {
                    return Task.CompletedTask;
                }

                return InstrumentRequested(parameters.Exchange, parameters.SymbolSW, parameters.ApiKeyUniqueId);
            }
            catch (global::System.Exception ex)
            {
                return GlobalServices.Logger.Error_UI(ex);
            }
        }


        [RelayCommand]
        public async Task CreateNewDMA(IRequestDMAParameters parameters)
        {
            try
            {
                if (!DesktopServices.Credentials.GetPermissionedCateredForExchanges().Contains(parameters.Exchange))
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{parameters.Exchange} is currently not supported.", "OK");
                    return;
                }
                InstrumentViewModel? instrument = await DesktopServices.InstrumentsService.GetInstrumentViewModel(parameters.SymbolSW, parameters.Exchange, null);
                if (instrument == null)
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{parameters.SymbolSW} could not be found. {Environment.NewLine}{Environment.NewLine}It may no longer be listed on {parameters.Exchange}.", "OK");
                    return;
                }

                if (!instrument.Instrument.SWInstrumentTradeable)
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{parameters.SymbolSW} is currently not tradeable on {parameters.Exchange}", "OK");
                    return;
                }

                var apiKeyUniqueId = parameters.ApiKeyUniqueId;
                if (string.IsNullOrEmpty(apiKeyUniqueId))
                {
                    var (validAPIKey, apiKeyDTO) = await TryGetAPIKeyForExchange(parameters.Exchange, GetService<IOverlayDialogService>());
                    if (!validAPIKey)
                    {
                        return;
                    }

                    apiKeyUniqueId = apiKeyDTO?.UniqueId;
                }

                // This dashboard is passed along with the tab manager and the resolved selection.
                await _dashboardManager.AddNewDMADashBoard(
                    _tabManager,
                    parameters.SymbolSW,
                    parameters.Exchange,
                    apiKeyUniqueId,
                    this);

            }
            catch (global::System.Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Picks a key, then selects the instrument in this dashboard. Key priority: first, an
        /// explicit key id found in Subway. Second, the currently selected account if it is on the
        /// same exchange and has an id. Third, when the current selection is on a different
        /// exchange, TryGetAPIKeyForExchange, whose cancellation aborts. If the selection is on the
        /// same exchange but has no id, the key stays null.
        /// </summary>
        public async Task InstrumentRequested(ExchangeName exchangeName, string? symbolSW, string? apiKeyUniqueId)
        {
            if (!DesktopServices.Credentials.GetPermissionedCateredForExchanges().Contains(exchangeName))
            {
                await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{exchangeName} is currently not supported.", "OK");
                return;
            }

            ApiKeyDTO? apiKeyDTO = null;
            if (!string.IsNullOrEmpty(apiKeyUniqueId) &&
                DesktopServices.Subway.TryGetSWExchange(apiKeyUniqueId, out ISWExchange? swExchangeSelected) &&
                swExchangeSelected is not null)
            {
                apiKeyDTO = swExchangeSelected.SWExchangeInfo.KeyDTO;
            }
            else if (_selectionService.SelectedExchangeAccount?.Item1?.UniqueId is not null && _selectionService.SelectedExchangeAccount?.Item2 == exchangeName)
            {
                apiKeyDTO = _selectionService.SelectedExchangeAccount.Value.Item1;
            }
            else if (_selectionService.SelectedExchangeAccount?.Item2 != exchangeName)
            {
                var (validAPIKey, keyDTO) = await TryGetAPIKeyForExchange(exchangeName, GetService<IOverlayDialogService>());
                if (!validAPIKey)
                {
                    return;
                }
                apiKeyDTO = keyDTO;
            }

            var instrument = await DesktopServices.InstrumentsService.GetInstrumentViewModel(symbolSW, exchangeName, apiKeyDTO);
            // A missing instrument is reported only when a symbol was given; with a null symbol
            // and no instrument the call ends without selecting anything.
            if (instrument == null && symbolSW != null)
            {
                await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{symbolSW} could not be found. {Environment.NewLine}{Environment.NewLine}It may no longer be listed on {exchangeName}.", "OK");
                return;
            }

            if (instrument != null)
            {
                if (!instrument.Instrument.SWInstrumentTradeable)
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Instrument Unavailable", $"{symbolSW} is currently not tradeable on {exchangeName}", "OK");
                    return;
                }

                await _selectionService.Select(instrument);
            }
        }

        /// <summary>
        /// Looks only at loaded exchanges for this exchange name that are fully ready. With zero
        /// matches it returns (true, null). With one it takes that key without asking. With more it
        /// asks the user to choose, preferring the overlay dialog service when one is supplied. Any
        /// result other than OK1 returns (false, null). A confirmed dialog with no selection
        /// returns (true, null).
        /// </summary>
        public static async Task<(bool, ApiKeyDTO?)> TryGetAPIKeyForExchange(ExchangeName exchange, IOverlayDialogService? overlayDialogService = null)
        {
            ApiKeyDTO? apiKey = null;
            var exchanges = DesktopServices.Subway.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.KeyDTO.ExchangeName == exchange).Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();
            if (exchanges.Count == 1)
            {
                var exchangeViewModel = exchanges.First();
                apiKey = exchangeViewModel.SWExchangeInfo.KeyDTO;
            }
            else if (exchanges.Count > 1)
            {
                var vm = new SelectAccountViewModel(exchanges);
                DialogResult result;
                if (overlayDialogService != null)
                {
                    result = await overlayDialogService.ShowMessage("Select Account", vm, "OK", null, "Cancel");
                }
                else
                {
                    result = await DesktopServices.WindowDialogService.ShowDialog("Select Account", vm, "OK", "Cancel");
                }
                if (result != DialogResult.OK1)
                {
                    return (false, apiKey);
                }
                var selectedExchange = vm.SelectedAccount;
                apiKey = selectedExchange?.SWExchangeInfo.KeyDTO;
            }

            return (true, apiKey);
        }


        /// <summary>
        /// Restores the saved DMA state. Exchange, symbol and key id come from the stored record,
        /// or from a fixed default exchange and nulls when there is none. Template id and
        /// divergence flag are also read back, the template id only when one was stored.
        /// </summary>
        protected override async Task OnInitialized()
        {
            var dashboardInfo = _dashboardManager.GetDashboardInfo<DmaDashboardInfo>(LayoutId);
            var exchangeName = ExchangeName.Kraken;
            string? symbolSW = null;
            string? apiKeyUniqueId = null;


            if (dashboardInfo != null)
            {
                exchangeName = dashboardInfo.ExchangeName;
                symbolSW = dashboardInfo.SymbolSW;
                apiKeyUniqueId = dashboardInfo.ApiKeyUniqueId;

                SelectedTemplateLayoutId = dashboardInfo.TemplateLayoutId ?? SelectedTemplateLayoutId;
                IsLayoutDivergedFromTemplate = dashboardInfo.IsLayoutDivergedFromTemplate;
            }

            // Registers for setting changes so the filter flags follow later edits; see
            // OnSettingsChanged.
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.OnChanges, OnSettingsChanged);

            ApiKeyDTO? keyDTO = null;
            // If nothing was persisted, the key id already on the dashboard is used instead.
            apiKeyUniqueId = string.IsNullOrEmpty(apiKeyUniqueId) ? ApiKeyUniqueId : apiKeyUniqueId;

            // A KeyDTO is produced only when the key maps to an exchange that is fully loaded and
            // ready. Otherwise keyDTO stays null and RestoreSelectionAsync takes its persisted-key
            // path.
            if (!string.IsNullOrEmpty(apiKeyUniqueId) &&
                DesktopServices.Subway.TryGetSWExchange(apiKeyUniqueId, out ISWExchange? swExchangeSelected) &&
                swExchangeSelected is not null &&
                swExchangeSelected.SWExchangeInfo.IsFullyLoadedAndReady)
            {
                keyDTO = swExchangeSelected.SWExchangeInfo.KeyDTO;
            }

            // Runs the base initialisation through the shared startup helper. The helper also
            // receives a delegate that performs the selection restore on the thread pool with the
            // helper's cancellation token; _restorationLifetime is what OnClosed stops.
            await DashboardStartupInitialization.InitializeLayoutBeforeRestoringStateAsync(
                _restorationLifetime,
                base.OnInitialized,
                cancellationToken => Task.Run(
                    () => RestoreSelectionAsync(keyDTO, apiKeyUniqueId, exchangeName, symbolSW, cancellationToken),
                    cancellationToken));
        }

        /// <summary>
        /// Two paths. A persisted key id whose exchange was not ready takes the first path: the
        /// symbol, exchange and key are recorded as persisted values on the selection service, the
        /// exchange is selected, and the symbol is looked up without a key. Otherwise the key or
        /// exchange is selected, then the symbol. A symbol that no longer resolves falls back to
        /// the service's default instrument. Cancellation is checked after every await so a closed
        /// dashboard stops early.
        /// </summary>
        async Task RestoreSelectionAsync(
            ApiKeyDTO? keyDTO,
            string? persistedApiKey,
            ExchangeName exchangeName,
            string? symbolSW,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Example: a saved key id "K" with its exchange still loading gives keyDTO null,
                // so this branch runs and returns without reaching the default-instrument fallback
                // below.
                if (!string.IsNullOrEmpty(persistedApiKey) && keyDTO == null)
                {
                    _selectionService.PersistedSymbol = symbolSW;
                    _selectionService.PersistedExchange = exchangeName;
                    _selectionService.PersistedApiKey = persistedApiKey;

                    await _selectionService.Select(exchangeName, false, true);
                    cancellationToken.ThrowIfCancellationRequested();

                    if (symbolSW != null)
                    {
                        var persistedInst = await DesktopServices.InstrumentsService.GetInstrumentViewModel(symbolSW, exchangeName, null);
                        cancellationToken.ThrowIfCancellationRequested();

                        if (persistedInst != null)
                        {
                            await _selectionService.Select(persistedInst, true);
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                    }

                    return;
                }

                if (keyDTO != null)
                {
                    // The middle argument is true only when no symbol was saved, in which case the
                    // method returns right after this selection.
                    await _selectionService.Select(keyDTO, symbolSW == null, false);
                }
                else
                {
                    await _selectionService.Select(exchangeName, symbolSW == null, false);
                }
                cancellationToken.ThrowIfCancellationRequested();

                if (symbolSW == null)
                {
                    return;
                }

                var inst = await DesktopServices.InstrumentsService.GetInstrumentViewModel(symbolSW, exchangeName, keyDTO);
                cancellationToken.ThrowIfCancellationRequested();

                if (inst != null)
                {
                    await _selectionService.Select(inst);
                }
                else
                {
                    var defaultInst = await _selectionService.GetDefaultInstrument(keyDTO, exchangeName, _selectionService.SelectedInstrument);
                    cancellationToken.ThrowIfCancellationRequested();
                    await _selectionService.Select(defaultInst);
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Dashboard closed before persisted key/symbol selection finished.
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(RestoreSelectionAsync));
            }
        }

        /// <summary>
        /// Persists template changes that the WhenAnyValue save pipeline does not watch. Only
        /// SelectedTemplateLayoutId and IsLayoutDivergedFromTemplate are handled. A save is queued
        /// only when the new value differs from the stored record, so setting an equal value writes
        /// nothing. Errors are logged and not rethrown, since this runs inside a PropertyChanged
        /// event.
        /// </summary>
        void OnDashboardPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SelectedTemplateLayoutId)
                && e.PropertyName != nameof(IsLayoutDivergedFromTemplate))
            {
                return;
            }

            try
            {
                var dashboardInfo = _dashboardManager.GetDashboardInfo<DmaDashboardInfo>(LayoutId);
                if (dashboardInfo == null)
                {
                    return;
                }

                var changed = e.PropertyName switch
                {
                    nameof(SelectedTemplateLayoutId) => dashboardInfo.TemplateLayoutId != SelectedTemplateLayoutId,
                    nameof(IsLayoutDivergedFromTemplate) => dashboardInfo.IsLayoutDivergedFromTemplate != IsLayoutDivergedFromTemplate,
                    _ => false
                };

                if (!changed)
                {
                    return;
                }

                if (e.PropertyName == nameof(SelectedTemplateLayoutId))
                {
                    dashboardInfo.TemplateLayoutId = SelectedTemplateLayoutId;
                }
                else
                {
                    dashboardInfo.IsLayoutDivergedFromTemplate = IsLayoutDivergedFromTemplate;
                }
                _dashboardManager.QueueSave();
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error(ex, nameof(OnDashboardPropertyChanged));
            }
        }

        /// <summary>
        /// Stops the pending restore first so it cannot select into a dashboard being torn down,
        /// then detaches the template handler. Dashboard info is saved here only during app
        /// shutdown, because SaveOnClose is false.
        /// </summary>
        protected override async Task OnClosed()
        {
            await _restorationLifetime.StopAsync();
            PropertyChanged -= OnDashboardPropertyChanged;

            if (MainViewModel.IsAppInShutdownProcess)
            {
                await SaveDashboardInfoAsync();
            }

            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.OnChangesToAny, OnSettingsChanged);

            // The header is disposed only if it implements IDisposable.
            if (HeaderContent is IDisposable header)
            {
                header.Dispose();
            }

            // Disposes the selection subscriptions and the save pipeline, then nulls the field so
            // a repeated close finds nothing to dispose.
            _disposables?.Dispose();
            _disposables = null;

            await base.OnClosed();
        }
        /// <summary>
        /// Built once in the constructor and shared by every filtered grid, so all of them refresh
        /// on the same changes.
        /// </summary>
        readonly IObservable<Unit> _refreshTableFilters;
        CompositeDisposable? _disposables;
    }
}
