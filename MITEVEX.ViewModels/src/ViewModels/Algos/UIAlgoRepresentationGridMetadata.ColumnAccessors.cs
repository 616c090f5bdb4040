/*
 * Exposes one typed getter per grid column for UIAlgoRepresentationViewModel rows. Each getter is
 * a Func that reads a single view-model property and returns it unchanged, with no formatting,
 * conversion or caching. The public fields in ColumnAccessors are aliases of the same-named fields
 * in Delegates, so both names give the same delegate instance, and that instance is built once
 * when Delegates is first touched. A caller invokes a getter with a row to get its cell value. A
 * private helper in EnumComparers turns AlgorithmState values into their member-name text.
 */
using System;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Algos;
/// <summary>
/// This class defines the structure of your grid columns and the ViewModel.
/// </summary>
public partial class UIAlgoRepresentationGridMetadata
{
    /// <summary>
    /// Each field here copies the delegate reference held by the same-named field in Delegates, so
    /// ColumnAccessors.X and Delegates.X are reference-equal. Delegates never refers back to
    /// ColumnAccessors, so there is no initialization cycle. Delegates' type initializer therefore
    /// finishes before these fields read from it, and no field here is seen as null. A new column
    /// needs a matching field in Delegates for its initializer to point at.
    /// </summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// Guid is a non-nullable struct, so this column can never yield null, unlike the nullable
        /// enum, number, date and bool columns below.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, Guid> AlgoGuid = Delegates.AlgoGuid;
        /// <summary>
        /// The nullable return lets a row report no exchange as null, and any consumer must handle
        /// that before using the enum value.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.WebService.Models.ExchangeName?> Exchange = Delegates.Exchange;
        public static readonly Func<UIAlgoRepresentationViewModel, string> AccountName = Delegates.AccountName;
        /// <summary>
        /// SymbolSW and SymbolExchange share the type SymbolValue but read different properties.
        /// Pointing one at the other's delegate would still compile and would silently show the
        /// wrong symbol, so keep each name paired with its own Delegates field.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, SymbolValue> SymbolSW = Delegates.SymbolSW;
        public static readonly Func<UIAlgoRepresentationViewModel, SymbolValue> SymbolExchange = Delegates.SymbolExchange;
        public static readonly Func<UIAlgoRepresentationViewModel, SymbolDisplayValue> SymbolDisplay = Delegates.SymbolDisplay;
        public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.Models.EngineModels.InstrumentKind?> InstrumentKind = Delegates.InstrumentKind;
        public static readonly Func<UIAlgoRepresentationViewModel, ExecutionAlgoName?> AlgoName = Delegates.AlgoName;
        public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.Models.EngineModels.OrderSide?> OrderSide = Delegates.OrderSide;
        /// <summary>
        /// TotalOrderVolume and TotalOrderVolumeUser, like FilledQuantity and FilledQuantityUser,
        /// have identical CurrencyValue types. Only the property each delegate reads tells them
        /// apart, so the type checker cannot catch a mix-up.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> TotalOrderVolume = Delegates.TotalOrderVolume;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> TotalOrderVolumeUser = Delegates.TotalOrderVolumeUser;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> VolumePlaced = Delegates.VolumePlaced;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> FilledQuantity = Delegates.FilledQuantity;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> FilledQuantityUser = Delegates.FilledQuantityUser;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> AverageExecutionPrice = Delegates.AverageExecutionPrice;
        /// <summary>
        /// A worked trace: for a row whose FilledPercentage is 12.5m,
        /// ColumnAccessors.FilledPercentage(row) calls the shared Delegates.FilledPercentage, which
        /// reads vm.FilledPercentage and returns 12.5m with no rounding or scaling. For a row with
        /// null, it returns null.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, decimal?> FilledPercentage = Delegates.FilledPercentage;
        public static readonly Func<UIAlgoRepresentationViewModel, AlgorithmState?> LastKnownState = Delegates.LastKnownState;
        /// <summary>
        /// DisplayState returns the row's own text, while LastKnownState above returns the raw
        /// nullable enum. A grid can show one column and sort or filter on the other.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, string> DisplayState = Delegates.DisplayState;
        public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.Utilities.Algos.AlgoButtonText?> ActionText = Delegates.ActionText;
        /// <summary>
        /// StartTime, EndTime and CreationTime all return DateTime? exactly as the row holds it. No
        /// time-zone conversion or rounding happens in these getters.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, DateTime?> StartTime = Delegates.StartTime;
        public static readonly Func<UIAlgoRepresentationViewModel, DateTime?> EndTime = Delegates.EndTime;
        public static readonly Func<UIAlgoRepresentationViewModel, bool?> Archived = Delegates.Archived;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> ArrivalPrice = Delegates.ArrivalPrice;
        /// <summary>
        /// The bps columns use CurrencyValueWeighted, while the price columns beside them use
        /// CurrencyValue. Exactly five fields have the weighted type: the four slippage columns and
        /// ExchangeFeesBps.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> ArrivalSlippageBps = Delegates.ArrivalSlippageBps;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> SweepPrice = Delegates.SweepPrice;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> SweepSlippageBps = Delegates.SweepSlippageBps;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> MarketVWAP = Delegates.MarketVWAP;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> VwapSlippageBps = Delegates.VwapSlippageBps;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> MarketTWAP = Delegates.MarketTWAP;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> TwapSlippageBps = Delegates.TwapSlippageBps;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> ExchangeFeesUser = Delegates.ExchangeFeesUser;
        public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> ExchangeFeesBps = Delegates.ExchangeFeesBps;
        public static readonly Func<UIAlgoRepresentationViewModel, decimal?> MakerPercentage = Delegates.MakerPercentage;
        public static readonly Func<UIAlgoRepresentationViewModel, decimal?> ParticipationRate = Delegates.ParticipationRate;
        /// <summary>
        /// The four currency columns return plain strings read one-to-one from the row. Nothing
        /// here derives one from another.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, string> BaseCurrency = Delegates.BaseCurrency;
        public static readonly Func<UIAlgoRepresentationViewModel, string> SWDisplayBaseCurrency = Delegates.SWDisplayBaseCurrency;
        public static readonly Func<UIAlgoRepresentationViewModel, string> QuoteCurrency = Delegates.QuoteCurrency;
        public static readonly Func<UIAlgoRepresentationViewModel, string> ExchangeCurrency = Delegates.ExchangeCurrency;
        public static readonly Func<UIAlgoRepresentationViewModel, AlgorithmStopReason?> StopReason = Delegates.StopReason;
        public static readonly Func<UIAlgoRepresentationViewModel, string> ApiKeyUniqueId = Delegates.ApiKeyUniqueId;
        public static readonly Func<UIAlgoRepresentationViewModel, bool?> IsHistorical = Delegates.IsHistorical;
        public static readonly Func<UIAlgoRepresentationViewModel, bool?> HadUnfilledOrders = Delegates.HadUnfilledOrders;
        public static readonly Func<UIAlgoRepresentationViewModel, DateTime?> CreationTime = Delegates.CreationTime;
        /// <summary>
        /// The three order counts are nullable ints. A null count stays null and is not coerced to
        /// zero by the getter.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, int?> NumberOfOpenOrders = Delegates.NumberOfOpenOrders;
        public static readonly Func<UIAlgoRepresentationViewModel, int?> NumberOfFailedOrders = Delegates.NumberOfFailedOrders;
        public static readonly Func<UIAlgoRepresentationViewModel, int?> NumberOfAcknowledgedFailedOrders = Delegates.NumberOfAcknowledgedFailedOrders;
        public static readonly Func<UIAlgoRepresentationViewModel, bool?> HedgeMode = Delegates.HedgeMode;
        public static readonly Func<UIAlgoRepresentationViewModel, decimal?> LeverageInCurrentMarginMode = Delegates.LeverageInCurrentMarginMode;
        /// <summary>
        /// Along with AlgoGuid, Menu is one of only two columns typed as a non-nullable value type,
        /// so every row yields a concrete int here.
        /// </summary>
        public static readonly Func<UIAlgoRepresentationViewModel, int> Menu = Delegates.Menu;

        /// <summary>
        /// Holds the actual lambdas. Because each is declared static, it cannot capture instance
        /// state or locals, so each delegate depends only on its argument and one instance serves
        /// every row. Every body dereferences vm, so invoking any of them with a null row throws
        /// NullReferenceException.
        /// </summary>
        public static class Delegates
        {
            // === STATIC DELEGATES (compiled once, reused for all instances) ===
            public static readonly Func<UIAlgoRepresentationViewModel, Guid> AlgoGuid = static vm => vm.AlgoGuid;
            /// <summary>
            /// Spells out the WebService namespace for ExchangeName, matching the type used by the
            /// Exchange alias above. Changing one without the other breaks the field initializer's
            /// type match.
            /// </summary>
            public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.WebService.Models.ExchangeName?> Exchange = static vm => vm.Exchange;
            public static readonly Func<UIAlgoRepresentationViewModel, string> AccountName = static vm => vm.AccountName;
            public static readonly Func<UIAlgoRepresentationViewModel, SymbolValue> SymbolSW = static vm => vm.SymbolSW;
            public static readonly Func<UIAlgoRepresentationViewModel, SymbolValue> SymbolExchange = static vm => vm.SymbolExchange;
            public static readonly Func<UIAlgoRepresentationViewModel, SymbolDisplayValue> SymbolDisplay = static vm => vm.SymbolDisplay;
            public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.Models.EngineModels.InstrumentKind?> InstrumentKind = static vm => vm.InstrumentKind;
            public static readonly Func<UIAlgoRepresentationViewModel, ExecutionAlgoName?> AlgoName = static vm => vm.AlgoName;
            public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.Models.EngineModels.OrderSide?> OrderSide = static vm => vm.OrderSide;
            /// <summary>
            /// Each CurrencyValue getter hands back whatever the row's property holds. Any currency
            /// or unit handling lives in that property, not in this lambda.
            /// </summary>
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> TotalOrderVolume = static vm => vm.TotalOrderVolume;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> TotalOrderVolumeUser = static vm => vm.TotalOrderVolumeUser;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> VolumePlaced = static vm => vm.VolumePlaced;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> FilledQuantity = static vm => vm.FilledQuantity;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> FilledQuantityUser = static vm => vm.FilledQuantityUser;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> AverageExecutionPrice = static vm => vm.AverageExecutionPrice;
            public static readonly Func<UIAlgoRepresentationViewModel, decimal?> FilledPercentage = static vm => vm.FilledPercentage;
            public static readonly Func<UIAlgoRepresentationViewModel, AlgorithmState?> LastKnownState = static vm => vm.LastKnownState;
            public static readonly Func<UIAlgoRepresentationViewModel, string> DisplayState = static vm => vm.DisplayState;
            public static readonly Func<UIAlgoRepresentationViewModel, MITEVEX.Utilities.Algos.AlgoButtonText?> ActionText = static vm => vm.ActionText;
            public static readonly Func<UIAlgoRepresentationViewModel, DateTime?> StartTime = static vm => vm.StartTime;
            public static readonly Func<UIAlgoRepresentationViewModel, DateTime?> EndTime = static vm => vm.EndTime;
            public static readonly Func<UIAlgoRepresentationViewModel, bool?> Archived = static vm => vm.Archived;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> ArrivalPrice = static vm => vm.ArrivalPrice;
            /// <summary>
            /// Returns the row's weighted slippage as stored. The getter does no basis-point
            /// arithmetic, so changing how slippage is calculated means changing the view model.
            /// </summary>
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> ArrivalSlippageBps = static vm => vm.ArrivalSlippageBps;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> SweepPrice = static vm => vm.SweepPrice;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> SweepSlippageBps = static vm => vm.SweepSlippageBps;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> MarketVWAP = static vm => vm.MarketVWAP;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> VwapSlippageBps = static vm => vm.VwapSlippageBps;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> MarketTWAP = static vm => vm.MarketTWAP;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> TwapSlippageBps = static vm => vm.TwapSlippageBps;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValue> ExchangeFeesUser = static vm => vm.ExchangeFeesUser;
            public static readonly Func<UIAlgoRepresentationViewModel, CurrencyValueWeighted> ExchangeFeesBps = static vm => vm.ExchangeFeesBps;
            public static readonly Func<UIAlgoRepresentationViewModel, decimal?> MakerPercentage = static vm => vm.MakerPercentage;
            public static readonly Func<UIAlgoRepresentationViewModel, decimal?> ParticipationRate = static vm => vm.ParticipationRate;
            public static readonly Func<UIAlgoRepresentationViewModel, string> BaseCurrency = static vm => vm.BaseCurrency;
            public static readonly Func<UIAlgoRepresentationViewModel, string> SWDisplayBaseCurrency = static vm => vm.SWDisplayBaseCurrency;
            public static readonly Func<UIAlgoRepresentationViewModel, string> QuoteCurrency = static vm => vm.QuoteCurrency;
            public static readonly Func<UIAlgoRepresentationViewModel, string> ExchangeCurrency = static vm => vm.ExchangeCurrency;
            public static readonly Func<UIAlgoRepresentationViewModel, AlgorithmStopReason?> StopReason = static vm => vm.StopReason;
            public static readonly Func<UIAlgoRepresentationViewModel, string> ApiKeyUniqueId = static vm => vm.ApiKeyUniqueId;
            /// <summary>
            /// IsHistorical and HadUnfilledOrders are bool?, so consumers must treat null as a
            /// third state distinct from false.
            /// </summary>
            public static readonly Func<UIAlgoRepresentationViewModel, bool?> IsHistorical = static vm => vm.IsHistorical;
            public static readonly Func<UIAlgoRepresentationViewModel, bool?> HadUnfilledOrders = static vm => vm.HadUnfilledOrders;
            public static readonly Func<UIAlgoRepresentationViewModel, DateTime?> CreationTime = static vm => vm.CreationTime;
            public static readonly Func<UIAlgoRepresentationViewModel, int?> NumberOfOpenOrders = static vm => vm.NumberOfOpenOrders;
            public static readonly Func<UIAlgoRepresentationViewModel, int?> NumberOfFailedOrders = static vm => vm.NumberOfFailedOrders;
            public static readonly Func<UIAlgoRepresentationViewModel, int?> NumberOfAcknowledgedFailedOrders = static vm => vm.NumberOfAcknowledgedFailedOrders;
            public static readonly Func<UIAlgoRepresentationViewModel, bool?> HedgeMode = static vm => vm.HedgeMode;
            public static readonly Func<UIAlgoRepresentationViewModel, decimal?> LeverageInCurrentMarginMode = static vm => vm.LeverageInCurrentMarginMode;
            /// <summary>
            /// Menu is the last column, and its field type must stay Func returning int to match
            /// the alias in ColumnAccessors.
            /// </summary>
            public static readonly Func<UIAlgoRepresentationViewModel, int> Menu = static vm => vm.Menu;
        }
    }

    private static partial class EnumComparers
    {
        /// <summary>
        /// Maps each listed AlgorithmState member to its name as a string literal, so a defined
        /// state returns constant text without building a new string. Any value outside the listed
        /// arms falls to ToString, which gives the member name or, for an unnamed number such as
        /// (AlgorithmState)42, the text "42". The ?? guard keeps the result a non-null string in
        /// every case.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgorithmState(global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState value) => value switch
        {
            global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Disrupted => "Disrupted",
            global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Error => "Error",
            global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.FinishedRunning => "FinishedRunning",
            global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.None => "None",
            global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Ready => "Ready",
            global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Running => "Running",
            global::MITEVEX.Models.EngineModels.Algos.Execution.AlgorithmState.Stopped => "Stopped",
            _ => value.ToString() ?? string.Empty
        };
    }

}
