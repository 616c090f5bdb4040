/*
 * Describes one position as received. Most money figures are given in base, quote, user and
 * settlement currency, and all of them are nullable, so a conversion that is not available stays
 * null. QuantityExchange, Delta and EntryPriceQuoteCurrency are plain decimals and default to
 * zero. Two computed properties return absolute values of signed fields, and Tag holds client data
 * that is kept out of JSON.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// The position fields the NewDelhi API and socket carry. SWPositionDTO adds the instrument
/// fields a client fills in from its own instrument list.
/// </summary>
public record SWPositionAPIDTO : CCUserRecord
{
    public int UniqueId { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public string AccountName { get; set; }
    public string UserCurrency { get; set; }
    public string SymbolSW { get; set; }
    public string? SWDisplayBaseCurrency { get; set; }
    public PositionSide PositionSide { get; set; }
    public decimal QuantityExchange { get; set; }
    public string QuantityExchangeUnit { get; set; }
    public MarginMode MarginMode { get; set; }
    public decimal? Leverage { get; set; }
    public decimal Delta { get; set; }
    public bool CanAdjustMargin { get; set; }
    public decimal? MaxMarginIncrease { get; set; }
    public decimal? MaxMarginDecrease { get; set; }
    public decimal? EntryQuantityInCurrentUserCurrency { get; set; }
    public decimal? CurrentValueUserCurrency { get; set; }
    public decimal EntryPriceQuoteCurrency { get; set; }
    public decimal? MarkPriceQuoteCurrency { get; set; }
    public decimal? LastPriceQuoteCurrency { get; set; }
    public decimal? LiquidationPriceQuoteCurrency { get; set; }
    public decimal? LiquidationPercentageFromMark { get; set; }
    public decimal? EntryQuantityBaseCurrency { get; set; }
    public decimal? EntryQuantityQuoteCurrency { get; set; }
    public decimal? ExposureBaseCurrency { get; set; }
    public decimal? ExposureQuoteCurrency { get; set; }
    public decimal? ExposureUserCurrency { get; set; }
    public decimal? UnrealisedPnLBaseCurrency { get; set; }
    public decimal? UnrealisedPnLQuoteCurrency { get; set; }
    public decimal? UnrealisedPnLUserCurrency { get; set; }
    public decimal? UnrealisedPnLSettlementCurrency { get; set; }
    public decimal? RealisedPnLBaseCurrency { get; set; }
    public decimal? RealisedPnLQuoteCurrency { get; set; }
    public decimal? RealisedPnLUserCurrency { get; set; }
    public decimal? RealisedPnLSettlementCurrency { get; set; }
    public decimal? TotalPnLBaseCurrency { get; set; }
    public decimal? TotalPnLQuoteCurrency { get; set; }
    public decimal? TotalPnLUserCurrency { get; set; }
    public decimal? TotalPnLSettlementCurrency { get; set; }
    public decimal? MarginInitialBaseCurrency { get; set; }
    public decimal? MarginInitialQuoteCurrency { get; set; }
    public decimal? MarginInitialUserCurrency { get; set; }
    public decimal? MarginInitialSettlementCurrency { get; set; }
    public decimal? MarginMaintenanceBaseCurrency { get; set; }
    public decimal? MarginMaintenanceQuoteCurrency { get; set; }
    public decimal? MarginMaintenanceUserCurrency { get; set; }
    public decimal? MarginMaintenanceSettlementCurrency { get; set; }
    public decimal? MarginTotalBaseCurrency { get; set; }
    public decimal? MarginTotalQuoteCurrency { get; set; }
    public decimal? MarginTotalUserCurrency { get; set; }
    public decimal? MarginTotalSettlementCurrency { get; set; }
    /// <summary>
    /// These three return figures are stored side by side; nothing here derives one from another or
    /// from the PnL and margin fields.
    /// </summary>
    public decimal? ROIExchange { get; set; }
    public decimal? ROMSW { get; set; }
    public decimal? RON { get; set; }
    public decimal? PercentageOfOpenInterest { get; set; }
    public decimal? InstrumentOpenInterest { get; set; }
    public DateTime LastUpdateTimeUTC { get; set; }
    public string Id { get; set; }
    /// <summary>
    /// A separate received value. It is not a hash of this record and is unrelated to the record's
    /// own GetHashCode.
    /// </summary>
    public int InstrumentHashCode { get; set; }
    public bool CanCloseAtMarket { get; set; }
    /// <summary>
    /// Reads LiquidationPercentageFromMark and drops its sign: -12.5 gives 12.5, 3 stays 3 and null
    /// stays null. Having no backing field, it is not part of record equality, and JSON
    /// serialization writes it out but cannot read it back.
    /// </summary>
    public decimal? AbsoluteLiquidationPercentageFromMark => LiquidationPercentageFromMark is decimal p ? Math.Abs(p) : null;
    /// <summary>
    /// Same pattern for EntryQuantityInCurrentUserCurrency: -250 gives 250 and null stays null.
    /// </summary>
    public decimal? AbsoluteEntryQuantityInCurrentUserCurrency => EntryQuantityInCurrentUserCurrency is decimal q ? Math.Abs(q) : null;

    /// <summary>
    /// Excluded from JSON, so it never goes out over the wire. As a record property it still takes
    /// part in equality and in with copies.
    /// </summary>
    [JsonIgnore]
    public object? Tag { get; set; }
}
