using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution.Models;

/// <summary>
/// The algo's identity and state as the algo keeps them. Each setter marks the info dirty when the
/// value changes, which is how the algo knows to log and publish it; GetDTO hands out a copy.
/// </summary>
public class InternalAlgoInfo
{
    private readonly IClock _clock;
    private readonly AlgoInfoDTO _dto;

    /// <summary>
    /// The number of feedback snapshots kept before pairs of them are merged.
    /// </summary>
    public int MaxNumberOfItemsInFeedbackSnapshots { get; } = 720;

    public bool IsDirty { get; set; }

    public InternalAlgoInfo(IClock clock, Guid algoGuid)
    {
        _clock = clock;
        _dto = new AlgoInfoDTO { AlgoGuid = algoGuid, CreatedUTC = clock.UTCNow };
        IsDirty = true;
    }

    public InternalAlgoInfo(IClock clock, Guid algoGuid, AlgoInfoDTO algoInfo)
    {
        _clock = clock;
        _dto = algoInfo with { AlgoGuid = algoGuid };
    }

    public AlgoInfoDTO GetDTO() => _dto with { UniqueOrderIds = new SWConcDictionary<string, string>(_dto.UniqueOrderIds) };

    private void Set<T>(T current, T value, Action<AlgoInfoDTO, T> set)
    {
        if (!EqualityComparer<T>.Default.Equals(current, value))
        {
            set(_dto, value);
            IsDirty = true;
        }
    }

    public Guid AlgoGuid { get => _dto.AlgoGuid; set => Set(_dto.AlgoGuid, value, (d, v) => d.AlgoGuid = v); }
    public ExecutionAlgoName AlgoName { get => _dto.AlgoName; set => Set(_dto.AlgoName, value, (d, v) => d.AlgoName = v); }
    public AlgorithmState State { get => _dto.State; set => Set(_dto.State, value, (d, v) => d.State = v); }
    public AlgorithmDisplayState DisplayState { get => _dto.DisplayState; set => Set(_dto.DisplayState, value, (d, v) => d.DisplayState = v); }
    public AlgorithmStopReason AlgoStopReason { get => _dto.AlgoStopReason; set => Set(_dto.AlgoStopReason, value, (d, v) => d.AlgoStopReason = v); }
    public ExchangeName ExchangeName { get => _dto.ExchangeName; set => Set(_dto.ExchangeName, value, (d, v) => d.ExchangeName = v); }
    public ExchangeSite Site { get => _dto.Site; set => Set(_dto.Site, value, (d, v) => d.Site = v); }
    public string AccountName { get => _dto.AccountName; set => Set(_dto.AccountName, value, (d, v) => d.AccountName = v); }
    public string ApiKeyUniqueId { get => _dto.ApiKeyUniqueId; set => Set(_dto.ApiKeyUniqueId, value, (d, v) => d.ApiKeyUniqueId = v); }
    public string SymbolSW { get => _dto.SymbolSW; set => Set(_dto.SymbolSW, value, (d, v) => d.SymbolSW = v); }
    public string SymbolExchange { get => _dto.SymbolExchange; set => Set(_dto.SymbolExchange, value, (d, v) => d.SymbolExchange = v); }
    public OrderCreationSource CreationSource { get => _dto.CreationSource; set => Set(_dto.CreationSource, value, (d, v) => d.CreationSource = v); }
    public DateTime? CreatedUTC { get => _dto.CreatedUTC; set => Set(_dto.CreatedUTC, value ?? _clock.UTCNow, (d, v) => d.CreatedUTC = v); }
    public DateTime? StartedUTC { get => _dto.StartedUTC; set => Set(_dto.StartedUTC, value, (d, v) => d.StartedUTC = v); }
    public DateTime? EndedUTC { get => _dto.EndedUTC; set => Set(_dto.EndedUTC, value, (d, v) => d.EndedUTC = v); }
    public bool HadUnfilledOrders { get => _dto.HadUnfilledOrders; set => Set(_dto.HadUnfilledOrders, value, (d, v) => d.HadUnfilledOrders = v); }
    public bool HadCompleted { get => _dto.HadCompleted; set => Set(_dto.HadCompleted, value, (d, v) => d.HadCompleted = v); }
    public DateTime? LogsSent { get => _dto.LogsSent; set => Set(_dto.LogsSent, value, (d, v) => d.LogsSent = v); }
    public bool ComputerSettingsAllowSleepWhenAlgoStarted { get => _dto.ComputerSettingsAllowSleepWhenAlgoStarted ?? false; set => Set(_dto.ComputerSettingsAllowSleepWhenAlgoStarted, value, (d, v) => d.ComputerSettingsAllowSleepWhenAlgoStarted = v); }

    /// <summary>
    /// The algo hands in a fresh copy of its order ids before each snapshot; a new list of ids is
    /// no change of state, so it does not make the info dirty.
    /// </summary>
    public SWConcDictionary<string, string> UniqueOrderIds { get => _dto.UniqueOrderIds; set => _dto.UniqueOrderIds = value; }
}
