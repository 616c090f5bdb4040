/*
 * Defines the columns of a data grid whose rows are UIAlgoRepresentation objects, one static
 * method per column, each doing nothing but read a single value from the row model passed in. The
 * methods keep no state and call nothing else. How each column looks and behaves is carried by its
 * attributes: DisplayColumn gives the header text and whether grouping is offered, ColumnSettings
 * picks the settings view model type and sets width, icon, sort path, format, default visibility
 * and aggregate, Sentiment names a colouring rule, and ExcludeSerialization names the
 * serialization types the column is left out of. The class-level VirtualGridMetadata attribute
 * binds all of this to UIAlgoRepresentation and sets GenerateViewModel to true.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.ExchangeSpecific;
using MITEVEX.Models.Security;
using MITEVEX.Models.UI;
using MITEVEX.TradingView.Models;
using MITEVEX.Utilities.Algos;
using MITEVEX.WebService.Models;
using MITEVEX.WebService.Services.LocalServices;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using VirtualGrid.ViewModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.Utils;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using static MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators;

namespace MITEVEX.ViewModels.ViewModels.Algos
{
    [VirtualGridMetadata(typeof(UIAlgoRepresentation), GenerateViewModel = true)]
    public partial class UIAlgoRepresentationGridMetadata
    {
        /// <summary>
        /// The displayed value is the algo Guid, but SortMemberPath sends sorting to "CustomSort",
        /// so the order a user sees when sorting this column is not Guid order. The visibility
        /// default combines User and Dynamic with a bitwise OR, so ColumnVisibilityMode is used as
        /// a set of flags here and in the later columns that OR two modes together.
        /// </summary>
        [DisplayColumn(DisplayName = "Algo Type")]
        [ColumnSettings(typeof(StandardColumnSettingsViewModel), SortMemberPath = "CustomSort", IconPath = "fi-rr-ballon", UtilityColumn = false, Width = 130, VisibilityDefault = ColumnVisibilityMode.User | ColumnVisibilityMode.Dynamic)]
        static Guid AlgoGuid(UIAlgoRepresentation model) => model.AlgoGuid;

        /// <summary>
        /// The return type is nullable, so rows with no exchange yield null. UserHide is the
        /// default visibility, and ExchangeColumnSettingsViewModel is used only by this column.
        /// </summary>
        [DisplayColumn(DisplayName = "Exchange")]
        [ColumnSettings(typeof(ExchangeColumnSettingsViewModel), Width = 116, UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.UserHide)]
        static ExchangeName? Exchange(UIAlgoRepresentation model) => model.Exchange;

        /// <summary>
        /// MustHide is the only visibility mode given, and no width is set, so both come from the
        /// attribute's own defaults.
        /// </summary>
        [DisplayColumn(DisplayName = "Account Name")]
        [ColumnSettings(typeof(StandardColumnSettingsViewModel), IconPath = "fi-rr-user", UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.MustHide)]
        static string AccountName(UIAlgoRepresentation model) => model.AccountName;

        /// <summary>
        /// This column and the Symbol column below share SymbolColumnSettingsViewModel, the same
        /// TradingView property key and Distinct aggregation. Only this one sets
        /// ExcludeFromPriceSubscription to true and is MustHide with Dynamic by default, so it is
        /// the one to edit if symbol-driven price subscriptions must skip a column.
        /// </summary>
        [DisplayColumn(DisplayName = "ExchangeSymbol", IncludeGrouping = true)]
        [ColumnSettings(typeof(SymbolColumnSettingsViewModel), Width = 170, TradingViewSymbolPropertyKey = VirtualGridTradingViewSymbolHandling.TradingViewSymbolPropertyKey, VisibilityDefault = ColumnVisibilityMode.MustHide | ColumnVisibilityMode.Dynamic, AggregateFunction = AggregateFunction.Distinct, ExcludeFromPriceSubscription = true)]
        static SymbolValue SymbolSW(UIAlgoRepresentation model) => model.SymbolSW;

        /// <summary>
        /// No VisibilityDefault is set, so this symbol column takes the attribute's default
        /// visibility, unlike the hidden ExchangeSymbol variant above. It reads
        /// model.SymbolExchange and keeps grouping and Distinct aggregation.
        /// </summary>
        [DisplayColumn(DisplayName = "Symbol", IncludeGrouping = true)]
        [ColumnSettings(typeof(SymbolColumnSettingsViewModel), Width = 150, IconPath = "fi-tr-label", TradingViewSymbolPropertyKey = VirtualGridTradingViewSymbolHandling.TradingViewSymbolPropertyKey, AggregateFunction = AggregateFunction.Distinct)]
        static SymbolValue SymbolExchange(UIAlgoRepresentation model) => model.SymbolExchange;

        /// <summary>
        /// Returns SymbolDisplayValue rather than SymbolValue and sets no TradingView key and no
        /// aggregate function, although it uses the same symbol settings view model.
        /// </summary>
        [DisplayColumn(DisplayName = "Symbol Display", IncludeGrouping = true)]
        [ColumnSettings(typeof(SymbolColumnSettingsViewModel), Width = 150, VisibilityDefault = ColumnVisibilityMode.MustHide)]
        static SymbolDisplayValue SymbolDisplay(UIAlgoRepresentation model) => model.SymbolDisplay;

        /// <summary>
        /// A nullable enum column, hidden by default with the Dynamic flag also set.
        /// </summary>
        [DisplayColumn(DisplayName = "Instrument Kind")]
        [ColumnSettings(typeof(EnumColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.MustHide | ColumnVisibilityMode.Dynamic)]
        static InstrumentKind? InstrumentKind(UIAlgoRepresentation model) => model.InstrumentKind;

        /// <summary>
        /// StringableEnum is set here, as on State Reason, and not on the other enum columns such
        /// as Side and Instrument Kind.
        /// </summary>
        [DisplayColumn(DisplayName = "Algorithm")]
        [ColumnSettings(typeof(EnumColumnSettingsViewModel), UtilityColumn = false, StringableEnum = true, IconPath = "fi-rr-ballon")]
        static ExecutionAlgoName? AlgoName(UIAlgoRepresentation model) => model.AlgoName;

        /// <summary>
        /// Colouring comes from OrderSideSentiment. The Filled Volume and Filled % columns pass the
        /// string "OrderSide" to their Sentiment attributes with Inherit set, and that string is
        /// the same as this method's name.
        /// </summary>
        [DisplayColumn(DisplayName = "Side")]
        [ColumnSettings(typeof(EnumColumnSettingsViewModel), UtilityColumn = false)]
        [Sentiment(nameof(OrderSideSentiment))]
        static OrderSide? OrderSide(UIAlgoRepresentation model) => model.OrderSide;

        /// <summary>
        /// This and the Fiat variant below share the same description text and the PositiveNegative
        /// sentiment. They differ only in the model property read and the Format value.
        /// </summary>
        [DisplayColumn(DisplayName = "Total Volume")]
        [Description("The total volume of assets that this algo will attempt to trade over the entire course of its duration.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 110, UtilityColumn = false, IconPath = "fi-tr-list", Format = ColumnFormatting.Currency)]
        [Sentiment(nameof(PositiveNegative))]
        static CurrencyValue TotalOrderVolume(UIAlgoRepresentation model) => model.TotalOrderVolume;

        /// <summary>
        /// Reads TotalOrderVolumeUser. Every other setting except Format matches Total Volume
        /// above.
        /// </summary>
        [DisplayColumn(DisplayName = "Total Volume Fiat")]
        [Description("The total volume of assets that this algo will attempt to trade over the entire course of its duration.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 110, UtilityColumn = false, IconPath = "fi-tr-list", Format = ColumnFormatting.Percentage)]
        [Sentiment(nameof(PositiveNegative))]
        static CurrencyValue TotalOrderVolumeUser(UIAlgoRepresentation model) => model.TotalOrderVolumeUser;

        /// <summary>
        /// No UtilityColumn flag is given here, unlike Total Volume, so this column takes whatever
        /// the attribute defaults to. The description states that placed volume counts orders sent
        /// to the exchange whether or not they were filled.
        /// </summary>
        [DisplayColumn(DisplayName = "Volume Placed")]
        [Description("The total volume of assets that this algo has placed into exchange orders over its run.  This volume may or may not have been filled through the exchange.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 110, IconPath = "fi-tr-list", Format = ColumnFormatting.Currency)]
        [Sentiment(nameof(PositiveNegative))]
        static CurrencyValue VolumePlaced(UIAlgoRepresentation model) => model.VolumePlaced;

        /// <summary>
        /// Sentiment names "OrderSide" with Inherit set instead of naming a calculator directly,
        /// while its Fiat counterpart below uses PositiveNegative. The two filled columns can
        /// therefore colour differently for the same row.
        /// </summary>
        [DisplayColumn(DisplayName = "Filled Volume")]
        [Description("The volume of assets that this algo has traded over its entire runtime.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), IconPath = "fi-tr-fill", Format = ColumnFormatting.Currency)]
        [Sentiment(nameof(OrderSide), Inherit = true)]
        static CurrencyValue FilledQuantity(UIAlgoRepresentation model) => model.FilledQuantity;

        /// <summary>
        /// Reads FilledQuantityUser, and the description is copied word for word from Filled
        /// Volume.
        /// </summary>
        [DisplayColumn(DisplayName = "Filled Volume Fiat")]
        [Description("The volume of assets that this algo has traded over its entire runtime.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), IconPath = "fi-tr-fill", Format = ColumnFormatting.Percentage)]
        [Sentiment(nameof(PositiveNegative))]
        static CurrencyValue FilledQuantityUser(UIAlgoRepresentation model) => model.FilledQuantityUser;

        /// <summary>
        /// No Sentiment attribute is set, so this price column is shown without a sentiment rule,
        /// as are Arrival Price, Sweep Price and the two market averages.
        /// </summary>
        [DisplayColumn(DisplayName = "Avg. Exe. Price")]
        [Description("The weighted average price of the asset tranches filled by this algo.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 120, Format = ColumnFormatting.Percentage)]
        static CurrencyValue AverageExecutionPrice(UIAlgoRepresentation model) => model.AverageExecutionPrice;

        /// <summary>
        /// Uses DecimalColumnSettingsViewModel, not the percentage settings used by Maker % and
        /// Participation Rate. Sentiment inherits through "OrderSide" with Source set to
        /// RowProjection, which differs from the Filled Volume column's inheritance only in that
        /// Source value.
        /// </summary>
        [DisplayColumn(DisplayName = "Filled %")]
        [Description("The percentage of the total order volume that this algo has been able to realize as orders filled.")]
        [ColumnSettings(typeof(DecimalColumnSettingsViewModel), Width = 90, IconPath = "fi-tr-chart-histogram", UtilityColumn = false)]
        [Sentiment(nameof(OrderSide), Source = SentimentSource.RowProjection, Inherit = true)]
        static decimal? FilledPercentage(UIAlgoRepresentation model) => model.FilledPercentage;

        /// <summary>
        /// The enum form of the state is hidden by default with MustHide, while the string State
        /// column below is the visible one. Both use the same checkbox icon.
        /// </summary>
        [DisplayColumn(DisplayName = "Algo State")]
        [ColumnSettings(typeof(EnumColumnSettingsViewModel), IconPath = "fi-tr-checkbox", VisibilityDefault = ColumnVisibilityMode.MustHide)]
        static AlgorithmState? LastKnownState(UIAlgoRepresentation model) => model.LastKnownState;

        /// <summary>
        /// Shows model.DisplayState as a plain string. No VisibilityDefault is given, so it takes
        /// the attribute's default.
        /// </summary>
        [DisplayColumn(DisplayName = "State")]
        [ColumnSettings(typeof(StringColumnSettingsViewModel), IconPath = "fi-tr-checkbox")]
        static string DisplayState(UIAlgoRepresentation model) => model.DisplayState;

        /// <summary>
        /// A nullable AlgoButtonText value, hidden by default with MustHide.
        /// </summary>
        [DisplayColumn(DisplayName = "State Action")]
        [ColumnSettings(typeof(EnumColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.MustHide)]
        static AlgoButtonText? ActionText(UIAlgoRepresentation model) => model.ActionText;

        /// <summary>
        /// Start Time, End Time and Creation Time are all nullable DateTime columns hidden by
        /// default with UserHide.
        /// </summary>
        [DisplayColumn(DisplayName = "Start Time")]
        [ColumnSettings(typeof(DateTimeColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.UserHide)]
        static DateTime? StartTime(UIAlgoRepresentation model) => model.StartTime;

        /// <summary>
        /// Null when the model has no end time.
        /// </summary>
        [DisplayColumn(DisplayName = "End Time")]
        [ColumnSettings(typeof(DateTimeColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.UserHide)]
        static DateTime? EndTime(UIAlgoRepresentation model) => model.EndTime;

        /// <summary>
        /// A nullable bool, so a row can show true, false or no value. It is hidden by default with
        /// UserHide.
        /// </summary>
        [DisplayColumn(DisplayName = "Archived")]
        [ColumnSettings(typeof(BoolColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.UserHide, IconPath = "fi-rr-box")]
        static bool? Archived(UIAlgoRepresentation model) => model.Archived;

        /// <summary>
        /// No Sentiment attribute, matching the other raw price columns.
        /// </summary>
        [DisplayColumn(DisplayName = "Arrival Price")]
        [Description("The price of the asset when this algo was initialized.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 100, UtilityColumn = false, Format = ColumnFormatting.Currency)]
        static CurrencyValue ArrivalPrice(UIAlgoRepresentation model) => model.ArrivalPrice;

        /// <summary>
        /// Slippage columns return CurrencyValueWeighted rather than CurrencyValue and use
        /// StandardColumnSettingsViewModel. They colour with InversePositiveNegative, while volume
        /// columns use PositiveNegative. Values are in basis points, where one basis point is a
        /// hundredth of a percent, so a difference of 0.25% reads as 25.
        /// </summary>
        [DisplayColumn(DisplayName = "Arrival Slippage")]
        [Description("The difference between the arrival price of the underlying asset and the average execution price, expressed in basis-points.")]
        [ColumnSettings(typeof(StandardColumnSettingsViewModel), Width = 90, UtilityColumn = false, Format = ColumnFormatting.Percentage)]
        [Sentiment(nameof(InversePositiveNegative))]
        static CurrencyValueWeighted ArrivalSlippageBps(UIAlgoRepresentation model) => model.ArrivalSlippageBps;

        /// <summary>
        /// The narrowest price column at width 80. Its description uses the term algoIntent.
        /// </summary>
        [DisplayColumn(DisplayName = "Sweep Price")]
        [Description("The average price that would be realized if this algoIntent were executed immediately in full.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 80, Format = ColumnFormatting.Percentage)]
        static CurrencyValue SweepPrice(UIAlgoRepresentation model) => model.SweepPrice;

        /// <summary>
        /// Same pattern as Arrival Slippage: a weighted value with the inverse sentiment and the
        /// Percentage format, but width 80.
        /// </summary>
        [DisplayColumn(DisplayName = "Sweep Slippage")]
        [Description("The difference between sweep price and the average execution price, expressed in basis-points.")]
        [ColumnSettings(typeof(StandardColumnSettingsViewModel), Width = 80, UtilityColumn = false, Format = ColumnFormatting.Percentage)]
        [Sentiment(nameof(InversePositiveNegative))]
        static CurrencyValueWeighted SweepSlippageBps(UIAlgoRepresentation model) => model.SweepSlippageBps;

        /// <summary>
        /// Description says the figure is exchange sourced. It shares width 92 and Percentage
        /// format with Market TWAP.
        /// </summary>
        [DisplayColumn(DisplayName = "Market VWAP")]
        [Description("The volumed weighted average price of this currency pair over the quantification period of the underlying algo.  This calculation is exchange sourced and may not be a definitive source.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 92, UtilityColumn = false, Format = ColumnFormatting.Percentage)]
        static CurrencyValue MarketVWAP(UIAlgoRepresentation model) => model.MarketVWAP;

        /// <summary>
        /// VWAP and TWAP slippage both use width 120 and InversePositiveNegative. This column's
        /// description names the indicator benchmark as the reference.
        /// </summary>
        [DisplayColumn(DisplayName = "VWAP Slippage")]
        [Description("The difference between the filled order price and the indicator benchmark of this algo, expressed in basis-points.")]
        [ColumnSettings(typeof(StandardColumnSettingsViewModel), Width = 120, UtilityColumn = false, Format = ColumnFormatting.Percentage)]
        [Sentiment(nameof(InversePositiveNegative))]
        static CurrencyValueWeighted VwapSlippageBps(UIAlgoRepresentation model) => model.VwapSlippageBps;

        /// <summary>
        /// Unlike Market VWAP, no UtilityColumn flag is given, so this column takes the attribute
        /// default.
        /// </summary>
        [DisplayColumn(DisplayName = "Market TWAP")]
        [Description("The time weighted average price of this currency pair over the quantification period of the underlying algo.  This calculation is exchange sourced and may not be a definitive source.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 92, Format = ColumnFormatting.Percentage)]
        static CurrencyValue MarketTWAP(UIAlgoRepresentation model) => model.MarketTWAP;

        /// <summary>
        /// The description's sign rule reads: the value is negative when the average price the algo
        /// realizes is favourable and positive otherwise. The \r\n inside the string splits the
        /// text into two lines wherever the description is shown.
        /// </summary>
        [DisplayColumn(DisplayName = "TWAP Slippage")]
        [Description("The difference between the time weighted buy price and the time weighted sell price of this currency pair, of the algo is a buy, or the inverse of that if this algo is a sell, over the entire course of the underlying algo.  The difference is repesented in the domain of basis-points.\r\nThis is a negative if the average price that this algo realizes is positive for the udnerlying algo, or a positive if the inverse is true.")]
        [ColumnSettings(typeof(StandardColumnSettingsViewModel), Width = 120, UtilityColumn = false, Format = ColumnFormatting.Percentage)]
        [Sentiment(nameof(InversePositiveNegative))]
        static CurrencyValueWeighted TwapSlippageBps(UIAlgoRepresentation model) => model.TwapSlippageBps;

        /// <summary>
        /// Header says bps but the method reads ExchangeFeesUser through the currency settings view
        /// model. Both fee columns set AggregateFunction.Sum, the only Sum aggregates in the grid,
        /// so grouped rows add their fees.
        /// </summary>
        [DisplayColumn(DisplayName = "Exchange Fees (T), bps")]
        [Description("Exchange fees expressed in basis-points in current fiat currency.")]
        [ColumnSettings(typeof(CurrencyColumnSettingsViewModel), Width = 100, IconPath = "fi-tr-dollar", AggregateFunction = AggregateFunction.Sum)]
        static CurrencyValue ExchangeFeesUser(UIAlgoRepresentation model) => model.ExchangeFeesUser;

        /// <summary>
        /// Header says orig but the method reads ExchangeFeesBps as a weighted value through the
        /// standard settings view model. The header text and the property read should be checked
        /// together whenever either is edited.
        /// </summary>
        [DisplayColumn(DisplayName = "Exchange Fees (T), orig")]
        [Description("Exchange fees expressed in original asset currency.")]
        [ColumnSettings(typeof(StandardColumnSettingsViewModel), Width = 100, IconPath = "fi-tr-dollar", AggregateFunction = AggregateFunction.Sum)]
        static CurrencyValueWeighted ExchangeFeesBps(UIAlgoRepresentation model) => model.ExchangeFeesBps;

        /// <summary>
        /// Maker % and Participation Rate are the only columns that use
        /// PercentageColumnSettingsViewModel.
        /// </summary>
        [DisplayColumn(DisplayName = "Maker %")]
        [Description("The percentage of order fills that are produced as maker trades.")]
        [ColumnSettings(typeof(PercentageColumnSettingsViewModel), Width = 80, IconPath = "fi-tr-person-seat-reclined")]
        static decimal? MakerPercentage(UIAlgoRepresentation model) => model.MakerPercentage;

        /// <summary>
        /// Per the description, only candle markets enter the 24-hour traded amount this rate is
        /// measured against.
        /// </summary>
        [DisplayColumn(DisplayName = "Participation Rate")]
        [Description("The percentage of total order volume that would be represented in terms of the total amount traded in 24 hours for the currency exchanged.  Only candle markets are factored.")]
        [ColumnSettings(typeof(PercentageColumnSettingsViewModel), Width = 80)]
        static decimal? ParticipationRate(UIAlgoRepresentation model) => model.ParticipationRate;

        /// <summary>
        /// Left out of three serialization types: AlgoSerialization, AlgoSerializationResult and
        /// ExecutionHistoricalAlgoView. Quote Currency and Exchange Currency carry no such
        /// exclusion.
        /// </summary>
        [DisplayColumn(DisplayName = "Base Currency")]
        [ColumnSettings(typeof(StringColumnSettingsViewModel), UtilityColumn = false)]
        [ExcludeSerialization(typeof(AlgoSerialization))]
        [ExcludeSerialization(typeof(AlgoSerializationResult))]
        [ExcludeSerialization(typeof(ExecutionHistoricalAlgoView))]
        static string BaseCurrency(UIAlgoRepresentation model) => model.BaseCurrency;

        /// <summary>
        /// Same three serialization exclusions as Base Currency, and the User visibility mode by
        /// default.
        /// </summary>
        [DisplayColumn(DisplayName = "Base Currency Fiat")]
        [ColumnSettings(typeof(StringColumnSettingsViewModel), UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.User)]
        [ExcludeSerialization(typeof(AlgoSerialization))]
        [ExcludeSerialization(typeof(AlgoSerializationResult))]
        [ExcludeSerialization(typeof(ExecutionHistoricalAlgoView))]
        static string SWDisplayBaseCurrency(UIAlgoRepresentation model) => model.SWDisplayBaseCurrency;

        /// <summary>
        /// No serialization exclusion, unlike the base currency columns above.
        /// </summary>
        [DisplayColumn(DisplayName = "Quote Currency")]
        [ColumnSettings(typeof(StringColumnSettingsViewModel), UtilityColumn = false)]
        static string QuoteCurrency(UIAlgoRepresentation model) => model.QuoteCurrency;

        /// <summary>
        /// Visible to the user by default through the User mode. No exclusions apply.
        /// </summary>
        [DisplayColumn(DisplayName = "Exchange Currency")]
        [ColumnSettings(typeof(StringColumnSettingsViewModel), UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.User)]
        static string ExchangeCurrency(UIAlgoRepresentation model) => model.ExchangeCurrency;

        /// <summary>
        /// Null until the algo has stopped, as the description states. Distinct aggregation
        /// together with StringableEnum lets grouped rows show the distinct stop reasons.
        /// </summary>
        [DisplayColumn(DisplayName = "State Reason")]
        [Description("The reason that this algo was stopped.  This property is undefined if the algo has yet to be stopped, whether by error or operator action.")]
        [ColumnSettings(typeof(EnumColumnSettingsViewModel), StringableEnum = true, UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.MustHide | ColumnVisibilityMode.Dynamic, AggregateFunction = AggregateFunction.Distinct)]
        static AlgorithmStopReason? StopReason(UIAlgoRepresentation model) => model.StopReason;

        /// <summary>
        /// A string identifier for the local connection. It is hidden by default with MustHide and
        /// Dynamic.
        /// </summary>
        [DisplayColumn(DisplayName = "API Key ID")]
        [Description("A randomized identifier that uniquely identifies the active local connection used to execute this algorithm.")]
        [ColumnSettings(typeof(StringColumnSettingsViewModel), UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.MustHide | ColumnVisibilityMode.Dynamic)]
        static string ApiKeyUniqueId(UIAlgoRepresentation model) => model.ApiKeyUniqueId;

        /// <summary>
        /// Hidden with MustHide. True marks an algo that is read-only.
        /// </summary>
        [DisplayColumn(DisplayName = "Is Historical")]
        [Description("Whether or not the algo in local memory is a historical read-only algo.")]
        [ColumnSettings(typeof(BoolColumnSettingsViewModel), UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.MustHide)]
        static bool? IsHistorical(UIAlgoRepresentation model) => model.IsHistorical;

        /// <summary>
        /// The method is named HadUnfilledOrders while the header reads Has Unfilled Orders. It
        /// reads the model property of the same name as the method.
        /// </summary>
        [DisplayColumn(DisplayName = "Has Unfilled Orders")]
        [Description("Whether or not there are unfilled orders active at exchanges in association with this algo.")]
        [ColumnSettings(typeof(BoolColumnSettingsViewModel), UtilityColumn = false)]
        static bool? HadUnfilledOrders(UIAlgoRepresentation model) => model.HadUnfilledOrders;

        /// <summary>
        /// Hidden by default with UserHide, like the start and end times.
        /// </summary>
        [DisplayColumn(DisplayName = "Creation Time")]
        [ColumnSettings(typeof(DateTimeColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.UserHide)]
        static DateTime? CreationTime(UIAlgoRepresentation model) => model.CreationTime;

        /// <summary>
        /// The three order-count columns are nullable ints sharing the same list icon and UserHide
        /// default. Only the model property read differs between them.
        /// </summary>
        [DisplayColumn(DisplayName = "# Open Orders")]
        [ColumnSettings(typeof(IntColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.UserHide, UtilityColumn = false, IconPath = "fi-rr-list")]
        static int? NumberOfOpenOrders(UIAlgoRepresentation model) => model.NumberOfOpenOrders;

        /// <summary>
        /// Count of failed orders, read as it stands from the model.
        /// </summary>
        [DisplayColumn(DisplayName = "# Failed Orders")]
        [ColumnSettings(typeof(IntColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.UserHide, UtilityColumn = false, IconPath = "fi-rr-list")]
        static int? NumberOfFailedOrders(UIAlgoRepresentation model) => model.NumberOfFailedOrders;

        /// <summary>
        /// Count of failed orders that have been acknowledged, kept apart from the plain failed
        /// count above.
        /// </summary>
        [DisplayColumn(DisplayName = "# Ack. Failed Orders")]
        [ColumnSettings(typeof(IntColumnSettingsViewModel), VisibilityDefault = ColumnVisibilityMode.UserHide, UtilityColumn = false, IconPath = "fi-rr-list")]
        static int? NumberOfAcknowledgedFailedOrders(UIAlgoRepresentation model) => model.NumberOfAcknowledgedFailedOrders;

        /// <summary>
        /// Hidden by default with MustHide.
        /// </summary>
        [DisplayColumn(DisplayName = "Hedge Mode")]
        [Description("Whether or not the algo instance was executed with hedge mode enabled.")]
        [ColumnSettings(typeof(BoolColumnSettingsViewModel), UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.MustHide)]
        static bool? HedgeMode(UIAlgoRepresentation model) => model.HedgeMode;

        /// <summary>
        /// The header says leverage at algo start, but the method reads
        /// LeverageInCurrentMarginMode. Per the description, the value is null for historical algos
        /// because the algo store lacks the holdings and position data needed to compute it.
        /// </summary>
        [DisplayColumn(DisplayName = "Leverage At Algo Start")]
        [Description("The current leverage value of this algo stored in the algo store.  If this algo is a historical algo, the algo store does not have data for algo level metrics of holdings and positions which is important in calculating this value so this value is only present locally and will be null when viewed in the right-side historical algo reporting grid.")]
        [ColumnSettings(typeof(DecimalColumnSettingsViewModel), UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.MustHide)]
        static decimal? LeverageInCurrentMarginMode(UIAlgoRepresentation model) => model.LeverageInCurrentMarginMode;

        /// <summary>
        /// Returns a constant 0 because the column holds no data. DisplayValueVisitor marks it with
        /// the IsAction case, using the row's IsAction property by name. Fixed visibility, a width
        /// of 20 and a menu icon give a narrow action cell. It is left out of the same three
        /// serialization types as the base currency columns, so the placeholder value is never
        /// written.
        /// </summary>
        [DisplayColumn(DisplayName = "Menu")]
        [DisplayValueVisitor(DisplayValueVisitorCaseHandling.IsAction, HandlingPropertyName = nameof(UIAlgoRepresentation.IsAction))]
        [ColumnSettings(typeof(MenuColumnSettingsViewModel), Width = 20, IconPath = "fi-tr-menu-dots", UtilityColumn = false, VisibilityDefault = ColumnVisibilityMode.Fixed)]
        [ExcludeSerialization(typeof(AlgoSerialization))]
        [ExcludeSerialization(typeof(AlgoSerializationResult))]
        [ExcludeSerialization(typeof(ExecutionHistoricalAlgoView))]
        static int Menu(UIAlgoRepresentation model) => 0;
    }
}
