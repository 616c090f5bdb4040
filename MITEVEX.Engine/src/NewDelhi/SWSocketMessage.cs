/*
 * Single envelope for every payload sent over the socket, with one nullable property per kind of
 * content. The senders shown set only one payload per message, for example only AlgoLogs, and
 * leave the rest null, including MessageId and SendingTimeStampUTC. A receiver tells the kind of
 * message apart by which property is non-null. Request and reply are matched through MessageId,
 * which replies copy into their OriginalMessageId.
 */
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;

namespace MITEVEX.Engine.NewDelhi;

public class SWSocketMessage
{
    /// <summary>
    /// Replies and error messages copy this value, so a client can match each reply to the request
    /// that caused it.
    /// </summary>
    public uint MessageId
    {
        get;
        set;
    }

    public DateTime SendingTimeStampUTC
    {
        get;
        set;
    }

    /// <summary>
    /// Must be non-null when the message reaches a subscription manager, which dereferences it with
    /// the null-forgiving operator.
    /// </summary>
    public SubscriptionRequest? SubscriptionRequest
    {
        get;
        set;
    }

    public SubscriptionResponse? SubscriptionResponse
    {
        get;
        set;
    }

    public ErrorResponse? ErrorResponse
    {
        get;
        set;
    }

    /// <summary>
    /// Nullable so that an absent status request can be told apart from an explicit false.
    /// </summary>
    public bool? SubscriptionStatusRequest
    {
        get;
        set;
    }

    public string? PingPong
    {
        get;
        set;
    }

    /// <summary>
    /// Holds the list that a subscription manager's RequestSubscriptionStatus builds. It is empty
    /// when the target could not be resolved.
    /// </summary>
    public List<SubscriptionStatusResponse>? SubscriptionStatusResponses
    {
        get;
        set;
    }

    public List<SWCurrencyDTO>? Currencies
    {
        get;
        set;
    }

    public List<SWInstrumentDTO>? Instruments
    {
        get;
        set;
    }

    public List<CurrencyConverterPrice>? CurrencyConverterPrices
    {
        get;
        set;
    }

    public List<BBODTO>? BBOs
    {
        get;
        set;
    }

    public List<OrderBookSnapshot>? FullOrderbookSnapshots
    {
        get;
        set;
    }

    /// <summary>
    /// Unlike the snapshot property just above, which is a list, deltas travel as a single update
    /// object.
    /// </summary>
    public SWOrderBookUpdate? FullOrderbookDeltas
    {
        get;
        set;
    }

    public List<SWPriceDTO>? Prices
    {
        get;
        set;
    }

    public List<SWTradeDTO>? Trades
    {
        get;
        set;
    }

    public List<SWTradeMetadatumDTO>? TradeMetadata
    {
        get;
        set;
    }

    public List<MarketCandleDTO>? MarketCandles
    {
        get;
        set;
    }

    public BobInfoDTO? BobInfo
    {
        get;
        set;
    }

    /// <summary>
    /// Shares its DTO type with PrivateRestRequestFeedback, so only the property used tells public
    /// feedback from private feedback.
    /// </summary>
    public List<RestRequestFeedbackDTO>? PublicRestRequestFeedback
    {
        get;
        set;
    }

    /// <summary>
    /// Shares its type with PrivateRateLimit, so the property chosen is the only marker of which
    /// limit the snapshot describes.
    /// </summary>
    public RateLimitSnapshotDTO? PublicRateLimit
    {
        get;
        set;
    }

    public List<SWBalanceDTO>? Balances
    {
        get;
        set;
    }

    public List<SWPositionAPIDTO>? Positions
    {
        get;
        set;
    }

    public List<SWOrderAPIDTO>? Orders
    {
        get;
        set;
    }

    public List<SWFillAPIDTO>? Fills
    {
        get;
        set;
    }

    public ReconTriesExceeded? ReconFeedback
    {
        get;
        set;
    }

    public AccountInstrumentsNotification? AccountInstrumentsNotification
    {
        get;
        set;
    }

    public RateLimitSnapshotDTO? PrivateRateLimit
    {
        get;
        set;
    }

    public SWExchangeInfoDTO? SWExchangeInfo
    {
        get;
        set;
    }

    public RequestorHealthDTO? RequestorHealth
    {
        get;
        set;
    }

    public List<RestRequestFeedbackDTO>? PrivateRestRequestFeedback
    {
        get;
        set;
    }

    public BotLogEntryDTO? BotLogs
    {
        get;
        set;
    }

    public BotInfoDTO? BotInfo
    {
        get;
        set;
    }

    public BotFeedbackDTO? BotFeedback
    {
        get;
        set;
    }

    public BotOrdersDTO? BotOrders
    {
        get;
        set;
    }

    public BotTradeFeedbackDTO? BotOrderPlacementFeedback
    {
        get;
        set;
    }

    public BotFeedbackDTO? BotFeedbackSnapshots
    {
        get;
        set;
    }

    public SpreadOrderbookSnapshot? SpreadOrderbookSnapshots
    {
        get;
        set;
    }

    public SpreadCandleDTOExtended? SpreadCandle
    {
        get;
        set;
    }

    /// <summary>
    /// This and the four algo properties after it are filled by the notification callbacks of
    /// AlgoSubscriptionManager, one property per message.
    /// </summary>
    public AlgoLogEntryDTO? AlgoLogs
    {
        get; set;
    }

    public AlgoInfoDTO? AlgoInfo
    {
        get; set;
    }

    public AlgoOrderPlacementFeedback? AlgoOrderPlacementFeedback
    {
        get; set;
    }

    public AlgoOrders? AlgoOrders
    {
        get; set;
    }

    public ExecutionAlgoFeedbackDTO? AlgoFeedback
    {
        get; set;
    }

    public Guid? AutomationId
    {
        get; set;
    }

    public AutomationLogItemBase? AutomationLogItem
    {
        get; set;
    }

    public ConditionUpdateDTO? AutomationConditionUpdate
    {
        get; set;
    }

    public AutomationRevisionUpdateDTO? AutomationRevisionUpdate
    {
        get; set;
    }

    public AutomationUpdateDTO? AutomationUpdate
    {
        get; set;
    }

    public AutomationNotReadyReasonsDTO? AutomationNotReadyReasons
    {
        get; set;
    }

    public AutomationAddedOrRemoved? AutomationAddedOrRemoved
    {
        get; set;
    }
}
