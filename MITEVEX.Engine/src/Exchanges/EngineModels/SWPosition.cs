/*
 * Keeps one position's state in a single SWPositionDTO and exposes each of its fields as a
 * property that reads and writes that DTO directly. A setter stores a value and raises IsDirty
 * only when the value differs from the current one under the type's default equality, so repeated
 * identical updates leave the flag as it was. A few properties live on the wrapper itself rather
 * than in the DTO, so they are missing from GetDTO copies and never touch IsDirty. SetToZero
 * flattens the amounts through the same setters, SetPositionHash derives UniqueId from the account
 * key and position id, and GetDTO hands out a copy of the wrapped DTO.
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
    /// One position of one account as the engine keeps it; subscribers get copies through GetDTO. Setting a property to a new value marks it dirty.
    /// </summary>
    public class SWPosition : CCUser, IGetDTO<SWPositionDTO>
    {
        /// <summary>
        /// The one store for every DTO-backed property: getters read from it and setters write into
        /// it in place. Only the copying constructor replaces it. The default instance means a
        /// position built without a DTO starts from the DTO type's own defaults.
        /// </summary>
        private SWPositionDTO _dto = new();

        /// <summary>
        /// Raised by any DTO-backed setter that actually changes a value, including the ones
        /// SetToZero and SetPositionHash go through. Nothing in this class sets it back to false,
        /// so whoever reads the flag after handling a change has to clear it.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Excluded when this object is serialized with System.Text.Json, yet stored in the DTO, so
        /// GetDTO copies still carry it. Those copies are shallow, so they all refer to the same
        /// Tag object. Unlike the other DTO-backed properties, setting it never raises IsDirty.
        /// </summary>
        [JsonIgnore]
        public object? Tag { get => _dto.Tag; set => _dto.Tag = value; }

        /// <summary>
        /// Leaves the wrapped DTO at its defaults and IsDirty false.
        /// </summary>
        public SWPosition() { }

        /// <summary>
        /// Starts from a copy of dto, as the client side receives it.
        /// </summary>
        public SWPosition(SWPositionDTO dto)
        {
            // Copies dto rather than keeping it, so later setters here never change the caller's
            // instance. The copy is shallow, so a reference-typed field such as Tag is still
            // shared. No setter runs here, so a position filled this way starts with IsDirty false
            // even though every field has a value.
            _dto = dto with { };
        }

        /// <summary>
        /// Normally written by SetPositionHash. A direct assignment is possible, but the next call
        /// to that method replaces it.
        /// </summary>
        public int UniqueId
        {
            get => _dto.UniqueId;
            set
            {
                // Comparing before storing is what keeps IsDirty from flipping on updates that
                // repeat the current value. For int this is a plain numeric comparison.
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
                // The default string comparer is ordinal and case-sensitive, so "ab" replacing
                // "AB" counts as a change. Null and the empty string also count as different from
                // each other.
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
        /// <summary>
        /// The amounts named UserCurrency further down are stored as given. Changing this currency
        /// neither converts nor clears them.
        /// </summary>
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
        /// Nullable, so assigning null over a set value counts as a change and marks the position
        /// dirty.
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
        public PositionSide PositionSide
        {
            get => _dto.PositionSide;
            set
            {
                // Enum values compare by their underlying number, so assigning the side the
                // position already has does nothing.
                if (!EqualityComparer<PositionSide>.Default.Equals(_dto.PositionSide, value))
                {
                    _dto.PositionSide = value;
                    IsDirty = true;
                }
            }
        }
        public decimal QuantityExchange
        {
            get => _dto.QuantityExchange;
            set
            {
                // Decimal equality ignores trailing zeros. When 1.5m is stored, assigning 1.50m
                // counts as equal, so IsDirty is not raised and the stored value keeps its old
                // scale.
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
        public MarginMode MarginMode
        {
            get => _dto.MarginMode;
            set
            {
                if (!EqualityComparer<MarginMode>.Default.Equals(_dto.MarginMode, value))
                {
                    _dto.MarginMode = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? Leverage
        {
            get => _dto.Leverage;
            set
            {
                // For decimal? the comparer treats null and 0 as different values. Going from null
                // to 0 stores 0 and raises IsDirty, while assigning null over null does nothing.
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.Leverage, value))
                {
                    _dto.Leverage = value;
                    IsDirty = true;
                }
            }
        }
        public decimal Delta
        {
            get => _dto.Delta;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Delta, value))
                {
                    _dto.Delta = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// This flag lives in the DTO and so reaches subscribers through GetDTO. CanEditLeverage
        /// below is kept on the wrapper and does not.
        /// </summary>
        public bool CanAdjustMargin
        {
            get => _dto.CanAdjustMargin;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.CanAdjustMargin, value))
                {
                    _dto.CanAdjustMargin = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MaxMarginIncrease
        {
            get => _dto.MaxMarginIncrease;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MaxMarginIncrease, value))
                {
                    _dto.MaxMarginIncrease = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MaxMarginDecrease
        {
            get => _dto.MaxMarginDecrease;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MaxMarginDecrease, value))
                {
                    _dto.MaxMarginDecrease = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>Whether the position's leverage may be changed, as its margin mode allows.</summary>
        public bool CanEditLeverage { get; set; }
        /// <summary>
        /// Stays nullable, unlike EntryQuantityBaseCurrency.
        /// AbsoluteEntryQuantityInCurrentUserCurrency is a separate wrapper property and is not
        /// updated when this one changes.
        /// </summary>
        public decimal? EntryQuantityInCurrentUserCurrency
        {
            get => _dto.EntryQuantityInCurrentUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.EntryQuantityInCurrentUserCurrency, value))
                {
                    _dto.EntryQuantityInCurrentUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? CurrentValueUserCurrency
        {
            get => _dto.CurrentValueUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.CurrentValueUserCurrency, value))
                {
                    _dto.CurrentValueUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// Non-nullable, unlike the mark, last and liquidation prices below, so this getter cannot
        /// show that the entry price is unknown.
        /// </summary>
        public decimal EntryPriceQuoteCurrency
        {
            get => _dto.EntryPriceQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.EntryPriceQuoteCurrency, value))
                {
                    _dto.EntryPriceQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarkPriceQuoteCurrency
        {
            get => _dto.MarkPriceQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarkPriceQuoteCurrency, value))
                {
                    _dto.MarkPriceQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? LastPriceQuoteCurrency
        {
            get => _dto.LastPriceQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.LastPriceQuoteCurrency, value))
                {
                    _dto.LastPriceQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? LiquidationPriceQuoteCurrency
        {
            get => _dto.LiquidationPriceQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.LiquidationPriceQuoteCurrency, value))
                {
                    _dto.LiquidationPriceQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// AbsoluteLiquidationPercentageFromMark is kept apart from this value, and nothing here
        /// keeps the two in step.
        /// </summary>
        public decimal? LiquidationPercentageFromMark
        {
            get => _dto.LiquidationPercentageFromMark;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.LiquidationPercentageFromMark, value))
                {
                    _dto.LiquidationPercentageFromMark = value;
                    IsDirty = true;
                }
            }
        }
        public decimal EntryQuantityBaseCurrency
        {
            // Hides the DTO's nullable field behind a non-nullable decimal, reading a missing
            // value as 0.
            get => _dto.EntryQuantityBaseCurrency ?? default;
            set
            {
                // Compares against the getter rather than the raw DTO field, so null and 0 look
                // equal. If the DTO holds null, assigning 0 returns without storing anything: the
                // field stays null and IsDirty stays as it was. Assigning 2 stores 2 and raises
                // the flag.
                if (!EqualityComparer<decimal>.Default.Equals(EntryQuantityBaseCurrency, value))
                {
                    _dto.EntryQuantityBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal EntryQuantityQuoteCurrency
        {
            get => _dto.EntryQuantityQuoteCurrency ?? default;
            set
            {
                // Follows the same null-as-zero rule. SetToZero on a position whose quote entry
                // quantity was never set leaves the DTO field null.
                if (!EqualityComparer<decimal>.Default.Equals(EntryQuantityQuoteCurrency, value))
                {
                    _dto.EntryQuantityQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ExposureBaseCurrency
        {
            get => _dto.ExposureBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ExposureBaseCurrency, value))
                {
                    _dto.ExposureBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ExposureQuoteCurrency
        {
            get => _dto.ExposureQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ExposureQuoteCurrency, value))
                {
                    _dto.ExposureQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ExposureUserCurrency
        {
            get => _dto.ExposureUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ExposureUserCurrency, value))
                {
                    _dto.ExposureUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? UnrealisedPnLBaseCurrency
        {
            get => _dto.UnrealisedPnLBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.UnrealisedPnLBaseCurrency, value))
                {
                    _dto.UnrealisedPnLBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? UnrealisedPnLQuoteCurrency
        {
            get => _dto.UnrealisedPnLQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.UnrealisedPnLQuoteCurrency, value))
                {
                    _dto.UnrealisedPnLQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? UnrealisedPnLUserCurrency
        {
            get => _dto.UnrealisedPnLUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.UnrealisedPnLUserCurrency, value))
                {
                    _dto.UnrealisedPnLUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? UnrealisedPnLSettlementCurrency
        {
            get => _dto.UnrealisedPnLSettlementCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.UnrealisedPnLSettlementCurrency, value))
                {
                    _dto.UnrealisedPnLSettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? RealisedPnLBaseCurrency
        {
            get => _dto.RealisedPnLBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.RealisedPnLBaseCurrency, value))
                {
                    _dto.RealisedPnLBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? RealisedPnLQuoteCurrency
        {
            get => _dto.RealisedPnLQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.RealisedPnLQuoteCurrency, value))
                {
                    _dto.RealisedPnLQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? RealisedPnLUserCurrency
        {
            get => _dto.RealisedPnLUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.RealisedPnLUserCurrency, value))
                {
                    _dto.RealisedPnLUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? RealisedPnLSettlementCurrency
        {
            get => _dto.RealisedPnLSettlementCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.RealisedPnLSettlementCurrency, value))
                {
                    _dto.RealisedPnLSettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? TotalPnLBaseCurrency
        {
            get => _dto.TotalPnLBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.TotalPnLBaseCurrency, value))
                {
                    _dto.TotalPnLBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? TotalPnLQuoteCurrency
        {
            get => _dto.TotalPnLQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.TotalPnLQuoteCurrency, value))
                {
                    _dto.TotalPnLQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? TotalPnLUserCurrency
        {
            get => _dto.TotalPnLUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.TotalPnLUserCurrency, value))
                {
                    _dto.TotalPnLUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? TotalPnLSettlementCurrency
        {
            get => _dto.TotalPnLSettlementCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.TotalPnLSettlementCurrency, value))
                {
                    _dto.TotalPnLSettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginInitialBaseCurrency
        {
            get => _dto.MarginInitialBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginInitialBaseCurrency, value))
                {
                    _dto.MarginInitialBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginInitialQuoteCurrency
        {
            get => _dto.MarginInitialQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginInitialQuoteCurrency, value))
                {
                    _dto.MarginInitialQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginInitialUserCurrency
        {
            get => _dto.MarginInitialUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginInitialUserCurrency, value))
                {
                    _dto.MarginInitialUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginInitialSettlementCurrency
        {
            get => _dto.MarginInitialSettlementCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginInitialSettlementCurrency, value))
                {
                    _dto.MarginInitialSettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginMaintenanceBaseCurrency
        {
            get => _dto.MarginMaintenanceBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginMaintenanceBaseCurrency, value))
                {
                    _dto.MarginMaintenanceBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginMaintenanceQuoteCurrency
        {
            get => _dto.MarginMaintenanceQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginMaintenanceQuoteCurrency, value))
                {
                    _dto.MarginMaintenanceQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginMaintenanceUserCurrency
        {
            get => _dto.MarginMaintenanceUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginMaintenanceUserCurrency, value))
                {
                    _dto.MarginMaintenanceUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginMaintenanceSettlementCurrency
        {
            get => _dto.MarginMaintenanceSettlementCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginMaintenanceSettlementCurrency, value))
                {
                    _dto.MarginMaintenanceSettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginTotalBaseCurrency
        {
            get => _dto.MarginTotalBaseCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginTotalBaseCurrency, value))
                {
                    _dto.MarginTotalBaseCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginTotalQuoteCurrency
        {
            get => _dto.MarginTotalQuoteCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginTotalQuoteCurrency, value))
                {
                    _dto.MarginTotalQuoteCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginTotalUserCurrency
        {
            get => _dto.MarginTotalUserCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginTotalUserCurrency, value))
                {
                    _dto.MarginTotalUserCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? MarginTotalSettlementCurrency
        {
            get => _dto.MarginTotalSettlementCurrency;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.MarginTotalSettlementCurrency, value))
                {
                    _dto.MarginTotalSettlementCurrency = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ROIExchange
        {
            get => _dto.ROIExchange;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ROIExchange, value))
                {
                    _dto.ROIExchange = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? ROMSW
        {
            get => _dto.ROMSW;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.ROMSW, value))
                {
                    _dto.ROMSW = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? RON
        {
            get => _dto.RON;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.RON, value))
                {
                    _dto.RON = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? PercentageOfOpenInterest
        {
            get => _dto.PercentageOfOpenInterest;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.PercentageOfOpenInterest, value))
                {
                    _dto.PercentageOfOpenInterest = value;
                    IsDirty = true;
                }
            }
        }
        public decimal? InstrumentOpenInterest
        {
            get => _dto.InstrumentOpenInterest;
            set
            {
                if (!EqualityComparer<decimal?>.Default.Equals(_dto.InstrumentOpenInterest, value))
                {
                    _dto.InstrumentOpenInterest = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>
        /// DateTime equality compares ticks only and ignores Kind. Assigning the same tick count
        /// with a different Kind counts as equal, so the old Kind is kept.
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
        /// UniqueId is derived from this together with ApiKeyUniqueId. Changing either one
        /// afterwards leaves UniqueId unchanged until SetPositionHash runs again.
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
        public bool CanCloseAtMarket
        {
            get => _dto.CanCloseAtMarket;
            set
            {
                if (!EqualityComparer<bool>.Default.Equals(_dto.CanCloseAtMarket, value))
                {
                    _dto.CanCloseAtMarket = value;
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
        public DateTime? ExpiryDateTime
        {
            get => _dto.ExpiryDateTime;
            set
            {
                // Null and a set expiry compare as different, so clearing an expiry marks the
                // position dirty.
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
        public decimal Multiplier
        {
            get => _dto.Multiplier;
            set
            {
                if (!EqualityComparer<decimal>.Default.Equals(_dto.Multiplier, value))
                {
                    _dto.Multiplier = value;
                    IsDirty = true;
                }
            }
        }
        /// <summary>The currency the position's exposure is counted in: its base or its quote.</summary>
        public string ExposureCurrency { get; set; } = string.Empty;
        /// <summary>
        /// Kept on the wrapper, not in the DTO. It is absent from GetDTO copies, is not filled by
        /// the copying constructor, never raises IsDirty and is left alone by SetToZero.
        /// </summary>
        public decimal? AbsoluteEntryQuantityInCurrentUserCurrency { get; set; }
        /// <summary>
        /// Like the property above, this is wrapper-only state. Updating
        /// LiquidationPercentageFromMark does not change it.
        /// </summary>
        public decimal? AbsoluteLiquidationPercentageFromMark { get; set; }
        
        /// <summary>
        /// Marks the position flat: no quantity, and no exposure, margin or profit left on it.
        /// </summary>
        public void SetToZero()
        {
            // Each assignment goes through its setter, so IsDirty is raised only if at least one
            // of these fields held something other than zero. Quantity, entry, exposure,
            // unrealised profit and margin fields are cleared. Prices, leverage, delta, realised
            // and total profit and the return figures keep their values.
            QuantityExchange = 0;
            EntryQuantityBaseCurrency = 0;
            EntryQuantityQuoteCurrency = 0;
            // Nullable, so a null here becomes a stored 0 and raises IsDirty. The two non-nullable
            // entry quantities just above read null as 0, so they skip the assignment and stay
            // null.
            EntryQuantityInCurrentUserCurrency = 0;
            ExposureBaseCurrency = 0;
            ExposureQuoteCurrency = 0;
            ExposureUserCurrency = 0;
            UnrealisedPnLBaseCurrency = 0;
            UnrealisedPnLQuoteCurrency = 0;
            UnrealisedPnLUserCurrency = 0;
            UnrealisedPnLSettlementCurrency = 0;
            MarginInitialBaseCurrency = 0;
            MarginInitialQuoteCurrency = 0;
            MarginInitialUserCurrency = 0;
            MarginInitialSettlementCurrency = 0;
            MarginMaintenanceBaseCurrency = 0;
            MarginMaintenanceQuoteCurrency = 0;
            MarginMaintenanceUserCurrency = 0;
            MarginMaintenanceSettlementCurrency = 0;
            MarginTotalBaseCurrency = 0;
            MarginTotalQuoteCurrency = 0;
            MarginTotalUserCurrency = 0;
            MarginTotalSettlementCurrency = 0;
            // Set unconditionally, unlike IsDirty, so it is raised even when every amount was
            // already zero.
            IsDirtyForCurrencyConversion = true;
        }

        /// <summary>
        /// One position per account and exchange position id.
        /// </summary>
        public void SetPositionHash()
        {
            // HashCode.Combine seeds its result randomly per process, so the same account key and
            // id give a different UniqueId in another run; the value is only consistent within one
            // process. The hash comes from the values the two properties hold at call time, so
            // call this after both are set. It writes through the UniqueId setter, raising IsDirty
            // when the result differs.
            UniqueId = System.HashCode.Combine(ApiKeyUniqueId, Id);
        }

        /// <summary>
        /// A copy, so later changes here do not reach subscribers that already hold it.
        /// </summary>
        public SWPositionDTO GetDTO() => _dto with { };
    }
}
