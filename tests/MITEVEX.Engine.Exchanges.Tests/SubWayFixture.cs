using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Engine.Billing;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Startup;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// The engine's services joined as the trading program joins them at start-up, SubWay given its
/// exchange services, its key file and its funnel, on the simulated exchange's test site. The
/// simulated market is halted, so only the market maker's resting quotes and the tests' own
/// accounts trade.
/// </summary>
public sealed class SubWayFixture : IDisposable
{
    public const ExchangeSite Site = ExchangeSite.Test;
    private readonly ServiceProvider _services;
    private readonly string _keyFilePath = Path.Combine(Path.GetTempPath(), $"SimExchangeKeys-{Guid.NewGuid():N}.json");

    public SubWayFixture()
    {
        var services = new ServiceCollection();
        EngineStartup.AddEngineServices(services);
        services.AddSingleton<Logger>();
        services.AddSingleton<ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<IEngineSettingsService, EngineSettingsService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IEmailService, EmailService>();
        services.AddSingleton<IFilePathService, FilePathService>();
        services.AddSingleton<IReAuthenticationService, NoReAuthentication>();
        services.AddSingleton<IAppVersionProvider, AppVersion>();

        _services = services.BuildServiceProvider();

        // As the program's start-up does once the services exist.
        Funnel = _services.GetRequiredService<SWFunnel>();
        SubWay = _services.GetRequiredService<SubWay>();
        Keys = _services.GetRequiredService<KeyFileManager>();
        SubWay.PopulateServices(_services.GetRequiredService<ExchangeServicePackage>(), Keys, Funnel, _services.GetRequiredService<ClassificationHelper>());
        Funnel.PopulateServices(_services.GetRequiredService<IClassificationHelper>());
        _services.GetRequiredService<Logger>().InjectCircularDependencies(_services.GetRequiredService<BufferManager>(), _services.GetRequiredService<OnlineMonitor>(), Funnel);
        EngineStartup.SetupEngineEnvironment();
        Keys.New(_keyFilePath).GetAwaiter().GetResult();
    }

    public SubWay SubWay { get; }
    public SWFunnel Funnel { get; }

    /// <summary>
    /// A service as the program registers it.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();
    public KeyFileManager Keys { get; }

    public async Task<SimExchangeBob> GetSimExchangeBob()
    {
        var bob = (SimExchangeBob)await SubWay.GetBob(ExchangeName.SimExchange, Site);
        foreach (var instrument in bob.GetCurrentSimExchangeConfig().SimExchangeInstruments)
        {
            await bob.SetSimulationTradingHaltedOnSimExchange(instrument.SimulationConfiguration.Symbol, true);
        }
        return bob;
    }

    /// <summary>
    /// A new account on the simulated exchange: its key added to the key file and loaded through
    /// SubWay, as the app loads a key.
    /// </summary>
    public async Task<SimExchangeSWExchange> LoadAccount()
    {
        await GetSimExchangeBob();
        var key = await Keys.AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.SimExchange, Site = Site, AccountName = "Test", Id = "simulated", Secret = "simulated" });
        await SubWay.LoadKey(key);
        Assert.True(SubWay.TryGetSWExchangeInternal(key.UniqueId, out var swExchange), "The account did not load.");
        return (SimExchangeSWExchange)swExchange;
    }

    /// <summary>
    /// Waits up to five seconds, or the seconds given, for a condition that a stream makes true.
    /// </summary>
    public static async Task Eventually(Func<bool> condition, string what, int seconds = 15)
    {
        for (int i = 0; i < seconds * 50 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        Assert.True(condition(), what);
    }

    public void Dispose()
    {
        SubWay.UnloadAllBobs();
        _services.Dispose();
        File.Delete(_keyFilePath);
    }

    private sealed class NoReAuthentication : IReAuthenticationService
    {
        public Task RequestReAuthentication() => Task.CompletedTask;
    }

    private sealed class AppVersion : IAppVersionProvider
    {
        public NuGet.Versioning.SemanticVersion GetCurrentVersion() => new(1, 0, 0);
        public string GetCurrentVersionString() => "1.0.0";
        public int ApplicationId => 1;
    }
}

[CollectionDefinition(Name)]
public class SubWayCollection : ICollectionFixture<SubWayFixture>
{
    public const string Name = "SubWay";
}
