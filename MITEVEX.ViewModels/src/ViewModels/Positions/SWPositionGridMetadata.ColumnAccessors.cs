/*
 * Holds one static read-only delegate per listed position grid column, each reading that column's
 * property straight from an SWPositionDTOViewModel, plus text-based comparers for some enum-backed
 * columns. The delegates are set once during type initialization of Delegates and then reused by
 * every caller, so reading a cell is a single delegate call on a view model. EnumComparers turns
 * each enum value into a fixed label, falling back to ToString for values without one. Its public
 * Compare methods order nullable values with null first and the rest by ordinal comparison of
 * those labels. Neither nested class keeps any mutable state.
 */
namespace MITEVEX.ViewModels.ViewModels.Positions;

public partial class SWPositionGridMetadata
{
    /// <summary>
    /// Provides typed accessors for columns marked with Accessors.CompiledDelegate.
    /// This specific section is generated as a nested class within the main ColumnAccessors class.
    /// </summary>
    public static partial class ColumnAccessors
    {
        /// <summary>
        /// Provides zero-reflection delegates to get column values from a ViewModel.
        /// These delegates are compatible with projected ViewModels.
        /// </summary>
        public static class Delegates
        {
            /// <summary>
            /// Each field is assigned once and never reassigned, so the same delegate instance can
            /// be cached by callers. The lambda reads the property directly, so passing a null view
            /// model throws a NullReferenceException rather than returning a default. UniqueId is a
            /// non-nullable int, so this column never yields null.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, int> UniqueId = vm => vm.UniqueId;
            /// <summary>
            /// Exchange and Site return nullable enums, so a caller must handle null as well as the
            /// defined members. The labels for ExchangeName and ExchangeSite in EnumComparers cover
            /// the non-null cases.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.WebService.Models.ExchangeName?> Exchange = vm => vm.Exchange;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.WebService.Models.ExchangeSite?> Site = vm => vm.Site;
            /// <summary>
            /// String columns such as AccountName are nullable, and null is passed through as is,
            /// not turned into an empty string.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, string?> AccountName = vm => vm.AccountName;
            /// <summary>
            /// SymbolSW and SymbolExchange both return SymbolValue, while SymbolDisplay returns
            /// SymbolDisplayValue, so SymbolDisplay cannot stand in where a Func returning
            /// SymbolValue is expected.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> SymbolSW = vm => vm.SymbolSW;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> SymbolExchange = vm => vm.SymbolExchange;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue> SymbolDisplay = vm => vm.SymbolDisplay;
            /// <summary>
            /// Side and Type return nullable enums. Type has the same InstrumentKind? shape that
            /// Compare_SW_Models_EngineModels_InstrumentKind_ takes, so Type(a) and Type(b) can be
            /// passed to it directly.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.Models.EngineModels.PositionSide?> Side = vm => vm.Side;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.Models.EngineModels.InstrumentKind?> Type = vm => vm.Type;
            /// <summary>
            /// Most money-like columns from here on return CurrencyValue. The name suffix, such as
            /// Exchange, CurrentUserCurrency, UserCurrency or QuoteCurrency, is the only thing that
            /// separates them, so picking the wrong field still compiles but shows a different
            /// figure.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> QuantityExchange = vm => vm.QuantityExchange;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EntryQuantityInCurrentUserCurrency = vm => vm.EntryQuantityInCurrentUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> CurrentValueUserCurrency = vm => vm.CurrentValueUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EntryPriceQuoteCurrency = vm => vm.EntryPriceQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarkPriceQuoteCurrency = vm => vm.MarkPriceQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UnrealisedPnLUserCurrency = vm => vm.UnrealisedPnLUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> LiquidationPriceQuoteCurrency = vm => vm.LiquidationPriceQuoteCurrency;
            /// <summary>
            /// LiquidationPercentageFromMark is typed as string?, not as a number, so a plain
            /// string comparison on it orders "10" before "9".
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, string?> LiquidationPercentageFromMark = vm => vm.LiquidationPercentageFromMark;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.Models.EngineModels.MarginMode?> MarginMode = vm => vm.MarginMode;
            /// <summary>
            /// Leverage is decimal? and may be null, whereas Delta and Multiplier below are
            /// non-nullable decimals and always yield a number.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, decimal?> Leverage = vm => vm.Leverage;
            /// <summary>
            /// ExpiryDateTime is DateTime?, so a position can return null here; LastUpdateTimeUtc
            /// further down is a non-nullable DateTime.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, DateTime?> ExpiryDateTime = vm => vm.ExpiryDateTime;
            public static readonly Func<SWPositionDTOViewModel, decimal> Delta = vm => vm.Delta;
            /// <summary>
            /// These four currency-code columns return raw, possibly null strings and are separate
            /// from the CurrencyValue columns that carry amounts.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, string?> BaseCurrency = vm => vm.BaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, string?> QuoteCurrency = vm => vm.QuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, string?> UserCurrency = vm => vm.UserCurrency;
            public static readonly Func<SWPositionDTOViewModel, string?> SettlementCurrency = vm => vm.SettlementCurrency;
            public static readonly Func<SWPositionDTOViewModel, string?> QuantityExchangeUnit = vm => vm.QuantityExchangeUnit;
            public static readonly Func<SWPositionDTOViewModel, decimal> Multiplier = vm => vm.Multiplier;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EntryQuantityBaseCurrency = vm => vm.EntryQuantityBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EntryQuantityQuoteCurrency = vm => vm.EntryQuantityQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ExposureBaseCurrency = vm => vm.ExposureBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ExposureQuoteCurrency = vm => vm.ExposureQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ExposureUserCurrency = vm => vm.ExposureUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> LastPriceQuoteCurrency = vm => vm.LastPriceQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UnrealisedPnLBaseCurrency = vm => vm.UnrealisedPnLBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UnrealisedPnLQuoteCurrency = vm => vm.UnrealisedPnLQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> UnrealisedPnLSettlementCurrency = vm => vm.UnrealisedPnLSettlementCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> RealisedPnLBaseCurrency = vm => vm.RealisedPnLBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> RealisedPnLQuoteCurrency = vm => vm.RealisedPnLQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> RealisedPnLUserCurrency = vm => vm.RealisedPnLUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> RealisedPnLSettlementCurrency = vm => vm.RealisedPnLSettlementCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> TotalPnLBaseCurrency = vm => vm.TotalPnLBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> TotalPnLQuoteCurrency = vm => vm.TotalPnLQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> TotalPnLUserCurrency = vm => vm.TotalPnLUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> TotalPnLSettlementCurrency = vm => vm.TotalPnLSettlementCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginInitialBaseCurrency = vm => vm.MarginInitialBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginInitialQuoteCurrency = vm => vm.MarginInitialQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginInitialUserCurrency = vm => vm.MarginInitialUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginInitialSettlementCurrency = vm => vm.MarginInitialSettlementCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginMaintenanceBaseCurrency = vm => vm.MarginMaintenanceBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginMaintenanceQuoteCurrency = vm => vm.MarginMaintenanceQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginMaintenanceUserCurrency = vm => vm.MarginMaintenanceUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginMaintenanceSettlementCurrency = vm => vm.MarginMaintenanceSettlementCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginTotalBaseCurrency = vm => vm.MarginTotalBaseCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginTotalQuoteCurrency = vm => vm.MarginTotalQuoteCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginTotalUserCurrency = vm => vm.MarginTotalUserCurrency;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarginTotalSettlementCurrency = vm => vm.MarginTotalSettlementCurrency;
            /// <summary>
            /// Non-nullable, so this column always yields a DateTime value and never null.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, DateTime> LastUpdateTimeUtc = vm => vm.LastUpdateTimeUtc;
            /// <summary>
            /// Returns BuySell?, the same shape that Compare_SW_Models_EngineModels_BuySell_ takes.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.Models.EngineModels.BuySell?> BuySell = vm => vm.BuySell;
            /// <summary>
            /// ROIExchange, ROMSW, RON and PercentageOfOpenInterest are nullable decimals, unlike
            /// InstrumentOpenInterest, which returns a CurrencyValue.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, decimal?> ROIExchange = vm => vm.ROIExchange;
            public static readonly Func<SWPositionDTOViewModel, decimal?> ROMSW = vm => vm.ROMSW;
            public static readonly Func<SWPositionDTOViewModel, decimal?> RON = vm => vm.RON;
            public static readonly Func<SWPositionDTOViewModel, decimal?> PercentageOfOpenInterest = vm => vm.PercentageOfOpenInterest;
            public static readonly Func<SWPositionDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> InstrumentOpenInterest = vm => vm.InstrumentOpenInterest;
            public static readonly Func<SWPositionDTOViewModel, string?> ApiKeyUniqueId = vm => vm.ApiKeyUniqueId;
            /// <summary>
            /// CanAdjustMargin is bool? and has three states: true, false and null. A check such as
            /// == true treats null the same as false.
            /// </summary>
            public static readonly Func<SWPositionDTOViewModel, bool?> CanAdjustMargin = vm => vm.CanAdjustMargin;
        }
    }
    // Comparers for enum-backed columns
    private static partial class EnumComparers
    {
        /// <summary>
        /// Each GetEnumText method maps the defined members to fixed labels equal to their names.
        /// The discard arm handles numeric values outside the enum by falling back to ToString,
        /// which for an undefined value such as (BuySell)42 gives "42". These labels feed the
        /// ordinal comparisons below, so sort order follows the text, not the underlying numbers.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_BuySell(MITEVEX.Models.EngineModels.BuySell value) => value switch {
            MITEVEX.Models.EngineModels.BuySell.Buy => "Buy",
            MITEVEX.Models.EngineModels.BuySell.None => "None",
            MITEVEX.Models.EngineModels.BuySell.Sell => "Sell",
            _ => value.ToString()
        };
        /// <summary>
        /// Under the ordinal comparison used by the comparer below, these labels sort as Future,
        /// Margin, None, Option, Perp, Spot, whatever the members' numeric values are.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_InstrumentKind(MITEVEX.Models.EngineModels.InstrumentKind value) => value switch {
            MITEVEX.Models.EngineModels.InstrumentKind.Future => "Future",
            MITEVEX.Models.EngineModels.InstrumentKind.Margin => "Margin",
            MITEVEX.Models.EngineModels.InstrumentKind.None => "None",
            MITEVEX.Models.EngineModels.InstrumentKind.Option => "Option",
            MITEVEX.Models.EngineModels.InstrumentKind.Perp => "Perp",
            MITEVEX.Models.EngineModels.InstrumentKind.Spot => "Spot",
            _ => value.ToString()
        };
        /// <summary>
        /// Ordinally these labels sort as Cross, Isolated, None, so None does not come first.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_MarginMode(MITEVEX.Models.EngineModels.MarginMode value) => value switch {
            MITEVEX.Models.EngineModels.MarginMode.Cross => "Cross",
            MITEVEX.Models.EngineModels.MarginMode.Isolated => "Isolated",
            MITEVEX.Models.EngineModels.MarginMode.None => "None",
            _ => value.ToString()
        };
        /// <summary>
        /// Ordinally these labels sort as Long, Net, None, Short.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_PositionSide(MITEVEX.Models.EngineModels.PositionSide value) => value switch {
            MITEVEX.Models.EngineModels.PositionSide.Long => "Long",
            MITEVEX.Models.EngineModels.PositionSide.Net => "Net",
            MITEVEX.Models.EngineModels.PositionSide.None => "None",
            MITEVEX.Models.EngineModels.PositionSide.Short => "Short",
            _ => value.ToString()
        };
        /// <summary>
        /// Under an ordinal comparison of these labels, "dYdX" sorts after "Zerion" because
        /// lowercase letters have higher character codes than uppercase ones. "FTX" sorts before
        /// "FTXUS" because a prefix comes first, and both sort before "FXCM" because 'T' is below
        /// 'X'.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value) => value switch {
            MITEVEX.WebService.Models.ExchangeName.All => "All",
            MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => "AltCoinTrader",
            MITEVEX.WebService.Models.ExchangeName.Backtesting => "Backtesting",
            MITEVEX.WebService.Models.ExchangeName.Binance => "Binance",
            MITEVEX.WebService.Models.ExchangeName.BitMEX => "BitMEX",
            MITEVEX.WebService.Models.ExchangeName.Bitfinex => "Bitfinex",
            MITEVEX.WebService.Models.ExchangeName.Bitget => "Bitget",
            MITEVEX.WebService.Models.ExchangeName.Bybit => "Bybit",
            MITEVEX.WebService.Models.ExchangeName.CoinGecko => "CoinGecko",
            MITEVEX.WebService.Models.ExchangeName.Coinbase => "Coinbase",
            MITEVEX.WebService.Models.ExchangeName.CustomBalance => "CustomBalance",
            MITEVEX.WebService.Models.ExchangeName.Deribit => "Deribit",
            MITEVEX.WebService.Models.ExchangeName.Etherscan => "Etherscan",
            MITEVEX.WebService.Models.ExchangeName.FTX => "FTX",
            MITEVEX.WebService.Models.ExchangeName.FTXUS => "FTXUS",
            MITEVEX.WebService.Models.ExchangeName.FXCM => "FXCM",
            MITEVEX.WebService.Models.ExchangeName.GateIO => "GateIO",
            MITEVEX.WebService.Models.ExchangeName.HTX => "HTX",
            MITEVEX.WebService.Models.ExchangeName.Hyperliquid => "Hyperliquid",
            MITEVEX.WebService.Models.ExchangeName.KrakenFutures => "KrakenFutures",
            MITEVEX.WebService.Models.ExchangeName.KrakenSpot => "KrakenSpot",
            MITEVEX.WebService.Models.ExchangeName.Lighter => "Lighter",
            MITEVEX.WebService.Models.ExchangeName.Luno => "Luno",
            MITEVEX.WebService.Models.ExchangeName.None => "None",
            MITEVEX.WebService.Models.ExchangeName.OKX => "OKX",
            MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => "Reserved1DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => "Reserved2DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => "Reserved3DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => "Reserved4DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => "Reserved5DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => "Reserved6DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => "Reserved7DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => "Reserved8DontUse",
            MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => "Reserved9DontUse",
            MITEVEX.WebService.Models.ExchangeName.SimExchange => "SimExchange",
            MITEVEX.WebService.Models.ExchangeName.Trezor => "Trezor",
            MITEVEX.WebService.Models.ExchangeName.UPbit => "UPbit",
            MITEVEX.WebService.Models.ExchangeName.VALR => "VALR",
            MITEVEX.WebService.Models.ExchangeName.Zerion => "Zerion",
            MITEVEX.WebService.Models.ExchangeName.dYdX => "dYdX",
            _ => value.ToString()
        };
        /// <summary>
        /// ExchangeSite has two labelled members, and ordinally "Live" sorts before "Test".
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeSite(MITEVEX.WebService.Models.ExchangeSite value) => value switch {
            MITEVEX.WebService.Models.ExchangeSite.Live => "Live",
            MITEVEX.WebService.Models.ExchangeSite.Test => "Test",
            _ => value.ToString()
        };
        /// <summary>
        /// Returns a negative, zero or positive int in the style of Comparison&lt;T&gt;, so it can
        /// serve as a sort comparer for the BuySell column. Example: Buy against Sell compares
        /// "Buy" with "Sell"; 'B' is below 'S', so the result is negative and Buy sorts first.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_BuySell_(MITEVEX.Models.EngineModels.BuySell? left, MITEVEX.Models.EngineModels.BuySell? right) {
            // A null left equals a null right and is less than any value, so in an ascending sort
            // nulls come first.
            if (!left.HasValue) { return right.HasValue ? -1 : 0; }
            // This line is reached only when left has a value. A null right is then less than it
            // and gives 1, mirroring the -1 above so that swapping the arguments flips the sign.
            if (!right.HasValue) { return 1; }
            // string.Compare with Ordinal can return any int of the right sign, not just -1 or 1,
            // so callers should test only the sign. Example: None against Sell compares "None"
            // with "Sell" and is negative, giving the order Buy, None, Sell. An undefined value
            // rendered as "42" starts with a digit and sorts before all three.
            return string.Compare(GetEnumText_SW_Models_EngineModels_BuySell(left.Value), GetEnumText_SW_Models_EngineModels_BuySell(right.Value), StringComparison.Ordinal);
        }
        /// <summary>
        /// Uses the same null rule and ordinal label order as the BuySell comparer, applied to
        /// InstrumentKind?. Example: Spot against Perp compares "Spot" with "Perp"; 'S' is above
        /// 'P', so the result is positive and Perp sorts first.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_InstrumentKind_(MITEVEX.Models.EngineModels.InstrumentKind? left, MITEVEX.Models.EngineModels.InstrumentKind? right) {
            // Two nulls give 0, and a null left against any kind gives -1.
            if (!left.HasValue) { return right.HasValue ? -1 : 0; }
            // Only a null right is left to handle here, and it gives 1.
            if (!right.HasValue) { return 1; }
            // Example: None against Option compares "None" with "Option"; 'N' is below 'O', so
            // None sorts before Option and after Margin.
            return string.Compare(GetEnumText_SW_Models_EngineModels_InstrumentKind(left.Value), GetEnumText_SW_Models_EngineModels_InstrumentKind(right.Value), StringComparison.Ordinal);
        }
    }
}
