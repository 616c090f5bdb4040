/*
 * Defines the columns of a positions grid whose rows are SWPositionDTO data. Each property in
 * Columns builds one DisplayColumn through a fluent chain that starts from a value getter and
 * calls AutoId, DisplayAs for the header text and WithSettings with a ColumnIds key; some chains
 * also add a sort key, presentation text, type-specific formatting or sentiment colouring. Most
 * getters come from a ColumnAccessors field, which points at a Delegates member taking
 * SWPositionDTOViewModel. The last group of columns instead wraps a static SWPositionGridMetadata
 * method in a lambda over SWPositionDTO. All members are static and get-only or readonly, so
 * nothing changes after type initialization.
 */
using System;
using System.Reactive.Subjects;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Common;
using MITEVEX.Models.DTO;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Positions;

[VirtualGridMetadata(typeof(SWPositionDTO), GenerateViewModel = true)]
public partial class SWPositionGridMetadata
{
    /// <summary>
    /// Every property here is set once, when Columns is initialized, and every caller then reads
    /// that same DisplayColumn instance. So a setting chained onto a column applies everywhere that
    /// column is used. The generic arguments are the row type, an int and the cell value type. The
    /// declared property type must match what the Create chain produces, or the initializer will
    /// not compile.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Only the header and the settings key are set here. No SortableBy is given, so this chain
        /// defines no custom sort key for the ExchangeName? value.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, ExchangeName?> Exchange { get; }
        = DisplayColumn
            .Create(ColumnAccessors.Exchange)
            .AutoId()
            .DisplayAs("Exchange")
            .WithSettings(ColumnIds.Swplexchange);
        /// <summary>
        /// The sort key turns the nullable ExchangeSite into text: a null site gives "" and any
        /// other site gives the enum's ToString name. Rows are therefore ordered by site name, and
        /// rows with no site share one empty key instead of null. GetSite is called twice per row.
        /// The null test must come first because reading .Value on an empty nullable throws
        /// InvalidOperationException, and the ! operator does not prevent that.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, ExchangeSite?> Site { get; }
        = DisplayColumn
            .Create(ColumnAccessors.Site)
            .AutoId()
            .DisplayAs("Site")
            .WithSettings(ColumnIds.Swplsite)
            .SortableBy(p => p.GetSite() == null ? "" : p.GetSite()!.Value.ToString());
        public static DisplayColumn<SWPositionDTOViewModel, int, string> AccountName { get; }
        = DisplayColumn
            .Create(ColumnAccessors.AccountName)
            .AutoId()
            .DisplayAs("Account Name")
            .WithSettings(ColumnIds.Swplaccountname);
        /// <summary>
        /// The column sorts by the SymbolValue's inner Value rather than by the SymbolValue itself.
        /// AsSymbols is chained after the sort key, and the SymbolExchange and SymbolDisplay
        /// columns below use the same pairing.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, SymbolValue> SymbolSW { get; }
        = DisplayColumn
            .Create(ColumnAccessors.SymbolSW)
            .AutoId()
            .DisplayAs("MITEVEX Symbol")
            .WithSettings(ColumnIds.Swplsymbolsw)
            .SortableBy(p => p.GetSymbolSW().Value)
            .AsSymbols();
        /// <summary>
        /// This chain has the same shape as SymbolSW but reads through
        /// ColumnAccessors.SymbolExchange. It keeps its settings under its own ColumnIds key,
        /// Swplsymbolex, so it does not share the SymbolSW column's settings.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, SymbolValue> SymbolExchange { get; }
        = DisplayColumn
            .Create(ColumnAccessors.SymbolExchange)
            .AutoId()
            .DisplayAs("Exchange Symbol")
            .WithSettings(ColumnIds.Swplsymbolex)
            .SortableBy(p => p.GetSymbolExchange().Value)
            .AsSymbols();
        /// <summary>
        /// Instead of a sort key, this column sets a presentation function. The cell shows
        /// SymbolDisplayValue.DisplayName, while the column's value stays the whole
        /// SymbolDisplayValue.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, SymbolDisplayValue> SymbolDisplay { get; }
        = DisplayColumn
            .Create(ColumnAccessors.SymbolDisplay)
            .AutoId()
            .DisplayAs("Symbol Display")
            .WithSettings(ColumnIds.Swplsymboldisplay)
            .WithPresentation(p => p.GetSymbolDisplay().DisplayName)
            .AsSymbols();
        /// <summary>
        /// Side, Type and MarginMode each end in an As... extension chosen for their nullable enum:
        /// PositionSide?, InstrumentKind? and MarginMode? respectively. Swapping the value type of
        /// one of these columns means picking the matching extension.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, PositionSide?> Side { get; }
        = DisplayColumn
            .Create(ColumnAccessors.Side)
            .AutoId()
            .DisplayAs("Side")
            .WithSettings(ColumnIds.Swplside)
            .AsPositionSide();
        public static DisplayColumn<SWPositionDTOViewModel, int, InstrumentKind?> Type { get; }
        = DisplayColumn
            .Create(ColumnAccessors.Type)
            .AutoId()
            .DisplayAs("Type")
            .WithSettings(ColumnIds.Swpltype)
            .AsInstrumentType();
        /// <summary>
        /// This chain uses the generic WithSettings overload so that
        /// CurrencyColumnSettingsViewModel becomes the settings type, unlike the plain overload
        /// used for the enum and text columns. Unlike the six money columns that follow, it sets no
        /// sort key.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> QuantityExchange { get; }
        = DisplayColumn
            .Create(ColumnAccessors.QuantityExchange)
            .AutoId()
            .DisplayAs("Quantity")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplqtyex)
            ;
        /// <summary>
        /// The sort key reaches two levels in. The getter returns a CurrencyValue, the first .Value
        /// takes its inner value, and the second .Value takes that value's own Value, so rows are
        /// ordered by the innermost value rather than by the wrapper. The five columns after this
        /// one, through LiquidationPriceQuoteCurrency, use the same two-step key.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> EntryQuantityInCurrentUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.EntryQuantityInCurrentUserCurrency)
            .AutoId()
            .DisplayAs("Initial Entry N")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplentqtyeuc)
            .SortableBy(p => p.GetEntryQuantityInCurrentUserCurrency().Value.Value);
        /// <summary>
        /// This is the user-currency current value, with the same two-level sort key as the entry
        /// quantity above. Its header is the abbreviated "Curr. Value".
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> CurrentValueUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.CurrentValueUserCurrency)
            .AutoId()
            .DisplayAs("Curr. Value")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplcurrvalueeuc)
            .SortableBy(p => p.GetCurrentValueUserCurrency().Value.Value);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> EntryPriceQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.EntryPriceQuoteCurrency)
            .AutoId()
            .DisplayAs("Entry Price")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplentprice)
            .SortableBy(p => p.GetEntryPriceQuoteCurrency().Value.Value);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarkPriceQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarkPriceQuoteCurrency)
            .AutoId()
            .DisplayAs("Mark Price")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmarkprice)
            .SortableBy(p => p.GetMarkPriceQuoteCurrency().Value.Value);
        /// <summary>
        /// This is the user-currency variant of unrealised PnL and the only one of the four with a
        /// sort key. The base, quote and settlement variants further down set none.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> UnrealisedPnLUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.UnrealisedPnLUserCurrency)
            .AutoId()
            .DisplayAs("uPnL")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplupnleuc)
            .SortableBy(p => p.GetUnrealisedPnLUserCurrency().Value.Value);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> LiquidationPriceQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.LiquidationPriceQuoteCurrency)
            .AutoId()
            .DisplayAs("Liq. Price")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplliqudprice)
            .SortableBy(p => p.GetLiquidationPriceQuoteCurrency().Value.Value);
        /// <summary>
        /// The value type is string even though the column takes PercentageColumnSettingsViewModel.
        /// The sort key is that same string, so ordering goes by characters rather than by the
        /// number the text holds. Under a character-by-character comparison, "10" sorts before "9"
        /// because '1' comes before '9'.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, string> LiquidationPercentageFromMark { get; }
        = DisplayColumn
            .Create(ColumnAccessors.LiquidationPercentageFromMark)
            .AutoId()
            .DisplayAs("Liq. % from Mark")
            .WithSettings<PercentageColumnSettingsViewModel>(ColumnIds.Swpllmp)
            .SortableBy(p => p.GetLiquidationPercentageFromMark());
        public static DisplayColumn<SWPositionDTOViewModel, int, MarginMode?> MarginMode { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginMode)
            .AutoId()
            .DisplayAs("Margin Type")
            .WithSettings(ColumnIds.Swplmargintype)
            .AsMarginType();
        /// <summary>
        /// Leverage is a decimal? with DecimalColumnSettingsViewModel, so its getter may return
        /// null as well as a number.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, decimal?> Leverage { get; }
        = DisplayColumn
            .Create(ColumnAccessors.Leverage)
            .AutoId()
            .DisplayAs("Leverage")
            .WithSettings<DecimalColumnSettingsViewModel>(ColumnIds.Swplleverage);
        /// <summary>
        /// The value is a nullable DateTime, so a row may carry no expiry. Only the header and the
        /// settings key are configured.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, DateTime?> ExpiryDateTime { get; }
        = DisplayColumn
            .Create(ColumnAccessors.ExpiryDateTime)
            .AutoId()
            .DisplayAs("Expiry")
            .WithSettings(ColumnIds.Swplexpiry);
        /// <summary>
        /// The header is the single character Δ. The value is a non-nullable decimal, using the
        /// decimal settings type like Leverage.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, decimal> Delta { get; }
        = DisplayColumn
            .Create(ColumnAccessors.Delta)
            .AutoId()
            .DisplayAs("Δ")
            .WithSettings<DecimalColumnSettingsViewModel>(ColumnIds.Swpldelta);
        /// <summary>
        /// These four string columns, base, quote, user and settlement currency, each show one of
        /// the currencies by which the later money columns are split. Each has its own ColumnIds
        /// key and the default settings overload.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, string> BaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.BaseCurrency)
            .AutoId()
            .DisplayAs("Base Currency")
            .WithSettings(ColumnIds.Swplbasecurrency);
        public static DisplayColumn<SWPositionDTOViewModel, int, string> QuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.QuoteCurrency)
            .AutoId()
            .DisplayAs("Quote Currency")
            .WithSettings(ColumnIds.Swplquotecurrency);
        public static DisplayColumn<SWPositionDTOViewModel, int, string> UserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.UserCurrency)
            .AutoId()
            .DisplayAs("User Currency")
            .WithSettings(ColumnIds.Swpluserrency);
        public static DisplayColumn<SWPositionDTOViewModel, int, string> SettlementCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.SettlementCurrency)
           .AutoId()
           .DisplayAs("setCurr")
           .WithSettings(ColumnIds.Swplsettlecurrency);
        /// <summary>
        /// QuantityExchangeUnit is a plain string column, separate from the QuantityExchange amount
        /// column above.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, string> QuantityExchangeUnit { get; }
        = DisplayColumn
            .Create(ColumnAccessors.QuantityExchangeUnit)
            .AutoId()
            .DisplayAs("Qty. Unit")
            .WithSettings(ColumnIds.Swplqtyexunit);
        /// <summary>
        /// Multiplier is a non-nullable decimal like Delta, but it uses the plain WithSettings
        /// overload rather than DecimalColumnSettingsViewModel.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, decimal> Multiplier { get; }
        = DisplayColumn
            .Create(ColumnAccessors.Multiplier)
            .AutoId()
            .DisplayAs("Multiplier")
            .WithSettings(ColumnIds.Swplmultiplier);

        /// <summary>
        /// The money columns from here to MarginTotalSettlementCurrency come in per-currency
        /// families. Every one uses CurrencyColumnSettingsViewModel and sets no sort key. Adding a
        /// variant needs a new ColumnAccessors field, a new ColumnIds entry and a new property
        /// here, because no two columns share a settings key.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> EntryQuantityBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.EntryQuantityBaseCurrency)
            .AutoId()
            .DisplayAs("Initial Entry B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplentbase);

        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> EntryQuantityQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.EntryQuantityQuoteCurrency)
            .AutoId()
            .DisplayAs("Initial Entry Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplentquote);

        /// <summary>
        /// Exposure has three variants here, in base, quote and user currency, and no
        /// settlement-currency column.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> ExposureBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.ExposureBaseCurrency)
            .AutoId()
            .DisplayAs("Exp. B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplexpbase);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> ExposureQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.ExposureQuoteCurrency)
            .AutoId()
            .DisplayAs("Exp. Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplexpquote);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> ExposureUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.ExposureUserCurrency)
            .AutoId()
            .DisplayAs("Exp. U.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplexpuser);

        /// <summary>
        /// Last price exists only in quote currency, with the header "Last Price Q.Curr".
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> LastPriceQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.LastPriceQuoteCurrency)
            .AutoId()
            .DisplayAs("Last Price Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplpricequote);
            
        /// <summary>
        /// Unrealised PnL in base, quote and settlement currency. These chains set no sort key,
        /// unlike UnrealisedPnLUserCurrency above.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> UnrealisedPnLBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.UnrealisedPnLBaseCurrency)
            .AutoId()
            .DisplayAs("uPnL B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplupnlbase);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> UnrealisedPnLQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.UnrealisedPnLQuoteCurrency)
            .AutoId()
            .DisplayAs("uPnL Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplupnlquote);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> UnrealisedPnLSettlementCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.UnrealisedPnLSettlementCurrency)
           .AutoId()
           .DisplayAs("uPnLSetCurr")
           .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplupnlsettlecurr);

        /// <summary>
        /// Realised PnL is defined in all four currencies: base, quote, user and settlement.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> RealisedPnLBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.RealisedPnLBaseCurrency)
            .AutoId()
            .DisplayAs("rPnL B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplrpnlbase);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> RealisedPnLQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.RealisedPnLQuoteCurrency)
            .AutoId()
            .DisplayAs("rPnL Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplrpnlquote);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> RealisedPnLUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.RealisedPnLUserCurrency)
            .AutoId()
            .DisplayAs("rPnL U.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplrpnluser);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> RealisedPnLSettlementCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.RealisedPnLSettlementCurrency)
           .AutoId()
           .DisplayAs("rPnLSetCurr")
           .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplrpnlsettlecurr);

        /// <summary>
        /// Total PnL is defined in all four currencies, and each variant has its own header text
        /// and ColumnIds key.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> TotalPnLBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.TotalPnLBaseCurrency)
            .AutoId()
            .DisplayAs("Total uPnL B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalupnlbase);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> TotalPnLQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.TotalPnLQuoteCurrency)
            .AutoId()
            .DisplayAs("Total uPnL Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalupnlquote);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> TotalPnLUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.TotalPnLUserCurrency)
            .AutoId()
            .DisplayAs("Total uPnL U.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalupnluser);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> TotalPnLSettlementCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.TotalPnLSettlementCurrency)
           .AutoId()
           .DisplayAs("Total uPnLSetCurr")
           .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalupnlsettlecurr);

        /// <summary>
        /// Initial margin is defined in all four currencies and uses the currency settings type
        /// like the other money columns.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginInitialBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginInitialBaseCurrency)
            .AutoId()
            .DisplayAs("Initial Margin B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmarginbase);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginInitialQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginInitialQuoteCurrency)
            .AutoId()
            .DisplayAs("Initial Margin Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmarginquote);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginInitialUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginInitialUserCurrency)
            .AutoId()
            .DisplayAs("Initial Margin U.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmarginuser);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginInitialSettlementCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.MarginInitialSettlementCurrency)
           .AutoId()
           .DisplayAs("Initial MarginSetCurr")
           .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmarginsettlecurr);

        /// <summary>
        /// Maintenance margin is defined in all four currencies.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginMaintenanceBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginMaintenanceBaseCurrency)
            .AutoId()
            .DisplayAs("Maint Margin B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmaintmarginbase);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginMaintenanceQuoteCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.MarginMaintenanceQuoteCurrency)
           .AutoId()
           .DisplayAs("Maint Margin Q.Curr")
           .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmaintmarginquote);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginMaintenanceUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginMaintenanceUserCurrency)
            .AutoId()
            .DisplayAs("Maint Margin U.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmaintmarginuser);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginMaintenanceSettlementCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.MarginMaintenanceSettlementCurrency)
           .AutoId()
           .DisplayAs("Maint MarginSetCurr")
           .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swplmaintmarginsettlecurr);

        /// <summary>
        /// Total margin is defined in all four currencies. It closes the per-currency families.
        /// </summary>
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginTotalBaseCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginTotalBaseCurrency)
            .AutoId()
            .DisplayAs("Total Margin B.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalmarginbase);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginTotalQuoteCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginTotalQuoteCurrency)
            .AutoId()
            .DisplayAs("Total Margin Q.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalmarginquote);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginTotalUserCurrency { get; }
        = DisplayColumn
            .Create(ColumnAccessors.MarginTotalUserCurrency)
            .AutoId()
            .DisplayAs("Total Margin U.Curr")
            .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalmarginuser);
        public static DisplayColumn<SWPositionDTOViewModel, int, CurrencyValue> MarginTotalSettlementCurrency { get; }
       = DisplayColumn
           .Create(ColumnAccessors.MarginTotalSettlementCurrency)
           .AutoId()
           .DisplayAs("Total MarginSetCurr")
           .WithSettings<CurrencyColumnSettingsViewModel>(ColumnIds.Swpltotalmarginsettlecurr);

        /// <summary>
        /// From here on, the row type is SWPositionDTO rather than the view model, and each getter
        /// is a lambda over the DTO. The static method is written as
        /// SWPositionGridMetadata.LastUpdateTimeUtc because, inside Columns, the bare name would
        /// resolve to this property first. The same qualification is needed in every column below
        /// whose property shares its method's name.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, DateTime> LastUpdateTimeUtc { get; }
        = DisplayColumn
            .Create((SWPositionDTO model) => SWPositionGridMetadata.LastUpdateTimeUtc(model))
            .AutoId()
            .DisplayAs("Updated")
            .WithSettings(ColumnIds.Swpllastupdatetimeutc);

        /// <summary>
        /// The sentiment lambda discards its first two arguments and passes only the cell value to
        /// BuySellSentiment, so colouring depends on the BuySell? value alone.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, BuySell?> BuySell { get; }
        = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.BuySell(model)).AutoId()
                                .DisplayAs("B / S")
                                .WithSettings(ColumnIds.Swplbuysell)
                                .WithSentimentCalculator((_, _, value) => SentimentCalculators.BuySellSentiment(value));

        /// <summary>
        /// Here WithSettings receives a factory. Each call of the factory builds a fresh
        /// PercentageColumnSettingsViewModel instead of naming the type as a generic argument.
        /// Sentiment comes from PositiveNegative on the value alone, and in this chain it is set
        /// before the settings, whereas BuySell sets it after.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, decimal?> ROIExchange { get; }
            = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.ROIExchange(model)).AutoId()
                                    .DisplayAs("ROI")
                                    .WithSentimentCalculator((_, _, value) => SentimentCalculators.PositiveNegative(value))
                                    .WithSettings(ColumnIds.Swplroiex, () => new PercentageColumnSettingsViewModel());

        /// <summary>
        /// ROMSW has the same shape as ROIExchange: a nullable decimal, PositiveNegative sentiment
        /// and a percentage settings factory under its own key.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, decimal?> ROMSW { get; }
            = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.ROMSW(model)).AutoId()
                                    .DisplayAs("ROM%")
                                    .WithSentimentCalculator((_, _, value) => SentimentCalculators.PositiveNegative(value))
                                    .WithSettings(ColumnIds.Swplromsw, () => new PercentageColumnSettingsViewModel());

        /// <summary>
        /// RON has the same shape as ROIExchange: a nullable decimal with PositiveNegative
        /// sentiment and percentage settings.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, decimal?> RON { get; }
            = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.RON(model)).AutoId()
                                    .DisplayAs("RON")
                                    .WithSentimentCalculator((_, _, value) => SentimentCalculators.PositiveNegative(value))
                                    .WithSettings(ColumnIds.Swplron, () => new PercentageColumnSettingsViewModel());

        /// <summary>
        /// This column has percentage settings like the ROI columns but no sentiment calculator, so
        /// this chain adds no positive or negative colouring.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, decimal?> PercentageOfOpenInterest { get; }
            = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.PercentageOfOpenInterest(model)).AutoId()
                                    .DisplayAs("% of Total OI")
                                    .WithSettings(ColumnIds.Swplpctofoi, () => new PercentageColumnSettingsViewModel());

        /// <summary>
        /// This column uses a factory for CurrencyColumnSettingsViewModel, unlike the earlier money
        /// columns, which pass the settings type as a generic argument.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, CurrencyValue> InstrumentOpenInterest { get; }
           = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.InstrumentOpenInterest(model)).AutoId()
                                .DisplayAs("OI")
                                .WithSettings(ColumnIds.Swplinstrumentoi, () => new CurrencyColumnSettingsViewModel());

        /// <summary>
        /// ApiKeyUniqueId is a plain string column with default settings, and its header repeats
        /// the identifier.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, string> ApiKeyUniqueId { get; }
           = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.ApiKeyUniqueId(model)).AutoId()
                                .DisplayAs("ApiKeyUniqueID")
                                .WithSettings(ColumnIds.Swplapiuniqueid);

        /// <summary>
        /// The value is bool?, so a cell can hold true, false or null. Only the header and the
        /// settings key are set.
        /// </summary>
        public static DisplayColumn<SWPositionDTO, int, bool?> CanAdjustMargin { get; }
         = DisplayColumn.Create((SWPositionDTO model) => SWPositionGridMetadata.CanAdjustMargin(model)).AutoId()
                              .DisplayAs("CanAdjustMargin")
                              .WithSettings(ColumnIds.Swplcanadjustmargin);
    }

    public static partial class ColumnAccessors
    {
        /// <summary>
        /// ColumnAccessors is partial, so further members can be declared in other parts of the
        /// class. Its static readonly fields are initialized in textual order before any of them is
        /// first read. Because Columns reads these fields, each Func already holds its Delegates
        /// method group when a column is built. UniqueId returns int, matching the int type
        /// argument of every column.
        /// </summary>
        public static readonly Func<SWPositionDTOViewModel, int> UniqueId = Delegates.UniqueId;
        /// <summary>
        /// Each field's Func type has to match both its Delegates member's signature and the value
        /// type of the Columns property that reads it. Changing one of the three means changing the
        /// other two.
        /// </summary>
        public static readonly Func<SWPositionDTOViewModel, ExchangeName?> Exchange = Delegates.Exchange;
        public static readonly Func<SWPositionDTOViewModel, ExchangeSite?> Site = Delegates.Site;
        public static readonly Func<SWPositionDTOViewModel, string> AccountName = Delegates.AccountName;
        public static readonly Func<SWPositionDTOViewModel, SymbolValue> SymbolSW = Delegates.SymbolSW;
        public static readonly Func<SWPositionDTOViewModel, SymbolValue> SymbolExchange = Delegates.SymbolExchange;
        public static readonly Func<SWPositionDTOViewModel, SymbolDisplayValue> SymbolDisplay = Delegates.SymbolDisplay;
        public static readonly Func<SWPositionDTOViewModel, PositionSide?> Side = Delegates.Side;
        public static readonly Func<SWPositionDTOViewModel, InstrumentKind?> Type = Delegates.Type;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> QuantityExchange = Delegates.QuantityExchange;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> EntryQuantityInCurrentUserCurrency = Delegates.EntryQuantityInCurrentUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> CurrentValueUserCurrency = Delegates.CurrentValueUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> EntryPriceQuoteCurrency = Delegates.EntryPriceQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarkPriceQuoteCurrency = Delegates.MarkPriceQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> UnrealisedPnLUserCurrency = Delegates.UnrealisedPnLUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> LiquidationPriceQuoteCurrency = Delegates.LiquidationPriceQuoteCurrency;
        /// <summary>
        /// This field returns string, which is why LiquidationPercentageFromMark is a string column
        /// that sorts by that text.
        /// </summary>
        public static readonly Func<SWPositionDTOViewModel, string> LiquidationPercentageFromMark = Delegates.LiquidationPercentageFromMark;
        public static readonly Func<SWPositionDTOViewModel, MarginMode?> MarginMode = Delegates.MarginMode;
        public static readonly Func<SWPositionDTOViewModel, decimal?> Leverage = Delegates.Leverage;
        public static readonly Func<SWPositionDTOViewModel, DateTime?> ExpiryDateTime = Delegates.ExpiryDateTime;
        public static readonly Func<SWPositionDTOViewModel, decimal> Delta = Delegates.Delta;
        public static readonly Func<SWPositionDTOViewModel, string> BaseCurrency = Delegates.BaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, string> QuoteCurrency = Delegates.QuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, string> UserCurrency = Delegates.UserCurrency;
        public static readonly Func<SWPositionDTOViewModel, string> SettlementCurrency = Delegates.SettlementCurrency;
        public static readonly Func<SWPositionDTOViewModel, string> QuantityExchangeUnit = Delegates.QuantityExchangeUnit;
        public static readonly Func<SWPositionDTOViewModel, decimal> Multiplier = Delegates.Multiplier;

        /// <summary>
        /// These fields supply the per-currency money columns, and each returns a CurrencyValue to
        /// match their DisplayColumn value type.
        /// </summary>
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> EntryQuantityBaseCurrency = Delegates.EntryQuantityBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> EntryQuantityQuoteCurrency = Delegates.EntryQuantityQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> ExposureBaseCurrency = Delegates.ExposureBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> ExposureQuoteCurrency = Delegates.ExposureQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> ExposureUserCurrency = Delegates.ExposureUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> LastPriceQuoteCurrency = Delegates.LastPriceQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> UnrealisedPnLBaseCurrency = Delegates.UnrealisedPnLBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> UnrealisedPnLQuoteCurrency = Delegates.UnrealisedPnLQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> UnrealisedPnLSettlementCurrency = Delegates.UnrealisedPnLSettlementCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> RealisedPnLBaseCurrency = Delegates.RealisedPnLBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> RealisedPnLQuoteCurrency = Delegates.RealisedPnLQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> RealisedPnLUserCurrency = Delegates.RealisedPnLUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> RealisedPnLSettlementCurrency = Delegates.RealisedPnLSettlementCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> TotalPnLBaseCurrency = Delegates.TotalPnLBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> TotalPnLQuoteCurrency = Delegates.TotalPnLQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> TotalPnLUserCurrency = Delegates.TotalPnLUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> TotalPnLSettlementCurrency = Delegates.TotalPnLSettlementCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginInitialBaseCurrency = Delegates.MarginInitialBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginInitialQuoteCurrency = Delegates.MarginInitialQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginInitialUserCurrency = Delegates.MarginInitialUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginInitialSettlementCurrency = Delegates.MarginInitialSettlementCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginMaintenanceBaseCurrency = Delegates.MarginMaintenanceBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginMaintenanceQuoteCurrency = Delegates.MarginMaintenanceQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginMaintenanceUserCurrency = Delegates.MarginMaintenanceUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginMaintenanceSettlementCurrency = Delegates.MarginMaintenanceSettlementCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginTotalBaseCurrency = Delegates.MarginTotalBaseCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginTotalQuoteCurrency = Delegates.MarginTotalQuoteCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginTotalUserCurrency = Delegates.MarginTotalUserCurrency;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> MarginTotalSettlementCurrency = Delegates.MarginTotalSettlementCurrency;

        public static readonly Func<SWPositionDTOViewModel, DateTime> LastUpdateTimeUtc = Delegates.LastUpdateTimeUtc;
        public static readonly Func<SWPositionDTOViewModel, BuySell?> BuySell = Delegates.BuySell;
        public static readonly Func<SWPositionDTOViewModel, decimal?> ROIExchange = Delegates.ROIExchange;
        public static readonly Func<SWPositionDTOViewModel, decimal?> ROMSW = Delegates.ROMSW;
        public static readonly Func<SWPositionDTOViewModel, decimal?> RON = Delegates.RON;
        /// <summary>
        /// PercentageOfOpenInterest returns decimal?, so the getter can yield null as well as a
        /// percentage.
        /// </summary>
        public static readonly Func<SWPositionDTOViewModel, decimal?> PercentageOfOpenInterest = Delegates.PercentageOfOpenInterest;
        public static readonly Func<SWPositionDTOViewModel, CurrencyValue> InstrumentOpenInterest = Delegates.InstrumentOpenInterest;
        public static readonly Func<SWPositionDTOViewModel, string> ApiKeyUniqueId = Delegates.ApiKeyUniqueId;
        public static readonly Func<SWPositionDTOViewModel, bool?> CanAdjustMargin = Delegates.CanAdjustMargin;
    }
}
