/*
 * Holds one executed trade for the engine inside an SWFillDTO record, with each property writing
 * through to that record and raising IsDirty only when the stored value changes under
 * EqualityComparer<T>.Default. Three constructors cover an empty fill, a copy of a received
 * record, and a fill created with the user's currency already set. SetFillHash turns the account
 * and the exchange trade id into UniqueId, so both must be set before it runs.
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
    /// One trade of one account's order as the engine keeps it; subscribers get copies through GetDTO.
    /// </summary>
    public class SWFill : CCUser, IGetDTO<SWFillDTO>, ISWFill
    {
        /// <summary>
        /// The record all properties read and write; the DTO constructor replaces it with a copy.
        /// </summary>
        private SWFillDTO _dto = new();

        /// <summary>
        /// Stays false after every constructor, including the user-currency one; only a setter that
        /// changes a stored value raises it, and no code here lowers it.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Tag is held in the record, so GetDTO copies share its reference; JsonIgnore keeps it out
        /// of JSON written from this object, and setting it raises no IsDirty.
        /// </summary>
        [JsonIgnore]
        public object? Tag { get => _dto.Tag; set => _dto.Tag = value; }

        public SWFill() { }

        /// <summary>
        /// Starts from a copy of dto, as the client side receives it.
        /// </summary>
        public SWFill(SWFillDTO dto)
        {
            // A shallow copy, so reference members such as Tag are shared with dto; IsDirty stays
            // false.
            _dto = dto with { };
        }

        public SWFill(string userCurrency)
        {
            // Writes the record directly rather than through the UserCurrency setter, so the new
            // fill does not start dirty.
            _dto.UserCurrency = userCurrency;
        }

        public int HashCode
        {
            get => _dto.HashCode;
            set
            {
                // Separate from UniqueId, which SetFillHash fills; nothing in this class computes
                // this value, so it holds whatever a caller assigns.
                if (!EqualityComparer<int>.Default.Equals(_dto.HashCode, value))
                {
                    _dto.HashCode = value;
                    IsDirty = true;
                }
            }
        }
        public int UniqueId
        {
            get => _dto.UniqueId;
            set
            {
                if (!EqualityComparer<int>.Default.Equals(_dto.UniqueId, value))
                {
                    _dto.UniqueId = value;
                    IsDirty = true;
                }
            }
        }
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
        public string Id
        {
            get => _dto.Id;
            set
            {
                // Ordinal, case-sensitive comparison: an id that differs only in letter case
                // counts as a new value, and SetFillHash must run again before UniqueId reflects
                // it.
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
        public string OrderId
        {
            get => _dto.OrderId;
            set
            {
                if (!EqualityComparer<string>.Default.Equals(_dto.OrderId, value))
                {
                    _dto.OrderId = value;
                    IsDirty = true;
                }
            }
        }
        public Guid? SourceGuid
        {
            get => _dto.SourceGuid;
            set
            {
                // Null and Guid.Empty are different values, so replacing one with the other marks
                // the fill dirty.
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
        public decimal Price
        {
            get => _dto.Price;
            set
            {
                // Decimal equality ignores scale: with 100.50 stored, assigning 100.5 compares
                // equal, IsDirty is not raised and the record keeps 100.50.
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Price, value))
                {
                    _dto.Price = value;
                    IsDirty = true;
                }
            }
        }
        public decimal FilledQuantity
        {
            get => _dto.FilledQuantity;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.FilledQuantity, value))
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
                // Null and 0 differ, so a quote quantity going from null to 0 counts as a change.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FilledQuantityQuote, value))
                {
                    _dto.FilledQuantityQuote = value;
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
        public decimal? FilledQuantityUserCurrency
        {
            get => _dto.FilledQuantityUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.FilledQuantityUserCurrency, value))
                {
                    _dto.FilledQuantityUserCurrency = value;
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
        public bool IsMaker
        {
            get => _dto.IsMaker;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.IsMaker, value))
                {
                    _dto.IsMaker = value;
                    IsDirty = true;
                }
            }
        }
        public DateTime ExecutionTimeUTC
        {
            get => _dto.ExecutionTimeUTC;
            set
            {
                // DateTime equality compares ticks and ignores Kind, so the same instant stamped
                // with a different Kind leaves the fill unchanged.
                if (!EqualityComparer<DateTime>.Default.Equals(_dto.ExecutionTimeUTC, value))
                {
                    _dto.ExecutionTimeUTC = value;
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

        /// <summary>
        /// One fill per account and exchange trade id.
        /// </summary>
        public void SetFillHash()
        {
            // System.HashCode.Combine uses a per-process random seed and string hashes are
            // randomized per process, so this id is stable only inside one process. There, equal
            // ApiKeyUniqueId and Id values always give the same UniqueId. The setter marks the
            // fill dirty only when the id actually changes.
            UniqueId = System.HashCode.Combine(ApiKeyUniqueId, Id);
        }

        /// <summary>
        /// A copy, so later changes here do not reach subscribers that already hold it.
        /// </summary>
        public SWFillDTO GetDTO() => _dto with { };
    }
}
