using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// SubWay with the services the engine hands it, as the engine joins them at start-up, on the
/// simulated exchange's test site. Its simulated market is halted, so only the market maker's
/// resting quotes and the tests' own accounts trade.
/// </summary>
public sealed class SubWayFixture : IDisposable
{
    public const ExchangeSite Site = ExchangeSite.Test;

    public SubWayFixture()
    {
        var logger = new TestLogger();
        var bufferManager = new BufferManager(logger);
        var onlineMonitor = new OnlineMonitor(logger, bufferManager);
        Credentials = new CredentialsManager();
        Credentials.CateredFor.Add(ExchangeName.SimExchange);
        SubWay = new SubWay(logger, bufferManager, new PrivateRestLogger(), new PublicRestLogger(), new RateLimitMonitor(bufferManager, logger), Credentials, onlineMonitor);
        var settings = new UsdSettings();
        Funnel = new SWFunnel(logger, SubWay, settings);
        var classificationHelper = new ClassificationHelper();
        Funnel.PopulateServices(classificationHelper);
        var package = new ExchangeServicePackage
        {
            Logger = logger,
            OnlineMonitor = onlineMonitor,
            BufferManager = bufferManager,
            EngineSettingsService = settings,
            TheCurrencyConverter = new TheCurrencyConverter(logger, SubWay),
            SyncSendCoordinator = new SyncSendCoordinator(),
            JsonErrors = new JsonErrors(),
            ExchangeErrorHelper = new ExchangeErrorHelper(new SW_WebService(), logger),
            BosSocketTracker = new BosSocketTracker(),
        };
        Keys = new KeyFileManager();
        SubWay.PopulateServices(package, Keys, Funnel, classificationHelper);
    }

    public SubWay SubWay { get; }
    public SWFunnel Funnel { get; }
    public KeyFileManager Keys { get; }
    public CredentialsManager Credentials { get; }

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
    /// A new account on the simulated exchange, loaded through SubWay as the app loads a key.
    /// </summary>
    public async Task<SimExchangeSWExchange> LoadAccount()
    {
        await GetSimExchangeBob();
        var key = new ApiKey { ExchangeName = ExchangeName.SimExchange, Site = Site, AccountName = "Test", UniqueId = Guid.NewGuid().ToString("N") };
        Keys.Keys.Add(key);
        await SubWay.LoadKey(key.GetApiKeyDTO());
        Assert.True(SubWay.TryGetSWExchangeInternal(key.UniqueId, out var swExchange), "The account did not load.");
        return (SimExchangeSWExchange)swExchange;
    }

    /// <summary>
    /// Waits up to five seconds for a condition that a stream makes true.
    /// </summary>
    public static async Task Eventually(Func<bool> condition, string what)
    {
        for (int i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        Assert.True(condition(), what);
    }

    public void Dispose()
    {
        SubWay.UnloadAllBobs();
    }

    private sealed class UsdSettings : IEngineSettingsService
    {
        public string GetUserBaseCurrency() => "USD";
        public EngineSettingsDTO GetEngineSettingsClone() => new();
        public bool UpdateTo(EngineSettingsDTO newEngineSettings) => true;
        public bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<EngineSettingsDTO, Task> callback) => true;
    }

    private sealed class TestLogger : ILogger
    {
        public event EventHandler<SWLogEvent>? OnLog;
        public bool SubscribeToLogEvents(SWSubscribeType subscribe, Func<SWLogEvent, Task> callback) => true;
        public List<SWLogEvent> GetHistoricalLogEventArgs() => new();
        public List<SWAppFeedback> GetHistoricalAppFeedbackEventArgs() => new();
        public Task Debug(string message) => Task.CompletedTask;
        public Task Info(string message) => Task.CompletedTask;
        public Task Warn(string message) => Task.CompletedTask;
        public Task Error(string message, string callingMemberName = "") => Task.CompletedTask;
        public Task Error(Exception exception, string callingMemberName = "") => Task.CompletedTask;
        public Task Error_UI(Exception exception, string callingMemberName = "") => Task.CompletedTask;
        public Task LogDebugMessageOnce(string message, object? o = null) => Task.CompletedTask;
        public Task LogInfoMessageOnce(string message, object? o = null) => Task.CompletedTask;
        public Task LogWarningMessageOnce(string message, object? o = null) => Task.CompletedTask;
        public Task LogErrorMessageOnce(string message, string callingMemberName = "") => Task.CompletedTask;
    }
}

[CollectionDefinition(Name)]
public class SubWayCollection : ICollectionFixture<SubWayFixture>
{
    public const string Name = "SubWay";
}
