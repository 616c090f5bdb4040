/*
 * Runs a dashboard whose widgets are tied to colored instrument-link groups, and stores each
 * color's exchange, account and symbol plus template state in the dashboard info held by
 * DashboardManager. The constructor wires the header, the template list and property-change
 * persistence. OnInitialized reads the stored info and marks the colors about to be restored. It
 * then subscribes per-color persistence observers and passes the base layout initialisation and a
 * restore callback to the startup helper. Restoration runs per color in parallel, and observers
 * ignore a color while it is marked. OnClosed stops restoration, saves if the app is shutting
 * down, and disposes every subscription together.
 */
using Dock.Model.Controls;
using Dock.Model.Core;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using System.Collections.Concurrent;

namespace MITEVEX.ViewModels.ViewModels.Dashboards
{
    public class InstrumentLinkDashboardViewModel : UserDashboardBaseViewModel
    {
        readonly DashboardManager _dashboardManager;
        readonly Services.InstrumentLinkManager _linkManager;
        readonly Services.ApiKeyWithExchangeSource _apiKeyWithExchangeSource;
        readonly DataGridConfigurationManager _dataGridConfigurationManager;
        /// <summary>
        /// Holds the per-color persistence subscriptions, the user-template binding and the
        /// PropertyChanged detach, so the single Dispose in OnClosed tears all of them down at
        /// once.
        /// </summary>
        readonly CompositeDisposable _colorSubscriptions = new();
        /// <summary>
        /// Used as a concurrent set (the byte value is ignored): while a color is present, its
        /// persistence observers skip writing, so selection events fired during restoration do not
        /// overwrite the stored values being restored.
        /// </summary>
        readonly ConcurrentDictionary<Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor, byte> _restoringColors = new();
        readonly ReadOnlyObservableCollection<DashboardTemplateSelectorItemViewModel> _userTemplates;
        /// <summary>
        /// Given to the startup helper with the restore callback and stopped first in OnClosed, so
        /// restoration is halted before saving and disposal.
        /// </summary>
        readonly DashboardRestorationLifetime _restorationLifetime = new();

        protected override string ResetConfirmationMessage =>
            "You are about to clear this tab's layout." + Environment.NewLine +
            "Existing layout changes will be lost for this tab.";


        public override bool LimitWidgetsToOneOfEach => false;

        public override bool ShowDashboardOptions => true;
        public const string Header = "Link Dashboard";
        public const string IconKey = "iconPortfolio";
        public override ICommand ApplyBuiltInTemplateCommand { get; }

        /// <summary>
        /// The built-in template picker appears only once the dashboard is initialised, has a
        /// layout and holds no widgets.
        /// </summary>
        public override bool ShowBuiltInTemplatesSelection => IsDashboardInitialized && IsEmpty && Layout is not null;

        public MITEVEX.ViewModels.Services.InstrumentLinkManager LinkManager => _linkManager;

        public IReadOnlyDictionary<Type, WidgetInfoViewModel> GetWidgetCatalog() => _widgetCatalog;

        public IServiceProvider ServiceProvider => base.ServiceProvider;

        public ReadOnlyObservableCollection<DashboardTemplateSelectorItemViewModel> UserTemplates => _userTemplates;

        protected override bool ShowDefaultTemplateInSelector => false;
        protected override string DefaultTemplateName => "Templates";

        /// <summary>
        /// These names must match the literal strings ApplyBuiltInTemplate compares against
        /// exactly; an unmatched name maps to no template id.
        /// </summary>
        protected override IEnumerable<(string Name, Guid Id)> BuiltInTemplates =>
        [

            new("Multi-Instrument Trading", InstrumentLinkDashboardTemplates.MultiInstrumentTradingId),
            new("Single-Instrument Trading", InstrumentLinkDashboardTemplates.SingleInstrumentTradingId),
            new("Portfolio & Risk", InstrumentLinkDashboardTemplates.PortfolioId),
            new("QOB", InstrumentLinkDashboardTemplates.QobId)
        ];

        /// <summary>
        /// Forwards the same header text and icon key as the Header and IconKey constants.
        /// </summary>
        public InstrumentLinkDashboardViewModel(
            IServiceProvider provider,
            DashboardManager dashboardManager,
            Services.ApiKeyWithExchangeSource apiKeyWithExchangeSource,
            DataGridConfigurationManager dataGridConfigurationManager)
            : this(provider, dashboardManager, apiKeyWithExchangeSource, dataGridConfigurationManager,
                  "Link Dashboard", "iconPortfolio")
        {
        }

        /// <summary>
        /// The base receives a new scope created from the provider; the link manager and the
        /// header's services are resolved from this dashboard's ServiceProvider, while the fields
        /// keep the injected arguments.
        /// </summary>
        protected InstrumentLinkDashboardViewModel(
            IServiceProvider provider,
            DashboardManager dashboardManager,
            Services.ApiKeyWithExchangeSource apiKeyWithExchangeSource,
            DataGridConfigurationManager dataGridConfigurationManager,
            string header, string iconKey)
            : base(provider.CreateScope(), Core.ViewModels.ViewModels.Dashboards.DashboardType.InstrumentLink, header, iconKey)
        {
            _dashboardManager = dashboardManager;
            // Every instrument-aware widget on this dashboard is given this one manager in
            // OnInitialiseWidget, so they share its color groups.
            _linkManager = ServiceProvider.GetRequiredService<Services.InstrumentLinkManager>();
            _apiKeyWithExchangeSource = apiKeyWithExchangeSource;
            _dataGridConfigurationManager = dataGridConfigurationManager;

            var headerVm = new InstrumentLinkDashboardHeaderViewModel(
                this,
                _linkManager,
                ServiceProvider.GetRequiredService<Services.ApiKeyWithExchangeSource>(),
                ServiceProvider.GetRequiredService<DataGridConfigurationManager>());
            HeaderContent = headerVm;

            // Mirrors every Title change onto the header view model.
            _ = this.WhenAnyValue(x => x.Title).BindTo(headerVm, x => x.Title);

            PropertyChanged += OnDashboardPropertyChanged;
            // Detaching the handler is placed in the composite so the Dispose in OnClosed also
            // stops property-change persistence.
            _colorSubscriptions.Add(Disposable.Create(() => PropertyChanged -= OnDashboardPropertyChanged));
            AddWidgetsFlyout.ShowSearchAndCategories = true;
            CanUseLayoutTemplates = true;

            // The command parameter is the template display name, resolved to an id inside
            // ApplyBuiltInTemplate.
            ApplyBuiltInTemplateCommand = ReactiveUI.ReactiveCommand.CreateFromTask<string>(ApplyBuiltInTemplate);

            // Projects the selector's templates into UserTemplates, dropping header, footer and
            // built-in entries; the bound collection changes on the main-thread scheduler and the
            // subscription ends with _colorSubscriptions.
            TemplateSelector.Templates
                .ToObservableChangeSet()
                .Filter(t => !t.IsHeaderTemplateInfo && !t.IsFooterTemplateInfo && !t.IsBuiltIn)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Bind(out _userTemplates)
                .Subscribe()
                .DisposeWith(_colorSubscriptions);
        }

        /// <summary>
        /// Each entry pairs a widget view model type with a display name and a second string key;
        /// entries are added in the order written.
        /// </summary>
        protected override void InitialiseWidgetInformation(IList<WidgetInfoViewModel> widgetInfo)
        {
            // Link-dashboard specific widgets
            widgetInfo.Add(new WidgetInfoViewModel<LinkTradeTicketWidgetViewModel>("Trade Ticket", "TradeTicket"));
            widgetInfo.Add(new WidgetInfoViewModel<LinkTradingViewChartWidgetViewModel>("Chart", "Chart"));
            widgetInfo.Add(new WidgetInfoViewModel<LinkOrderbookWidgetViewModel>("Orderbook", "Orderbook"));
            widgetInfo.Add(new WidgetInfoViewModel<LinkRecentTradesWidgetViewModel>("Recent Trades", "RecentTrades"));

            // Multi-instance collection-linked widgets
            widgetInfo.Add(new WidgetInfoViewModel<Watchlist.WatchlistWidgetViewModel>("Watchlist", "Watchlist"));
            widgetInfo.Add(new WidgetInfoViewModel<Balances.BalancesWidgetViewModel>("Balances", "Balances"));
            widgetInfo.Add(new WidgetInfoViewModel<Exposures.ExposuresWidgetViewModel>("Exposures", "Exposures"));
            widgetInfo.Add(new WidgetInfoViewModel<Positions.PositionsWidgetViewModel>("Positions", "Positions"));
            widgetInfo.Add(new WidgetInfoViewModel<Orders.OrdersWidgetViewModel>("Orders", "Orders"));
            widgetInfo.Add(new WidgetInfoViewModel<Orders.CompletedOrdersWidgetViewModel>("Completed Orders", "CompletedOrders"));
            widgetInfo.Add(new WidgetInfoViewModel<Algos.AlgoDetailsTableWidgetViewModel>("Algos", "Algos"));

            // Link-dashboard specific quantity orderbook
            widgetInfo.Add(new WidgetInfoViewModel<LinkQuantityOrderbookWidgetViewModel>("Quantity Orderbook", "QuantityOrderbook"));

            // Link-dashboard specific listener widgets (no selection model)
            widgetInfo.Add(new WidgetInfoViewModel<Widgets.TotalBalancesWidgetViewModel>("Total Balances", "TotalBalances"));

            // Link-dashboard specific listener widgets (no selection model) 
            widgetInfo.Add(new WidgetInfoViewModel<Widgets.NotionalRiskMetricWidgetViewModel>("Notional Risk Metric", "NotionalRiskMetric"));
            widgetInfo.Add(new WidgetInfoViewModel<RiskMetrics.RiskMetricsWidgetViewModel>("Notional Risk Metrics By Account", "NotionalRiskMetrics"));

            // Link-dashboard specific info
            widgetInfo.Add(new WidgetInfoViewModel<Widgets.GeneralInfoWidgetViewModel>("General Info", "GeneralInformation"));

            // Link-dashboard specific listener widgets (no selection model) 
            widgetInfo.Add(new WidgetInfoViewModel<Exposures.ExposuresByClassificationWidgetViewModel>("Exposure By Classification", "EEByClassification"));
            widgetInfo.Add(new WidgetInfoViewModel<Exposures.ExposuresByExchangeWidgetViewModel>("Exposure By Exchange", "EEByExchange"));

            // Link-dashboard specific listener widgets (no selection model)  
            widgetInfo.Add(new WidgetInfoViewModel<Widgets.BalanceChart.ExchangeBalanceDistributionChartWidgetViewModel>("Exchange Distribution", "ExchangeDistribution"));
            widgetInfo.Add(new WidgetInfoViewModel<Widgets.BalanceChart.CoinBalanceDistributionChartWidgetViewModel>("Coin Distribution", "CoinDistribution"));
        }

        /// <summary>
        /// Left empty, so a new link dashboard starts with no widgets, which is the state in which
        /// ShowBuiltInTemplatesSelection offers the built-in templates.
        /// </summary>
        protected override void ConfigureDefaultLayout(IFactory factory, IDock mainLayout, IReadOnlyDictionary<Type, WidgetInfoViewModel> widgetCatalog)
        {

        }

        protected override void OnInitialiseWidget(WidgetViewModel widget)
        {
            // The base setup runs before the link-specific wiring below.
            base.OnInitialiseWidget(widget);

            // Set up instrument-aware widgets immediately
            if (widget is InstrumentAwareWidgetViewModel instrumentAwareWidget)
            {
                // Instrument-aware widgets share this dashboard's link manager, so they follow its
                // color groups.
                instrumentAwareWidget.LinkManager = _linkManager;
                instrumentAwareWidget.IsLinkColorVisible = true; // Link dashboards show instrument headers and color links
            }

            // Special handling for LinkTradeTicketWidgetViewModel Commands
            if (widget is LinkTradeTicketWidgetViewModel tradeTicket)
            {
                // Replaces the trade ticket's load-account command with one that opens the API
                // keys dialog at 980 by 575; exceptions are logged rather than rethrown.
                tradeTicket.Content.LoadAccountCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
                {
                    KeyFileManager.KeyFileAndApiKeyTableViewModel? loadingAccountsVm = null;
                    try
                    {
                        loadingAccountsVm = new KeyFileManager.KeyFileAndApiKeyTableViewModel(_apiKeyWithExchangeSource, _dataGridConfigurationManager);
                        await Services.DesktopServices.WindowDialogService.ShowDialog("API Keys", loadingAccountsVm, new Core.ViewModels.Services.Dialogs.DialogSize(980, 575));
                    }
                    catch (Exception ex)
                    {
                        await Utilities.GlobalServices.Logger.Error_UI(ex, nameof(OnInitialiseWidget));
                    }
                    finally
                    {
                        // Disposed in finally so the table is released whether the dialog closes
                        // normally or throws; the null check covers a failure inside its
                        // constructor.
                        loadingAccountsVm?.Dispose();
                    }
                });
                tradeTicket.ScrollBarEnabled = true;
            }

        }

        protected override async Task OnInitialized()
        {
            // Null when nothing is stored for this LayoutId; then the title and flags keep their
            // current values, HideInstrumentsInWidgets becomes false, no persistence observers are
            // set up and no restore callback is passed.
            var dashboardInfo = _dashboardManager.GetDashboardInfo<InstrumentLinkDashboardInfo>(LayoutId);
            IReadOnlyCollection<(InstrumentLinkColor Color, WebService.Models.ExchangeName Exchange, string Symbol, string? ApiKeyId)> selectionsToRestore = Array.Empty<(InstrumentLinkColor, WebService.Models.ExchangeName, string, string?)>();

            Title = dashboardInfo?.Title ?? base.Title;
            SelectedTemplateLayoutId = dashboardInfo?.TemplateLayoutId ?? SelectedTemplateLayoutId;
            IsLayoutDivergedFromTemplate = dashboardInfo?.IsLayoutDivergedFromTemplate ?? IsLayoutDivergedFromTemplate;
            HideInstrumentsInWidgets = dashboardInfo?.HideInstrumentsInWidgets ?? false;

            if (dashboardInfo is not null)
            {
                // ToList fixes the selection set before restoration starts, which matters because
                // RestoreColorSelectionAsync may remove entries from dashboardInfo.Selections
                // while restores are running.
                selectionsToRestore = dashboardInfo.Selections
                    .Where(pair => pair.Key != InstrumentLinkColor.None)
                    .Select(pair => (pair.Key, pair.Value.Exchange, pair.Value.Symbol, pair.Value.ApiKey))
                    .ToList();

                // Mark which colors are being restored BEFORE subscribing persistence observers
                // to prevent the initial clear-selection from overwriting stored state
                foreach (var selection in selectionsToRestore)
                {
                    // The color stays marked until RestoreSelectionSafelyAsync's finally removes
                    // it.
                    _restoringColors.TryAdd(selection.Color, 0);
                    // Store restored selections as pending on the service
                    var service = _linkManager.GetService(selection.Color);
                    if (service is not null)
                    {
                        // Pending values are placed on the service up front;
                        // RestoreColorSelectionAsync writes them again before selecting.
                        service.PersistedSymbol = selection.Symbol;
                        service.PersistedExchange = selection.Exchange;
                        service.PersistedApiKey = selection.ApiKeyId;
                    }
                }

                // NOW subscribe persistence observers AFTER restoring colors are marked
                foreach (var color in Enum.GetValues<InstrumentLinkColor>())
                {
                    if (color == InstrumentLinkColor.None) continue;
                    var service = _linkManager.GetService(color);
                    if (service is not null)
                    {
                        SetupColorPersistence(color, service, dashboardInfo);
                    }
                }
            }

            // The helper receives the lifetime, the base initialisation and a token-taking restore
            // callback; the callback is null when no dashboard info exists.
            await DashboardStartupInitialization.InitializeLayoutBeforeRestoringStateAsync(
                _restorationLifetime,
                () => base.OnInitialized(),
                dashboardInfo is null
                    ? null
                    : cancellationToken => RestoreSelectionsAsync(selectionsToRestore, dashboardInfo, cancellationToken));
        }

        /// <summary>
        /// Runs one restore per stored color concurrently; because each call catches its own
        /// failures, one bad color does not fault the Task.WhenAll or stop the others.
        /// </summary>
        private async Task RestoreSelectionsAsync(
            IReadOnlyCollection<(InstrumentLinkColor Color, WebService.Models.ExchangeName Exchange, string Symbol, string? ApiKeyId)> selections,
            InstrumentLinkDashboardInfo dashboardInfo,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Restore all selections in parallel using asynchronous waits. Account instrument metadata
            // is SWExchange-global state shared by independent link groups.
            var restoreTasks = selections.Select(selection =>
                RestoreSelectionSafelyAsync(selection, dashboardInfo, cancellationToken));

            await Task.WhenAll(restoreTasks);
        }

        /// <summary>
        /// Wraps one color's restore so that failures are logged and cancellation is ignored, then
        /// unmarks the color so its observers resume persisting.
        /// </summary>
        private async Task RestoreSelectionSafelyAsync(
            (InstrumentLinkColor Color, WebService.Models.ExchangeName Exchange, string Symbol, string? ApiKeyId) selection,
            InstrumentLinkDashboardInfo dashboardInfo,
            CancellationToken cancellationToken)
        {
            try
            {
                await RestoreColorSelectionAsync(
                    selection.Color,
                    selection.Exchange,
                    selection.Symbol,
                    selection.ApiKeyId,
                    dashboardInfo,
                    cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                await Utilities.GlobalServices.Logger.Error_UI(ex, nameof(RestoreSelectionSafelyAsync));
            }
            finally
            {
                // Runs on success, failure and cancellation, so the color never stays marked after
                // its restore ends.
                _restoringColors.TryRemove(selection.Color, out _);
            }
        }

        /// <summary>
        /// Re-selects one color's stored exchange or account and then its instrument. The path
        /// depends on whether the stored account's instruments are ready.
        /// </summary>
        private async Task RestoreColorSelectionAsync(
            InstrumentLinkColor color,
            WebService.Models.ExchangeName exchange,
            string symbol,
            string? apiKeyId,
            InstrumentLinkDashboardInfo dashboardInfo,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An unknown exchange is what the account observer stores when the account is cleared,
            // so such a color is left unselected.
            if (exchange == WebService.Models.ExchangeName.Unknown)
            {
                return;
            }

            var service = _linkManager.GetService(color);
            if (service is null)
            {
                return;
            }

            // Always store restored values as pending selections on the service
            service.PersistedSymbol = symbol;
            service.PersistedExchange = exchange;
            service.PersistedApiKey = apiKeyId;

            // Get the account if available
            MITEVEX.Models.DTO.Private.ApiKeyDTO? apiKey = null;
            var accountInstrumentsLoaded = false;
            // True when a non-empty account id was stored; combined with readiness it chooses
            // between the pending path and the normal path below.
            bool hasStoredAccount = !string.IsNullOrEmpty(apiKeyId);

            if (!string.IsNullOrEmpty(apiKeyId))
            {
                // For account-aware restoration, use the global SWExchange snapshot. The link's account
                // table is separate UI selection state and must not remain the source of instrument truth.
                var loadedExchanges = Services.DesktopServices.Subway.GetLoadedSWExchanges();
                // Matches the stored id against the UniqueId of each loaded exchange's key; with
                // no match, apiKey stays null and the account counts as not loaded.
                var exchangeWithApiKey = loadedExchanges.FirstOrDefault(x => x.SWExchangeInfo.KeyDTO.UniqueId == apiKeyId);
                apiKey = exchangeWithApiKey?.SWExchangeInfo.KeyDTO;

                // Check if the account's instruments are loaded (IsFullyLoadedAndReady indicates instruments are ready)
                accountInstrumentsLoaded = exchangeWithApiKey?.SWExchangeInfo.IsFullyLoadedAndReady ?? false;
            }

            // If account is pending, select the exchange (not account) and try to find the instrument
            // This allows other widgets to see their full list even while we wait for account to load
            if (hasStoredAccount && !accountInstrumentsLoaded)
            {
                // preservePersistedSelection keeps the pending values set above while the exchange
                // is selected.
                await service.Select(exchange, selectDefaultInstrument: false, preservePersistedSelection: true);
                cancellationToken.ThrowIfCancellationRequested();

                // Try to select the stored instrument if available
                if (!string.IsNullOrEmpty(symbol))
                {
                    var instrument = await Services.DesktopServices.InstrumentsService.GetInstrumentViewModel(symbol, exchange);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (instrument is not null)
                    {
                        await service.Select(instrument);
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                // The pending path ends here and never clears the stored entry, even when the
                // symbol is not found.
                return;
            }

            // Account is loaded (or pending has no API key) - select everything normally.
            if (apiKey is not null)
            {
                await service.Select(apiKey, selectDefaultInstrument: false, preservePersistedSelection: true);
            }
            else
            {
                await service.Select(exchange, selectDefaultInstrument: false, preservePersistedSelection: true);
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Select the instrument if stored, otherwise clear
            if (!string.IsNullOrEmpty(symbol))
            {
                // The instrument lookup includes the account when one was found.
                var instrument = await Services.DesktopServices.InstrumentsService.GetInstrumentViewModel(symbol, exchange, apiKey);
                cancellationToken.ThrowIfCancellationRequested();
                if (instrument is not null)
                {
                    await service.Select(instrument);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else if (apiKey is null || accountInstrumentsLoaded)
                {
                    // Clears the group when the stored symbol cannot be resolved; this color is
                    // still marked as restoring, so the clear does not trigger a persistence
                    // write.
                    await service.ClearSelection();
                    cancellationToken.ThrowIfCancellationRequested();
                    // Remove returns true only if an entry existed, so a save is queued only when
                    // stored state actually changed.
                    if (dashboardInfo.Selections.Remove(color))
                    {
                        _dashboardManager.QueueSave();
                    }
                }
                else
                {
                    // Keep stored restore values while waiting for account load so restart can elevate
                    // account -> instrument without losing the instrument context.
                    service.PersistedSymbol = symbol;
                    service.PersistedExchange = exchange;
                    service.PersistedApiKey = apiKeyId;
                }
            }
        }

        /// <summary>
        /// Subscribes to one color's account and instrument streams and writes their values into
        /// that color's entry in the dashboard info, queuing a save only on real change.
        /// </summary>
        private void SetupColorPersistence(
            InstrumentLinkColor color,
            MITEVEX.ViewModels.Services.InstrumentSelectionService service,
            InstrumentLinkDashboardInfo info)
        {
            // Creates the color's entry on first write, snapshots its three fields, applies the
            // update and compares. Example: an account event with the same key and exchange leaves
            // all three equal, so no save is queued.
            bool UpdateSelection(Action<ColorSelectionInfo> update, InstrumentLinkColor selectionColor)
            {
                if (!info.Selections.TryGetValue(selectionColor, out var existing))
                {
                    existing = new ColorSelectionInfo();
                    info.Selections[selectionColor] = existing;
                }

                var before = new { existing.Symbol, existing.Exchange, existing.ApiKey };
                update(existing);
                // String comparison here is by value, so a new but equal symbol string does not
                // count as a change.
                var changed = existing.Symbol != before.Symbol ||
                              existing.Exchange != before.Exchange ||
                              existing.ApiKey != before.ApiKey;

                if (changed)
                {
                    _dashboardManager.QueueSave();
                }

                return changed;
            }

            // Persist account changes. Account state is tracked separately from instruments so an account
            // change does not wipe the stored instrument while account metadata loads.
            service.SelectedExchangeAccountChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(exchangeAccount =>
                {
                    // Skip saving if this color is currently being restored
                    if (_restoringColors.ContainsKey(color)) return;

                    // A null account event stores a null key and Unknown exchange; on the next
                    // start RestoreColorSelectionAsync then returns early for this color.
                    var apiKeyId = exchangeAccount?.apiKey?.UniqueId;
                    var exchange = exchangeAccount?.exchange ?? WebService.Models.ExchangeName.Unknown;
                    // Only ApiKey and Exchange are written, so switching account keeps the stored
                    // Symbol.
                    UpdateSelection(existing =>
                    {
                        existing.ApiKey = apiKeyId;
                        existing.Exchange = exchange;
                    }, color);
                })
                .DisposeWith(_colorSubscriptions);

            // Persist instrument changes
            service.SelectedInstrumentChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(instrument =>
                {
                    // Skip saving if this color is currently being restored
                    if (_restoringColors.ContainsKey(color)) return;

                    // A null instrument stores a null symbol, which makes restoration skip
                    // instrument selection.
                    var symbol = instrument?.SymbolSW;
                    UpdateSelection(existing =>
                    {
                        existing.Symbol = symbol;
                    }, color);
                })
                .DisposeWith(_colorSubscriptions);
        }

        /// <summary>
        /// Copies the three template and display flags into the stored info and queues a save; the
        /// work is synchronous and a completed task is returned.
        /// </summary>
        private Task SaveDashboardInfoAsync()
        {
            var dashboardInfo = _dashboardManager.GetDashboardInfo<InstrumentLinkDashboardInfo>(LayoutId);
            if (dashboardInfo is not null)
            {
                dashboardInfo.TemplateLayoutId = SelectedTemplateLayoutId;
                dashboardInfo.IsLayoutDivergedFromTemplate = IsLayoutDivergedFromTemplate;
                dashboardInfo.HideInstrumentsInWidgets = HideInstrumentsInWidgets;
                _dashboardManager.QueueSave();
            }

            return Task.CompletedTask;
        }
        /// <summary>
        /// Persists HideInstrumentsInWidgets, SelectedTemplateLayoutId and
        /// IsLayoutDivergedFromTemplate when they change; other properties, including Title, are
        /// ignored here.
        /// </summary>
        void OnDashboardPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            var dashboardInfo = _dashboardManager.GetDashboardInfo<InstrumentLinkDashboardInfo>(LayoutId);
            if (dashboardInfo is null)
            {
                return;
            }

            bool isDashboardChanged = false;
            switch (e.PropertyName)
            {
                case nameof(HideInstrumentsInWidgets):
                    // Each case writes and flags a save only when the stored value differs, so
                    // repeated notifications with the same value queue nothing.
                    if (dashboardInfo.HideInstrumentsInWidgets != HideInstrumentsInWidgets)
                    {
                        dashboardInfo.HideInstrumentsInWidgets = HideInstrumentsInWidgets;
                        isDashboardChanged = true;
                    }
                    break;
                case nameof(SelectedTemplateLayoutId):
                    if (dashboardInfo.TemplateLayoutId != SelectedTemplateLayoutId)
                    {
                        dashboardInfo.TemplateLayoutId = SelectedTemplateLayoutId;
                        isDashboardChanged = true;
                    }
                    break;
                case nameof(IsLayoutDivergedFromTemplate):
                    if (dashboardInfo.IsLayoutDivergedFromTemplate != IsLayoutDivergedFromTemplate)
                    {
                        dashboardInfo.IsLayoutDivergedFromTemplate = IsLayoutDivergedFromTemplate;
                        isDashboardChanged = true;
                    }
                    break;
            }

            if (isDashboardChanged)
            {
                _dashboardManager.QueueSave();
            }
        }

        /// <summary>
        /// Teardown order: restoration stops first, then the shutdown save, then subscriptions
        /// (including the property handler), the header and finally the base.
        /// </summary>
        protected override async Task OnClosed()
        {
            await _restorationLifetime.StopAsync();
            if (MainViewModel.IsAppInShutdownProcess)
            {
                // The explicit save happens only during app shutdown; otherwise only the saves
                // queued by the handlers apply.
                await SaveDashboardInfoAsync();
            }
            // Disposing here ends all persistence observers and the user-template binding
            // together.
            _colorSubscriptions.Dispose();
            (HeaderContent as IDisposable)?.Dispose();
            await base.OnClosed();
        }

        protected override DashboardFactory CreateDashboardFactory(IServiceProvider provider)
        {
            // LayoutId is passed as a callback, so the factory reads its current value each time
            // instead of a copy taken now.
            return new InstrumentLinkDashboardFactory(provider, () => LayoutId, (layout, widgetCatalog) => ConfigureDefaultLayout(layout, widgetCatalog), InitialiseDockable, this);
        }

        /// <summary>
        /// Replaces the current widgets with a built-in layout chosen by display name, then records
        /// it as the selected, non-diverged template and queues a save.
        /// </summary>
        public async Task ApplyBuiltInTemplate(string templateName)
        {
            // Widgets are closed and the flyout reset before the name is checked, so an unknown
            // name or a null layout leaves the dashboard empty.
            await CloseCurrentWidgetsAsync();
            AddWidgetsFlyout.Reset();
            Guid templateId;
            if (templateName == "Multi-Instrument Trading")
            {
                templateId = InstrumentLinkDashboardTemplates.MultiInstrumentTradingId;
            }
            else if (templateName == "Single-Instrument Trading")
            {
                templateId = InstrumentLinkDashboardTemplates.SingleInstrumentTradingId;
            }
            else if (templateName == "Portfolio & Risk")
            {
                templateId = InstrumentLinkDashboardTemplates.PortfolioId;
            }
            else if (templateName == "QOB")
            {
                templateId = InstrumentLinkDashboardTemplates.QobId;
            }
            else
            {
                return;
            }

            var layout = InstrumentLinkDashboardTemplates.CreateBuiltInTemplate(templateId, _factory, this);
            if (layout is null)
            {
                return;
            }

            // Dock groups are normalised before the layout is assigned and initialised by the
            // factory.
            DashboardFactory.NormalizeDockGroups(layout, _factory.DockGroup);
            Layout = layout;
            _factory.InitLayout(layout);
            // The flyout is refilled from the catalog after the new layout is live, then
            // initialised.
            AddWidgetsFlyout.AddMissingAvailableWidgets(_widgetCatalog);
            AddWidgetsFlyout.Initialise();
            // These assignments are what OnDashboardPropertyChanged reacts to when they raise
            // PropertyChanged.
            SelectedTemplateLayoutId = templateId;
            SelectedLayoutName = templateName;
            IsLayoutDivergedFromTemplate = false;
            TemplateSelector.SetTemplateState(templateId, false);
            _factory.QueueSave();
            await NotifyWidgetsResumedAsync();
            // Raising IsEmpty refreshes bindings that depend on it, such as
            // ShowBuiltInTemplatesSelection.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }
}
