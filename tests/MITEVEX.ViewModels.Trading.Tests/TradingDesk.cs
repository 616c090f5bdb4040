using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Startup;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.Tests;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.RiskMetrics;
using MITEVEX.ViewModels.ViewModels.Watchlist;
using MITEVEX.WebService.Models;

// DesktopServices is static, as in the program, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The trading program's services joined as its start-up joins them (engine services, the data
/// sources and view models the trading jobs open, then DesktopServices), on the simulated
/// exchange's test site with its market halted, so only the market maker's resting quotes and the
/// tests' own accounts trade. Dialogs are answered by the test, posted UI work runs at once.
/// </summary>
public sealed class TradingDesk : IDisposable
{
    public const ExchangeSite Site = ExchangeSite.Test;
    private readonly ServiceProvider _services;
    private readonly string _keyFilePath = Path.Combine(Path.GetTempPath(), $"TradingKeys-{Guid.NewGuid():N}.json");

    public TradingDesk()
    {
        PlatformServices.Initialize(new InlineDispatcher(), Stub<IApplicationLifetimeService>.Create());

        var services = new ServiceCollection();
        EngineStartup.AddEngineServices(services);
        services.AddSingleton<Logger>();
        services.AddSingleton<ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<IEngineSettingsService, EngineSettingsService>();
        services.AddSingleton<IUISettingsService, UISettingsService>();
        services.AddSingleton<ITradingDefaultsSettingsService, TradingDefaultsSettingsService>();
        services.AddSingleton<ITelegramSettingsService, TelegramSettingsService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IEmailService, EmailService>();
        services.AddSingleton<IFilePathService, FilePathService>();
        services.AddSingleton<IReAuthenticationService>(Stub<IReAuthenticationService>.Create());
        services.AddSingleton<IAppVersionProvider>(Stub<IAppVersionProvider>.Create(("GetCurrentVersionString", () => "1.0.0")));
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IWindowDialogService>(Dialogs);
        services.AddSingleton<IOverlayDialogService>(Dialogs);
        services.AddSingleton<Dock.Model.Core.IFactory>(new Dock.Model.Avalonia.Factory());
        services.AddSingleton<IClock, SWClock>();
        services.AddSingleton<IBillingCashier>(provider => provider.GetRequiredService<MITEVEX.Engine.Billing.Cashier>());
        services.AddSingleton<IBillingWebservice>(provider => provider.GetRequiredService<SW_WebService>());

        // As the program registers them (BriveZa's Program.ConfigureServices).
        services.AddScoped<InstrumentSelectionService>();
        services.AddSingleton<WatchlistService>();
        services.AddSingleton<WatchlistDTOSource>();
        services.AddSingleton<OrdersDTOSource>();
        services.AddSingleton<ExposuresDTOSource>();
        services.AddSingleton<ApiKeyWithExchangeSource>();
        services.AddTransient<ExposuresGridViewModel>();
        services.AddSingleton<RiskMetricsDTOSource>();
        services.AddSingleton<BalancesDTOSource>();
        services.AddTransient<MITEVEX.ViewModels.ViewModels.Balances.BalancesGridViewModel>();
        services.AddTransient<RiskMetricsGridViewModel>();
        services.AddSingleton<VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager>();
        services.AddTransient<WatchlistGridViewModel>();
        services.AddTransient<WatchlistWidgetViewModel>();
        services.AddTransient<OrderbookViewModel>();
        services.AddTransient<MITEVEX.ViewModels.ViewModels.DMA.RecentTrades.RecentTradesViewModel>();
        services.AddScoped<MITEVEX.ViewModels.ViewModels.DMA.Chart.TradingViewOrderTicketPreviewService>();
        services.AddSingleton<UIAutomationRepresentationSource>();
        services.AddTransient<MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.TradeTicketViewModel>();
        services.AddSingleton<PositionsDTOSource>();
        services.AddTransient<MITEVEX.ViewModels.ViewModels.Positions.PositionsGridViewModel>();
        services.AddTransient<MITEVEX.ViewModels.Widgets.TotalBalancesViewModel>();
        services.AddTransient<MITEVEX.ViewModels.Widgets.NotionalRiskMetricViewModel>();
        _services = services.BuildServiceProvider();

        // As the program's start-up does once the services exist.
        SubWay = _services.GetRequiredService<SubWay>();
        var funnel = _services.GetRequiredService<SWFunnel>();
        Keys = _services.GetRequiredService<KeyFileManager>();
        SubWay.PopulateServices(_services.GetRequiredService<ExchangeServicePackage>(), Keys, funnel, _services.GetRequiredService<ClassificationHelper>());
        funnel.PopulateServices(_services.GetRequiredService<IClassificationHelper>());
        _services.GetRequiredService<Logger>().InjectCircularDependencies(_services.GetRequiredService<BufferManager>(), _services.GetRequiredService<OnlineMonitor>(), funnel);
        EngineStartup.SetupEngineEnvironment();
        DesktopServices.Initialize(_services);
        CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.ConfigureServices(_services);
        Keys.New(_keyFilePath).GetAwaiter().GetResult();
    }

    public SubWay SubWay { get; }
    public KeyFileManager Keys { get; }
    public Dialogs Dialogs { get; } = new();

    /// <summary>
    /// A service or view model as the program registers it.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// A window's own scope, as the DMA window makes one for its instrument selection.
    /// </summary>
    public IServiceScope CreateScope() => _services.CreateScope();

    /// <summary>
    /// The simulated exchange's bob with its market halted, and its BTC/USDT spot pair.
    /// </summary>
    public async Task<(SimExchangeBob Bob, SWInstrumentDTO Spot)> GetSpot()
    {
        var bob = (SimExchangeBob)await SubWay.GetBob(ExchangeName.SimExchange, Site);
        foreach (var instrument in bob.GetCurrentSimExchangeConfig().SimExchangeInstruments)
            await bob.SetSimulationTradingHaltedOnSimExchange(instrument.SimulationConfiguration.Symbol, true);
        return (bob, bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT"));
    }

    /// <summary>
    /// A new account on the simulated exchange: its key added to the key file and loaded through
    /// SubWay, as the app loads a key.
    /// </summary>
    public async Task<SimExchangeSWExchange> LoadAccount()
    {
        await GetSpot();
        var key = await Keys.AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.SimExchange, Site = Site, AccountName = $"Test {Guid.NewGuid():N}"[..9], Id = "simulated", Secret = "simulated" });
        await SubWay.LoadKey(key);
        Assert.True(SubWay.TryGetSWExchangeInternal(key.UniqueId, out var swExchange), "The account did not load.");
        return (SimExchangeSWExchange)swExchange;
    }

    /// <summary>
    /// The DMA window's trade ticket, made in the window's own scope with its overlay dialogs, once
    /// it follows the instrument and account selected in that window.
    /// </summary>
    public async Task<(IServiceScope Window, TradeTicketViewModel Ticket)> OpenTicket(SWInstrumentDTO instrument, ISWExchange account)
    {
        var window = CreateScope();
        var selection = window.ServiceProvider.GetRequiredService<InstrumentSelectionService>();
        var ticket = window.ServiceProvider.GetRequiredService<TradeTicketViewModel>();
        ((IServiceTarget)ticket).RegisterService(typeof(IOverlayDialogService), Dialogs, OverlayScope.Window);
        await selection.Select(new InstrumentViewModel(instrument, Get<IFavouriteInstrumentsService>()));
        await selection.Select(account.SWExchangeInfo.KeyDTO);
        await Eventually(() => ticket.Tickets.TicketData?.SelectedAccount == account
            && ticket.Tickets.TicketData.SelectedInstrument?.Instrument?.SymbolSW == instrument.SymbolSW, "The ticket did not follow the selection.");
        return (window, ticket);
    }

    /// <summary>
    /// Initialises and opens a widget or document as the program's dock factory does when it
    /// shows one (through the dockable's internal event handlers).
    /// </summary>
    public static void Open(Core.ViewModels.ViewModels.Docking.DockableViewModel dockable)
    {
        var handlers = typeof(Core.ViewModels.ViewModels.Docking.DockableViewModel).Assembly
            .GetType("MITEVEX.Core.ViewModels.ViewModels.Docking.IDockableEventHandlers", throwOnError: true)!;
        handlers.GetMethod("OnInitialized")!.Invoke(dockable, null);
        handlers.GetMethod("OnOpened")!.Invoke(dockable, null);
    }

    /// <summary>
    /// Waits up to fifteen seconds, or the seconds given, for a condition that a stream makes true.
    /// </summary>
    public static async Task Eventually(Func<bool> condition, string what, int seconds = 15)
    {
        for (int i = 0; i < seconds * 50; i++)
        {
            // Posted UI work runs inline, so a read torn by a change on an engine thread counts as not yet.
            try
            {
                if (condition())
                    return;
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException or InvalidOperationException)
            {
            }
            await Task.Delay(20);
        }
        Assert.True(condition(), what);
    }

    /// <summary>
    /// Waits up to ten seconds for a condition to hold with the view model quiet (no property
    /// change for a fifth of a second), as a user waits for a dialog to finish loading.
    /// </summary>
    public static async Task Settled(System.ComponentModel.INotifyPropertyChanged viewModel, Func<bool> condition, Func<string> what)
    {
        int changes = 0;
        viewModel.PropertyChanged += (_, _) => Interlocked.Increment(ref changes);
        for (int i = 0; i < 50; i++)
        {
            int before = Volatile.Read(ref changes);
            await Task.Delay(200);
            if (condition() && Volatile.Read(ref changes) == before)
                return;
        }
        Assert.Fail(what());
    }

    public void Dispose()
    {
        SubWay.UnloadAllBobs();
        _services.Dispose();
        File.Delete(_keyFilePath);
    }

    /// <summary>
    /// Runs posted work at once, as a UI thread with nothing else to do would.
    /// </summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public bool CheckAccess() => true;
        public void Post(Action action) => action();
        public void Post(Action action, UiDispatcherPriority priority) => action();
        public Task<T> InvokeAsync<T>(Func<T> callback) => Task.FromResult(callback());
        public void RunJobs() { }
        public IUiTimer CreateTimer() => Stub<IUiTimer>.Create();
    }
}

[CollectionDefinition(Name)]
public class TradingDeskCollection : ICollectionFixture<TradingDesk>
{
    public const string Name = "TradingDesk";
}
