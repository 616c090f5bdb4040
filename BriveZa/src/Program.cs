/*
 * Starts the desktop trading client and guards it so only one copy runs outside debug builds. Main
 * sets up ReactiveUI, then checks a named mutex. A second process only shows a small
 * already-running window in a bare Avalonia application. The first process runs Velopack and sets
 * docking and grid hooks. It then builds the dependency-injection provider through Initialize and
 * ConfigureServices and starts Avalonia with the App resolved from that provider. Once Avalonia is
 * set up, AfterSetup links services that need each other, initializes the global service locators
 * and registers the banner items; the provider is disposed when Main returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dock.Serializer;
using Dock.Settings;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Binding.Builder;
using Splat.Builder;
using BriveZa.DevTools;
using BriveZa.DevTools.ViewModels;
using BriveZa.DevTools.ViewModels.BannerDevTools;
using BriveZa.DevTools.ViewModels.FunctionalTesting;
using BriveZa.DevTools.ViewModels.RateLimitExercisers;
using BriveZa.DevTools.ViewModels.SimExchange;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Core.Views.Services.Dialogs;
using MITEVEX.Core.Views.Services.Docking;
using MITEVEX.Core.Views.Services.Platform;
using MITEVEX.Core.Views.Services.Toasts;
using MITEVEX.Engine.Billing;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.PC;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.NewDelhi;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Guest;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Balances;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.ViewModels.ViewModels.Banner;
using MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;
using MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;
using MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.Feedback;
using MITEVEX.ViewModels.ViewModels.Help;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.LogViewer;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.ViewModels.ViewModels.Portfolio;
using MITEVEX.ViewModels.ViewModels.Positions;
using MITEVEX.ViewModels.ViewModels.RiskMetrics;
using MITEVEX.ViewModels.ViewModels.Servers;
using MITEVEX.ViewModels.ViewModels.SocketSummary;
using MITEVEX.ViewModels.ViewModels.System;
using MITEVEX.ViewModels.ViewModels.TaskManager;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.SocketSummary;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync;
using MITEVEX.ViewModels.ViewModels.Trade;
using MITEVEX.ViewModels.ViewModels.User;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.ViewModels.Widgets;
using MITEVEX.ViewModels.Widgets.BalanceChart;
using MITEVEX.Views.Views.Docking;
using System.Diagnostics;
using Velopack.Logging;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.Threading;
using Velopack;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using AppBuilder = Avalonia.AppBuilder;
namespace BriveZa;

partial class Program
{
    /// <summary>
    /// Handed to Velopack before any service provider exists; it only gets the application's
    /// ILogger target when Attach is called after the provider is built.
    /// </summary>
    private static readonly DeferredVelopackLogger VelopackLogger = new();
    /// <summary>
    /// Created by the static initializer with initial ownership requested; if another process
    /// already holds the mutex of this name, this process does not own it, and the zero-timeout
    /// WaitOne in Main then fails.
    /// </summary>
    private static System.Threading.Mutex _mutex = new System.Threading.Mutex(true, "SW_Desktop");

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        MITEVEX.Engine.Settings.EngineStatics.NodeId = -1;

        // ReactiveUI is built before the mutex check, so both the full application and the
        // already-running window have it available.
        ReactiveUIBindingBuilder rxAppBuilder = RxBindingBuilder.CreateReactiveUIBindingBuilder();
        rxAppBuilder
            .WithCoreServices();
        rxAppBuilder.BuildApp();

        // Worked through: the first process created and owns the mutex, so WaitOne(TimeSpan.Zero)
        // returns true at once because a mutex is re-entrant for its owner. A second process finds
        // it held by another process, and the zero timeout makes WaitOne return false, so the else
        // branch runs. In debug builds the || short-circuits and WaitOne is never called, so any
        // number of copies may run.
        bool canRun = BuildConfigStatics.IsDebug || _mutex.WaitOne(TimeSpan.Zero, true);

        if (canRun)
        {
            // Velopack is run first in the running branch, before docking settings, service
            // registration or Avalonia start-up.
            VelopackApp.Build()
                .SetLogger(VelopackLogger)
                .Run();

            // These static dock settings are set before any dock layout or floating window is
            // created by the services built below.
            DockSettings.UseOwnerForFloatingWindows = false;
            DockSettings.GlobalDockingProportion = 0.33;

            // BEFORE building the ServiceProvider.
            WidgetViewModel.ConfigureGridAction = (widget, gridObj) =>
            {
                // Only DataGridViewModel instances are handled; for any other object the hook
                // leaves the widget unchanged, so it stays not configurable and gets no
                // ConfigureCommand.
                if (gridObj is DataGridViewModel grid)
                {
                    widget.IsConfigurable = true;
                    // The current filter state is copied first so the widget is correct before any
                    // change event arrives; the handler below only covers later changes.
                    widget.HasActiveFilters = grid.Filters.HasActiveFilters;
                    widget.ActiveFiltersSummary = grid.Filters.ActiveFiltersSummary;

                    grid.Filters.PropertyChanged += (_, e) =>
                    {
                        // Only these two property names are forwarded; other filter property
                        // changes are ignored by the widget.
                        if (e.PropertyName == nameof(grid.Filters.HasActiveFilters))
                            widget.HasActiveFilters = grid.Filters.HasActiveFilters;
                        else if (e.PropertyName == nameof(grid.Filters.ActiveFiltersSummary))
                            widget.ActiveFiltersSummary = grid.Filters.ActiveFiltersSummary;
                    };

                    // The dialog is shown through DesktopServices.WindowDialogService, which
                    // DesktopServices.Initialize sets up inside AfterSetup, so this command relies
                    // on start-up having reached that step before it is run.
                    widget.ConfigureCommand = ReactiveCommand.CreateFromTask(async () =>
                    {
                        // A new dialog view model is built on each run of the command, so one
                        // invocation carries no dialog state into the next. The dialog opens at
                        // 1200 by 800 and cannot be shrunk below 900 by 600.
                        var configureDialog = new ConfigurableDataGridDialogViewModel(widget, grid);
                        await configureDialog.ShowDialogAsync(
                            DesktopServices.WindowDialogService,
                            initialWindowSize: new DialogSize(1200, 800),
                            minimumWindowSize: new DialogSize(900, 600));
                    });
                }
            };

            // The using declaration disposes the provider, and with it the disposable singletons
            // it created, only when Main returns. That happens after
            // StartWithClassicDesktopLifetime has returned on application shutdown.
            using var serviceProvider = Initialize();
            VelopackLogger.Attach(serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger>());

            // StartWithClassicDesktopLifetime blocks the main thread until the desktop application
            // shuts down.
            BuildAvaloniaApp(serviceProvider)
                .StartWithClassicDesktopLifetime(args);
        }
        else
        {
            // The second process uses the base Avalonia Application rather than App, and builds no
            // service provider, so none of the registered services exist in it.
            AppBuilder.Configure<global::Avalonia.Application>()
                .UsePlatformDetect()
                .LogToTrace()
                .AfterSetup(_ =>
                {
                    RxApp.MainThreadScheduler = AvaloniaDispatcherScheduler.Instance;
                    // When Application.Current is null or its theme is not dark, isDark is false
                    // and the window falls back to the light theme.
                    bool isDark = global::Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
                    var alreadyRunningWindow = new MITEVEX.Views.AlreadyRunning.AlreadyRunningWindow();
                    alreadyRunningWindow.DataContext = new MITEVEX.ViewModels.ViewModels.AlreadyRunning.AlreadyRunningViewModel();
                    alreadyRunningWindow.RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
                    // The data context and theme are set before Show, so the window first renders
                    // with both in place.
                    alreadyRunningWindow.Show(); 
                })
                .StartWithClassicDesktopLifetime(Array.Empty<string>(), ShutdownMode.OnMainWindowClose);
        }
    }

    /// <summary>
    /// The App singleton from the provider on the desktop platform. AfterSetup runs the start-up
    /// steps that need the dispatcher, before App.OnFrameworkInitializationCompleted shows the
    /// authentication window.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp(IServiceProvider serviceProvider)
        => AppBuilder.Configure(() => serviceProvider.GetRequiredService<App>())
            .UsePlatformDetect()
            .LogToTrace()
            .AfterSetup(builder =>
            {
                // As for the already-running window: reactive work is posted to the UI thread.
                RxApp.MainThreadScheduler = AvaloniaDispatcherScheduler.Instance;
                // AfterSetup is async void, so this call returns to Avalonia at its first await
                // that does not complete synchronously. The steps after that point are not awaited
                // by the builder.
                AfterSetup(builder, serviceProvider);
            });

    /// <summary>
    /// Builds a fresh collection, fills it through ConfigureServices and builds the provider
    /// without scope validation; the caller owns the returned provider and must dispose it, as Main
    /// does with using.
    /// </summary>
    public static ServiceProvider Initialize()
    {
        var collection = new ServiceCollection();
        ConfigureServices(collection);
        return collection.BuildServiceProvider();
    }

    /// <summary>
    /// Registers every engine, view model, UI and dev tool service on the given collection.
    /// Registration order matters only where code runs at once: the two static initializers at the
    /// top, and the DebugBillingService check, which sees only what is already in the collection.
    /// Factories and forwarding registrations resolve lazily, so they may refer to types registered
    /// further down.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services)
    {
        // Avalonia-specific platform services must be registered first.
        AvaloniaPlatformServices.Initialize();

        // Must be called before any service resolution.
        MITEVEX.Engine.Startup.EngineStartup.AddEngineServices(services);

        // The concrete Logger is the single instance; both ILogger interfaces forward to it, so
        // resolving either returns the same object. The cast to Logger in AfterSetup depends on
        // this forwarding.
        services.AddSingleton<Logger>();
        services.AddSingleton<MITEVEX.Models.Interfaces.ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(provider => provider.GetRequiredService<Logger>());

        services.AddSingleton<IAPISpietkop, NewDelhiSpietkop>();
        services.AddSingleton<IDeviceIdBuilder, DeviceIdBuilder>();

        // Services for TradingView data
        services.AddSingleton<ITradingViewPersistenceService, TradingViewLocalPersistenceService>();
        // No scope is created in this file; scoped services resolved from the root provider are
        // cached there and then live as long as the root provider.
        services.AddScoped<InstrumentSelectionService>();
        services.AddScoped<TradingViewOrderTicketPreviewService>();
        services.AddSingleton<WatchlistService>();
        
        // Registered based on runtime build config.
        if (BuildConfigStatics.IsDebug)
            services.AddSingleton<IAppUpdater, DebugAppUpdaterTwo>();
        else
            services.AddSingleton<IAppUpdater, AppUpdater>();

        // Forward IAppVersionProvider to the resolved IAppUpdater so both share a single instance.
        services.AddSingleton<IAppVersionProvider>(provider => provider.GetRequiredService<IAppUpdater>());

        services.AddSingleton<App>();

        // Data sources 
        services.AddSingleton<ApiKeyWithExchangeSource>();
        // Data sources are singletons, so every consumer that resolves one shares the same
        // instance and its data.
        services.AddSingleton<WatchlistDTOSource>();
        services.AddSingleton<BosSocketModelSource>();
        services.AddSingleton<UIAutomationRepresentationSource>();
        services.AddSingleton<UIBotRepresentationSource>();
        services.AddSingleton<UIAlgoRepresentationSource>();
        services.AddSingleton<ApiKeyWithExchangeSource>();
        services.AddSingleton<RiskMetricsDTOSource>();
        services.AddSingleton<ExposuresDTOSource>();
        services.AddSingleton<OrdersDTOSource>();
        services.AddSingleton<PositionCloseCommandService>();
        services.AddSingleton<PositionsDTOSource>();
        services.AddSingleton<BalancesDTOSource>();

        // VIEW MODELS

        // Register data grid view models as transient (they will be resolved on demand)
        services.AddTransient<WatchlistGridViewModel>();
        // Transient registrations give a new instance on every resolution, so two grids or
        // documents of the same type never share view model state.
        services.AddTransient<RiskMetricsGridViewModel>();
        services.AddTransient<BosSocketsGridViewModel>();
        services.AddTransient<AlgoGridViewModel>();
        services.AddTransient<ExposuresGridViewModel>();
        services.AddTransient<OrdersGridViewModel>();
        services.AddTransient<PositionsGridViewModel>();
        services.AddTransient<BalancesGridViewModel>();

        services.AddTransient<SpreaderBotProtoDocumentViewModel>();
        services.AddTransient<BotFatherProtoDocumentViewModel>();
        services.AddTransient<LogsDocumentViewModel>();
        services.AddTransient<BosSocketsDocumentViewModel>();
        services.AddTransient<AlgoManagerDocumentViewModel>();
        services.AddTransient<AutomationsDocumentViewModel>();
        services.AddTransient<WatchlistDocumentViewModel>();
        services.AddTransient<AlgoDetailsDocumentViewModel>();
        services.AddTransient<ExposuresDocumentViewModel>();
        services.AddTransient<CompletedOrdersDocumentViewModel>();
        services.AddTransient<OrdersDocumentViewModel>();
        services.AddTransient<PositionsDocumentViewModel>();
        services.AddTransient<BalancesDocumentViewModel>();

        services.AddTransient<ShellViewModel>();
        // BannerViewModel is a singleton because RegisterBannerItems adds its items to the one
        // instance, and any consumer resolving it must see those items.
        services.AddSingleton<BannerViewModel>();
        services.AddTransient<FeedbackPanelViewModel>();
        // The panel view model is transient while FeedbackViewModel is a singleton, so each new
        // panel resolved sees the same feedback state.
        services.AddSingleton<FeedbackViewModel>();

        // DMA Widgets system
        services.AddTransient<QuantityOrderbookWidgetViewModel>();
        services.AddTransient<QuantityOrderbookViewModel>();

        services.AddTransient<WatchlistWidgetViewModel>();
        services.AddTransient<WatchlistGridViewModel>();

        services.AddTransient<RecentTradesWidgetViewModel>();
        services.AddTransient<RecentTradesViewModel>();

        services.AddTransient<OrderbookWidgetViewModel>();
        services.AddTransient<OrderbookViewModel>();

        services.AddTransient<TradingViewChartContentViewModel>();
        services.AddTransient<TradingViewChartWidgetViewModel>();
        services.AddTransient<TradingViewChartViewModel>();

        services.AddTransient<TradeTicketWidgetViewModel>();
        services.AddTransient<TradeTicketViewModel>();

        services.AddTransient<LogsViewModel>();

        // The dev tools sidebar and help view model are singletons, so their state persists for
        // the lifetime of the provider.
        services.AddSingleton<DevToolsSideBarViewModel>();
        services.AddSingleton<HelpViewModel>();

        // Task Manager Widgets
        // Exchange Stability
        services.AddTransient<ExchangeStabilityNannyWidgetViewModel>();
        services.AddTransient<ExchangeStabilityNannyViewModel>();

        // Rest Requests
        services.AddTransient<RestRequestDurationChartWidgetViewModel>();
        services.AddTransient<RestRequestDurationChartViewModel>();
        services.AddTransient<BosSocketsWidgetViewModel>();

        // Time Sync
        services.AddTransient<TimeSyncNannyWidgetViewModel>();
        services.AddTransient<TimeSyncNannyViewModel>();

        // System
        services.AddTransient<SystemNannyWidgetViewModel>();
        services.AddTransient<SystemNannyViewModel>();
        services.AddTransient<RestRequestsWidgetViewModel>();
        services.AddTransient<RestRequestsViewModel>();
        services.AddTransient<InternetHealthEndPointPingWidgetViewModel>();
        services.AddTransient<InternetHealthEndPointPingViewModel>();
        services.AddTransient<InternetHealthUptimeWidgetViewModel>();
        services.AddTransient<InternetHealthUptimeViewModel>();

        // Rate Limits
        services.AddTransient<RateLimitChartWidgetViewModel>();
        services.AddTransient<RateLimitChartViewModel>();
        services.AddTransient<RateLimitNannyHistoryWidgetViewModel>();
        services.AddTransient<RateLimitNannyHistoryViewModel>();
        services.AddTransient<RateLimitNannyWidgetViewModel>();
        services.AddTransient<RateLimitNannyViewModel>();

        // Buffers
        services.AddTransient<BufferNannyWidgetViewModel>();
        services.AddTransient<BufferNannyViewModel>();

        services.AddTransient<SimpleSystemOverviewViewModel>();
        services.AddTransient<TaskManagerDashboardViewModel>();
        services.AddTransient<ServersViewModel>();
        services.AddTransient<SystemViewModel>();

        services.AddTransient<UserFlyoutViewModel>();

        services.AddTransient<TradeViewModel>();
        services.AddTransient<PortfolioViewModel>();

        services.AddTransient<RiskMetricsWidgetViewModel>();

        // Portfolio Widgets
        // General Info
        services.AddTransient<GeneralInfoWidgetViewModel>();
        services.AddTransient<GeneralInfoViewModel>();

        // Balance Charts
        services.AddTransient<ExchangeBalanceDistributionChartWidgetViewModel>();
        services.AddTransient<ExchangeBalanceDistributionChartViewModel>();
        services.AddTransient<CoinBalanceDistributionChartWidgetViewModel>();
        services.AddTransient<CoinBalanceDistributionChartViewModel>();

        services.AddTransient<NotionalRiskMetricWidgetViewModel>();
        services.AddTransient<MITEVEX.ViewModels.Widgets.NotionalRiskMetricViewModel>();

        services.AddTransient<TotalBalancesWidgetViewModel>();
        services.AddTransient<TotalBalancesViewModel>();

        // Automations
        services.AddTransient<AutomationsViewModel>();
        services.AddTransient<AlgoDetailsTableWidgetViewModel>();


        // Protos
        services.AddTransient<BotProtoGridViewModel>();
        services.AddTransient<SpreadCandleChartViewModel>();
        services.AddTransient<SpreaderLineChartViewModel>();
        services.AddTransient<SpreaderBotProtoViewModel>();
        services.AddTransient<BotFatherProtoViewModel>();


        // Dashboards - 
        services.AddTransient<AlgoManagerViewModel>();

        // Resolved from the root provider, this scoped link manager behaves as one shared
        // instance, as noted for the scoped TradingView services.
        services.AddScoped<InstrumentLinkManager>();
        services.AddTransient<InstrumentLinkDashboardInfoViewModel>();
        services.AddTransient<DmaDashboardInfoViewModel>();

        // Dashboard system with tab management (singletons for shared state)
        services.AddSingleton<DashboardManager>();
        services.AddSingleton<DashboardTemplateManager>();
        services.AddSingleton<ITabManager, TabManager>();

        // MAIN VIEW MODEL
        services.AddSingleton<MainViewModel>();

        // Exposures
        services.AddTransient<ExposuresDocumentViewModel>();
        services.AddTransient<ExposuresWidgetViewModel>();
        services.AddTransient<ExposuresByClassificationWidgetViewModel>();
        services.AddTransient<ExposuresByExchangeWidgetViewModel>();

        // Instrument Dashboards Widgets
        services.AddTransient<LinkTradeTicketWidgetViewModel>();
        services.AddTransient<LinkRecentTradesWidgetViewModel>();
        services.AddTransient<LinkTradingViewChartWidgetViewModel>();
        services.AddTransient<LinkQuantityOrderbookWidgetViewModel>();
        services.AddTransient<LinkOrderbookWidgetViewModel>();
        services.AddTransient<InstrumentLinkDashboardViewModel>();


        services.AddTransient<DMAViewModel>();

        // Orders dashboard
        services.AddTransient<CompletedOrdersWidgetViewModel>();
        services.AddTransient<OrdersWidgetViewModel>();
        services.AddTransient<PositionsWidgetViewModel>();
        services.AddTransient<BalancesWidgetViewModel>();

        // KeyFileManager
        services.AddTransient<LoadedExchangesViewModel>();

        // AUTHENTICATION
        services.AddTransient<AuthenticationFromGuestViewModel>();
        services.AddTransient<AuthenticationViewModel>();

        // One dock layout manager serves the whole application lifetime.
        services.AddSingleton<DockLayoutManager>();
        services.AddSingleton<DataGridConfigurationManager>();
        services.AddSingleton<DataGridConfigurationManager>();

        // Required UI Services
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IEmailService, EmailService>();
        services.AddSingleton<IUISettingsService, UISettingsService>();
        services.AddSingleton<IReAuthenticationService, ReAuthenticationService>();
        services.AddSingleton<ITradingDefaultsSettingsService, TradingDefaultsSettingsService>();
        services.AddSingleton<ITelegramSettingsService, TelegramSettingsService>();
        services.AddSingleton<IEngineSettingsService, EngineSettingsService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IFilePathService, FilePathService>();

        // Toasts
        services.AddSingleton<TheToaster>();
        // The factory runs only on first resolution, so ToastOptions may be registered after it;
        // by then the provider knows both registrations.
        services.AddSingleton<IToastService>(provider =>
        {
            Microsoft.Extensions.Logging.ILogger logger = provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger>();
            ToastOptions options = provider.GetRequiredService<ToastOptions>();
            return ToastServiceFactory.Create(logger, options);
        });
        services.AddSingleton<ToastOptions>();

        // DIALOGS
        services.AddSingleton<IWindowDialogService, GlobalWindowDialogService>();

        // Billing 🤑
        services.AddSingleton<IBillingCredentials>(provider => provider.GetRequiredService<CredentialsManager>());
        // Each billing interface forwards to its concrete singleton, so the interface and the
        // concrete type share one instance. GetRequiredService throws if the concrete type has no
        // registration in the provider.
        services.AddSingleton<IBillingCashier>(provider => provider.GetRequiredService<Cashier>());
        services.AddSingleton<IBillingWebservice>(provider => provider.GetRequiredService<SW_WebService>());

        // Register DevTools
        services.AddDevTool<DevToolInstrumentServiceViewModel>();
        services.AddDevTool<DevToolsSWExchangesViewModel>();
        services.AddDevTool<DevToolsBobsViewModel>();
        services.AddDevTool<DevToolsBotsViewModel>();
        services.AddDevTool<DevToolsCandlesViewModel>();
        services.AddDevTool<DevToolsMemoryManagementViewModel>()
;
        services.AddDevTool<DevToolsApiViewModel>();
        services.AddDevTool<DevToolsAppUpdateViewModel>();
        services.AddDevTool(_ => new DevToolsDirectoriesViewModel
        {
            LogFolderPath = FilePathService.GetLogFolderPath(),
            EngineSettingsFilePath = FilePathService.GetEngineSettingsFilePath(),
            UISettingsFilePath = FilePathService.GetUISettingsFilePath(),
            AutomationsFilePath = FilePathService.GetAutomationsFilePath(),
            AlgoFolderPath = FilePathService.GetExecutionAlgoCacheFolder(),
            DumpFilePath = FilePathService.GetDumpFilePath()
        });
        services.AddDevTool<DevToolsExceptionTestingViewModel>();
        services.AddDevTool<DevToolsLoggingViewModel>();
        services.AddDevTool<DevToolsToastTesterViewModel>();
        services.AddDevTool<DevToolsBannerTesterViewModel>();
        services.AddDevTool<DevToolsRateLimitExerciserViewModel>();
        services.AddDevTool<DevToolsSimulateRateLimitsViewModel>();
        
        // Billing dev tool: only register when DebugBillingService is present
        if (services.Any(service => service.ServiceType == typeof(DebugBillingService)))
        {
            // services.Any inspects the collection as it stands at this point, so only a
            // DebugBillingService added earlier, including by AddEngineServices, enables this
            // tool; a registration added after this line would not.
            services.AddDevTool<DevToolsBillingServiceDevToolsViewModel>();
        }
        services.AddDevTool<DevToolsTokenExpirySimulationViewModel>();

        // sim exchange
        services.AddDevTool<DevToolsSimExchangeViewModel>();

        // Testing
        services.AddDevTool<DevToolsSimulateWakeUpViewModel>();

        // & functional
        services.AddDevTool<DevToolsFunctionalTestingMainViewModel>();
        services.AddDevTool<DevToolsRevokeBuilderCodeViewModel>();

        // The functional testing view models are transient, so each test run resolved gets fresh
        // state.
        services.AddTransient<FunctionalBobTestingViewModel>();
        services.AddTransient<FunctionalSWExchangeCheapTestingViewModel>();
        services.AddTransient<FunctionalSWExchangeWithCostsTestingViewModel>();
        services.AddTransient<FunctionalAlgosTestingViewModel>();

        // Dock services
        services.AddTransient<IDockFactoryService, DockFactoryService>();
        // Dock factories are transient, so each caller gets its own factory instance.
        services.AddTransient<IDashboardHostWindowFactory, DashboardHostWindowFactory>();

        // Register dock with serializer
        services.AddDock<DockFactory, DockSerializer>();
    }

    /// <summary>
    /// Runs the start-up steps that must follow Avalonia set-up, in order. It first links services
    /// that need each other after construction, then runs engine environment set-up and initializes
    /// the global service locators. After that it registers the banner items and starts CPU
    /// monitoring of the calling thread. Every step sits in one try block, so the first exception
    /// skips all later steps.
    /// </summary>
    private static async void AfterSetup(AppBuilder obj, IServiceProvider services)
    {
        try 
        {
            // The logger is resolved first so the start message is written before any other
            // service is constructed here.
            MITEVEX.Models.Interfaces.ILogger logger = services.GetRequiredService<MITEVEX.Models.Interfaces.ILogger>();
            await logger.Info("Life cycle: App Starting... ^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
            // These services are linked after construction rather than through constructors.
            // SubWay receives its collaborators first, then SWFunnel receives its classification
            // helper, then Logger receives its own collaborators through the cast below.
            SWFunnel sWFunnel = services.GetRequiredService<SWFunnel>();
            SubWay subway = services.GetRequiredService<SubWay>();

            ExchangeServicePackage exchangeServicePackage = services.GetRequiredService<ExchangeServicePackage>();
            KeyFileManager keyFileManager = services.GetRequiredService<KeyFileManager>();
            ClassificationHelper classificationHelper = services.GetRequiredService<ClassificationHelper>();
            subway.PopulateServices(exchangeServicePackage, keyFileManager, sWFunnel, classificationHelper);

            // IClassificationHelper is resolved separately from the concrete ClassificationHelper
            // above; whether they are the same instance is decided by their registrations.
            IClassificationHelper helper = services.GetRequiredService<IClassificationHelper>();
            sWFunnel.PopulateServices(helper);

            // The cast to Logger succeeds because the ILogger interface is registered as a forward
            // to the concrete Logger; a different implementation would throw InvalidCastException,
            // which lands in the catch below.
            MITEVEX.Utilities.Buffers.BufferManager bufferManager = services.GetRequiredService<MITEVEX.Utilities.Buffers.BufferManager>();
            MITEVEX.Utilities.OnlineMonitor onlineMonitor = services.GetRequiredService<MITEVEX.Utilities.OnlineMonitor>();
            ((Logger)logger).InjectCircularDependencies(bufferManager, onlineMonitor, sWFunnel);

            // Resolved and discarded, so only its construction matters here. The steps that follow
            // depend on order. DesktopServices.Initialize must run before any grid
            // ConfigureCommand opens its dialog. The CommunityToolkit Ioc.Default accepts
            // ConfigureServices only once and throws on a second call, and it must be configured
            // before the chart theme service reads IUISettingsService from it.
            services.GetRequiredService<SWDateTime>();
            // The Telegram bot polls from its construction while the engine settings enable it.
            services.GetRequiredService<ISWTelegramBot>();

            // One-time engine-layer environment setup.
            MITEVEX.Engine.Startup.EngineStartup.SetupEngineEnvironment();

            // Init Services
            DesktopServices.Initialize(services);

            // Initialize the user currency markup extension with application services
            MITEVEX.Views.MarkupExtensions.UserCurrencyUpdater.InitializeUserCurrencyExtension(services.GetRequiredService<IEngineSettingsService>());

            // Initialize Services - Overwrites previously defined community toolkit services with new services
            CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.ConfigureServices(services);
            
            // Register Banner Items
            RegisterBannerItems(services);

            // Set library theme variant from app settings
            MITEVEX.ViewModels.Services.Charts.LiveChartsSwThemeService.Init(Ioc.Default.GetRequiredService<IUISettingsService>());

            // Init Toaster & Services
            services.GetRequiredService<TheToaster>();

            // Capture the current thread's CPU handle for monitoring.
            ThreadCpuHandle? uiThreadHandle = ThreadCpuHandle.CaptureCurrentThread();
            // CaptureCurrentThread may return null, and then no thread monitoring is set up.
            if (uiThreadHandle is not null)
            {
                // The handle is captured on the thread running this code at that point, and is
                // registered with the health monitor under this label.
                services.GetRequiredService<PCHealthMonitor>().SetMonitoredThread("CPU (f): UI thread % of one core", uiThreadHandle);
            }

            // Written only when every step above has finished without an exception.
            await logger.Info("Life cycle: App Started.");
        }
        catch (Exception exception)
        {
            // Debug.Fail is compiled only into debug builds, where it reports the exception. In
            // release builds the exception is caught with no report, and start-up continues
            // without the steps after the failing one.
            Debug.Fail(exception.ToString());
        }
    }

    /// <summary>
    /// Builds each banner item from services resolved from the provider and adds it to the
    /// singleton BannerViewModel. Every dependency uses GetRequiredService, so a missing
    /// registration throws and the caller's catch skips the remaining items.
    /// </summary>
    private static void RegisterBannerItems(IServiceProvider services)
    {
        BannerViewModel banner = services.GetRequiredService<BannerViewModel>();
        // The updater passed here is the debug or release implementation chosen at registration by
        // BuildConfigStatics.IsDebug.
        banner.RegisterItem(new UpdateAvailableBannerViewModel(
            services.GetRequiredService<IAppUpdater>(),
            services.GetRequiredService<IExecutionAlgoManager>()));
        banner.RegisterItem(new RateLimitBannerViewModel(services.GetRequiredService<IRateLimitMonitor>()));
        banner.RegisterItem(new InternetConectivityBannerViewModel(services.GetRequiredService<OnlineMonitor>()));
        // The storage banner takes the nanny typed on SystemPerformanceSnapshot and NannyStatus,
        // resolved through that exact generic interface.
        banner.RegisterItem(new StorageCapacityBannerViewModel(services.GetRequiredService<INanny<SystemPerformanceSnapshot, NannyStatus>>()));
        // IExecutionAlgoManager is resolved a second time here; whether this is the instance given
        // to the update banner depends on its registered lifetime.
        banner.RegisterItem(new AlgoOrderFailureBannerViewModel(services.GetRequiredService<IExecutionAlgoManager>()));
        // The three billing interfaces resolve through the forwarding registrations to the
        // concrete CredentialsManager, Cashier and SW_WebService singletons.
        banner.RegisterItem(new PaymentReminderBannerViewModel(
            services.GetRequiredService<IBillingCashier>(),
            services.GetRequiredService<IBillingWebservice>(),
            services.GetRequiredService<IBillingCredentials>()));
        // The sleep banner is added last and depends only on ISleepHelper.
        banner.RegisterItem(new SleepBannerViewModel(services.GetRequiredService<ISleepHelper>()));
    }
}
