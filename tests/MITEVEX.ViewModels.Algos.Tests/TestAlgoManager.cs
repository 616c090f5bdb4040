using System.Diagnostics.CodeAnalysis;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// The algo manager the program hands the view models (IExecutionAlgoManager), driven by the test
/// until the engine's manager on the SimExchange is in the build.
/// </summary>
public sealed class TestAlgoManager : IExecutionAlgoManager
{
    private readonly List<ISessionAlgo> _algos = [];
    private readonly List<Func<AlgosChanged, Task>> _changed = [];

    /// <summary>
    /// Adds the algo to the session and tells the subscribers, as the engine does when one is created.
    /// </summary>
    public Task Add(TestSessionAlgo algo)
    {
        _algos.Add(algo);
        return Raise(algo, AlgoChangedType.Added);
    }

    private async Task Raise(ISessionAlgo algo, AlgoChangedType type)
    {
        foreach (var callback in _changed.ToList())
            await callback(new AlgosChanged { AlgoOverview = new AlgoOverview(algo), EventType = type });
    }

    public List<ISessionAlgo> GetSessionAlgos() => _algos.ToList();

    public bool TryGetSessionAlgo(Guid algoGuid, [MaybeNullWhen(false)] out ISessionAlgo sessionAlgo)
    {
        sessionAlgo = _algos.FirstOrDefault(x => x.GetAlgoGuid() == algoGuid);
        return sessionAlgo != null;
    }

    public Task<ISessionAlgo?> GetHistoricalAlgo(Guid algoGuid) => Task.FromResult<ISessionAlgo?>(null);
    public Task<List<AlgoOverview>> GetCachedHistoricalAlgos() => Task.FromResult(new List<AlgoOverview>());

    public async Task<bool> ArchiveAlgo(ISessionAlgo algo)
    {
        await Raise(algo, AlgoChangedType.Archived);
        return true;
    }

    public Task RemoveArchivedAlgoFromCache(Guid algoGuid) => Task.CompletedTask;
    public Task SaveAlgoWithNotesChanges(Guid algoGuid, string notes) => Task.CompletedTask;

    public bool CanUnloadOrReloadKeysBecauseOfRunningAlgos(List<ApiKeyDTO> apiKeyDTOs, out string message)
    {
        message = string.Empty;
        return true;
    }

    public void SubscribeToAlgoInfoNotifications(SWSubscribeType subscribeType, Func<AlgoInfoDTO, Task> callback) { }
    public void SubscribeToAlgoFeedbackNotifications(SWSubscribeType subscribeType, Func<ExecutionAlgoFeedbackDTO, Task> callback) { }
    public void SubscribeToAlgoTradeFeedbackNotifications(SWSubscribeType subscribeType, Func<AlgoOrderPlacementFeedback, Task> callback) { }

    public void SubscribeToAlgosChangedNotifications(SWSubscribeType subscribeType, Func<AlgosChanged, Task> callback)
    {
        if (subscribeType == SWSubscribeType.Unsubscribe) _changed.Remove(callback);
        else _changed.Add(callback);
    }
}

/// <summary>
/// One TWAP (time slice) algo of the session: its info, feedback, orders and log, which the test
/// moves on as the engine would.
/// </summary>
public sealed class TestSessionAlgo : ISessionAlgo
{
    private readonly TimeSliceParams _params;
    private readonly List<Func<AlgoInfoDTO, Task>> _info = [];
    private readonly List<Func<ExecutionAlgoFeedbackDTO, Task>> _feedback = [];
    private readonly List<Func<AlgoLogEntryDTO, Task>> _logs = [];
    private readonly List<Func<AlgoOrders, Task>> _orders = [];

    public TestSessionAlgo(ApiKeyDTO key, string symbolSW, decimal quantity)
    {
        _params = new TimeSliceParams
        {
            ApiKeyDTO = key,
            SymbolSW = symbolSW,
            TotalOrderQuantity = quantity,
            OrderSide = quantity >= 0 ? OrderSide.Bid : OrderSide.Ask,
            TotalTimeSpanInSeconds = 600,
            IndividualOrderQuantity = quantity / 10,
        };
        Info = new AlgoInfoDTO
        {
            AlgoGuid = Guid.NewGuid(),
            AlgoName = ExecutionAlgoName.TimeSlice,
            State = AlgorithmState.Ready,
            ExchangeName = key.ExchangeName,
            Site = key.Site,
            AccountName = key.AccountName,
            ApiKeyUniqueId = key.UniqueId,
            SymbolSW = symbolSW,
            SymbolExchange = symbolSW,
            CreationSource = OrderCreationSource.Manual,
            CreatedUTC = DateTime.UtcNow,
        };
        Feedback = new ExecutionAlgoFeedbackDTO { AlgoGuid = Info.AlgoGuid, TotalVolumeToPlace = Math.Abs(quantity), UserCurrencyAtTimeOfCreation = "USD" };
    }

    public AlgoInfoDTO Info { get; private set; }
    public ExecutionAlgoFeedbackDTO Feedback { get; private set; }
    public List<SWOrderDTO> Orders { get; } = [];
    public List<AlgoLogEntryDTO> Logs { get; } = [];

    /// <summary>
    /// One child order filled on the exchange: the order, the feedback and a log line go out as the
    /// engine reports them.
    /// </summary>
    public async Task Fill(SWOrderDTO order, decimal price, string message)
    {
        Orders.Add(order);
        foreach (var callback in _orders.ToList())
            await callback(new AlgoOrders { AlgoGuid = Info.AlgoGuid, Orders = [order] });

        Feedback = Feedback with
        {
            FilledVolume = Feedback.FilledVolume + (order.FilledQuantity ?? 0),
            VolumePlaced = Feedback.VolumePlaced + order.QuantityExchange,
            AverageExecutionPrice = price,
            TotalNumberOfOrdersPlaced = Feedback.TotalNumberOfOrdersPlaced + 1,
            NumberOfSuccessfulOrders = Feedback.NumberOfSuccessfulOrders + 1,
            FeedbackDateTimeUTC = DateTime.UtcNow,
        };
        foreach (var callback in _feedback.ToList())
            await callback(Feedback);

        var entry = new AlgoLogEntryDTO(DateTime.UtcNow, AlgoEventType.Info, message, Info.AlgoGuid.ToString());
        Logs.Add(entry);
        foreach (var callback in _logs.ToList())
            await callback(entry);
    }

    private async Task SetState(AlgorithmState state, AlgorithmStopReason reason = AlgorithmStopReason.None)
    {
        Info = Info with { State = state, AlgoStopReason = reason, StartedUTC = Info.StartedUTC ?? DateTime.UtcNow };
        foreach (var callback in _info.ToList())
            await callback(Info);
    }

    public Task Start() => SetState(AlgorithmState.Running);
    public Task Stop(AlgorithmStopReason stopReason) => SetState(AlgorithmState.Stopped, stopReason);

    public Guid GetAlgoGuid() => Info.AlgoGuid;
    public AlgoInfoDTO GetAlgoInfo() => Info;
    public Type GetParamType() => typeof(TimeSliceParams);
    public ExecutionAlgoParameters GetParamsBase() => _params;
    public ExecutionAlgoFeedbackDTO GetFeedbackBase() => Feedback;
    public AccountInstrumentDTO? GetAccountInstrumentAtCreation() => null;
    public IReadOnlyList<string> GetExchangeOrderIds() => Orders.Select(x => x.Id).ToList();
    public List<AlgoLogEntryDTO> GetRecentAlgoLogs() => Logs.ToList();
    public List<SWOrderDTO> GetOrders() => Orders.ToList();
    public List<SWFillDTO> GetFills() => [];
    public string GetSerialisedAlgoToPersist() => string.Empty;
    public Task<AlgoCreationFeedback> Create(ExecutionAlgoParameters prms, OrderCreationSource creationSource) => Task.FromResult(new AlgoCreationFeedback(Info.AlgoGuid.ToString()));
    public Task AcknowledgeFailedAlgoOrders() => Task.CompletedTask;
    public Task<AlgoInfoDTO> CancelAllOpenOrdersForAlgoInTerminalStateAndReturnAlgoInfo() => Task.FromResult(Info);
    public Task<SendAlgoLogsFeedback> SendAlgoLogs(string userExplanation = null!) => Task.FromResult(new SendAlgoLogsFeedback(Info.AlgoGuid, Info));

    private static Task<bool> Subscribe<T>(List<Func<T, Task>> list, SWSubscribeType subscribe, Func<T, Task> callback)
    {
        if (subscribe == SWSubscribeType.Unsubscribe) list.Remove(callback);
        else list.Add(callback);
        return Task.FromResult(true);
    }

    public Task<bool> SubscribeToLogNotifications(SWSubscribeType subscribe, Func<AlgoLogEntryDTO, Task> callback) => Subscribe(_logs, subscribe, callback);
    public Task<bool> SubscribeToInfoNotifications(SWSubscribeType subscribe, Func<AlgoInfoDTO, Task> callback) => Subscribe(_info, subscribe, callback);
    public Task<bool> SubscribeToFeedbackNotifications(SWSubscribeType subscribe, Func<ExecutionAlgoFeedbackDTO, Task> callback) => Subscribe(_feedback, subscribe, callback);
    public Task<bool> SubscribeToOrderDeltaNotifications(SWSubscribeType subscribe, Func<AlgoOrders, Task> callback) => Subscribe(_orders, subscribe, callback);
    public Task<bool> SubscribeToOrderPlacementFeedbackNotifications(SWSubscribeType subscribe, Func<AlgoOrderPlacementFeedback, Task> callback) => Task.FromResult(true);
    public AlgoExpectations? GetAlgoExpectationsBase() => null;
    public IReadOnlyList<ExecutionAlgoFeedbackDTO> GetFeedbackSnapshotBases() => [Feedback];
    public Task<List<AlgoLogEntryDTO>> GetAllLogEntriesFromFile() => Task.FromResult(Logs.ToList());
    public List<SWTradeDTO> GetSWTradesInTheFirstTwoMinutesFromStartTime() => [];
    public List<SWSubscription> GetSWSubscriptions() => [];
    public List<SWSubscription> GetSWSubscriptions(object invocationTargetClass) => [];
    public bool WasLoadedFromCache() => false;
    public bool Completed() => Info.State == AlgorithmState.FinishedRunning;
    public void Dispose() { }
}
