using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Engine.Billing;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Emails;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Startup;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;
using TelegramBotServer;
using static TelegramBotServer.TelegramBotState;

// The bot's client and the engine settings file are one per process, so these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MITEVEX.Engine.Telegram.Tests;

/// <summary>
/// The Bot API stand-in on a free loopback port, and the engine's services joined as the trading
/// program joins them at start-up, the engine settings enabling the bot with a token and pointing it
/// at the stand-in. One person chats with the bot; the simulated exchange's market is halted, so only
/// the market maker's resting quotes and the tests' own orders trade.
/// </summary>
public sealed class TelegramContext : IAsyncDisposable
{
    public const long ChatId = 5005;
    public const long PersonId = 7007;
    private const string Token = "123456:TEST-TOKEN";
    private readonly WebApplication _botApi;
    private readonly ServiceProvider _services;
    private readonly string _keyFilePath = Path.Combine(Path.GetTempPath(), $"TelegramKeys-{Guid.NewGuid():N}.json");

    private TelegramContext(WebApplication botApi, string url)
    {
        _botApi = botApi;
        Telegram = botApi.Services.GetRequiredService<TelegramBotState>();

        var services = new ServiceCollection();
        EngineStartup.AddEngineServices(services);
        services.AddSingleton<Logger>();
        services.AddSingleton<ILogger>(provider => provider.GetRequiredService<Logger>());
        services.AddSingleton<IEngineSettingsService, EngineSettingsService>();
        services.AddSingleton<ITelegramSettingsService, TelegramSettingsService>();
        services.AddSingleton<ITradingDefaultsSettingsService, TradingDefaultsSettingsService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IEmailService, EmailService>();
        services.AddSingleton<IFilePathService, FilePathService>();
        services.AddSingleton<IReAuthenticationService, NoReAuthentication>();
        services.AddSingleton<IAppVersionProvider, AppVersion>();
        _services = services.BuildServiceProvider();

        var funnel = Get<SWFunnel>();
        Get<SubWay>().PopulateServices(Get<ExchangeServicePackage>(), Get<KeyFileManager>(), funnel, Get<ClassificationHelper>());
        funnel.PopulateServices(Get<IClassificationHelper>());
        Get<Logger>().InjectCircularDependencies(Get<BufferManager>(), Get<OnlineMonitor>(), funnel);
        EngineStartup.SetupEngineEnvironment();
        Get<KeyFileManager>().New(_keyFilePath).GetAwaiter().GetResult();

        var settings = Get<IEngineSettingsService>();
        settings.UpdateTo(settings.GetEngineSettingsClone() with
        {
            UserBaseCurrency = "USD",
            TelegramEnabled = true,
            TelegramBotApiBaseAddress = url,
            TelegramSecrets = new TelegramBotSecrets { BotToken = Token }
        });
        // The favourites the engine starts with are on venues this machine can't reach.
        Get<IFavouriteInstrumentsService>().UpdateTo([]).GetAwaiter().GetResult();
        // As the program's start-up does: the bot polls from here on.
        Bot = Get<ISWTelegramBot>();
    }

    public TelegramBotState Telegram { get; }
    public ISWTelegramBot Bot { get; }

    public static async Task<TelegramContext> StartAsync()
    {
        var botApi = TelegramBotServerApp.Build(["--port", "0"]);
        await botApi.StartAsync();
        var url = botApi.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new TelegramContext(botApi, url);
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// As the settings dialog does once the person asked for access: the person joins the
    /// authorised users.
    /// </summary>
    public async Task Authorize()
    {
        var settings = Get<IEngineSettingsService>();
        var clone = settings.GetEngineSettingsClone();
        clone.TelegramSecrets.AuthorizedUsers.Add(new TelegramUser { UserId = PersonId, FirstName = "Ada" });
        settings.UpdateTo(clone);
        await Eventually(() => Get<IEngineSettingsService>().GetEngineSettingsClone().TelegramSecrets.AuthorizedUsers.Count == 1, "The person was not authorised.");
    }

    /// <summary>
    /// A new account on the simulated exchange, loaded through SubWay as the app loads a key.
    /// </summary>
    public async Task<SimExchangeSWExchange> LoadAccount()
    {
        var subWay = Get<SubWay>();
        var bob = (SimExchangeBob)await subWay.GetBob(ExchangeName.SimExchange, ExchangeSite.Test);
        foreach (var instrument in bob.GetCurrentSimExchangeConfig().SimExchangeInstruments)
        {
            await bob.SetSimulationTradingHaltedOnSimExchange(instrument.SimulationConfiguration.Symbol, true);
        }
        var key = await Get<KeyFileManager>().AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.SimExchange, Site = ExchangeSite.Test, AccountName = "Telegram", Id = "simulated", Secret = "simulated" });
        await subWay.LoadKey(key);
        Assert.True(subWay.TryGetSWExchangeInternal(key.UniqueId, out var account), "The account did not load.");
        return (SimExchangeSWExchange)account;
    }

    /// <summary>
    /// The person writes in the chat; returns the bot's latest message once the bot took the update.
    /// </summary>
    public async Task<ChatMessage?> Send(string text)
    {
        Telegram.PersonSends(ChatId, PersonId, "Ada", text);
        await Eventually(() => Telegram.PendingUpdateCount == 0, $"The bot did not take '{text}'.");
        return Latest();
    }

    /// <summary>
    /// The person presses the button whose label starts with label under the bot's latest message;
    /// returns the bot's latest message once the press is answered.
    /// </summary>
    public async Task<ChatMessage> Press(string label)
    {
        var message = Latest() ?? throw new InvalidOperationException("The bot has sent nothing.");
        var button = message.Buttons.SelectMany(x => x).FirstOrDefault(x => x.Text.StartsWith(label, StringComparison.Ordinal));
        Assert.True(button.Data != null, $"No button '{label}' under: {message.Text}");
        var press = Telegram.PersonPresses(ChatId, PersonId, "Ada", message.MessageId, button.Data);
        await Eventually(() => Telegram.CallbackAnswer(press) != null, $"The bot did not answer '{label}'.");
        return Latest()!;
    }

    public ChatMessage? Latest() => Telegram.Chat(ChatId).LastOrDefault(x => x.FromBot);

    /// <summary>
    /// Waits up to ten seconds for a condition that the bot or a stream makes true.
    /// </summary>
    public static async Task Eventually(Func<bool> condition, string what)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        Assert.True(condition(), what);
    }

    public async ValueTask DisposeAsync()
    {
        Get<SubWay>().UnloadAllBobs();
        await _services.DisposeAsync();
        await _botApi.DisposeAsync();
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
