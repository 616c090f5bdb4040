/*
 * Holds one balance row for the engine inside an SWBalanceDTO record and exposes its fields as
 * properties that write straight through to that record. Each record-backed setter compares the
 * new value with the stored one through EqualityComparer<T>.Default and raises IsDirty only on a
 * real change, so a caller can assign every field from each update and then check a single flag.
 * The auto-properties near the end live only on this object: they never raise IsDirty and never
 * travel in the copies GetDTO returns. SetBalanceHash derives UniqueId from ApiKeyUniqueId and
 * ExchangeBalanceKey, so both must be set before it is called.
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
    /// One currency balance of one account as the engine keeps it; subscribers get copies through GetDTO. Setting a property to a new value marks it dirty.
    /// </summary>
    public class SWBalance : CCUser, IGetDTO<SWBalanceDTO>
    {
        /// <summary>
        /// The record every backed property reads and writes; the default constructor keeps this
        /// fresh instance, while the DTO constructor replaces it with a copy.
        /// </summary>
        private SWBalanceDTO _dto = new();

        /// <summary>
        /// Raised by any setter that stores a different value and by nothing else here; no code in
        /// this class lowers it, so it stays true until a caller clears it.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Tag lives in the record rather than on this object, so every GetDTO copy carries the
        /// same Tag reference; JsonIgnore only keeps it out of JSON written from this object, and
        /// setting it never raises IsDirty.
        /// </summary>
        [JsonIgnore]
        public object? Tag { get => _dto.Tag; set => _dto.Tag = value; }

        /// <summary>
        /// Leaves the record at its defaults and IsDirty false, so the first setter that assigns a
        /// non-default value marks the balance dirty.
        /// </summary>
        public SWBalance() { }

        /// <summary>
        /// Starts from a copy of dto, as the client side receives it.
        /// </summary>
        public SWBalance(SWBalanceDTO dto)
        {
            // The with expression makes a shallow copy: value fields become independent, but
            // reference members such as Tag still point at the same objects as in dto. IsDirty
            // stays false after this constructor.
            _dto = dto with { };
        }

        public int UniqueId
        {
            get => _dto.UniqueId;
            set
            {
                // Assigning the id it already holds, for example from a repeated SetBalanceHash,
                // leaves IsDirty untouched.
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
                // EqualityComparer<string>.Default compares ordinally and case-sensitively, so a
                // value that differs only in letter case counts as a change and marks the balance
                // dirty.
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
        public string? SWDisplayBaseCurrency
        {
            get => _dto.SWDisplayBaseCurrency;
            set
            {
                // Null and an empty string are different values here, so replacing one with the
                // other marks the balance dirty.
                if (!EqualityComparer<string?>.Default.Equals(_dto.SWDisplayBaseCurrency, value))
                {
                    _dto.SWDisplayBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public string? NftImageUrl
        {
            get => _dto.NftImageUrl;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.NftImageUrl, value))
                {
                    _dto.NftImageUrl = value;
                    IsDirty = true;
                }
            }
        }
        public string? NftImageContentType
        {
            get => _dto.NftImageContentType;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.NftImageContentType, value))
                {
                    _dto.NftImageContentType = value;
                    IsDirty = true;
                }
            }
        }
        public string? NftPreviewUrl
        {
            get => _dto.NftPreviewUrl;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.NftPreviewUrl, value))
                {
                    _dto.NftPreviewUrl = value;
                    IsDirty = true;
                }
            }
        }
        public string? NftPreviewContentType
        {
            get => _dto.NftPreviewContentType;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.NftPreviewContentType, value))
                {
                    _dto.NftPreviewContentType = value;
                    IsDirty = true;
                }
            }
        }
        public string? DexName
        {
            get => _dto.DexName;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.DexName, value))
                {
                    _dto.DexName = value;
                    IsDirty = true;
                }
            }
        }
        public string? Network
        {
            get => _dto.Network;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.Network, value))
                {
                    _dto.Network = value;
                    IsDirty = true;
                }
            }
        }
        public string? Protocol
        {
            get => _dto.Protocol;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.Protocol, value))
                {
                    _dto.Protocol = value;
                    IsDirty = true;
                }
            }
        }
        public string? CoinGeckoSymbol
        {
            get => _dto.CoinGeckoSymbol;
            set
            {
                if (!EqualityComparer<string?>.Default.Equals(_dto.CoinGeckoSymbol, value))
                {
                    _dto.CoinGeckoSymbol = value;
                    IsDirty = true;
                }
            }
        }
        public CoinClassification Classification
        {
            get => _dto.Classification;
            set
            {
                if (!EqualityComparer<CoinClassification>.Default.Equals(_dto.Classification, value))
                {
                    _dto.Classification = value;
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
        public decimal? PriceInUserCurrency
        {
            get => _dto.PriceInUserCurrency;
            set
            {
                // Decimal equality ignores trailing zeros: with 1.50 stored, assigning 1.5
                // compares equal, raises nothing and leaves 1.50 in the record.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.PriceInUserCurrency, value))
                {
                    _dto.PriceInUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BaseCurrency_NAV
        {
            get => _dto.BaseCurrency_NAV;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(BaseCurrency_NAV, value))
                {
                    // Null is stored as 0, so after any set the getter returns a number rather
                    // than null. Because the check compares an incoming null with that stored 0,
                    // assigning null again counts as a change every time and raises IsDirty.
                    _dto.BaseCurrency_NAV = value ?? 0;
                    IsDirty = true;
                }
            }
        }
        public decimal? BaseCurrency_Available
        {
            get => _dto.BaseCurrency_Available;
            set
            {
                // Unlike BaseCurrency_NAV, null is stored as null here, so assigning null over 0
                // is a change and the getter then returns null.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BaseCurrency_Available, value))
                {
                    _dto.BaseCurrency_Available = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BaseCurrency_WalletBalance
        {
            get => _dto.BaseCurrency_WalletBalance;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BaseCurrency_WalletBalance, value))
                {
                    _dto.BaseCurrency_WalletBalance = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BaseCurrency_UPnl
        {
            get => _dto.BaseCurrency_UPnl;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BaseCurrency_UPnl, value))
                {
                    _dto.BaseCurrency_UPnl = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>Realised PnL and the margins the exchange reports for the coin, in the coin.</summary>
        public decimal? BaseCurrency_RPnl { get; set; }
        /// <summary>
        /// These two margins and the realised PnL above sit outside the record, so a change to them
        /// raises no IsDirty and never appears in a GetDTO copy.
        /// </summary>
        public decimal? BaseCurrency_InitialMargin { get; set; }
        public decimal? BaseCurrency_VariationMargin { get; set; }
        public decimal? UserCurrency_NAV
        {
            get => _dto.UserCurrency_NAV;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.UserCurrency_NAV, value))
                {
                    _dto.UserCurrency_NAV = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? UserCurrency_UPnl
        {
            get => _dto.UserCurrency_UPnl;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.UserCurrency_UPnl, value))
                {
                    _dto.UserCurrency_UPnl = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? UserCurrency_WalletBalance
        {
            get => _dto.UserCurrency_WalletBalance;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.UserCurrency_WalletBalance, value))
                {
                    _dto.UserCurrency_WalletBalance = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BTC_NAV
        {
            get => _dto.BTC_NAV;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BTC_NAV, value))
                {
                    _dto.BTC_NAV = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? BTC_UPnl
        {
            get => _dto.BTC_UPnl;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.BTC_UPnl, value))
                {
                    _dto.BTC_UPnl = value;
                    IsDirty = true;
                }
            }
        }
        public DateTime LastUpdateTimeUTC
        {
            get => _dto.LastUpdateTimeUTC;
            set
            {
                // DateTime equality compares ticks and ignores Kind, so restamping the same
                // instant with a different Kind does not mark the balance dirty.
                if (!EqualityComparer<DateTime>.Default.Equals(_dto.LastUpdateTimeUTC, value))
                {
                    _dto.LastUpdateTimeUTC = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>The balance's net asset value in US dollars, the pivot for BTC and user currency values.</summary>
        public decimal? USD_NAV { get; set; }
        /// <summary>
        /// Like USD_NAV and ExchangeBalanceKey, these are plain auto-properties outside the record;
        /// they raise no IsDirty and GetDTO copies do not carry them.
        /// </summary>
        public string? CoinGeckoId { get; set; }
        public string? TokenId { get; set; }
        /// <summary>The key the exchange files the balance under, when it differs from the currency.</summary>
        public string? ExchangeBalanceKey { get; set; }
        public decimal? UserCurrency_Available { get; set; }
        
        /// <summary>
        /// Empties the balance, for a coin the exchange no longer reports.
        /// </summary>
        public void SetToZero()
        {
            // Each record-backed field assigned here raises IsDirty only if it held something
            // other than 0, null included, so zeroing a balance that is already all zero leaves
            // IsDirty as it was.
            BaseCurrency_NAV = 0;
            BaseCurrency_Available = 0;
            BaseCurrency_WalletBalance = 0;
            BaseCurrency_UPnl = 0;
            UserCurrency_NAV = 0;
            // UserCurrency_Available here and USD_NAV below are zeroed on this object only;
            // neither reset raises IsDirty or reaches a GetDTO copy.
            UserCurrency_Available = 0;
            UserCurrency_UPnl = 0;
            UserCurrency_WalletBalance = 0;
            BTC_NAV = 0;
            BTC_UPnl = 0;
            USD_NAV = 0;
            // This inherited flag is raised unconditionally, even when every field was already 0
            // and IsDirty stayed false. PriceInUserCurrency, the realised PnL and both margins
            // keep their values.
            IsDirtyForCurrencyConversion = true;
        }

        /// <summary>
        /// One balance per account and exchange balance key.
        /// </summary>
        public void SetBalanceHash()
        {
            // System.HashCode.Combine is seeded randomly per process and string hashes are
            // randomized too, so this id matches only within the process that computed it.
            // ApiKeyUniqueId and ExchangeBalanceKey must be set first; a null ExchangeBalanceKey
            // still combines, so all balances of one account without a key get the same id. The
            // UniqueId setter marks the balance dirty only when the id changes.
            UniqueId = System.HashCode.Combine(ApiKeyUniqueId, ExchangeBalanceKey);
        }

        /// <summary>
        /// A copy, so later changes here do not reach subscribers that already hold it.
        /// </summary>
        public SWBalanceDTO GetDTO() => _dto with { };
    }
}
