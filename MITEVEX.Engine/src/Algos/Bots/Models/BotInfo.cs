using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Bots.Models;

/// <summary>
/// The bot's identity and state as the bot keeps them. Each setter marks the info dirty when the
/// value changes, which is how the bot knows to log and publish it; GetDTO hands out a copy.
/// </summary>
public class BotInfo
{
    private readonly BotInfoDTO _dto;

    public BotInfo(IClock clock, Guid botGuid)
    {
        _dto = new BotInfoDTO { BotGuid = botGuid, State = BotState.Uninitiated, MaxNumberOfItemsInFeedbackSnapshots = 1000 };
        ConstructedUTC = clock.UTCNow;
        IsDirty = true;
    }

    public BotInfo(IClock clock, BotInfoDTO botInfo)
    {
        _dto = new BotInfoDTO
        {
            BotGuid = botInfo.BotGuid, BotName = botInfo.BotName, State = botInfo.State, DisplayState = botInfo.DisplayState,
            StartedUTC = botInfo.StartedUTC, MaxNumberOfItemsInFeedbackSnapshots = botInfo.MaxNumberOfItemsInFeedbackSnapshots,
        };
        ConstructedUTC = clock.UTCNow;
    }

    public bool IsDirty { get; set; }
    public DateTime ConstructedUTC { get; }
    public DateTime? CreatedUTC { get; set; }
    public OrderCreationSource CreationSource { get; set; }

    /// <summary>
    /// Set once the bot has traded to even out its legs.
    /// </summary>
    public bool ThereWereRebalancingTrades { get; set; }

    public BotInfoDTO GetDTO() => new()
    {
        BotGuid = _dto.BotGuid, BotName = _dto.BotName, State = _dto.State, DisplayState = _dto.DisplayState,
        StartedUTC = _dto.StartedUTC, MaxNumberOfItemsInFeedbackSnapshots = _dto.MaxNumberOfItemsInFeedbackSnapshots,
    };

    private void Set<T>(T current, T value, Action<T> set)
    {
        if (!EqualityComparer<T>.Default.Equals(current, value))
        {
            set(value);
            IsDirty = true;
        }
    }

    public Guid BotGuid => _dto.BotGuid;
    public BotName BotName { get => _dto.BotName; set => Set(_dto.BotName, value, v => _dto.BotName = v); }
    public BotState State { get => _dto.State; set => Set(_dto.State, value, v => _dto.State = v); }
    public BotDisplayState DisplayState { get => _dto.DisplayState; set => Set(_dto.DisplayState, value, v => _dto.DisplayState = v); }
    public DateTime? StartedUTC { get => _dto.StartedUTC; set => Set(_dto.StartedUTC, value, v => _dto.StartedUTC = v); }
    public int MaxNumberOfItemsInFeedbackSnapshots => _dto.MaxNumberOfItemsInFeedbackSnapshots;
}

/// <summary>
/// The feedback a bot keeps while it runs, on the bot's own feedback record; GetDTO hands out a
/// copy stamped with the time it was taken.
/// </summary>
public class BotFeedback
{
    protected readonly IClock _clock;
    protected readonly BotFeedbackDTO _dto;

    public BotFeedback(IClock clock, BotFeedbackDTO feedback)
    {
        _clock = clock;
        _dto = feedback;
    }

    public bool IsDirty { get; set; }

    public Guid BotGuid { get => _dto.BotGuid; set => _dto.BotGuid = value; }

    public Dictionary<Guid, MITEVEX.Models.EngineModels.AvailableBalanceDTO> BotLegAvailableBalances => _dto.BotLegAvailableBalances;

    public MITEVEX.Models.UtilitiesModels.OnlineStatus OnlineStatus
    {
        get => _dto.OnlineStatus;
        set { if (_dto.OnlineStatus != value) { _dto.OnlineStatus = value; IsDirty = true; } }
    }

    public virtual BotFeedbackDTO GetDTO()
    {
        var copy = (BotFeedbackDTO)MITEVEX.Core.Utilities.SWSerializer.Deserialize(MITEVEX.Core.Utilities.SWSerializer.Serialize<BotFeedbackDTO>(_dto), typeof(BotFeedbackDTO))!;
        copy.UpdatedDateTimeUTC = _clock.UTCNow;
        return copy;
    }
}

/// <summary>
/// An order's size as asked for in the user's currency, and as it goes to the exchange after
/// conversion and rounding. The outputs stay null when the conversion failed.
/// </summary>
public class OrderQuantities
{
    public decimal SignedInputQuantityInUserCurrency { get; set; }
    public decimal? SignedOutputQuantityInDefaultCurrency { get; set; }
    public decimal? SignedOutputQuantityInUserCurrency { get; set; }
}

/// <summary>
/// What is saved of a bot between sessions.
/// </summary>
public class PersistedBot<TParams, TFeedback>
{
    public TParams BotParameters { get; set; }
    public object? BotExpectations { get; set; }
    public BotInfoDTO BotInfo { get; set; }
    public TFeedback BotFeedback { get; set; }
    public List<TFeedback> BotFeedbackSnapshots { get; set; } = new();
    public List<BotTradeFeedbackDTO> BotTradeFeedback { get; set; } = new();
}
