using System.Diagnostics.CodeAnalysis;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// The bot father the program hands the spreader view models (IBotFather), driven by the test
/// until the engine's bots are in the build.
/// </summary>
public sealed class TestBotFather : IBotFather
{
    public List<TestSpreaderBot> Bots { get; } = [];

    public Task<(IBot? Bot, string? ErrorMessage)> InstantiateBot(BotName botName, string? apiKeyUniqueId)
    {
        var bot = new TestSpreaderBot();
        Bots.Add(bot);
        return Task.FromResult<(IBot?, string?)>((bot, null));
    }

    public bool TryGetSessionBot(Guid botGuid, [MaybeNullWhen(false)] out IBot bot)
    {
        bot = Bots.FirstOrDefault(x => x.GetBotGuid() == botGuid);
        return bot != null;
    }

    public Task StopAllBots() => Task.CompletedTask;
    public Task ArchiveBot(BotInfoDTO botInfo) => Task.CompletedTask;
    public Task DeleteArchivedBot(Guid botGuid) => Task.CompletedTask;
    public bool SubscribeToBotsChanged(SWSubscribeType subscribe, Func<BotsChangedDTO, Task> callback) => true;
}

/// <summary>
/// A spreader bot over two legs: created from the parameters the view model sends, moved from
/// ready to monitoring, and publishing the spread snapshots the test gives it.
/// </summary>
public sealed class TestSpreaderBot : ISpreaderBot
{
    private readonly BotInfoDTO _info = new() { BotGuid = Guid.NewGuid(), BotName = BotName.Spreader, State = BotState.None };
    private readonly List<Func<BotFeedbackDTO, Task>> _snapshots = [];

    public SpreaderBotParametersDTO? Parameters { get; private set; }

    public async Task PublishSnapshot(decimal bidBps, decimal offerBps)
    {
        var snapshot = new SpreaderBotFeedbackDTO
        {
            BotGuid = _info.BotGuid,
            UpdatedDateTimeUTC = DateTime.UtcNow,
            SpreadBidPriceInBps = bidBps,
            SpreadOfferPriceInBps = offerBps,
            SpreadAtWhichToBuyTakerTaker = Parameters?.SpreadAtWhichToBuyTakerTakerInBps,
            SpreadAtWhichToSellTakerTaker = Parameters?.SpreadAtWhichToSellTakerTakerInBps,
        };
        foreach (var callback in _snapshots.ToList())
            await callback(snapshot);
    }

    public Guid GetBotGuid() => _info.BotGuid;
    public BotInfoDTO GetBotInfo() => _info;
    public BotParametersDTO GetParams() => Parameters!;

    public Task<BotCreationFeedback> Create(BotParametersDTO parameters, OrderCreationSource creationSource, bool registerAsSessionBot = true)
    {
        Parameters = (SpreaderBotParametersDTO)parameters;
        _info.State = BotState.Ready;
        return Task.FromResult(new BotCreationFeedback(_info.BotGuid.ToString()));
    }

    public Task<List<ValidationFeedback>> TryEditParams(BotParametersDTO prms) => Task.FromResult(new List<ValidationFeedback>());

    public Task<bool> StartMonitoringOnly()
    {
        _info.State = BotState.Monitoring;
        return Task.FromResult(true);
    }

    public Task<bool> StartRunning()
    {
        _info.State = BotState.Running;
        return Task.FromResult(true);
    }

    public Task<bool> Stop(BotStopReason reason)
    {
        _info.State = BotState.Stopped;
        return Task.FromResult(true);
    }

    public bool IsInTerminalState() => _info.State is BotState.Stopped or BotState.FinishedRunning;
    public List<BotLogEntryDTO> GetRecentBotLogEntries() => [];
    public Task<List<BotLogEntryDTO>> GetAllLogEntriesFromFile() => Task.FromResult(new List<BotLogEntryDTO>());
    public Task WriteBotLogsToCSV() => Task.CompletedTask;
    public BotOrdersDTO GetBotOrderSnapshots() => new() { BotGuid = _info.BotGuid };
    public BotFillsDTO GetBotFillsSnapshot() => new() { BotGuid = _info.BotGuid };
    public List<BotTradeFeedbackDTO> GetTradeFeedbacks() => [];
    public List<SWSubscription> GetSWSubscriptions(object invocationTargetClass) => [];
    public Task<bool> SubscribeToBotInfoNotifications(SWSubscribeType subscribe, Func<BotInfoDTO, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToBotFeedbackNotifications(SWSubscribeType subscribe, Func<BotFeedbackDTO, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToBotOrderDeltas(SWSubscribeType subscribe, Func<BotOrdersDTO, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToBotFillDeltas(SWSubscribeType subscribe, Func<BotFillsDTO, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToBotTradeFeedback(SWSubscribeType subscribe, Func<BotTradeFeedbackDTO, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToLogNotifications(SWSubscribeType subscribe, Func<BotLogEntryDTO, Task> callback) => Task.FromResult(true);
    public List<List<SpreadCandleDTO>> GetCandles(Interval interval) => [];
    public Task ClosePositionsAtMarket() => Task.CompletedTask;
    public Task PlaceManualMarketOrderOnBotLeg(Guid botLegGuid, decimal size) => Task.CompletedTask;

    public Task<bool> SubscribeToBotFeedbackSnapshot(SWSubscribeType subscribe, Func<BotFeedbackDTO, Task> callback)
    {
        if (subscribe == SWSubscribeType.Unsubscribe) _snapshots.Remove(callback);
        else _snapshots.Add(callback);
        return Task.FromResult(true);
    }

    public Task<bool> SubscribeToBotLegInfoNotifications(SWSubscribeType subscribe, Func<BotLegInfoDTO, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToBotLegFeedbackNotifications(SWSubscribeType subscribe, Func<BotLegFeedbackDTO, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToSpreadOrderBookSnapshots(SWSubscribeType subscribe, Func<SpreadOrderbookSnapshot, Task> callback) => Task.FromResult(true);
    public Task<bool> SubscribeToSpreaderBotCandles(SWSubscribeType subscribe, Func<SpreadCandleDTOExtended, Task> callback) => Task.FromResult(true);
}
