/*
 * Adds exchange and instrument fields, and Multiplier, to a received position so that a client can
 * show it with its symbol. Update refreshes the received part in place, so the same object keeps
 * its identity across updates while its numbers change.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A position with its instrument fields.
/// </summary>
public record SWPositionDTO : SWPositionAPIDTO, IRequiredInstrumentPropertiesForSymbolDisplay
{
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolExchange { get; set; }
    public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
    public InstrumentKind InstrumentKind { get; set; }
    public string BaseCurrency { get; set; }
    public string QuoteCurrency { get; set; }
    public string? SettlementCurrency { get; set; }
    public DateTime? ExpiryDateTime { get; set; }
    public OptionKind OptionKind { get; set; }
    public decimal? StrikePrice { get; set; }
    /// <summary>
    /// Non-nullable, so a position whose multiplier was never set carries zero, not one, and any
    /// product taken with it comes out as zero.
    /// </summary>
    public decimal Multiplier { get; set; }

    /// <summary>
    /// Copies received fields onto this position one by one. The instrument fields above and
    /// Multiplier are left alone, and so is any received field not assigned here. A field added to
    /// SWPositionAPIDTO only refreshes once it is assigned in this method.
    /// </summary>
    public void Update(SWPositionAPIDTO incoming)
    {
        UniqueId = incoming.UniqueId;
        ApiKeyUniqueId = incoming.ApiKeyUniqueId;
        AccountName = incoming.AccountName;
        UserCurrency = incoming.UserCurrency;
        SymbolSW = incoming.SymbolSW;
        SWDisplayBaseCurrency = incoming.SWDisplayBaseCurrency;
        PositionSide = incoming.PositionSide;
        QuantityExchange = incoming.QuantityExchange;
        QuantityExchangeUnit = incoming.QuantityExchangeUnit;
        MarginMode = incoming.MarginMode;
        // Leverage is nullable and copied as it is, so a null incoming value clears a leverage set
        // earlier.
        Leverage = incoming.Leverage;
        Delta = incoming.Delta;
        CanAdjustMargin = incoming.CanAdjustMargin;
        // The absolute-value properties of the base class read this field and
        // LiquidationPercentageFromMark, so after this copy they follow the new values at once,
        // with no extra step.
        EntryQuantityInCurrentUserCurrency = incoming.EntryQuantityInCurrentUserCurrency;
        CurrentValueUserCurrency = incoming.CurrentValueUserCurrency;
        // Non-nullable, so an incoming object that never set it brings zero and overwrites the old
        // entry price.
        EntryPriceQuoteCurrency = incoming.EntryPriceQuoteCurrency;
        MarkPriceQuoteCurrency = incoming.MarkPriceQuoteCurrency;
        LastPriceQuoteCurrency = incoming.LastPriceQuoteCurrency;
        LiquidationPriceQuoteCurrency = incoming.LiquidationPriceQuoteCurrency;
        LiquidationPercentageFromMark = incoming.LiquidationPercentageFromMark;
        EntryQuantityBaseCurrency = incoming.EntryQuantityBaseCurrency;
        EntryQuantityQuoteCurrency = incoming.EntryQuantityQuoteCurrency;
        ExposureBaseCurrency = incoming.ExposureBaseCurrency;
        ExposureQuoteCurrency = incoming.ExposureQuoteCurrency;
        ExposureUserCurrency = incoming.ExposureUserCurrency;
        UnrealisedPnLBaseCurrency = incoming.UnrealisedPnLBaseCurrency;
        UnrealisedPnLQuoteCurrency = incoming.UnrealisedPnLQuoteCurrency;
        UnrealisedPnLUserCurrency = incoming.UnrealisedPnLUserCurrency;
        UnrealisedPnLSettlementCurrency = incoming.UnrealisedPnLSettlementCurrency;
        RealisedPnLBaseCurrency = incoming.RealisedPnLBaseCurrency;
        RealisedPnLQuoteCurrency = incoming.RealisedPnLQuoteCurrency;
        RealisedPnLUserCurrency = incoming.RealisedPnLUserCurrency;
        RealisedPnLSettlementCurrency = incoming.RealisedPnLSettlementCurrency;
        TotalPnLBaseCurrency = incoming.TotalPnLBaseCurrency;
        TotalPnLQuoteCurrency = incoming.TotalPnLQuoteCurrency;
        TotalPnLUserCurrency = incoming.TotalPnLUserCurrency;
        TotalPnLSettlementCurrency = incoming.TotalPnLSettlementCurrency;
        MarginInitialBaseCurrency = incoming.MarginInitialBaseCurrency;
        MarginInitialQuoteCurrency = incoming.MarginInitialQuoteCurrency;
        MarginInitialUserCurrency = incoming.MarginInitialUserCurrency;
        MarginInitialSettlementCurrency = incoming.MarginInitialSettlementCurrency;
        MarginMaintenanceBaseCurrency = incoming.MarginMaintenanceBaseCurrency;
        MarginMaintenanceQuoteCurrency = incoming.MarginMaintenanceQuoteCurrency;
        MarginMaintenanceUserCurrency = incoming.MarginMaintenanceUserCurrency;
        MarginMaintenanceSettlementCurrency = incoming.MarginMaintenanceSettlementCurrency;
        MarginTotalBaseCurrency = incoming.MarginTotalBaseCurrency;
        MarginTotalQuoteCurrency = incoming.MarginTotalQuoteCurrency;
        MarginTotalUserCurrency = incoming.MarginTotalUserCurrency;
        MarginTotalSettlementCurrency = incoming.MarginTotalSettlementCurrency;
        ROIExchange = incoming.ROIExchange;
        ROMSW = incoming.ROMSW;
        RON = incoming.RON;
        PercentageOfOpenInterest = incoming.PercentageOfOpenInterest;
        InstrumentOpenInterest = incoming.InstrumentOpenInterest;
        // The incoming time replaces the stored one even when it is earlier. Update makes no
        // comparison, so the caller decides which update is newer.
        LastUpdateTimeUTC = incoming.LastUpdateTimeUTC;
    }
}
