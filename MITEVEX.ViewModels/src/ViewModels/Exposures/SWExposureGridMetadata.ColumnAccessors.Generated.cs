/*
 * Gives grid code one typed read delegate per column of SWExposureDTOViewModel, so a row's cell
 * value is fetched by calling a stored Func rather than naming the property. Each public field in
 * ColumnAccessors is set from the matching field of the nested Delegates class, so both names
 * reach the same delegate instance. The Delegates lambdas are static and capture nothing, and each
 * one is created once, when its class initializes. A private EnumComparers part turns PositionSide
 * and SWDataType values into display text.
 */
using System;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public partial class SWExposureGridMetadata
{
    /// <summary>
    /// Each field here is a read-only reference copied from Delegates. Each Func's return type
    /// matches the property it reads, including nullability, so a column's value type is fixed at
    /// compile time and a mismatch fails the build rather than a cast at run time.
    /// </summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// Reading Delegates.UniqueId while this class initializes makes Delegates finish its own
        /// static initialization first. Delegates does not reference ColumnAccessors, so no cycle
        /// arises, and these fields do not receive a null delegate, whichever class is touched
        /// first.
        /// </summary>
        public static readonly Func<SWExposureDTOViewModel, int> UniqueId = Delegates.UniqueId;
        /// <summary>
        /// Accessors typed with ? may return null for a row. Callers that sort, compare or format
        /// the value must handle that case before using it.
        /// </summary>
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.WebService.Models.ExchangeName?> Exchange = Delegates.Exchange;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> SymbolSW = Delegates.SymbolSW;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.WebService.Models.ExchangeSite?> Site = Delegates.Site;
        public static readonly Func<SWExposureDTOViewModel, string> Coin = Delegates.Coin;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.Models.EngineModels.SWDataType?> DataType = Delegates.DataType;
        public static readonly Func<SWExposureDTOViewModel, string> Classification = Delegates.Classification;
        /// <summary>
        /// No conversion happens in any accessor: the plain and Uc CurrencyValue columns differ
        /// only in which view model property they read, and the value is passed through as the
        /// property returns it.
        /// </summary>
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EffectiveExposure = Delegates.EffectiveExposure;
        public static readonly Func<SWExposureDTOViewModel, string> Underlying = Delegates.Underlying;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromWalletBalance = Delegates.EeFromWalletBalance;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EEFromNav = Delegates.EEFromNav;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromWalletBalanceUC = Delegates.EeFromWalletBalanceUC;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.Models.EngineModels.PositionSide?> Side = Delegates.Side;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EEFromUPnLUc = Delegates.EEFromUPnLUc;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromNavUc = Delegates.EeFromNavUc;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromPositions = Delegates.EeFromPositions;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromPositionsUc = Delegates.EeFromPositionsUc;
        public static readonly Func<SWExposureDTOViewModel, string> AccountName = Delegates.AccountName;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> SymbolExchange = Delegates.SymbolExchange;
        public static readonly Func<SWExposureDTOViewModel, string> UserCurrency = Delegates.UserCurrency;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromUPnL = Delegates.EeFromUPnL;
        public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EffectiveExposureUc = Delegates.EffectiveExposureUc;
        /// <summary>
        /// Perc_EE is the only accessor here that returns a nullable decimal rather than a
        /// CurrencyValue, so a column bound to it gets a bare number with no CurrencyValue wrapper.
        /// </summary>
        public static readonly Func<SWExposureDTOViewModel, decimal?> Perc_EE = Delegates.Perc_EE;
        public static readonly Func<SWExposureDTOViewModel, string> AssetType = Delegates.AssetType;
        public static readonly Func<SWExposureDTOViewModel, string> ApiKeyUniqueId = Delegates.ApiKeyUniqueId;

        /// <summary>
        /// Every lambda is marked static, so it cannot capture locals or this, and each invocation
        /// does nothing but read one property of the row passed in. Passing a null row throws
        /// NullReferenceException at that read.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<SWExposureDTOViewModel, int> UniqueId = static vm => vm.UniqueId;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.WebService.Models.ExchangeName?> Exchange = static vm => vm.Exchange;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> SymbolSW = static vm => vm.SymbolSW;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.WebService.Models.ExchangeSite?> Site = static vm => vm.Site;
            public static readonly Func<SWExposureDTOViewModel, string> Coin = static vm => vm.Coin;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.Models.EngineModels.SWDataType?> DataType = static vm => vm.DataType;
            public static readonly Func<SWExposureDTOViewModel, string> Classification = static vm => vm.Classification;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EffectiveExposure = static vm => vm.EffectiveExposure;
            public static readonly Func<SWExposureDTOViewModel, string> Underlying = static vm => vm.Underlying;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromWalletBalance = static vm => vm.EeFromWalletBalance;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EEFromNav = static vm => vm.EEFromNav;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromWalletBalanceUC = static vm => vm.EeFromWalletBalanceUC;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.Models.EngineModels.PositionSide?> Side = static vm => vm.Side;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EEFromUPnLUc = static vm => vm.EEFromUPnLUc;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromNavUc = static vm => vm.EeFromNavUc;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromPositions = static vm => vm.EeFromPositions;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromPositionsUc = static vm => vm.EeFromPositionsUc;
            public static readonly Func<SWExposureDTOViewModel, string> AccountName = static vm => vm.AccountName;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> SymbolExchange = static vm => vm.SymbolExchange;
            public static readonly Func<SWExposureDTOViewModel, string> UserCurrency = static vm => vm.UserCurrency;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EeFromUPnL = static vm => vm.EeFromUPnL;
            public static readonly Func<SWExposureDTOViewModel, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> EffectiveExposureUc = static vm => vm.EffectiveExposureUc;
            public static readonly Func<SWExposureDTOViewModel, decimal?> Perc_EE = static vm => vm.Perc_EE;
            public static readonly Func<SWExposureDTOViewModel, string> AssetType = static vm => vm.AssetType;
            public static readonly Func<SWExposureDTOViewModel, string> ApiKeyUniqueId = static vm => vm.ApiKeyUniqueId;
        }
    }

    private static partial class EnumComparers
    {
        /// <summary>
        /// Returns a fixed literal for each of the four named PositionSide members; for example,
        /// Short gives "Short". Any value not named in the switch falls to ToString, which gives
        /// the member name if the value has one and its number as text otherwise. The ??
        /// string.Empty only covers ToString's nullable return type.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_PositionSide(MITEVEX.Models.EngineModels.PositionSide value) => value switch
        {
            MITEVEX.Models.EngineModels.PositionSide.Long => "Long",
            MITEVEX.Models.EngineModels.PositionSide.Net => "Net",
            MITEVEX.Models.EngineModels.PositionSide.None => "None",
            MITEVEX.Models.EngineModels.PositionSide.Short => "Short",
            _ => value.ToString() ?? string.Empty,
        };

        /// <summary>
        /// Follows the same scheme for SWDataType, with three named cases: Balances, Orders and
        /// Positions. Any value outside those three still gets text through the ToString fallback,
        /// so this method returns a string for every input and does not throw.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_SWDataType(MITEVEX.Models.EngineModels.SWDataType value) => value switch
        {
            MITEVEX.Models.EngineModels.SWDataType.Balances => "Balances",
            MITEVEX.Models.EngineModels.SWDataType.Orders => "Orders",
            MITEVEX.Models.EngineModels.SWDataType.Positions => "Positions",
            _ => value.ToString() ?? string.Empty,
        };
    }
}
