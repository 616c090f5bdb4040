/*
 * Holds the trading rules and identity of one instrument inside an SWInstrumentDTO record, with
 * every property writing through to that record. Each setter compares old and new values with
 * EqualityComparer<T>.Default and raises IsDirty only on a difference, so a refresh that assigns
 * every field leaves a clean instrument clean when nothing changed. Because a with expression
 * clones a record through its virtual copy, GetDTO and the copying constructor keep the runtime
 * type of whatever DTO the protected field holds. SetSWInstrumentHash derives HashCode from three
 * identity properties, and CalculateAPR passes the whole instrument to InstrumentHelper.
 */
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Models.Public
{
    /// <summary>
    /// One instrument of one exchange as its bob keeps it; subscribers get copies through GetDTO.
    /// Setting a property to a new value marks it dirty, so the bob sends only what changed.
    /// </summary>
    public class SWInstrument : ISWInstrument, IGetDTO<SWInstrumentDTO>
    {
        /// <summary>
        /// An account instrument keeps its own DTO type here.
        /// </summary>
        protected SWInstrumentDTO _dto = new();

        /// <summary>
        /// Starts with a fresh record at its defaults and IsDirty false; each later non-default
        /// assignment raises IsDirty.
        /// </summary>
        public SWInstrument() { }

        /// <summary>
        /// Starts from a copy of dto, as the client side receives it.
        /// </summary>
        public SWInstrument(SWInstrumentDTO dto)
        {
            // Shallow copy: value fields become independent, but both List<TimeInForce> properties
            // still point at the same lists as dto, so changing those lists in place shows up on
            // both sides. IsDirty stays false.
            _dto = dto with { };
        }

        /// <summary>
        /// Raised only by setters that store a new value; nothing here resets it, so it keeps
        /// reporting a change until the caller clears it.
        /// </summary>
        public bool IsDirty { get; set; }

        public int HashCode
        {
            get => _dto.HashCode;
            set
            {
                // An equal hash leaves IsDirty as it was, so calling SetSWInstrumentHash again
                // when the identity has not moved adds no change of its own.
                if (!EqualityComparer<int>.Default.Equals(_dto.HashCode, value))
                {
                    _dto.HashCode = value;
                    IsDirty = true;
                }
            }
        }
        public int BobId
        {
            get => _dto.BobId;
            set
            {
                // Plain int comparison; assigning the same id again during a refresh raises
                // nothing.
                if (!EqualityComparer<int>.Default.Equals(_dto.BobId, value))
                {
                    _dto.BobId = value;
                    IsDirty = true;
                }
            }
        }
        public ExchangeName ExchangeName
        {
            get => _dto.ExchangeName;
            set
            {
                // A change here raises IsDirty but leaves HashCode as it was until
                // SetSWInstrumentHash runs again.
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
        public string SymbolExchange
        {
            get => _dto.SymbolExchange;
            set
            {
                // Ordinal, case-sensitive: a symbol that differs only in letter case is a change.
                // SetSWInstrumentHash reads SymbolSW, not this symbol.
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolExchange, value))
                {
                    _dto.SymbolExchange = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolSW
        {
            get => _dto.SymbolSW;
            set
            {
                // A new value does not update HashCode by itself; SetSWInstrumentHash has to run
                // afterwards for the hash to follow.
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolSW, value))
                {
                    _dto.SymbolSW = value;
                    IsDirty = true;
                }
            }
        }
        public string ExchangeTradingView
        {
            get => _dto.ExchangeTradingView;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.ExchangeTradingView, value))
                {
                    _dto.ExchangeTradingView = value;
                    IsDirty = true;
                }
            }
        }
        public string SymbolTradingView
        {
            get => _dto.SymbolTradingView;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.SymbolTradingView, value))
                {
                    _dto.SymbolTradingView = value;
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
                // Stored separately from ExchangeInstrumentKind; no setter keeps the two in step,
                // so each must be assigned on its own.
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
        public string? SettlementCurrency
        {
            get => _dto.SettlementCurrency;
            set
            {
                // Null and an empty string are different values here, so switching between them
                // marks the instrument dirty.
                if (!EqualityComparer<string?>.Default.Equals(_dto.SettlementCurrency, value))
                {
                    _dto.SettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public bool SWInstrumentTradeable
        {
            get => _dto.SWInstrumentTradeable;
            set
            {
                // Stored as given; nothing in this class derives it from the other fields.
                if (!EqualityComparer<bool>.Default.Equals(_dto.SWInstrumentTradeable, value))
                {
                    _dto.SWInstrumentTradeable = value;
                    IsDirty = true;
                }
            }
        }
        public bool DerivativeUnderlyingForCurrencyConversion
        {
            get => _dto.DerivativeUnderlyingForCurrencyConversion;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.DerivativeUnderlyingForCurrencyConversion, value))
                {
                    _dto.DerivativeUnderlyingForCurrencyConversion = value;
                    IsDirty = true;
                }
            }
        }
        public FuturePeriodicity FuturePeriodicity
        {
            get => _dto.FuturePeriodicity;
            set
            {
                // Stored and compared independently of ExpiryDateTime; neither setter checks the
                // other.
                if (!EqualityComparer<FuturePeriodicity>.Default.Equals(_dto.FuturePeriodicity, value))
                {
                    _dto.FuturePeriodicity = value;
                    IsDirty = true;
                }
            }
        }
        public DateTime? ExpiryDateTime
        {
            get => _dto.ExpiryDateTime;
            set
            {
                // Compared by ticks with Kind ignored; null and any date differ, so clearing an
                // expiry is a change.
                if (!EqualityComparer<DateTime?>.Default.Equals(_dto.ExpiryDateTime, value))
                {
                    _dto.ExpiryDateTime = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Multiplier
        {
            get => _dto.Multiplier;
            set
            {
                // Decimal equality ignores scale: with 0.001 stored, assigning 0.0010 compares
                // equal, raises nothing and keeps 0.001. Null and 0 differ.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Multiplier, value))
                {
                    _dto.Multiplier = value;
                    IsDirty = true;
                }
            }
        }
        public CurrencyType MultiplierCurrencyType
        {
            get => _dto.MultiplierCurrencyType;
            set
            {
                if (!EqualityComparer<CurrencyType>.Default.Equals(_dto.MultiplierCurrencyType, value))
                {
                    _dto.MultiplierCurrencyType = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? FundingIntervalInMinutes
        {
            get => _dto.FundingIntervalInMinutes;
            set
            {
                // Null and 0 are distinct; assigning 0 where null was stored marks the instrument
                // dirty.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FundingIntervalInMinutes, value))
                {
                    _dto.FundingIntervalInMinutes = value;
                    IsDirty = true;
                }
            }
        }
        public OptionKind OptionKind
        {
            get => _dto.OptionKind;
            set
            {
                // Stored whatever InstrumentKind holds; this setter and the strike setter below do
                // not look at the instrument's kind.
                if (!EqualityComparer<OptionKind>.Default.Equals(_dto.OptionKind, value))
                {
                    _dto.OptionKind = value;
                    IsDirty = true;
                }
            }
        }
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
        public CurrencyType ExposureCurrencyType
        {
            get => _dto.ExposureCurrencyType;
            set
            {
                if (!EqualityComparer<CurrencyType>.Default.Equals(_dto.ExposureCurrencyType, value))
                {
                    _dto.ExposureCurrencyType = value;
                    IsDirty = true;
                }
            }
        }
        public CurrencyType DefaultQuantityCurrencyType
        {
            get => _dto.DefaultQuantityCurrencyType;
            set
            {
                if (!EqualityComparer<CurrencyType>.Default.Equals(_dto.DefaultQuantityCurrencyType, value))
                {
                    _dto.DefaultQuantityCurrencyType = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MinQuantity
        {
            get => _dto.MinQuantity;
            set
            {
                // Each limit is stored as given; the setters check neither sign nor ordering, so a
                // minimum above a maximum is kept as it is.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MinQuantity, value))
                {
                    _dto.MinQuantity = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MaxQuantityLimit
        {
            get => _dto.MaxQuantityLimit;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MaxQuantityLimit, value))
                {
                    _dto.MaxQuantityLimit = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MaxQuantityMarket
        {
            get => _dto.MaxQuantityMarket;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MaxQuantityMarket, value))
                {
                    _dto.MaxQuantityMarket = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MaxValueLimit
        {
            get => _dto.MaxValueLimit;
            set
            {
                // Limit and market maximums are separate fields, each compared and marked on its
                // own; a null maximum stays null and is distinct from 0.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MaxValueLimit, value))
                {
                    _dto.MaxValueLimit = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MaxValueMarket
        {
            get => _dto.MaxValueMarket;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MaxValueMarket, value))
                {
                    _dto.MaxValueMarket = value;
                    IsDirty = true;
                }
            }
        }
        public string MaxValueCurrency
        {
            get => _dto.MaxValueCurrency;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.MaxValueCurrency, value))
                {
                    _dto.MaxValueCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MinValue
        {
            get => _dto.MinValue;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MinValue, value))
                {
                    _dto.MinValue = value;
                    IsDirty = true;
                }
            }
        }
        public string MinValueCurrency
        {
            get => _dto.MinValueCurrency;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.MinValueCurrency, value))
                {
                    _dto.MinValueCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? QuantityStepSize
        {
            get => _dto.QuantityStepSize;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.QuantityStepSize, value))
                {
                    _dto.QuantityStepSize = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ValueStepSize
        {
            get => _dto.ValueStepSize;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ValueStepSize, value))
                {
                    _dto.ValueStepSize = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginAdjustmentIncrementSize
        {
            get => _dto.MarginAdjustmentIncrementSize;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginAdjustmentIncrementSize, value))
                {
                    _dto.MarginAdjustmentIncrementSize = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? PriceStepSize
        {
            get => _dto.PriceStepSize;
            set
            {
                // Scale is ignored in the comparison: with 0.50 stored, assigning 0.5 is no
                // change, so the record keeps 0.50 until a numerically different step arrives.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.PriceStepSize, value))
                {
                    _dto.PriceStepSize = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BidPriceLimitMultiplierUp
        {
            get => _dto.BidPriceLimitMultiplierUp;
            set
            {
                // Stored without a bounds check; the four price-limit multipliers are independent
                // fields, each raising IsDirty only when its own value changes.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BidPriceLimitMultiplierUp, value))
                {
                    _dto.BidPriceLimitMultiplierUp = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BidPriceLimitMultiplierDown
        {
            get => _dto.BidPriceLimitMultiplierDown;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BidPriceLimitMultiplierDown, value))
                {
                    _dto.BidPriceLimitMultiplierDown = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? AskPriceLimitMultiplierUp
        {
            get => _dto.AskPriceLimitMultiplierUp;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.AskPriceLimitMultiplierUp, value))
                {
                    _dto.AskPriceLimitMultiplierUp = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? AskPriceLimitMultiplierDown
        {
            get => _dto.AskPriceLimitMultiplierDown;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.AskPriceLimitMultiplierDown, value))
                {
                    _dto.AskPriceLimitMultiplierDown = value;
                    IsDirty = true;
                }
            }
        }
        public List<TimeInForce> SupportedTimeInForce
        {
            get => _dto.SupportedTimeInForce;
            set
            {
                // List equality is by reference: assigning a new list with the same items marks
                // the instrument dirty, while adding to or removing from the current list raises
                // nothing. GetDTO copies share this list object, so in-place edits reach copies
                // already handed out.
                if (!EqualityComparer<List<TimeInForce>>.Default.Equals(_dto.SupportedTimeInForce, value))
                {
                    _dto.SupportedTimeInForce = value;
                    IsDirty = true;
                }
            }
        }
        public List<TimeInForce> ReduceOnlyTIFSupported
        {
            get => _dto.ReduceOnlyTIFSupported;
            set
            {
                // Same reference comparison as SupportedTimeInForce; if one list object is
                // assigned to both properties, both read and share the same items.
                if (!EqualityComparer<List<TimeInForce>>.Default.Equals(_dto.ReduceOnlyTIFSupported, value))
                {
                    _dto.ReduceOnlyTIFSupported = value;
                    IsDirty = true;
                }
            }
        }
        public bool PostOnlySupported
        {
            get => _dto.PostOnlySupported;
            set
            {
                // A bool flag raises IsDirty only when it flips; assigning the current value again
                // is no change.
                if (!EqualityComparer<bool>.Default.Equals(_dto.PostOnlySupported, value))
                {
                    _dto.PostOnlySupported = value;
                    IsDirty = true;
                }
            }
        }
        public bool MarketOrdersSupported
        {
            get => _dto.MarketOrdersSupported;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.MarketOrdersSupported, value))
                {
                    _dto.MarketOrdersSupported = value;
                    IsDirty = true;
                }
            }
        }
        public bool CanDoNativeAmendOrder
        {
            get => _dto.CanDoNativeAmendOrder;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.CanDoNativeAmendOrder, value))
                {
                    _dto.CanDoNativeAmendOrder = value;
                    IsDirty = true;
                }
            }
        }
        public bool CanCancelAdvancedOrder
        {
            get => _dto.CanCancelAdvancedOrder;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.CanCancelAdvancedOrder, value))
                {
                    _dto.CanCancelAdvancedOrder = value;
                    IsDirty = true;
                }
            }
        }
        public bool MarginModeRequired
        {
            get => _dto.MarginModeRequired;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.MarginModeRequired, value))
                {
                    _dto.MarginModeRequired = value;
                    IsDirty = true;
                }
            }
        }
        public bool NotifyBBOFromOrderBook
        {
            get => _dto.NotifyBBOFromOrderBook;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.NotifyBBOFromOrderBook, value))
                {
                    _dto.NotifyBBOFromOrderBook = value;
                    IsDirty = true;
                }
            }
        }
        public bool ExecutedQuantityMayDifferFromSubmittedQuantityBuy
        {
            get => _dto.ExecutedQuantityMayDifferFromSubmittedQuantityBuy;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.ExecutedQuantityMayDifferFromSubmittedQuantityBuy, value))
                {
                    _dto.ExecutedQuantityMayDifferFromSubmittedQuantityBuy = value;
                    IsDirty = true;
                }
            }
        }
        public bool ExecutedQuantityMayDifferFromSubmittedQuantitySell
        {
            get => _dto.ExecutedQuantityMayDifferFromSubmittedQuantitySell;
            set
            {
                // The buy and sell flags are separate; setting one leaves the other as it was.
                if (!EqualityComparer<bool>.Default.Equals(_dto.ExecutedQuantityMayDifferFromSubmittedQuantitySell, value))
                {
                    _dto.ExecutedQuantityMayDifferFromSubmittedQuantitySell = value;
                    IsDirty = true;
                }
            }
        }
        public bool ReduceOnlyMarketSupported
        {
            get => _dto.ReduceOnlyMarketSupported;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.ReduceOnlyMarketSupported, value))
                {
                    _dto.ReduceOnlyMarketSupported = value;
                    IsDirty = true;
                }
            }
        }
        public string? SWDisplayBaseCurrency
        {
            get => _dto.SWDisplayBaseCurrency;
            set
            {
                // Null and an empty string differ; the display fields are stored independently of
                // BaseCurrency and QuoteCurrency, and no setter fills one from the other.
                if (!EqualityComparer<string?>.Default.Equals(_dto.SWDisplayBaseCurrency, value))
                {
                    _dto.SWDisplayBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public string? SWDisplayQuoteCurrency
        {
            get => _dto.SWDisplayQuoteCurrency;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.SWDisplayQuoteCurrency, value))
                {
                    _dto.SWDisplayQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public int? SWDisplayMultiplier
        {
            get => _dto.SWDisplayMultiplier;
            set
            {
                // Nullable int: null and 0 differ, and a change raises IsDirty like any other
                // field.
                if (!EqualityComparer<int?>.Default.Equals(_dto.SWDisplayMultiplier, value))
                {
                    _dto.SWDisplayMultiplier = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// The instrument's identity as a number that is the same in every process: exchange,
        /// site and symbolSW, hashed as the rest of the program looks instruments up. Set it after
        /// SymbolSW.
        /// </summary>
        public void SetSWInstrumentHash()
        {
            // ExchangeName, ExchangeSite and SymbolSW are all read here, so each must be set
            // first; a later change to any of them leaves HashCode out of date until this runs
            // again. The result passes through the HashCode setter, which marks the instrument
            // dirty only when the hash actually changes.
            HashCode = ExchangeName.GetSWInstrumentHash(ExchangeSite, SymbolSW);
        }

        /// <summary>
        /// A funding rate per funding interval as a yearly rate; null without an interval.
        /// </summary>
        public decimal? CalculateAPR(decimal fundingRate) => InstrumentHelper.CalculateAPR(this, fundingRate);

        /// <summary>
        /// A copy, so later changes here do not reach subscribers that already hold it.
        /// </summary>
        public SWInstrumentDTO GetDTO() => _dto with { };
    }
}
