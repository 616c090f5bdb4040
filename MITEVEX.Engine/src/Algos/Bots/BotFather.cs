/*
 * Keeps the bots of the running session in a dictionary keyed by bot Guid, and tells each
 * subscribed callback what changed. A bot is saved to a "{guid}.bot.json" file in the bot
 * persistence folder when it enters the session through AddBotToSession and each time it reports a
 * change through NotifyBotChanged. Archiving rewrites the bot's file with the Archived display
 * state, then drops and disposes the bot. The archive is read back from every saved file whose
 * Guid is not in the session. One semaphore makes all file writes run one at a time.
 */
using System.Diagnostics.CodeAnalysis;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Bots.Models;
using MITEVEX.Engine.Algos.Bots.Spreader;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Algos.Bots;

/// <summary>
/// Makes the bots and keeps this session's. Each bot is saved in its own file in the bot cache
/// folder as it runs; the saved bots of earlier sessions are the archive. A subscriber to the
/// changes is first told of every session bot and every archived one.
/// </summary>
public class BotFather : IBotFather
{
    private readonly ILogger _logger;
    private readonly BotServicePackage _botServicePackage;
    /// <summary>
    /// Keyed by GetBotGuid; a saved file whose Guid is a key here is left out of LoadArchive.
    /// </summary>
    private readonly SWConcDictionary<Guid, Bot> _sessionBots = new();
    /// <summary>
    /// Shared by all bots, so only one PersistBot writes a file at any time.
    /// </summary>
    private readonly SemaphoreSlim _persistenceLock = new(1, 1);
    /// <summary>
    /// A set, so SubscribeToBotsChanged refuses the same delegate a second time.
    /// </summary>
    private readonly ConcurrentHashSet<Func<BotsChangedDTO, Task>> _subscribers = new();

    public BotFather(ILogger logger, BotServicePackage botServicePackage)
    {
        _logger = logger;
        _botServicePackage = botServicePackage;
    }

    /// <summary>
    /// Only Spreader is known; any other name gives a null bot and a message. The new bot is handed
    /// this BotFather but is not put in the session here.
    /// </summary>
    public Task<(IBot? Bot, string? ErrorMessage)> InstantiateBot(BotName botName, string? apiKeyUniqueId)
    {
        (IBot?, string?) result = botName switch
        {
            BotName.Spreader => (new SpreaderBot(_logger, new Time.SWClock(), _botServicePackage, this), null),
            _ => (null, $"There is no {botName} bot to make."),
        };
        return Task.FromResult(result);
    }

    public bool TryGetSessionBot(Guid botGuid, [MaybeNullWhen(false)] out IBot bot)
    {
        bot = _sessionBots.TryGetValue(botGuid, out var sessionBot) ? sessionBot : null;
        return bot != null;
    }

    internal async Task AddBotToSession(Bot bot)
    {
        // The indexer overwrites an entry with the same Guid, so adding a bot again replaces it.
        _sessionBots[bot.GetBotGuid()] = bot;
        await PersistBot(bot);
        await Notify(new BotsChangedDTO { DisplayAdded = [Overview(bot)] });
    }

    internal async Task NotifyBotChanged(Bot bot)
    {
        // A bot that has been archived is no longer a key, so its Archived file is not written
        // again.
        if (_sessionBots.ContainsKey(bot.GetBotGuid()))
        {
            await PersistBot(bot);
            await Notify(new BotsChangedDTO { DisplayChanged = [Overview(bot)] });
        }
    }

    public async Task StopAllBots()
    {
        // Only bots in Monitoring or Running_I are stopped, one after another, each stop awaited.
        foreach (var bot in _sessionBots.Values.Where(b => b.GetBotInfo().State is BotState.Monitoring or BotState.Running_I))
        {
            await bot.Stop(BotStopReason.Manually);
        }
    }

    /// <summary>
    /// A bot that has ended leaves the session and joins the archive.
    /// </summary>
    public async Task ArchiveBot(BotInfoDTO botInfo)
    {
        if (_sessionBots.TryGetValue(botInfo.BotGuid, out var bot))
        {
            // Archiving is allowed only in a terminal state or in Initiated; otherwise it throws
            // before anything is written. A Guid not in the session does nothing and sends no
            // change.
            if (!bot.IsInTerminalState() && bot.GetBotInfo().State != BotState.Initiated)
            {
                throw new InvalidOperationException($"Stop the {botInfo.BotName} bot before archiving it.");
            }
            // The file is rewritten as Archived before the bot leaves the session, so LoadArchive
            // lists it from then on.
            await PersistBot(bot, BotDisplayState.Archived);
            _sessionBots.TryRemove(botInfo.BotGuid, out _);
            bot.Dispose();
            // The archive lists the bot as LoadArchive reads it back: archived.
            var archived = Overview(bot);
            archived.BotInfo.DisplayState = BotDisplayState.Archived;
            await Notify(new BotsChangedDTO { DisplayRemoved = [archived], ArchiveAdded = [archived] });
        }
    }

    public async Task DeleteArchivedBot(Guid botGuid)
    {
        // Deletes every file in the folder whose name contains the Guid; the change is sent even
        // if none matched.
        foreach (var file in Directory.GetFiles(FilePathService.GetBotPersistenceFolder(), $"*{botGuid}*"))
        {
            File.Delete(file);
        }
        await Notify(new BotsChangedDTO { ArchivedRemovedAndDeleted = [botGuid] });
    }

    public bool SubscribeToBotsChanged(SWSubscribeType subscribe, Func<BotsChangedDTO, Task> callback)
    {
        if (subscribe == SWSubscribeType.UnSubscribe)
        {
            // Returns whether the callback was subscribed.
            return _subscribers.TryRemove(callback);
        }
        if (!_subscribers.Add(callback))
        {
            return false;
        }
        // The first snapshot is sent on a worker thread, so the caller is not held up; since the
        // callback is already in the set, Notify may reach it before or while this snapshot runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await callback(new BotsChangedDTO { DisplayAdded = _sessionBots.Values.Select(Overview).ToList(), ArchiveAdded = LoadArchive() });
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(SubscribeToBotsChanged));
            }
        });
        return true;
    }

    /// <summary>
    /// With no display state, the file holds the bot's own serialisation unchanged.
    /// </summary>
    internal Task PersistBot(Bot bot) => PersistBot(bot, null);

    private async Task PersistBot(Bot bot, BotDisplayState? displayState)
    {
        await _persistenceLock.WaitAsync();
        try
        {
            var contents = bot.GetSerialisedBotToPersist();
            if (displayState != null)
            {
                // The saved text is read back with object for its generic types, so only
                // BotInfo.DisplayState is altered before it is serialised again.
                var persisted = SWSerializer.Deserialize<PersistedBot<object, object>>(contents)!;
                persisted.BotInfo.DisplayState = displayState.Value;
                contents = SWSerializer.Serialize(persisted);
            }
            await File.WriteAllTextAsync(GetFilePath(bot.GetBotGuid()), contents);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so the caller goes on to send its notification.
            await _logger.Error(ex, nameof(PersistBot));
        }
        finally
        {
            _persistenceLock.Release();
        }
    }

    /// <summary>
    /// The saved bots that are not in this session.
    /// </summary>
    private List<BotOverviewDTO> LoadArchive()
    {
        var overviews = new List<BotOverviewDTO>();
        // Whatever state a file holds, its bot is listed as Archived; a file that cannot be read
        // is logged and skipped.
        foreach (var file in Directory.GetFiles(FilePathService.GetBotPersistenceFolder(), "*.bot.json"))
        {
            try
            {
                var persisted = SWSerializer.Deserialize<PersistedBot<BotParametersDTO, object>>(File.ReadAllText(file));
                if (persisted?.BotInfo != null && !_sessionBots.ContainsKey(persisted.BotInfo.BotGuid))
                {
                    persisted.BotInfo.DisplayState = BotDisplayState.Archived;
                    overviews.Add(new BotOverviewDTO { BotInfo = persisted.BotInfo, BotParameters = persisted.BotParameters });
                }
            }
            catch (Exception ex)
            {
                _ = _logger.Error($"The bot in {file} could not be read: {ex.Message}");
            }
        }
        return overviews;
    }

    private static BotOverviewDTO Overview(Bot bot) => new() { BotInfo = bot.GetBotInfo(), BotParameters = bot.GetParams() };

    private static string GetFilePath(Guid botGuid) => Path.Combine(FilePathService.GetBotPersistenceFolder(), $"{botGuid}.bot.json");

    private async Task Notify(BotsChangedDTO change)
    {
        // Subscribers are awaited in turn; one that throws is logged and the rest still get the
        // change.
        foreach (var subscriber in _subscribers)
        {
            try
            {
                await subscriber(change);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(Notify));
            }
        }
    }
}
