/*
 * Settings changes start and stop a single long-poll loop, and each update it fetches is routed on
 * to the controllers. ApplySettings is the only place a loop or client is created, and it swaps
 * them under one lock. PollAsync handles updates one at a time and in order, so a slow handler
 * holds back the next fetch. The static client, last-used-controller map and toast map are shared
 * by every instance and by the controllers, and a button's toast must be set while its handler
 * runs, before the press is answered.
 */
using ConcurrentCollections;
using MITEVEX.Engine.TelegramBot.Controllers;
using MITEVEX.Engine.TelegramBot.Services;
using MITEVEX.Engine.TelegramBot.Telemetry;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using Telegram.BotAPI;
using Telegram.BotAPI.AvailableMethods;
using Telegram.BotAPI.AvailableTypes;
using Telegram.BotAPI.GettingUpdates;
using Telegram.BotAPI.UpdatingMessages;

namespace MITEVEX.Engine.TelegramBot;

/// <summary>
/// The Telegram bot. While the engine settings enable it and hold a bot token, it long-polls the
/// Bot API at the engine setting TelegramBotApiBaseAddress. A message from a Telegram user who is
/// not authorised is offered to the hello-message subscribers (the settings dialog that authorises
/// users). Messages and button presses of authorised users go to the controllers: a "/name"
/// command or button to the NameTelegramController's first screen, a "path|data" button to the
/// controller its path's first segment names, and other text to each controller in turn until one
/// takes it. The controllers reach the Bot API through the static members, so one bot runs per
/// process.
/// </summary>
public sealed class SWTelegramBot : ISWTelegramBot, IDisposable
{
    /// <summary>
    /// Passed as the long-poll timeout, so Telegram holds an empty getUpdates request open up to
    /// this many seconds before returning no updates.
    /// </summary>
    private const int PollTimeoutSeconds = 10;
    private const string StartCommand = "start";
    /// <summary>
    /// Null while the bot is stopped or disposed, so the static helpers fail until ApplySettings
    /// creates a client.
    /// </summary>
    private static TelegramBotClient? _client;
    /// <summary>
    /// Keyed by chat id and written only after a controller has handled a message, button or
    /// command for that chat.
    /// </summary>
    private static readonly SWConcDictionary<long, BaseTelegramController> _lastUsedControllers = new();
    /// <summary>
    /// Keyed by callback query id; filled through SetCallbackToast while a press is handled and
    /// emptied when that press is answered.
    /// </summary>
    private static readonly SWConcDictionary<string, string> _callbackToasts = new();

    private readonly ILogger _logger;
    private readonly IEngineSettingsService _engineSettingsService;
    private readonly ITelegramUsageTelemetry _usageTelemetry;
    private readonly TelegramWatchlistService _watchlist;
    /// <summary>
    /// The set's ordering decides which controller is offered plain text first, and controllers
    /// that compare equal are kept only once.
    /// </summary>
    private readonly SortedSet<BaseTelegramController> _controllers;
    /// <summary>
    /// ToDictionary throws if two controller type names reduce to the same key, so construction
    /// fails on such a pair.
    /// </summary>
    private readonly Dictionary<string, BaseTelegramController> _controllersByName;
    private readonly ConcurrentHashSet<Func<HelloMessageBufferArgs, Task>> _helloMessageSubscribers = new();
    /// <summary>
    /// Unauthorised messages are only enqueued here; the buffer passes them to
    /// NotifyHelloMessageReceived.
    /// </summary>
    private readonly SWSingleActionBuffer<HelloMessageBufferArgs> _helloMessageBuffer;
    /// <summary>
    /// Guards _polling, _pollingFor and _client so that two settings changes cannot start two
    /// loops.
    /// </summary>
    private readonly object _pollingLock = new();
    private CancellationTokenSource? _polling;
    /// <summary>
    /// Bot API address and token joined by a space, or null while stopped; comparing it detects
    /// whether a restart is needed.
    /// </summary>
    private string? _pollingFor;

    public SWTelegramBot(ILogger logger, IEngineSettingsService engineSettingsService, IBufferManager bufferManager,
        ITelegramUsageTelemetry usageTelemetry, TelegramWatchlistService watchlist, IEnumerable<BaseTelegramController> controllers)
    {
        _logger = logger;
        _engineSettingsService = engineSettingsService;
        _usageTelemetry = usageTelemetry;
        _watchlist = watchlist;
        _controllers = new SortedSet<BaseTelegramController>(controllers);
        // HomeTelegramController answers "/home" and "home|…".
        _controllersByName = _controllers.ToDictionary(x => x.GetType().Name.Replace("TelegramController", string.Empty).ToLowerInvariant());
        _helloMessageBuffer = bufferManager.CreateAllItemsBuffer<HelloMessageBufferArgs>(NotifyHelloMessageReceived, "OnTelegramHelloMessage");
        _engineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, ApplySettings);
        // Applies the current settings at once, so an enabled bot starts polling as soon as it is
        // constructed.
        ApplySettings(_engineSettingsService.GetEngineSettingsClone());
    }

    /// <summary>
    /// Callers reaching the Bot API while the bot is stopped get InvalidOperationException.
    /// </summary>
    private static TelegramBotClient Client => _client ?? throw new InvalidOperationException("The Telegram bot is not running.");

    /// <summary>
    /// Starts, restarts or stops polling when the enabled flag, the token or the Bot API address
    /// changed.
    /// </summary>
    private async Task ApplySettings(EngineSettingsDTO settings)
    {
        var token = settings.TelegramSecrets?.BotToken;
        // A disabled bot or an empty token gives null, which means stop.
        var pollingFor = settings.TelegramEnabled && !string.IsNullOrEmpty(token) ? $"{settings.TelegramBotApiBaseAddress} {token}" : null;
        lock (_pollingLock)
        {
            // Settings changes that leave the address, token and enabled flag alone return here
            // without touching the running loop.
            if (pollingFor == _pollingFor)
                return;
            // The old loop holds its own client and token, so cancelling ends its pending request
            // while the new loop starts clean.
            _polling?.Cancel();
            _polling = pollingFor == null ? null : new CancellationTokenSource();
            _pollingFor = pollingFor;
            _client = pollingFor == null ? null : new TelegramBotClient(token!, settings.TelegramBotApiBaseAddress);
            if (_polling != null)
                _ = PollAsync(_client!, _polling.Token);
        }
        // The watchlist is started or stopped after the lock is released, because C# does not
        // allow an await inside a lock body.
        if (pollingFor == null)
            await _watchlist.StopAsync();
        else
            await _watchlist.StartAsync();
    }

    private async Task PollAsync(TelegramBotClient client, CancellationToken cancellation)
    {
        await _logger.Info("Telegram bot: polling for updates.");
        // With no offset, the first request returns every update Telegram still holds unconfirmed.
        int? offset = null;
        while (!cancellation.IsCancellationRequested)
        {
            Update[] updates;
            try
            {
                updates = await client.GetUpdatesAsync(offset, PollTimeoutSeconds, cancellation);
            }
            catch (Exception e)
            {
                // A cancelled request surfaces as an exception, so a stop ends the loop without
                // logging a warning.
                if (cancellation.IsCancellationRequested)
                    break;
                await _logger.Warn($"Telegram bot: getting updates failed: {e.Message}");
                // WhenAny completes without rethrowing when the delay is cancelled, so a stop
                // during the five-second back-off exits cleanly.
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(5), cancellation));
                continue;
            }

            foreach (var update in updates)
            {
                // Confirmed with the next request, so a failing update is not fetched again.
                offset = update.Id + 1;
                try
                {
                    if (update.CallbackQuery != null)
                        await HandleCallbackQueryAsync(update.CallbackQuery);
                    else if (update.Message != null)
                        await HandleMessageAsync(update.Message);
                }
                catch (Exception e)
                {
                    // A failing update is logged and skipped; the loop goes on with the next one.
                    await _logger.Error(e);
                }
            }
        }
        await _logger.Info("Telegram bot: stopped.");
    }

    /// <summary>
    /// Settings are read afresh on each call, so a user authorised through the hello dialog is
    /// accepted from the next message.
    /// </summary>
    private bool IsAuthorized(User? user) =>
        user != null && _engineSettingsService.GetEngineSettingsClone().TelegramSecrets.AuthorizedUsers.Any(x => x.UserId == user.Id);

    private async Task HandleMessageAsync(Message message)
    {
        if (!IsAuthorized(message.From))
        {
            // Messages without a sender are dropped without telemetry or a hello notice.
            if (message.From != null)
            {
                _usageTelemetry.RecordDispatchOutcome("unauthorized");
                // A missing last name is stored as an empty string.
                _helloMessageBuffer.Enqueue(new HelloMessageBufferArgs
                {
                    ChatId = message.Chat.Id,
                    InitialMessageId = message.MessageId,
                    User = new TelegramUser { UserId = message.From.Id, FirstName = message.From.FirstName, LastName = message.From.LastName ?? "" }
                });
            }
            return;
        }

        // Any text starting with a slash is treated as a command, even an unknown one, and is
        // never offered to the controllers.
        if (message.Text?.StartsWith('/') == true)
        {
            await RunCommandAsync(message.Chat.Id, message.Text);
            return;
        }

        // The first controller to return true takes the text; the rest are not asked.
        foreach (var controller in _controllers)
        {
            if (await controller.HandleMessage(message))
            {
                _usageTelemetry.RecordDispatchOutcome("message");
                _lastUsedControllers[message.Chat.Id] = controller;
                return;
            }
        }
        _usageTelemetry.RecordDispatchOutcome("unhandled");
    }

    private async Task HandleCallbackQueryAsync(CallbackQuery query)
    {
        try
        {
            // A press missing its message or data is counted as unauthorised too, yet it is still
            // answered in the finally block.
            if (!IsAuthorized(query.From) || query.Message == null || string.IsNullOrEmpty(query.Data))
            {
                _usageTelemetry.RecordDispatchOutcome("unauthorized");
                return;
            }

            // The "/home" button sent by SendMessageAsync after a failure arrives here.
            if (query.Data.StartsWith('/'))
            {
                await RunCommandAsync(query.Message.Chat.Id, query.Data);
                return;
            }

            var data = new CallbackQueryCallbackData(query.Data);
            // Only the first path segment picks the controller, so a path of "trade/ticket" goes
            // to the controller keyed "trade".
            if (!_controllersByName.TryGetValue(data.Path.Split('/')[0], out var controller))
            {
                _usageTelemetry.RecordDispatchOutcome("unhandled");
                return;
            }
            _usageTelemetry.RecordDispatchOutcome("callback");
            await controller.HandleCallbackQuery(query, data.Path, data);
            // Recorded only when the handler returns without throwing.
            _lastUsedControllers[query.Message.Chat.Id] = controller;
        }
        finally
        {
            // Every press is answered, so the button stops loading; a controller's toast goes with it.
            _callbackToasts.TryRemove(query.Id, out var toast);
            // The toast is taken even if the handler threw, and removing it keeps the map from
            // growing; no toast means a plain answer.
            try
            {
                // If the bot has been stopped, Client throws here and the failure is only logged.
                await Client.AnswerCallbackQueryAsync(query.Id, toast);
            }
            catch (Exception e)
            {
                await _logger.Warn($"Telegram bot: answering a button press failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// "/start" drops every screen's state for the chat and shows home.
    /// </summary>
    private async Task RunCommandAsync(long chatId, string command)
    {
        // For "/Trade@somebot now", the slash is trimmed and the text split at the first space or
        // at-sign, giving "trade".
        var name = command.TrimStart('/').Split(' ', '@')[0].ToLowerInvariant();
        if (name == StartCommand)
        {
            // Each controller clears this chat's state before home is shown; if no home controller
            // exists, the command counts as unhandled.
            foreach (var each in _controllers)
                await each.CleanUp(chatId);
            name = "home";
        }
        if (!_controllersByName.TryGetValue(name, out var controller))
        {
            _usageTelemetry.RecordDispatchOutcome("unhandled");
            return;
        }
        _usageTelemetry.RecordDispatchOutcome("command");
        _usageTelemetry.RecordInteraction(name);
        await controller.RunInitCommand(chatId);
        _lastUsedControllers[chatId] = controller;
    }

    private async Task NotifyHelloMessageReceived(HelloMessageBufferArgs args)
    {
        // Subscribers are awaited one after another, and one that throws does not stop the others
        // from being called.
        foreach (var subscriber in _helloMessageSubscribers)
        {
            try
            {
                await subscriber(args);
            }
            catch (Exception e)
            {
                await _logger.Error(e);
            }
        }
    }

    /// <summary>
    /// Unsubscribing removes a callback only when the same delegate is passed in.
    /// </summary>
    public void SubscribeToHelloMessageRecived(SWSubscribeType subscribeType, Func<HelloMessageBufferArgs, Task> callback)
    {
        if (subscribeType == SWSubscribeType.Subscribe)
            _helloMessageSubscribers.Add(callback);
        else
            _helloMessageSubscribers.TryRemove(callback);
    }

    public Task<bool> DeleteMessageAsync(long chatId, int messageId, bool logFailure) =>
        StaticDeleteMessageAsync(chatId, messageId, logFailure, _logger);

    public Task SendMessageAsync(long chatId, string message, bool showHomeScreenOnError) =>
        StaticSendMessageAsync(chatId, message, showHomeScreenOnError, _logger);

    /// <summary>
    /// True when this controller drew the chat's latest screen.
    /// </summary>
    public static bool IsLastUsedControllerForChat(long chatId, BaseTelegramController controller) =>
        _lastUsedControllers.TryGetValue(chatId, out var last) && ReferenceEquals(last, controller);

    /// <summary>
    /// A short notice shown to the user when the bot answers this button press.
    /// </summary>
    public static void SetCallbackToast(string callbackQueryId, string message) =>
        _callbackToasts[callbackQueryId] = message;

    public static async Task<bool> StaticDeleteMessageAsync(long chatId, int messageId, bool logFailure = true, ILogger? logger = null)
    {
        try
        {
            // Returns the Bot API's own result; any failure, including a stopped bot, gives false.
            return await Client.DeleteMessageAsync(chatId, messageId);
        }
        catch (Exception e)
        {
            if (logFailure && logger != null)
                await logger.Warn($"Telegram bot: deleting message {messageId} failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Throws when Telegram refuses the edit; callers then send a new message.
    /// </summary>
    public static Task<Message> EditMessageTextAsync(long chatId, EditMessageTextArgs args)
    {
        // The caller's args object is changed in place.
        args.ChatId = chatId;
        return Client.EditMessageTextAsync(args);
    }

    /// <summary>
    /// Returns null when the message could not be sent. With showHomeScreenOnError the chat is
    /// then offered the way home in a plain message.
    /// </summary>
    public static async Task<Message?> SendMessageAsync(long chatId, SendMessageArgs args, bool showHomeScreenOnError, ILogger logger)
    {
        try
        {
            args.ChatId = chatId;
            return await Client.SendMessageAsync(args);
        }
        catch (Exception e)
        {
            await logger.Error(e);
            // Reads _client directly rather than Client, so a stopped bot skips the fallback
            // message instead of throwing a second time.
            if (showHomeScreenOnError && _client != null)
            {
                try
                {
                    // Pressing this button goes through the command branch of
                    // HandleCallbackQueryAsync and opens home.
                    await _client.SendMessageAsync(new SendMessageArgs(chatId, "Something went wrong.")
                    {
                        ReplyMarkup = new InlineKeyboardMarkup([[new InlineKeyboardButton("🏡 Home") { CallbackData = "/home" }]])
                    });
                }
                catch (Exception inner)
                {
                    await logger.Error(inner);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Sends plain text, with no Markdown.
    /// </summary>
    public static Task StaticSendMessageAsync(long chatId, string text, bool showHomeScreenOnError, ILogger logger) =>
        SendMessageAsync(chatId, new SendMessageArgs(chatId, text), showHomeScreenOnError, logger);

    public void Dispose()
    {
        // Unsubscribing first means a later settings change cannot start a new loop after
        // disposal.
        _engineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, ApplySettings);
        lock (_pollingLock)
        {
            _polling?.Cancel();
            _polling = null;
            _pollingFor = null;
            // Clearing the shared client makes the static helpers fail from now on for every
            // caller in the process.
            _client = null;
        }
    }
}
