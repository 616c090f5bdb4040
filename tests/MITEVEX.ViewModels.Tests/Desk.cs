using System.Text;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dock.Model.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Startup;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;
using NuGet.Versioning;
using OtpNet;
using SignInService;

// The desktop services are static, as in the program, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The desktop program around its view models: the sign-in stand-in on a free loopback port, the
/// engine's services joined as the program joins them (the web service pointed at the stand-in),
/// DesktopServices and the Ioc container initialised from them, and dialogs answered by the test.
/// What the engine cannot offer yet (the exchanges' SubWay, the diagnostics tool built on it) and
/// what a test machine cannot do (update the app, read the PC clock's drift) are empty stubs.
/// </summary>
public sealed class Desk : IAsyncDisposable
{
    private static readonly CurrentProvider Root = new();
    private readonly WebApplication _signInService;
    private readonly ServiceProvider _services;

    static Desk()
    {
        Ioc.Default.ConfigureServices(Root);
        PlatformServices.Initialize(new InlineDispatcher(), Stub<IApplicationLifetimeService>.Create());
        PlatformServices.InitializeAssets(new Assets());
    }

    private Desk(WebApplication signInService, string url, Action<IServiceCollection>? configure)
    {
        _signInService = signInService;
        SignInServiceUrl = url;
        SignInState = signInService.Services.GetRequiredService<SignInState>();

        // Each desk starts from the program's own defaults.
        foreach (var path in new[] { FilePathService.GetEngineSettingsFilePath(), FilePathService.GetUISettingsFilePath(),
                     FilePathService.GetTelegramSettingsFilePath(), FilePathService.GetTradingDefaultsSettingsFilePath(), FilePathService.GetLayoutFilePath() })
        {
            File.Delete(path);
        }

        var services = new ServiceCollection();
        EngineStartup.AddEngineServices(services);
        services.AddSingleton<Logger>();
        services.AddSingleton<ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<IEmailService>(provider => provider.GetRequiredService<EmailService>());
        services.AddSingleton<IEngineSettingsService, EngineSettingsService>();
        services.AddSingleton<IUISettingsService, UISettingsService>();
        services.AddSingleton<ITelegramSettingsService, TelegramSettingsService>();
        services.AddSingleton<ITradingDefaultsSettingsService, TradingDefaultsSettingsService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IFilePathService, FilePathService>();
        services.AddSingleton<IDeviceIdBuilder, DeviceIdBuilder>();
        services.AddSingleton<IAppUpdater>(AppUpdater);
        services.AddSingleton<IAppVersionProvider>(AppUpdater);
        services.AddSingleton<IReAuthenticationService>(ReAuthentication);
        services.AddSingleton<IWindowDialogService>(Dialogs);
        services.AddSingleton<IOverlayDialogService>(Dialogs);
        services.AddSingleton<IBillingCashier>(provider => provider.GetRequiredService<MITEVEX.Engine.Billing.Cashier>());
        services.AddSingleton<IBillingWebservice>(provider => provider.GetRequiredService<SW_WebService>());
        // The PC clock is taken as in step, so sign-in is not held back by a drifting test machine,
        // and the public IP is unknown, as on a machine without internet.
        services.AddSingleton(Stub<ISystemService>.Create(
            ("IsPCTimeInSync", () => Task.FromResult((true, 0L))),
            ("GetCurrentIP", () => Task.FromResult(new IpInfo()))));
        services.AddSingleton(Stub<ISubWay>.Create());
        services.AddSingleton(Stub<ITheCurrencyConverter>.Create());
        services.AddSingleton(Stub<IDiagnosticTool>.Create());
        services.AddSingleton(Stub<INotificationService>.Create());
        services.AddSingleton(Stub<MITEVEX.Models.Interfaces.Algos.Execution.IExecutionAlgoHelper>.Create(("GetAlgoDescription", () => "An execution algo.")));
        services.AddSingleton<IFactory>(new Dock.Model.Avalonia.Factory());
        services.AddSingleton<IServiceProvider>(provider => provider);
        configure?.Invoke(services);
        _services = services.BuildServiceProvider();

        var settingsService = Get<IEngineSettingsService>();
        settingsService.UpdateTo(settingsService.GetEngineSettingsClone() with { WebServiceBaseAddress = url, LastLoggedInUserEmail = "" });
        Get<SW_WebService>().ClearToken();

        Root.Current = _services;
        DesktopServices.Initialize(_services);
    }

    public SignInState SignInState { get; }
    public string SignInServiceUrl { get; }
    public Dialogs Dialogs { get; } = new();
    public RecordingReAuthentication ReAuthentication { get; } = new();
    public static IAppUpdater AppUpdater { get; } = Stub<IAppUpdater>.Create(
        ("MeetsMinimumVersion", () => Task.FromResult(true)),
        ("GetCurrentVersion", () => new SemanticVersion(1, 0, 0)),
        ("GetCurrentVersionString", () => "1.0.0"),
        ("ApplicationId", () => 1));

    public static async Task<Desk> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var signInService = SignInServiceApp.Build(["--port", "0"]);
        await signInService.StartAsync();
        var url = signInService.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new Desk(signInService, url, configure);
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Registers an account with an authenticator secret in the stand-in and returns the secret.
    /// </summary>
    public string AddAuthenticatorUser(string email)
    {
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        SignInState.Register(SignInState.CurrentTerms.Id, email, "Ada", "Lovelace", OTPType.GoogleAuthenticator, secret);
        return secret;
    }

    /// <summary>
    /// Signs the user in through the engine, from a computer already named and authorised, as the
    /// sign-in window leaves things.
    /// </summary>
    public async Task<IxnorenUser> SignIn(string email)
    {
        var secret = AddAuthenticatorUser(email);
        var userService = Get<IUserService>();
        var device = Get<IDeviceIdBuilder>().GetCurrentDevice(await userService.GetDeviceComponents());
        await userService.Login(email, CurrentCode(secret), device);
        var computer = await userService.AddComputer(email, "Desk", device);
        var key = Guid.NewGuid();
        SignInState.SetAuthorisationKey(email, computer.ComputerId, key);
        SignInState.AuthoriseWithKey(key);
        var response = await userService.Login(email, CurrentCode(secret), device);
        Get<ICredentialsManager>().SetSignedInUser(response.User!);
        return response.User!;
    }

    /// <summary>
    /// What the user's authenticator app shows now.
    /// </summary>
    public static string CurrentCode(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    /// <summary>
    /// Waits until the condition holds, as a user waits for the screen to change.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Holds(condition))
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("The screen did not reach the expected state.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Posted UI work runs inline here, so a grid's rows change on the engine's threads while the
    /// test reads them: a read torn by such a change counts as not yet.
    /// </summary>
    private static bool Holds(Func<bool> condition)
    {
        try
        {
            return condition();
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or InvalidOperationException)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Get<SW_WebService>().ClearToken();
        await _services.DisposeAsync();
        await _signInService.DisposeAsync();
    }

    private sealed class CurrentProvider : IServiceProvider
    {
        public IServiceProvider? Current { get; set; }

        public object? GetService(Type serviceType) => Current?.GetService(serviceType);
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

    /// <summary>
    /// The program's assets: the end user services agreement is a short text here.
    /// </summary>
    private sealed class Assets : IAssetService
    {
        public const string Agreement = "<h1>End User Services Agreement</h1>";

        public string GetThemeAwareImageName(string fileName, string assembly, string? failoverImageName = null, bool tryOppositeThemeIfNotFound = false) => fileName;
        public Stream Open(Uri uri) => new MemoryStream(Encoding.UTF8.GetBytes(Agreement));
        public bool Exists(Uri uri) => uri.AbsolutePath.EndsWith("EULA.html");
        public IEnumerable<Uri> GetAssets(Uri uri, Uri? baseUri = null) => [];
        public bool TryGetColorAssetFromResource(string resourceName, out ColorAsset color) { color = default!; return false; }
        public bool TryGetDoubleResource(string resourceName, bool darkTheme, out double value) { value = 0; return false; }
    }
}

/// <summary>
/// The program answers a re-authentication request by showing the session-expired window; here
/// the requests are counted.
/// </summary>
public sealed class RecordingReAuthentication : IReAuthenticationService
{
    public int Requests { get; private set; }

    public Task RequestReAuthentication()
    {
        Requests++;
        return Task.CompletedTask;
    }
}
