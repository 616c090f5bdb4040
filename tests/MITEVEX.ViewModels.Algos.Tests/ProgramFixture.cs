using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.Views.Services.Dialogs;
using MITEVEX.Core.Views.Services.Platform;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.Views.Services.Toasts;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Startup;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.WebService.Models;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(MITEVEX.ViewModels.Algos.Tests.TestApp))]
// One program runs through all the tests, as one application: its windows (toasts, dock) and the
// engine's events that post to the UI thread outlive a single test.
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// A headless application, so the view models post to a real UI dispatcher.
/// </summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The trading program's services joined as its start-up joins them (engine services, the UI
/// services and the view models these jobs open, then DesktopServices), on the simulated
/// exchange's test site with its market halted.
/// </summary>
public sealed partial class ProgramFixture : IDisposable
{
    public const ExchangeSite Site = ExchangeSite.Test;
    private ServiceProvider _services = null!;
    private readonly string _keyFilePath = Path.Combine(Path.GetTempPath(), $"ViewModelKeys-{Guid.NewGuid():N}.json");

    public ProgramFixture()
    {
        // The program starts on its UI thread: the test application's, shared by all the tests.
        Avalonia.Headless.HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ProgramFixture).Assembly)
            .Dispatch(Start, CancellationToken.None).GetAwaiter().GetResult();
    }

    private void Start()
    {
        // As Program.Main does: ReactiveUI's core services (its binding errors are logged there).
        var rxAppBuilder = ReactiveUI.Binding.Builder.RxBindingBuilder.CreateReactiveUIBindingBuilder();
        rxAppBuilder.WithCoreServices();
        rxAppBuilder.BuildApp();
        AvaloniaPlatformServices.Initialize();
        // As the program's start-up does: reactive work is posted to the UI thread.
        ReactiveUI.RxApp.MainThreadScheduler = VirtualGrid.Avalonia.Threading.AvaloniaDispatcherScheduler.Instance;

        // Each run starts from the program's default settings, layout and dashboards.
        foreach (var path in new[] { FilePathService.GetEngineSettingsFilePath(), FilePathService.GetUISettingsFilePath(),
                     FilePathService.GetTelegramSettingsFilePath(), FilePathService.GetTradingDefaultsSettingsFilePath() })
        {
            File.Delete(path);
        }
        Directory.Delete(FilePathService.GetLayoutFolder(), recursive: true);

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
        services.AddSingleton<IReAuthenticationService, NoReAuthentication>();
        services.AddSingleton<IAppUpdater, AppVersion>();
        services.AddSingleton<IAppVersionProvider>(provider => provider.GetRequiredService<IAppUpdater>());
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IWindowDialogService>(Dialogs);
        services.AddSingleton<IOverlayDialogService>(Dialogs);
        services.AddSingleton<IDeviceIdBuilder, DeviceIdBuilder>();
        // The program's toasts, their window kept at hand and their time shortened.
        services.AddSingleton(new ToastOptions { PositionStorePath = string.Empty, DefaultDuration = TimeSpan.FromSeconds(1) });
        services.AddSingleton<IToastService>(provider => new ToastService(provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger>(),
            provider.GetRequiredService<ToastOptions>(), () => ToastPresenter = new ToastPresenter(provider.GetRequiredService<ToastOptions>())));
        services.AddSingleton<TheToaster>();
        services.AddSingleton<IBillingCashier>(provider => provider.GetRequiredService<MITEVEX.Engine.Billing.Cashier>());
        services.AddSingleton<IBillingWebservice>(provider => provider.GetRequiredService<SW_WebService>());
        // The program's docking: its layout factory and serializer, as its AddDock joins them.
        services.AddSingleton<Dock.Model.Core.IDockState, Dock.Model.DockState>();
        services.AddSingleton<MITEVEX.ViewModels.ViewModels.Docking.DockFactory>();
        services.AddSingleton<Dock.Model.Core.IFactory>(provider => provider.GetRequiredService<MITEVEX.ViewModels.ViewModels.Docking.DockFactory>());
        services.AddSingleton<Dock.Serializer.DockSerializer>();
        services.AddSingleton<Dock.Model.Core.IDockSerializer>(provider => provider.GetRequiredService<Dock.Serializer.DockSerializer>());
        services.AddTransient<MITEVEX.ViewModels.ViewModels.Docking.IDockFactoryService, MITEVEX.Views.Views.Docking.DockFactoryService>();
        services.AddSingleton<MITEVEX.Core.ViewModels.ViewModels.Dashboards.DockLayoutManager>();
        // The engine's clock, which the order books and the spreader take.
        services.AddSingleton<IClock, SWClock>();
        services.AddScoped<InstrumentSelectionService>();
        services.AddSingleton<ApiKeyWithExchangeSource>();
        services.AddSingleton<OrdersDTOSource>();
        services.AddSingleton<VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager>();
        services.AddSingleton<MITEVEX.Core.ViewModels.ViewModels.Documents.ITabManager, MITEVEX.Core.ViewModels.ViewModels.Documents.TabManager>();
        AddAlgoAndAutomationLists(services);
        AddShell(services);

        services.AddTransient<OrderbookViewModel>();
        services.AddTransient<SpreadCandleChartViewModel>();
        services.AddTransient<SpreaderLineChartViewModel>();
        services.AddTransient<SpreaderBotProtoViewModel>();
        services.AddTransient<SpreaderBotProtoDocumentViewModel>();
        _services = services.BuildServiceProvider();
        // The web service is pointed at the sign-in stand-in, on a free loopback port, before it is made.
        _signInService.StartAsync().GetAwaiter().GetResult();
        var settings = _services.GetRequiredService<IEngineSettingsService>();
        settings.UpdateTo(settings.GetEngineSettingsClone() with { WebServiceBaseAddress = _signInService.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() });
        _logger = _services.GetRequiredService<Logger>();

        // As the program's start-up does once the services exist.
        SubWay = _services.GetRequiredService<MITEVEX.Engine.Exchanges.SubWay>();
        var funnel = _services.GetRequiredService<MITEVEX.Engine.Exchanges.SWFunnel>();
        Keys = _services.GetRequiredService<MITEVEX.Engine.Credentials.KeyFileManager>();
        SubWay.PopulateServices(_services.GetRequiredService<ExchangeServicePackage>(), Keys, funnel, _services.GetRequiredService<MITEVEX.Engine.Exchanges.ClassificationHelper>());
        funnel.PopulateServices(_services.GetRequiredService<IClassificationHelper>());
        _services.GetRequiredService<Logger>().InjectCircularDependencies(_services.GetRequiredService<BufferManager>(), _services.GetRequiredService<OnlineMonitor>(), funnel);
        EngineStartup.SetupEngineEnvironment();
        DesktopServices.Initialize(_services);
        CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.ConfigureServices(_services);
        _services.GetRequiredService<TheToaster>();
        Keys.New(_keyFilePath).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The algo and automation sources and grids, as the program registers them.
    /// </summary>
    partial void AddAlgoAndAutomationLists(ServiceCollection services);

    /// <summary>
    /// The main window's shell and what it opens, as the program registers them.
    /// </summary>
    partial void AddShell(ServiceCollection services);

    public MITEVEX.Engine.Exchanges.SubWay SubWay { get; private set; } = null!;
    public Dialogs Dialogs { get; } = new();
    public ToastPresenter? ToastPresenter { get; private set; }
    public MITEVEX.Engine.Credentials.KeyFileManager Keys { get; private set; } = null!;

    /// <summary>
    /// A service as the program registers it.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// A new account on the simulated exchange: its key added to the key file and loaded through
    /// SubWay, as the app loads a key.
    /// </summary>
    public async Task<SimExchangeSWExchange> LoadAccount(ExchangeSite site = Site)
    {
        var bob = (SimExchangeBob)await SubWay.GetBob(ExchangeName.SimExchange, site);
        foreach (var instrument in bob.GetCurrentSimExchangeConfig().SimExchangeInstruments)
            await bob.SetSimulationTradingHaltedOnSimExchange(instrument.SimulationConfiguration.Symbol, true);
        var key = await Keys.AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.SimExchange, Site = site, AccountName = $"Test {Guid.NewGuid():N}"[..9], Id = "simulated", Secret = "simulated" });
        await SubWay.LoadKey(key);
        Assert.True(SubWay.TryGetSWExchangeInternal(key.UniqueId, out var swExchange), "The account did not load.");
        return (SimExchangeSWExchange)swExchange;
    }

    /// <summary>
    /// Signs a user in through the sign-in stand-in, from a computer already named and authorised, as the sign-in window
    /// leaves things.
    /// </summary>
    public async Task SignIn()
    {
        var state = _signInService.Services.GetRequiredService<SignInService.SignInState>();
        var email = $"{Guid.NewGuid():N}@example.com";
        var secret = OtpNet.Base32Encoding.ToString(OtpNet.KeyGeneration.GenerateRandomKey(20));
        string Code() => new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret)).ComputeTotp();
        state.Register(SignInService.SignInState.CurrentTerms.Id, email, "Ada", "Lovelace", OTPType.GoogleAuthenticator, secret);
        var users = Get<IUserService>();
        var device = Get<IDeviceIdBuilder>().GetCurrentDevice(await users.GetDeviceComponents());
        await users.Login(email, Code(), device);
        var computer = await users.AddComputer(email, "Desk", device);
        var key = Guid.NewGuid();
        state.SetAuthorisationKey(email, computer.ComputerId, key);
        state.AuthoriseWithKey(key);
        var response = await users.Login(email, Code(), device);
        Get<ICredentialsManager>().SetSignedInUser(response.User!);
    }

    private readonly Microsoft.AspNetCore.Builder.WebApplication _signInService = SignInService.SignInServiceApp.Build(["--port", "0"]);

    /// <summary>
    /// Waits, running the UI dispatcher's jobs, until a condition that a stream makes true holds.
    /// </summary>
    public static async Task Eventually(Func<bool> condition, string what, int seconds = 10)
    {
        // Returns as soon as the condition is seen: what shows for a moment (a toast) may be gone
        // again after the next jobs.
        for (int i = 0; i < seconds * 50; i++)
        {
            if (condition())
                return;
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition(), $"{what} Warnings logged: {string.Join(Environment.NewLine, _logger?.GetHistoricalLogEventArgs().Where(e => e.LogLevel >= MITEVEX.Models.Logging.LoggerLevel.Warning).Select(e => e.Message) ?? [])}");
    }

    private static Logger? _logger;

    public void Dispose()
    {
        Avalonia.Headless.HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ProgramFixture).Assembly)
            .Dispatch(Stop, CancellationToken.None).GetAwaiter().GetResult();
    }

    private void Stop()
    {
        SubWay.UnloadAllBobs();
        _services.Dispose();
        File.Delete(_keyFilePath);
        _signInService.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private sealed class NoReAuthentication : IReAuthenticationService
    {
        public Task RequestReAuthentication() => Task.CompletedTask;
    }

    /// <summary>
    /// The installed version; there is no update feed here, so no update is found.
    /// </summary>
    private sealed class AppVersion : IAppUpdater
    {
        public NuGet.Versioning.SemanticVersion GetCurrentVersion() => new(1, 0, 0);
        public string GetCurrentVersionString() => "1.0.0";
        public int ApplicationId => 1;
        public Task Update(Velopack.UpdateInfo? updateInfo = null) => Task.CompletedTask;
        public Task<Velopack.UpdateInfo> CheckForUpdatesAsync() => Task.FromResult<Velopack.UpdateInfo>(null!);
        public string ReleaseNotes => string.Empty;
        public Task<bool> MeetsMinimumVersion() => Task.FromResult(true);
        public Task<NuGet.Versioning.SemanticVersion> GetMinimumVersion() => Task.FromResult(new NuGet.Versioning.SemanticVersion(1, 0, 0));
        public IObservable<MITEVEX.Models.UtilitiesModels.AppUpdaterState> AppUpdaterState { get; } = System.Reactive.Linq.Observable.Never<MITEVEX.Models.UtilitiesModels.AppUpdaterState>();
    }
}

[CollectionDefinition(Name)]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
    public const string Name = "Program";
}
