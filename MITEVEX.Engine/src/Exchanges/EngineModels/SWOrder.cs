/*
 * Keeps the engine's state for one order inside a private SWOrderDTO. Each tracked property reads
 * and writes that DTO, and its setter stores a value only when the value differs from the stored
 * one; a stored change sets IsDirty. GetDTO returns member-wise copies with IsActive worked out
 * from the current OrderState, so later setter calls do not reach copies already handed out.
 * Nothing here clears IsDirty, so code outside this class decides when a change has been passed
 * on. SetOrderHash reads ApiKeyUniqueId and Id, so it has to run after both are set.
 */
using System.Text.Json.Serialization;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Models.Private
{
    /// <summary>
    /// One order of one account as the engine keeps it; subscribers get copies through GetDTO. Setting a property to a new value marks it dirty.
    /// </summary>
    public class SWOrder : CCUser, IGetDTO<SWOrderDTO>
    {
        /// <summary>
        /// Backing store for every tracked property and for Tag. Only the constructors replace it;
        /// everything else writes into it in place, and GetDTO copies it.
        /// </summary>
        private SWOrderDTO _dto = new();

        /// <summary>
        /// Set to true by any setter that stores a changed value, and never set back to false in
        /// this class. Clearing it after the change has been handled is left to the caller. All
        /// three constructors leave it false, even one that copies a fully filled DTO.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Tag is kept in the DTO but bypasses the change check, so setting it never marks the
        /// order dirty. The attribute keeps it out of JSON written from this object. Copies from
        /// GetDTO and the copying constructor are member-wise, so they refer to the same Tag
        /// object.
        /// </summary>
        [JsonIgnore]
        public object? Tag { get => _dto.Tag; set => _dto.Tag = value; }

        /// <summary>
        /// Starts from the DTO's own default values, because the field initializer runs before this
        /// empty body.
        /// </summary>
        public SWOrder() { }

        /// <summary>
        /// Starts from a copy of dto, as the client side receives it.
        /// </summary>
        public SWOrder(SWOrderDTO dto)
        {
            // The with expression makes a member-wise copy, so later setters here do not change
            // the caller's dto. Reference-typed members such as Tag are still shared with it.
            _dto = dto with { };
        }

        /// <summary>
        /// Only UserCurrency is set; every other field keeps the DTO default.
        /// </summary>
        public SWOrder(string userCurrency)
        {
            // Writes the field directly rather than through the UserCurrency setter, so a newly
            // built order is not dirty.
            _dto.UserCurrency = userCurrency;
        }

        /// <summary>
        /// The setter pattern used by every tracked property: compare the stored value with the new
        /// one through the type's default equality comparer, and write only on a difference. For
        /// example, setting UniqueId from 7 to 7 leaves IsDirty as it was, while 7 to 8 stores 8
        /// and sets IsDirty.
        /// </summary>
        public int UniqueId
        {
            get => _dto.UniqueId;
            set
            {
                // For int this is plain value equality.
                if (!EqualityComparer<int>.Default.Equals(_dto.UniqueId, value))
                {
                    _dto.UniqueId = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Strings compare ordinally and case-sensitively here, so changing "key1" to "KEY1" marks
        /// the order dirty. This value feeds SetOrderHash, but changing it does not update UniqueId
        /// until SetOrderHash is called again.
        /// </summary>
        public string ApiKeyUniqueId
        {
            get => _dto.ApiKeyUniqueId;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.ApiKeyUniqueId, value))
                {
                    _dto.ApiKeyUniqueId = value;
                    IsDirty = true;
                }
            }
        }
        public string AccountName
        {
            get => _dto.AccountName;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.AccountName, value))
                {
                    _dto.AccountName = value;
                    IsDirty = true;
                }
            }
        }
        public string UserCurrency
        {
            get => _dto.UserCurrency;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.UserCurrency, value))
                {
                    _dto.UserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Nullable string: changing null to "" counts as a change, because null and an empty
        /// string are not equal.
        /// </summary>
        public string? SWDisplayBaseCurrency
        {
            get => _dto.SWDisplayBaseCurrency;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.SWDisplayBaseCurrency, value))
                {
                    _dto.SWDisplayBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// The second input to SetOrderHash, along with ApiKeyUniqueId. Like that property,
        /// changing it leaves UniqueId stale until the hash is set again.
        /// </summary>
        public string Id
        {
            get => _dto.Id;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.Id, value))
                {
                    _dto.Id = value;
                    IsDirty = true;
                }
            }
        }
        public string ClientOrderId
        {
            get => _dto.ClientOrderId;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.ClientOrderId, value))
                {
                    _dto.ClientOrderId = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Nullable comparison: null against null is equal and does not mark dirty, while null
        /// against any Guid is a change.
        /// </summary>
        public Guid? SourceGuid
        {
            get => _dto.SourceGuid;
            set
            {
                if (!EqualityComparer<Guid?>.Default.Equals(_dto.SourceGuid, value))
                {
                    _dto.SourceGuid = value;
                    IsDirty = true;
                }
            }
        }
        public BuySell BuySell
        {
            get => _dto.BuySell;
            set
            {
                if (!EqualityComparer<BuySell>.Default.Equals(_dto.BuySell, value))
                {
                    _dto.BuySell = value;
                    IsDirty = true;
                }
            }
        }
        public OrderSide OrderSide
        {
            get => _dto.OrderSide;
            set
            {
                if (!EqualityComparer<OrderSide>.Default.Equals(_dto.OrderSide, value))
                {
                    _dto.OrderSide = value;
                    IsDirty = true;
                }
            }
        }
        public PositionSide PositionSide
        {
            get => _dto.PositionSide;
            set
            {
                if (!EqualityComparer<PositionSide>.Default.Equals(_dto.PositionSide, value))
                {
                    _dto.PositionSide = value;
                    IsDirty = true;
                }
            }
        }
        public OrderType OrderType
        {
            get => _dto.OrderType;
            set
            {
                if (!EqualityComparer<OrderType>.Default.Equals(_dto.OrderType, value))
                {
                    _dto.OrderType = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// IsActive reads this value, and GetDTO copies the result into the DTO it returns. A state
        /// change therefore shows up in the next copy without any separate flag to update.
        /// </summary>
        public OrderState OrderState
        {
            get => _dto.OrderState;
            set
            {
                if (!EqualityComparer<OrderState>.Default.Equals(_dto.OrderState, value))
                {
                    _dto.OrderState = value;
                    IsDirty = true;
                }
            }
        }
        public TimeInForce TimeInForce
        {
            get => _dto.TimeInForce;
            set
            {
                if (!EqualityComparer<TimeInForce>.Default.Equals(_dto.TimeInForce, value))
                {
                    _dto.TimeInForce = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Decimal equality compares value and ignores scale. Setting 1.5 when 1.50 is stored
        /// counts as no change: IsDirty stays as it was and the stored value keeps the form 1.50.
        /// </summary>
        public decimal QuantityExchange
        {
            get => _dto.QuantityExchange;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.QuantityExchange, value))
                {
                    _dto.QuantityExchange = value;
                    IsDirty = true;
                }
            }
        }
        public string QuantityExchangeUnit
        {
            get => _dto.QuantityExchangeUnit;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.QuantityExchangeUnit, value))
                {
                    _dto.QuantityExchangeUnit = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Nullable decimal: changing null to 0 is a change, because null does not equal 0.
        /// Changing 0 to 0.00 is not a change, by the same scale rule as QuantityExchange.
        /// </summary>
        public decimal? Price
        {
            get => _dto.Price;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Price, value))
                {
                    _dto.Price = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? AveragePrice
        {
            get => _dto.AveragePrice;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.AveragePrice, value))
                {
                    _dto.AveragePrice = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// A decimal of the same value with a different scale, for example 2 replacing 2.0, leaves
        /// IsDirty and the stored form unchanged.
        /// </summary>
        public decimal? FilledQuantity
        {
            get => _dto.FilledQuantity;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FilledQuantity, value))
                {
                    _dto.FilledQuantity = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? FilledQuantityQuote
        {
            get => _dto.FilledQuantityQuote;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FilledQuantityQuote, value))
                {
                    _dto.FilledQuantityQuote = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? TriggerPrice
        {
            get => _dto.TriggerPrice;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.TriggerPrice, value))
                {
                    _dto.TriggerPrice = value;
                    IsDirty = true;
                }
            }
        }
        public TriggerReferencePrice? TriggerReferencePrice
        {
            get => _dto.TriggerReferencePrice;
            set
            {
                if (!EqualityComparer<TriggerReferencePrice?>.Default.Equals(_dto.TriggerReferencePrice, value))
                {
                    _dto.TriggerReferencePrice = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? TriggerOffsetPrice
        {
            get => _dto.TriggerOffsetPrice;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.TriggerOffsetPrice, value))
                {
                    _dto.TriggerOffsetPrice = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// The three fee properties are tracked one by one, so converting a fee can mark the order
        /// dirty once or several times. The flag ends up true either way.
        /// </summary>
        public decimal? FeesQuoteCurrency
        {
            get => _dto.FeesQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FeesQuoteCurrency, value))
                {
                    _dto.FeesQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? FeesBaseCurrency
        {
            get => _dto.FeesBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FeesBaseCurrency, value))
                {
                    _dto.FeesBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? FeesUserCurrency
        {
            get => _dto.FeesUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FeesUserCurrency, value))
                {
                    _dto.FeesUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Plain bool comparison: only an actual flip from false to true or back sets IsDirty.
        /// </summary>
        public bool PostOnly
        {
            get => _dto.PostOnly;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.PostOnly, value))
                {
                    _dto.PostOnly = value;
                    IsDirty = true;
                }
            }
        }
        public bool ReduceOnly
        {
            get => _dto.ReduceOnly;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.ReduceOnly, value))
                {
                    _dto.ReduceOnly = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Nullable bool has three distinct values; null to false counts as a change.
        /// </summary>
        public bool? ExecutionAlgoOrder
        {
            get => _dto.ExecutionAlgoOrder;
            set
            {
                if (!EqualityComparer<bool?>.Default.Equals(_dto.ExecutionAlgoOrder, value))
                {
                    _dto.ExecutionAlgoOrder = value;
                    IsDirty = true;
                }
            }
        }
        public bool BotOrder
        {
            get => _dto.BotOrder;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.BotOrder, value))
                {
                    _dto.BotOrder = value;
                    IsDirty = true;
                }
            }
        }
        public OrderCreationSource OrderCreationSource
        {
            get => _dto.OrderCreationSource;
            set
            {
                if (!EqualityComparer<OrderCreationSource>.Default.Equals(_dto.OrderCreationSource, value))
                {
                    _dto.OrderCreationSource = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// DateTime equality compares ticks only and ignores Kind. A value with the same ticks but
        /// a different Kind is not stored, so the old Kind remains.
        /// </summary>
        public DateTime ExchangeOrPOCOCreationTimeUTC
        {
            get => _dto.ExchangeOrPOCOCreationTimeUTC;
            set
            {
                if (!EqualityComparer<DateTime>.Default.Equals(_dto.ExchangeOrPOCOCreationTimeUTC, value))
                {
                    _dto.ExchangeOrPOCOCreationTimeUTC = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Any difference in ticks, down to 100 nanoseconds, counts as a change and marks the order
        /// dirty.
        /// </summary>
        public DateTime LastUpdateTimeUTC
        {
            get => _dto.LastUpdateTimeUTC;
            set
            {
                if (!EqualityComparer<DateTime>.Default.Equals(_dto.LastUpdateTimeUTC, value))
                {
                    _dto.LastUpdateTimeUTC = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Null against a time is a change. Two times with equal ticks but different Kind are equal
        /// here, as with ExchangeOrPOCOCreationTimeUTC.
        /// </summary>
        public DateTime? OrderCompletionTimeSWUTC
        {
            get => _dto.OrderCompletionTimeSWUTC;
            set
            {
                if (!EqualityComparer<DateTime?>.Default.Equals(_dto.OrderCompletionTimeSWUTC, value))
                {
                    _dto.OrderCompletionTimeSWUTC = value;
                    IsDirty = true;
                }
            }
        }
        public bool CanAmendOrder
        {
            get => _dto.CanAmendOrder;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.CanAmendOrder, value))
                {
                    _dto.CanAmendOrder = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Plain int comparison. No code here computes this value; it is stored as given.
        /// </summary>
        public int InstrumentHashCode
        {
            get => _dto.InstrumentHashCode;
            set
            {
                if (!EqualityComparer<int>.Default.Equals(_dto.InstrumentHashCode, value))
                {
                    _dto.InstrumentHashCode = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                if (!EqualityComparer<ExchangeName>.Default.Equals(_dto.ExchangeName, value))
                {
                    _dto.ExchangeName = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeSite ExchangeSite
        {
            get => _dto.ExchangeSite;
            set
            {
                if (!EqualityComparer<ExchangeSite>.Default.Equals(_dto.ExchangeSite, value))
                {
                    _dto.ExchangeSite = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Ordinal, case-sensitive comparison, as with the other string properties.
        /// </summary>
        public string SymbolExchange
        {
            get => _dto.SymbolExchange;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolExchange, value))
                {
                    _dto.SymbolExchange = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeInstrumentKind ExchangeInstrumentKind
        {
            get => _dto.ExchangeInstrumentKind;
            set
            {
                if (!EqualityComparer<ExchangeInstrumentKind>.Default.Equals(_dto.ExchangeInstrumentKind, value))
                {
                    _dto.ExchangeInstrumentKind = value;
                    IsDirty = true;
                }
            }
        }
        public InstrumentKind InstrumentKind
        {
            get => _dto.InstrumentKind;
            set
            {
                if (!EqualityComparer<InstrumentKind>.Default.Equals(_dto.InstrumentKind, value))
                {
                    _dto.InstrumentKind = value;
                    IsDirty = true;
                }
            }
        }
        public string BaseCurrency
        {
            get => _dto.BaseCurrency;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.BaseCurrency, value))
                {
                    _dto.BaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public string QuoteCurrency
        {
            get => _dto.QuoteCurrency;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.QuoteCurrency, value))
                {
                    _dto.QuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Nullable string: null and "" are different values, so either change marks the order
        /// dirty.
        /// </summary>
        public string? SettlementCurrency
        {
            get => _dto.SettlementCurrency;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.SettlementCurrency, value))
                {
                    _dto.SettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Compared like the other DateTime values: by ticks, with Kind ignored.
        /// </summary>
        public DateTime? ExpiryDateTime
        {
            get => _dto.ExpiryDateTime;
            set
            {
                if (!EqualityComparer<DateTime?>.Default.Equals(_dto.ExpiryDateTime, value))
                {
                    _dto.ExpiryDateTime = value;
                    IsDirty = true;
                }
            }
        }
        public OptionKind OptionKind
        {
            get => _dto.OptionKind;
            set
            {
                if (!EqualityComparer<OptionKind>.Default.Equals(_dto.OptionKind, value))
                {
                    _dto.OptionKind = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Last tracked property; the members below are stored outside the DTO.
        /// </summary>
        public decimal? StrikePrice
        {
            get => _dto.StrikePrice;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.StrikePrice, value))
                {
                    _dto.StrikePrice = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>The fee as the exchange reported it, in ExchangeFeeCurrency.</summary>
        public decimal? ExchangeFee { get; set; }
        /// <summary>When the exchange says it received the order, and its own state and time-in-force texts.</summary>
        public DateTime? TimeReceivedAsReportedByExchange { get; set; }
        /// <summary>
        /// From ExchangeFee down, the properties are auto-properties on this object, not fields of
        /// _dto. Setting them never changes IsDirty, and their values are not written into the
        /// copies GetDTO returns.
        /// </summary>
        public string? OrderStateString { get; set; }
        public string? TimeInForceString { get; set; }
        public string? ExchangeFeeCurrency { get; set; }
        /// <summary>True while ExchangeFee still has to be converted into the fee fields.</summary>
        public bool FeeToBeConverted { get; set; }
        /// <summary>
        /// Kept only on this object, so subscribers to GetDTO do not see it.
        /// </summary>
        public decimal? FilledQuantityUserCurrency { get; set; }
        /// <summary>
        /// Starts at zero. The code here never increments or checks it.
        /// </summary>
        public int NumberOfRefreshAttempts { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue until assigned. Because it is not tracked, updating it
        /// leaves IsDirty unchanged.
        /// </summary>
        public DateTime LastReconTimeUTC { get; set; }
        
        /// <summary>
        /// Whether the order can still trade: it is received, open, partly filled or not yet
        /// triggered.
        /// </summary>
        public bool IsActive() => OrderState is OrderState.Received or OrderState.Open or OrderState.PartFilled or OrderState.Untriggered;

        /// <summary>
        /// One order per account and exchange order id.
        /// </summary>
        public void SetOrderHash()
        {
            // HashCode.Combine is seeded at random for each process, so the same key and id give
            // different UniqueId values in different runs. The value is meaningful only within one
            // process. It is assigned through the UniqueId setter, so the order becomes dirty only
            // if the hash differs from the stored one.
            UniqueId = System.HashCode.Combine(ApiKeyUniqueId, Id);
        }

        /// <summary>
        /// A copy, so later changes here do not reach subscribers that already hold it.
        /// </summary>
        public SWOrderDTO GetDTO() => _dto with { IsActive = IsActive() };
    }
}
