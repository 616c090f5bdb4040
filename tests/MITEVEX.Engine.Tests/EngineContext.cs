using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Startup;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;
using NuGet.Versioning;
using OtpNet;
using SignInService;

// The sign-in service holds one bearer token for the whole process, so engine tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MITEVEX.Engine.Tests;

/// <summary>
/// The sign-in stand-in on a free loopback port, and the engine's services joined as the trading
/// program joins them, with the engine setting pointing the web service at the stand-in.
/// </summary>
public sealed class EngineContext : IAsyncDisposable
{
    private readonly WebApplication _signInService;
    private readonly ServiceProvider _services;

    public SignInState SignInState { get; }
    public string SignInServiceUrl { get; }
    public RecordingReAuthenticationService ReAuthentication { get; } = new();

    private EngineContext(WebApplication signInService, string url)
    {
        _signInService = signInService;
        SignInServiceUrl = url;
        SignInState = signInService.Services.GetRequiredService<SignInState>();

        var services = new ServiceCollection();
        EngineStartup.AddEngineServices(services);
        services.AddSingleton<Logger>();
        services.AddSingleton<MITEVEX.Models.Interfaces.ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<IEmailService, EmailService>();
        services.AddSingleton<IEngineSettingsService, EngineSettingsService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IFilePathService, FilePathService>();
        services.AddSingleton<IAppVersionProvider>(new AppVersion());
        services.AddSingleton<IReAuthenticationService>(ReAuthentication);
        _services = services.BuildServiceProvider();

        var settingsService = Get<IEngineSettingsService>();
        settingsService.UpdateTo(settingsService.GetEngineSettingsClone() with { WebServiceBaseAddress = url });
        Get<SW_WebService>().ClearToken();
    }

    public static async Task<EngineContext> StartAsync(params string[] signInServiceArgs)
    {
        var signInService = SignInServiceApp.Build(["--port", "0", .. signInServiceArgs]);
        await signInService.StartAsync();
        var url = signInService.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new EngineContext(signInService, url);
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public Task StopSignInServiceAsync() => _signInService.StopAsync();

    public static Device NewDevice() => new() { DeviceIdHash = Guid.NewGuid().ToString("N"), Components = new DeviceComponents() };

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
    /// What the user's authenticator app shows now.
    /// </summary>
    public static string CurrentCode(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    public async ValueTask DisposeAsync()
    {
        Get<SW_WebService>().ClearToken();
        await _services.DisposeAsync();
        await _signInService.DisposeAsync();
    }

    private sealed class AppVersion : IAppVersionProvider
    {
        public SemanticVersion GetCurrentVersion() => new(1, 0, 0);
        public string GetCurrentVersionString() => "1.0.0";
        public int ApplicationId => 1;
    }
}

/// <summary>
/// The program answers a re-authentication request by showing the sign-in window; here the
/// requests are only counted.
/// </summary>
public sealed class RecordingReAuthenticationService : IReAuthenticationService
{
    public int Requests { get; private set; }

    public Task RequestReAuthentication()
    {
        Requests++;
        return Task.CompletedTask;
    }
}
