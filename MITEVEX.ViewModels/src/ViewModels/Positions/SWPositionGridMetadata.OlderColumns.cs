/*
 * Defines the fixed column set for the SWPositionDTO positions grid. Each DisplayColumn pairs an
 * index, a header and a selector that reads or computes one cell from a position, plus optional
 * width, alignment and visibility flags. Money cells go through GetCurrencyValue with a currency
 * code as the unit label, and three user-currency columns also read the shared
 * UiViewModel.Instance selection whenever their selector runs. All gathers the 65 columns in index
 * order, and Key, Visible, Exportable, Groupable and Sortable are built from it. These are static
 * initializers, so textual order matters: the columns come first, then All, then the filtered
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Positions;

/// <summary>
/// Grid metadata for SWPositionDTO positions.
/// </summary>
[VirtualGridMetadata(typeof(SWPositionDTO), GenerateViewModel = true)]
public partial class SWPositionGridMetadata
{
    /// <summary>
    /// Column definitions for SWPositionGridMetadata display columns.
    /// </summary>
    public static partial class Columns
    {
        /// <summary>
        /// Index 0 is the row identity: its values come from GetId(), and Key returns this column.
        /// It is the only column here flagged as both the default sort column and the default
        /// filter column, and the only one given a MaxWidth (6). The "0" before the selector is one
        /// of the extra string arguments that several columns pass.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, int> UniqueId =
            new DisplayColumn<SWPositionDTO, int, int>(0, "Unique ID", "0", p => p.GetId(), Widths: ColumnWidth.Default, Alignment: ColumnAlignment.Right, MinWidth: 1, MaxWidth: 6, IsDefaultSortColumn: true, IsDefaultFilterColumn: true);
        /// <summary>
        /// Shows SanitizedExchangeName rather than the raw Exchange, while the symbol and precision
        /// selectors below still pass the raw p.Exchange.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, ExchangeName?> Exchange =
            new DisplayColumn<SWPositionDTO, int, ExchangeName?>(1, "Exchange", p => p.SanitizedExchangeName, Widths: ColumnWidth.Medium);
        /// <summary>
        /// Site is a nullable ExchangeSite, so a row without a site gives a null cell value.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, ExchangeSite?> Site =
            new DisplayColumn<SWPositionDTO, int, ExchangeSite?>(2, "Site", "", p => p.Site);
        public static readonly DisplayColumn<SWPositionDTO, int, string> AccountName =
            new DisplayColumn<SWPositionDTO, int, string>(3, "Account Name", "Account Name", p => p.AccountName);
        /// <summary>
        /// Both symbol columns call SanitizeSymbolValue with the row's Exchange: the MITEVEX column
        /// with the row's Symbol, the exchange column with its SymbolExchange.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, SymbolValue> SymbolSW =
            new DisplayColumn<SWPositionDTO, int, SymbolValue>(4, "MITEVEX Symbol", "Symbol", p => SanitizeSymbolValue(p.Symbol, p.Exchange));
        public static readonly DisplayColumn<SWPositionDTO, int, SymbolValue> SymbolExchange =
            new DisplayColumn<SWPositionDTO, int, SymbolValue>(5, "Exchange Symbol", "Symbol", p => SanitizeSymbolValue(p.SymbolExchange, p.Exchange));
        /// <summary>
        /// Unlike the two SymbolValue columns, this selector first maps the row's Symbol to a user
        /// coin for the row's Exchange with GetUserCoin, then passes that to GetSymbol, giving a
        /// SymbolDisplayValue. Its MinWidth of 1 matches UniqueId's.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, SymbolDisplayValue> SymbolDisplay =
            new DisplayColumn<SWPositionDTO, int, SymbolDisplayValue>(6, "Symbol", p => GetSymbol(p.Symbol.GetUserCoin(p.Exchange)), Widths: ColumnWidth.Default, MinWidth: 1);
        /// <summary>
        /// Side, Type and Margin Mode are nullable enums shown as they are, so a row without them
        /// gives a null cell.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, PositionSide?> Side =
            new DisplayColumn<SWPositionDTO, int, PositionSide?>(7, "Side", p => p.Side, Widths: ColumnWidth.Tiny);
        public static readonly DisplayColumn<SWPositionDTO, int, InstrumentKind?> Type =
            new DisplayColumn<SWPositionDTO, int, InstrumentKind?>(8, "Type", p => p.Type, Widths: ColumnWidth.Tiny);
        /// <summary>
        /// Quantity in the exchange's own unit: the value and its unit label both come straight
        /// from the DTO (QuantityExchange, QuantityExchangeUnit), so no currency conversion happens
        /// here. Column 25 shows the same unit as plain text.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> QuantityExchange =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(9, $"Quantity (Exchange)", p => GetCurrencyValue(p.QuantityExchange, p.QuantityExchangeUnit), ColumnWidth.Small);
        /// <summary>
        /// Reads UiViewModel.Instance.CurrentAccountCurrencySelection each time the selector runs,
        /// so the number follows whichever account currency is selected at that moment. The unit
        /// label passed is the row's UserCurrency. Columns 11 and 14 use the same pattern.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> EntryQuantityInCurrentUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(10, "Quantity", p => GetCurrencyValue(p.Quantity(UiViewModel.Instance.CurrentAccountCurrencySelection), p.UserCurrency), ColumnWidth.Medium);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> CurrentValueUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(11, "Value", p => GetCurrencyValue(p.CurrentValue(UiViewModel.Instance.CurrentAccountCurrencySelection), p.UserCurrency), ColumnWidth.Small);
         /// <summary>
         /// The price pattern is built per row from the symbol's price step: the number of '#'
         /// characters equals the step's Exponent. An Exponent of 2 gives "0.##", under which 1.234
         /// formats as 1.23 and 2 as 2. If SymbolInformation or SafeStep() yields null, the
         /// null-conditional chain produces null and ?? 10 gives ten optional decimals.
         /// </summary>
         public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> EntryPriceQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(12, "Entry Price", p => GetCurrencyValue(p.EntryPrice, p.QuoteCurrency, $"0.{new string('#', p.Symbol.SymbolInformation?[p.Exchange].PricePrecision.SafeStep()?.Exponent ?? 10)}"));
        /// <summary>
        /// Uses the same per-row precision as Entry Price and adds a defaultText placeholder naming
        /// the initial load of mark prices. Last Price at index 32 follows the same pattern.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarkPriceQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(13, "Mark Price", p => GetCurrencyValue(p.MarkPrice, p.QuoteCurrency, $"0.{new string('#', p.Symbol.SymbolInformation?[p.Exchange].PricePrecision.SafeStep()?.Exponent ?? 10)}", defaultText: "Awaiting initial load of mark prices"));
        /// <summary>
        /// The with expression copies the CurrencyValue from GetCurrencyValue and switches on
        /// percentages, taking ValuePercentage from ROIExchange and AdditionalPercentage from
        /// ROMSW. The money part uses the selected account currency, like columns 10 and 11. This
        /// is the only user-currency unrealised PnL column; the per-currency family at 33 to 35
        /// covers only Base, Quote and Settlement.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> UnrealisedPnLUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(14, "Unrealised PnL + Funding", p => GetCurrencyValue(p.UnrealisedPnLInCurrentUserCurrency(UiViewModel.Instance.CurrentAccountCurrencySelection), p.UserCurrency) with { ShowPercentages = true, ValuePercentage =  p.ROIExchange, AdditionalPercentage = p.ROMSW});
        /// <summary>
        /// Builds the price pattern from the symbol's step in the same way as Entry Price, falling
        /// back to ten '#' places when no step is found.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue>  LiquidationPriceQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(15, "Liquidation Price", p => GetCurrencyValue(p.LiquidationPrice, p.QuoteCurrency, $"0.{new string('#', p.Symbol.SymbolInformation?[p.Exchange].PricePrecision.SafeStep()?.Exponent ?? 10)}"));
        /// <summary>
        /// Formats with the standard "P2" specifier, which multiplies by 100 and keeps two decimals
        /// under the current culture, so 0.1234 becomes about 12.34 %. The cell value is therefore
        /// a string, not a number.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, string> LiquidationPercentageFromMark =
            new DisplayColumn<SWPositionDTO, int, string>(16, "Liquidation % From Mark", p => p.LiquidationPercentFromMark.ToString("P2"));        
        public static readonly DisplayColumn<SWPositionDTO, int, MarginMode?> MarginMode =
            new DisplayColumn<SWPositionDTO, int, MarginMode?>(17, "Margin Mode", p => p.MarginMode, Widths: ColumnWidth.Small);
        /// <summary>
        /// Leverage is a nullable decimal shown centre aligned, so rows without leverage give a
        /// null cell.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, decimal?> Leverage =
            new DisplayColumn<SWPositionDTO, int, decimal?>(18, "Leverage", p => p.Leverage, Widths: ColumnWidth.Small, Alignment: ColumnAlignment.Center);
        /// <summary>
        /// Nullable, so positions without an expiry give a null cell.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, DateTime?> ExpiryDateTime =
            new DisplayColumn<SWPositionDTO, int, DateTime?>(19, "Expiry Date Time", p => p.ExpiryDateTime, ColumnWidth.Small);
        /// <summary>
        /// Delta is a non-nullable decimal, so every row yields a number, with the same centring as
        /// Leverage.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, decimal> Delta =
            new DisplayColumn<SWPositionDTO, int, decimal>(20, "Delta", p => p.Delta, Widths: ColumnWidth.Small, Alignment: ColumnAlignment.Center);
        /// <summary>
        /// Indexes 0 to 20 pass no isDefaultHiddenColumn argument. From here to 64 every column
        /// passes true, except Last Price at 32. These four currency codes are what the
        /// per-currency families below pass, both to the DTO methods and as unit labels.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, string> BaseCurrency =
            new DisplayColumn<SWPositionDTO, int, string>(21, $"Base", "Base", p => p.BaseCurrency, Widths: ColumnWidth.Tiny, isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, string> QuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, string>(22, $"Quote", "Quote", p => p.QuoteCurrency, Widths: ColumnWidth.Tiny, isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, string> UserCurrency =
            new DisplayColumn<SWPositionDTO, int, string>(23, "User", "User", p => p.UserCurrency, Widths: ColumnWidth.Tiny, isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, string> SettlementCurrency =
            new DisplayColumn<SWPositionDTO, int, string>(24, $"Settlement", "Settlement", p => p.SettlementCurrency, Widths: ColumnWidth.Tiny, isDefaultHiddenColumn: true);
        /// <summary>
        /// Plain-text counterpart to the unit shown in Quantity (Exchange). Its extra string
        /// "Units" is the same literal that Open Interest uses as its unit label.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, string> QuantityExchangeUnit =
            new DisplayColumn<SWPositionDTO, int, string>(25, $"Quantity Unit", "Units", p => p.QuantityExchangeUnit, Widths: ColumnWidth.Tiny, isDefaultHiddenColumn: true);
        /// <summary>
        /// A non-nullable decimal taken straight from the DTO, centred and hidden by default.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, decimal> Multiplier =
            new DisplayColumn<SWPositionDTO, int, decimal>(26,"Multiplier", p => p.Multiplier, Widths: ColumnWidth.Tiny, Alignment: ColumnAlignment.Center, isDefaultHiddenColumn: true);
        /// <summary>
        /// The families from here to index 55 follow one pattern. A DTO method takes a currency
        /// code, and that same code is passed as the unit label, so value and label stay in step;
        /// changing one without the other mislabels the cell. Quantity covers Base and Quote only,
        /// and Exposure adds User.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> EntryQuantityBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(27, "Quantity Base", p => GetCurrencyValue(p.Quantity(p.BaseCurrency), p.BaseCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> EntryQuantityQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(28, "Quantity Quote", p => GetCurrencyValue(p.Quantity(p.QuoteCurrency), p.QuoteCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> ExposureBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(29, "Exposure Base", p => GetCurrencyValue(p.Exposure(p.BaseCurrency), p.BaseCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> ExposureQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(30, "Exposure Quote", p => GetCurrencyValue(p.Exposure(p.QuoteCurrency), p.QuoteCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> ExposureUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(31, "Exposure User", p => GetCurrencyValue(p.Exposure(p.UserCurrency), p.UserCurrency), isDefaultHiddenColumn: true);
        /// <summary>
        /// Builds the same precision pattern as Entry Price but with string concatenation instead
        /// of interpolation; with an Exponent of 4 both give "0.####". It is the only column from
        /// index 21 onward that passes no isDefaultHiddenColumn argument.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> LastPriceQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(32, "Last Price Quote", p => GetCurrencyValue(p.LastPrice, p.QuoteCurrency, "0." + new string('#', p.Symbol.SymbolInformation?[p.Exchange].PricePrecision.SafeStep()?.Exponent ?? 10), defaultText: "Awaiting initial load of last prices"));
        /// <summary>
        /// The unrealised, realised and total PnL columns pass defaultText placeholders, while the
        /// quantity, exposure and margin families do not. Each PnL family uses one message text
        /// across all its currencies.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> UnrealisedPnLBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(33, "Unrealised PnL Base", p => GetCurrencyValue(p.UnrealisedPnL(p.BaseCurrency), p.BaseCurrency, defaultText: "Awaiting initial load of unrealised PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> UnrealisedPnLQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(34, "Unrealised PnL Quote", p => GetCurrencyValue(p.UnrealisedPnL(p.QuoteCurrency), p.QuoteCurrency, defaultText: "Awaiting initial load of unrealised PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> UnrealisedPnLSettlementCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(35, "Unrealised PnL Settlement", p => GetCurrencyValue(p.UnrealisedPnL(p.SettlementCurrency), p.SettlementCurrency, defaultText: "Awaiting initial load of unrealised PnL info"), isDefaultHiddenColumn: true);
        /// <summary>
        /// Realised PnL covers all four currencies, including User, through RealisedPnL(code) with
        /// the matching label.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> RealisedPnLBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(36, "Realised PnL Base", p => GetCurrencyValue(p.RealisedPnL(p.BaseCurrency), p.BaseCurrency, defaultText: "Awaiting initial load of realised PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> RealisedPnLQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(37, "Realised PnL Quote", p => GetCurrencyValue(p.RealisedPnL(p.QuoteCurrency), p.QuoteCurrency, defaultText: "Awaiting initial load of realised PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> RealisedPnLUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(38, "Realised PnL User", p => GetCurrencyValue(p.RealisedPnL(p.UserCurrency), p.UserCurrency, defaultText: "Awaiting initial load of realised PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> RealisedPnLSettlementCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(39, "Realised PnL Settlement", p => GetCurrencyValue(p.RealisedPnL(p.SettlementCurrency), p.SettlementCurrency, defaultText: "Awaiting initial load of realised PnL info"), isDefaultHiddenColumn: true);
        /// <summary>
        /// Values come from the DTO's TotalPnL(code); nothing here adds the realised and unrealised
        /// columns together.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> TotalPnLBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(40, "Total PnL Base", p => GetCurrencyValue(p.TotalPnL(p.BaseCurrency), p.BaseCurrency, defaultText: "Awaiting initial load of PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> TotalPnLQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(41, "Total PnL Quote", p => GetCurrencyValue(p.TotalPnL(p.QuoteCurrency), p.QuoteCurrency, defaultText: "Awaiting initial load of PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> TotalPnLUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(42, "Total PnL User", p => GetCurrencyValue(p.TotalPnL(p.UserCurrency), p.UserCurrency, defaultText: "Awaiting initial load of PnL info"), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> TotalPnLSettlementCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(43, "Total PnL Settlement", p => GetCurrencyValue(p.TotalPnL(p.SettlementCurrency), p.SettlementCurrency, defaultText: "Awaiting initial load of PnL info"), isDefaultHiddenColumn: true);
        /// <summary>
        /// Margin Initial, Maintenance and Total each span Base, Quote, User and Settlement, which
        /// makes twelve columns at indexes 44 to 55, none with a defaultText.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginInitialBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(44,"Margin Initial Base", p => GetCurrencyValue(p.MarginInitial(p.BaseCurrency), p.BaseCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginInitialQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(45, "Margin Initial Quote", p => GetCurrencyValue(p.MarginInitial(p.QuoteCurrency), p.QuoteCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginInitialUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(46, "Margin Initial User", p => GetCurrencyValue(p.MarginInitial(p.UserCurrency), p.UserCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginInitialSettlementCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(47, "Margin Initial Settlement", p => GetCurrencyValue(p.MarginInitial(p.SettlementCurrency), p.SettlementCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginMaintenanceBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(48,"Margin Maintenance Base", p => GetCurrencyValue(p.MarginMaintenance(p.BaseCurrency), p.BaseCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginMaintenanceQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(49, "Margin Maintenance Quote", p => GetCurrencyValue(p.MarginMaintenance(p.QuoteCurrency), p.QuoteCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginMaintenanceUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(50, "Margin Maintenance User", p => GetCurrencyValue(p.MarginMaintenance(p.UserCurrency), p.UserCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginMaintenanceSettlementCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(51, "Margin Maintenance Settlement", p => GetCurrencyValue(p.MarginMaintenance(p.SettlementCurrency), p.SettlementCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginTotalBaseCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(52, "Margin Total Base", p => GetCurrencyValue(p.MarginTotal(p.BaseCurrency), p.BaseCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginTotalQuoteCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(53, "Margin Total Quote", p => GetCurrencyValue(p.MarginTotal(p.QuoteCurrency), p.QuoteCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginTotalUserCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(54, "Margin Total User", p => GetCurrencyValue(p.MarginTotal(p.UserCurrency), p.UserCurrency), isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> MarginTotalSettlementCurrency =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(55, "Margin Total Settlement", p => GetCurrencyValue(p.MarginTotal(p.SettlementCurrency), p.SettlementCurrency), isDefaultHiddenColumn: true);
        /// <summary>
        /// A non-nullable DateTime read directly from the DTO; the header says UTC, but no
        /// conversion is applied here.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, DateTime> LastUpdateTimeUtc =
            new DisplayColumn<SWPositionDTO, int, DateTime>(56, "Last Update Time Utc", p => p.LastUpdateTimeUtc, isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, BuySell?> BuySell =
            new DisplayColumn<SWPositionDTO, int, BuySell?>(57, "Buy/Sell", p => p.BuySell, ColumnWidth.Tiny, isDefaultHiddenColumn: true);
        /// <summary>
        /// The header reads "ROI From Api", and the value is ROIExchange, the same number that
        /// column 14 shows as its ValuePercentage.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, decimal?> ROIExchange =
            new DisplayColumn<SWPositionDTO, int, decimal?>(58, "ROI From Api", p => p.ROIExchange, isDefaultHiddenColumn: true);
        /// <summary>
        /// Reads p.ROM, whereas column 14's AdditionalPercentage reads p.ROMSW. The field name
        /// ROMSW belongs to this column, not to that DTO member.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, decimal?> ROMSW =
            new DisplayColumn<SWPositionDTO, int, decimal?>(59, "ROM On MITEVEX", p => p.ROM, isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, decimal?> RON =
            new DisplayColumn<SWPositionDTO, int, decimal?>(60, "RON", p => p.RON, isDefaultHiddenColumn: true);
        /// <summary>
        /// A raw nullable decimal with no percent formatting, unlike the "P2" string in column 16.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, decimal?> PercentageOfOpenInterest =
            new DisplayColumn<SWPositionDTO, int, decimal?>(61, "% Of Open Interest", p => p.Percentage_Of_Open_Interest, isDefaultHiddenColumn: true);
        /// <summary>
        /// A null Open_Interest becomes 0 through ?? 0, so a missing value and a real zero look the
        /// same. The unit label is the fixed literal "Units" rather than a currency taken from the
        /// row.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> InstrumentOpenInterest =
            new DisplayColumn<SWPositionDTO, int, CurrencyValue>(62, "Open Interest", p => GetCurrencyValue(p.Open_Interest ?? 0,  "Units"), isDefaultHiddenColumn: true);
        /// <summary>
        /// Passes the header text again as the named Title argument; column 64 does the same.
        /// </summary>
        public static readonly DisplayColumn<SWPositionDTO, int, string> ApiKeyUniqueId =
            new DisplayColumn<SWPositionDTO, int, string>(63, "API Key 1 Letter", Title: "API Key 1 Letter", p => p.ApiKeyUniqueId, isDefaultHiddenColumn: true);
        public static readonly DisplayColumn<SWPositionDTO, int, bool?> CanAdjustMargin =
            new DisplayColumn<SWPositionDTO, int, bool?>(64, "Can Adjust Margin", Title: "Can Adjust Margin", p => p.CanAdjustMargin, isDefaultHiddenColumn: true);

        /// <summary>
        /// Lists the 65 columns in the same order as their indexes 0 to 64. It must stay below
        /// every column field: static initializers run in textual order, so any field declared
        /// after All would still be null when this list is built. A new column needs both a field
        /// and an entry here to reach the derived lists.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWPositionDTO, int>> All =
        [
            UniqueId,
            Exchange,
            Site,
            AccountName,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Side,
            Type,
            QuantityExchange,
            EntryQuantityInCurrentUserCurrency,
            CurrentValueUserCurrency,
            EntryPriceQuoteCurrency,
            MarkPriceQuoteCurrency,
            UnrealisedPnLUserCurrency,
            LiquidationPriceQuoteCurrency,
            LiquidationPercentageFromMark,
            MarginMode,
            Leverage,
            ExpiryDateTime,
            Delta,
            BaseCurrency,
            QuoteCurrency,
            UserCurrency,
            SettlementCurrency,
            QuantityExchangeUnit,
            Multiplier,
            EntryQuantityBaseCurrency,
            EntryQuantityQuoteCurrency,
            ExposureBaseCurrency,
            ExposureQuoteCurrency,
            ExposureUserCurrency,
            LastPriceQuoteCurrency,
            UnrealisedPnLBaseCurrency,
            UnrealisedPnLQuoteCurrency,
            UnrealisedPnLSettlementCurrency,
            RealisedPnLBaseCurrency,
            RealisedPnLQuoteCurrency,
            RealisedPnLUserCurrency,
            RealisedPnLSettlementCurrency,
            TotalPnLBaseCurrency,
            TotalPnLQuoteCurrency,
            TotalPnLUserCurrency,
            TotalPnLSettlementCurrency,
            MarginInitialBaseCurrency,
            MarginInitialQuoteCurrency,
            MarginInitialUserCurrency,
            MarginInitialSettlementCurrency,
            MarginMaintenanceBaseCurrency,
            MarginMaintenanceQuoteCurrency,
            MarginMaintenanceUserCurrency,
            MarginMaintenanceSettlementCurrency,
            MarginTotalBaseCurrency,
            MarginTotalQuoteCurrency,
            MarginTotalUserCurrency,
            MarginTotalSettlementCurrency,
            LastUpdateTimeUtc,
            BuySell,
            ROIExchange,
            ROMSW,
            RON,
            PercentageOfOpenInterest,
            InstrumentOpenInterest,
            ApiKeyUniqueId,
            CanAdjustMargin
        ];

        /// <summary>
        /// An expression-bodied property, so it is evaluated on each access and does not depend on
        /// initializer order. It always returns the GetId-based column.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int> Key => UniqueId;

        /// <summary>
        /// The filter runs once, when Columns initializes, and ToList stores the result, so this
        /// list is not recomputed afterwards. It must stay below All, which it reads.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWPositionDTO, int>> Visible = Columns.All.Where(c => c.CanShowColumn).ToList();

        /// <summary>
        /// Filters All rather than Visible, so a column can be exported even when CanShowColumn is
        /// false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWPositionDTO, int>> Exportable = Columns.All.Where(c => c.CanExport).ToList();

        /// <summary>
        /// Groupable and Sortable filter Visible, so a column with CanShowColumn false is left out
        /// even if CanGroupBy or CanSort is true. Both must stay below Visible, or they would read
        /// a null list.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWPositionDTO, int>> Groupable = Visible.Where(c => c.CanGroupBy).ToList();

        /// <summary>
        /// Same rule as Groupable, keeping only visible columns with CanSort true. UniqueId, the
        /// default sort column, appears here only if it passes both checks.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWPositionDTO, int>> Sortable = Visible.Where(c => c.CanSort).ToList();
    }
}
