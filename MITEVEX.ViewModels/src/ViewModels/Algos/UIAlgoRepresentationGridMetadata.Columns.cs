/*
 * Defines the column set for a grid whose rows are UIAlgoRepresentation values keyed by Guid. Each
 * public static field is a DisplayColumn. Its constructor lambda reads the cell value through the
 * same-named static method on the enclosing UIAlgoRepresentationGridMetadata. Its initializer sets
 * the header, the binding and view-model names, the position, the capability flags, and optional
 * comparison, aggregation, sentiment and cell-creation delegates. The arrays that follow collect
 * the columns: All in ColumnIndex order, a default Visible subset, and Exportable, Groupable and
 * Sortable lists that match each column's flags, with Key naming the Guid column. C# runs static
 * initializers in textual order within a file, so the arrays and Key must stay below the fields
 * they reference.
 */
using System;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Utilities.Algos;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using IxnorenColumns = MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using InbuiltColumnTypes = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using CellFactory = System.Func<object, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public partial class UIAlgoRepresentationGridMetadata
{
    public static partial class Columns
    {
        /// <summary>
        /// Identity column: Key at the bottom is assigned from this field, and its value type is
        /// Guid, the same as the row key type argument. It is the only column with AllowSortBy
        /// false, so it is the one column missing from Sortable. Grouping, aggregation and export
        /// are also off, so All is the only list that contains it. Visible leaves it out as well,
        /// so it starts hidden but can still be shown. Only the auto cell factory is given; there
        /// is no ColumnType, settings view model or custom cell.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, Guid> AlgoGuid = new("AlgoGuid", model => UIAlgoRepresentationGridMetadata.AlgoGuid(model), true)
        {
            ColumnHeader = "Id",
            BindingMember = "AlgoGuid",
            MemberPath = "AlgoGuid",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.AlgoGuid,
            ViewModelPropertyName = "AlgoGuid",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = false,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// First enum column. IsEnum true comes with an EnumComparer and an Aggregation taken from
        /// the EnumComparers and EnumAggregators members named after the nullable exchange enum,
        /// and every other IsEnum column below follows this pattern. It is the only column that
        /// sets both IxnorenColumns.ExchangeColumn as ColumnType and an exchange-specific settings
        /// view model. CellSettingsType names the same type that CellSettingsFactory builds, and
        /// the two must be changed together. It heads Visible and appears in Groupable and
        /// Sortable, as its flags require.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, MITEVEX.WebService.Models.ExchangeName?> Exchange = new("Exchange", model => UIAlgoRepresentationGridMetadata.Exchange(model), true)
        {
            ColumnHeader = "Exchange",
            BindingMember = "Exchange",
            MemberPath = "Exchange",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Exchange,
            ViewModelPropertyName = "Exchange",
            ColumnIndex = 1,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
            Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_,
            ColumnType = typeof(IxnorenColumns.ExchangeColumn),
            CellSettingsType = typeof(ExchangeColumnSettingsViewModel),
            CellSettingsFactory = () => new ExchangeColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(ExchangeNameCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Plain string column. Group totals use the generic AggregationHelpers.Aggregate closed
        /// over string, the same helper used by DisplayState, the currency-name columns and
        /// ApiKeyUniqueId. No ColumnType, settings type or regular cell factory is set, so only the
        /// shared auto cell factory applies. Grouping and sorting are both on, so it is listed in
        /// Groupable and Sortable, and it is second in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, string> AccountName = new("AccountName", model => UIAlgoRepresentationGridMetadata.AccountName(model), true)
        {
            ColumnHeader = "Acc. Name",
            BindingMember = "AccountName",
            MemberPath = "AccountName",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.AccountName,
            ViewModelPropertyName = "AccountName",
            ColumnIndex = 2,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// First of the three symbol columns that set GroupKeySelector. Grouping uses
        /// SymbolValue.GetGroupKey applied to the value from the same SymbolSW accessor the
        /// constructor lambda calls, not the raw value, so if that accessor changes, both lambdas
        /// must follow it. Aggregation uses SymbolValue.Aggregate and cells come from
        /// SymbolValueCellWithSettings. It is groupable and sortable but not in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, SymbolValue> SymbolSW = new("SymbolSW", model => UIAlgoRepresentationGridMetadata.SymbolSW(model), true)
        {
            ColumnHeader = "Symbol (MITEVEX)",
            BindingMember = "SymbolSW",
            MemberPath = "SymbolSW",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolSW,
            ViewModelPropertyName = "SymbolSW",
            ColumnIndex = 3,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolValue.Aggregate,
            GroupKeySelector = model => SymbolValue.GetGroupKey(UIAlgoRepresentationGridMetadata.SymbolSW(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(SymbolValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Set up the same way as SymbolSW, but both the cell value and the group key come from the
        /// SymbolExchange accessor. It shares SymbolSW's settings view model type and cell factory,
        /// so a change to either one affects both columns. Index 4 places it between SymbolSW and
        /// SymbolDisplay in All, and like SymbolSW it starts hidden.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, SymbolValue> SymbolExchange = new("SymbolExchange", model => UIAlgoRepresentationGridMetadata.SymbolExchange(model), true)
        {
            ColumnHeader = "Symbol (Exch)",
            BindingMember = "SymbolExchange",
            MemberPath = "SymbolExchange",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolExchange,
            ViewModelPropertyName = "SymbolExchange",
            ColumnIndex = 4,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolValue.Aggregate,
            GroupKeySelector = model => SymbolValue.GetGroupKey(UIAlgoRepresentationGridMetadata.SymbolExchange(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(SymbolValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Uses SymbolDisplayValue instead of SymbolValue for the aggregation, the group key and
        /// the cell factory. It keeps the SymbolColumnSettingsViewModel shared with the other two
        /// symbol columns. Of the three symbol columns, only this one is in Visible, so it is the
        /// symbol shown by default. The other two can be added because their CanBeShown is true.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, SymbolDisplayValue> SymbolDisplay = new("SymbolDisplay", model => UIAlgoRepresentationGridMetadata.SymbolDisplay(model), true)
        {
            ColumnHeader = "Symbol",
            BindingMember = "SymbolDisplay",
            MemberPath = "SymbolDisplay",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolDisplay,
            ViewModelPropertyName = "SymbolDisplay",
            ColumnIndex = 5,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolDisplayValue.Aggregate,
            GroupKeySelector = model => SymbolDisplayValue.GetGroupKey(UIAlgoRepresentationGridMetadata.SymbolDisplay(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(SymbolDisplayValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Nullable enum column like Exchange but with no ColumnType, settings or custom cell, so
        /// apart from comparison and aggregation it relies on the auto cell factory alone. The
        /// comparer and aggregator are the EnumComparers and EnumAggregators members for this enum.
        /// Pointing an enum column at another enum's pair would break the link between the
        /// delegates and the column's value type. It is groupable, sortable and in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, MITEVEX.Models.EngineModels.InstrumentKind?> InstrumentKind = new("InstrumentKind", model => UIAlgoRepresentationGridMetadata.InstrumentKind(model), true)
        {
            ColumnHeader = "Type",
            BindingMember = "InstrumentKind",
            MemberPath = "InstrumentKind",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.InstrumentKind,
            ViewModelPropertyName = "InstrumentKind",
            ColumnIndex = 6,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_InstrumentKind_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_InstrumentKind_,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Enum column over the nullable ExecutionAlgoName, headed "Name", with the usual
        /// EnumComparers and EnumAggregators pair for that enum. Like InstrumentKind, it has no
        /// ColumnType or custom cell. It is groupable, sortable and shown by default, and sits at
        /// index 7, just before OrderSide.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, ExecutionAlgoName?> AlgoName = new("AlgoName", model => UIAlgoRepresentationGridMetadata.AlgoName(model), true)
        {
            ColumnHeader = "Name",
            BindingMember = "AlgoName",
            MemberPath = "AlgoName",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.AlgoName,
            ViewModelPropertyName = "AlgoName",
            ColumnIndex = 7,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Algos_Execution_ExecutionAlgoName_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Algos_Execution_ExecutionAlgoName_,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// The only enum column with a SentimentCalculator. The lambda ignores its first two
        /// arguments and passes just the side value to SentimentCalculators.OrderSideSentiment. A
        /// separate two-argument UIAlgoRepresentationGridMetadata.OrderSide overload, taking a row
        /// and a value, drives the sentiment of FilledQuantity and FilledPercentage. Changing that
        /// overload affects those columns, not this one, which goes through the single-argument
        /// accessor.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, MITEVEX.Models.EngineModels.OrderSide?> OrderSide = new("OrderSide", model => UIAlgoRepresentationGridMetadata.OrderSide(model), true)
        {
            ColumnHeader = "Side",
            BindingMember = "OrderSide",
            MemberPath = "OrderSide",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.OrderSide,
            ViewModelPropertyName = "OrderSide",
            ColumnIndex = 8,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_OrderSide_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_OrderSide_,
            SentimentCalculator = (_, _, value) => SentimentCalculators.OrderSideSentiment(value),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// First CurrencyValue column, and it sets the pattern the others repeat:
        /// CurrencyValue.Aggregate for group totals, CurrencyValueCellWithSettings cells, and a
        /// CurrencyColumnSettingsViewModel with its Format chosen in the factory. Here Format is
        /// QuoteSymbol, and sentiment comes from SentimentCalculators.PositiveNegative applied to
        /// the value alone. Grouping is off, as it is for every numeric column in this file, while
        /// sorting stays on.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> TotalOrderVolume = new("TotalOrderVolume", model => UIAlgoRepresentationGridMetadata.TotalOrderVolume(model), true)
        {
            ColumnHeader = "Total Order Volume",
            BindingMember = "TotalOrderVolume",
            MemberPath = "TotalOrderVolume",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TotalOrderVolume,
            ViewModelPropertyName = "TotalOrderVolume",
            ColumnIndex = 9,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.QuoteSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Same as TotalOrderVolume except that the factory presets Format to BaseSymbol instead of
        /// QuoteSymbol. The other plain/User pair follows the same split: FilledQuantity uses
        /// QuoteSymbol and FilledQuantityUser uses BaseSymbol. CellSettingsFactory is a lambda
        /// containing a new expression, so each call returns a fresh settings object rather than
        /// sharing one instance between columns or cells.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> TotalOrderVolumeUser = new("TotalOrderVolumeUser", model => UIAlgoRepresentationGridMetadata.TotalOrderVolumeUser(model), true)
        {
            ColumnHeader = "Total Order Volume (User)",
            BindingMember = "TotalOrderVolumeUser",
            MemberPath = "TotalOrderVolumeUser",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TotalOrderVolumeUser,
            ViewModelPropertyName = "TotalOrderVolumeUser",
            ColumnIndex = 10,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Its settings match TotalOrderVolume exactly: QuoteSymbol format, value-only
        /// PositiveNegative sentiment and CurrencyValue aggregation. Unlike the two total-volume
        /// columns, it is not in Visible, so it starts hidden but can be shown. Index 11 places it
        /// between the volume pair and the filled-quantity pair.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> VolumePlaced = new("VolumePlaced", model => UIAlgoRepresentationGridMetadata.VolumePlaced(model), true)
        {
            ColumnHeader = "Volume Placed",
            BindingMember = "VolumePlaced",
            MemberPath = "VolumePlaced",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.VolumePlaced,
            ViewModelPropertyName = "VolumePlaced",
            ColumnIndex = 11,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.QuoteSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Sentiment here depends on the row, not just the value. The lambda discards its first
        /// argument, takes projection.Row from the second, and passes that row with the value to
        /// the two-argument UIAlgoRepresentationGridMetadata.OrderSide overload. This column
        /// therefore depends on whatever that overload reads from the row, unlike
        /// FilledQuantityUser, which uses value-only PositiveNegative. Format is QuoteSymbol, and
        /// the column is in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> FilledQuantity = new("FilledQuantity", model => UIAlgoRepresentationGridMetadata.FilledQuantity(model), true)
        {
            ColumnHeader = "Filled Quantity",
            BindingMember = "FilledQuantity",
            MemberPath = "FilledQuantity",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantity,
            ViewModelPropertyName = "FilledQuantity",
            ColumnIndex = 12,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            SentimentCalculator = (_, projection, value) => UIAlgoRepresentationGridMetadata.OrderSide(projection.Row, value),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.QuoteSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// User variant of FilledQuantity. It uses BaseSymbol format and value-only
        /// PositiveNegative sentiment, so its sentiment can differ from FilledQuantity's row-based
        /// result for the same algo. Aggregation is the shared CurrencyValue.Aggregate. It is
        /// sortable but not in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> FilledQuantityUser = new("FilledQuantityUser", model => UIAlgoRepresentationGridMetadata.FilledQuantityUser(model), true)
        {
            ColumnHeader = "Filled Quantity (User)",
            BindingMember = "FilledQuantityUser",
            MemberPath = "FilledQuantityUser",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantityUser,
            ViewModelPropertyName = "FilledQuantityUser",
            ColumnIndex = 13,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Currency price column with BaseSymbol format and no SentimentCalculator, so it gets no
        /// sentiment, unlike the volume and quantity columns before it. Aggregate is true with
        /// CurrencyValue.Aggregate, as for every CurrencyValue column here. It is the only one of
        /// the five price columns (this one, ArrivalPrice, SweepPrice, MarketVWAP, MarketTWAP)
        /// listed in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> AverageExecutionPrice = new("AverageExecutionPrice", model => UIAlgoRepresentationGridMetadata.AverageExecutionPrice(model), true)
        {
            ColumnHeader = "Avg Exec Price",
            BindingMember = "AverageExecutionPrice",
            MemberPath = "AverageExecutionPrice",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.AverageExecutionPrice,
            ViewModelPropertyName = "AverageExecutionPrice",
            ColumnIndex = 14,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// decimal? column drawn as an InbuiltColumnTypes.ProgressColumn with
        /// DecimalCellWithSettings cells and default DecimalColumnSettingsViewModel settings.
        /// Aggregate is false and no Aggregation delegate is set; throughout this file an
        /// Aggregation delegate appears exactly on the columns with Aggregate true. Like
        /// FilledQuantity, its sentiment goes through the two-argument OrderSide overload with
        /// projection.Row.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, decimal?> FilledPercentage = new("FilledPercentage", model => UIAlgoRepresentationGridMetadata.FilledPercentage(model), true)
        {
            ColumnHeader = "Filled %",
            BindingMember = "FilledPercentage",
            MemberPath = "FilledPercentage",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledPercentage,
            ViewModelPropertyName = "FilledPercentage",
            ColumnIndex = 15,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            SentimentCalculator = (_, projection, value) => UIAlgoRepresentationGridMetadata.OrderSide(projection.Row, value),
            ColumnType = typeof(InbuiltColumnTypes.ProgressColumn),
            CellSettingsType = typeof(DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new DecimalColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(DecimalCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Enum column over the nullable AlgorithmState, with the EnumComparers and EnumAggregators
        /// members for that enum. It is groupable, sortable and shown by default. DisplayState at
        /// the next index is a separate string column with its own accessor; nothing here derives
        /// one from the other.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, AlgorithmState?> LastKnownState = new("LastKnownState", model => UIAlgoRepresentationGridMetadata.LastKnownState(model), true)
        {
            ColumnHeader = "Last State",
            BindingMember = "LastKnownState",
            MemberPath = "LastKnownState",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LastKnownState,
            ViewModelPropertyName = "LastKnownState",
            ColumnIndex = 16,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Algos_Execution_AlgorithmState_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Algos_Execution_AlgorithmState_,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// String column with the generic string aggregation, groupable and sortable like
        /// AccountName. Unlike LastKnownState, it is absent from Visible, so by default the grid
        /// shows the enum state rather than this text.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, string> DisplayState = new("DisplayState", model => UIAlgoRepresentationGridMetadata.DisplayState(model), true)
        {
            ColumnHeader = "Display State",
            BindingMember = "DisplayState",
            MemberPath = "DisplayState",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.DisplayState,
            ViewModelPropertyName = "DisplayState",
            ColumnIndex = 17,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Nullable AlgoButtonText enum column drawn as InbuiltColumnTypes.AutoColumn. It is the
        /// only column whose CellWrapperFactory is the same
        /// UIAlgoRepresentationAutoCellViewModel.Create used as every column's auto factory, so
        /// both paths build cells through one method. It is also the only enum column with grouping
        /// off, so it is missing from Groupable, yet it still aggregates through its
        /// EnumAggregators member.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, AlgoButtonText?> ActionText = new("ActionText", model => UIAlgoRepresentationGridMetadata.ActionText(model), true)
        {
            ColumnHeader = "Action",
            BindingMember = "ActionText",
            MemberPath = "ActionText",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ActionText,
            ViewModelPropertyName = "ActionText",
            ColumnIndex = 18,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Utilities_Algos_AlgoButtonText_,
            Aggregation = EnumAggregators.Aggregate_SW_Utilities_Algos_AlgoButtonText_,
            ColumnType = typeof(InbuiltColumnTypes.AutoColumn),
            CellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Nullable DateTime column with sorting only: no grouping, aggregation, ColumnType or
        /// settings, so its cells come from the auto factory. It is the only one of the three time
        /// columns in Visible; EndTime and CreationTime share its configuration but start hidden.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, DateTime?> StartTime = new("StartTime", model => UIAlgoRepresentationGridMetadata.StartTime(model), true)
        {
            ColumnHeader = "Start Time",
            BindingMember = "StartTime",
            MemberPath = "StartTime",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.StartTime,
            ViewModelPropertyName = "StartTime",
            ColumnIndex = 19,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Configured the same as StartTime, at the next index, but absent from Visible. As with
        /// the other nullable columns, nothing in this file decides how a null value sorts; that is
        /// left to the column machinery.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, DateTime?> EndTime = new("EndTime", model => UIAlgoRepresentationGridMetadata.EndTime(model), true)
        {
            ColumnHeader = "End Time",
            BindingMember = "EndTime",
            MemberPath = "EndTime",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.EndTime,
            ViewModelPropertyName = "EndTime",
            ColumnIndex = 20,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// bool? column that uses IxnorenColumns.BoolColumn for ordinary rows and is the only
        /// column to set GroupCellColumnType, switching group cells to
        /// InbuiltColumnTypes.TextColumn. Aggregation is AggregationHelpers.Aggregate closed over
        /// bool?. IsHistorical, HadUnfilledOrders and HedgeMode aggregate the same way but set
        /// neither column type.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, bool?> Archived = new("Archived", model => UIAlgoRepresentationGridMetadata.Archived(model), true)
        {
            ColumnHeader = "Archived",
            BindingMember = "Archived",
            MemberPath = "Archived",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Archived,
            ViewModelPropertyName = "Archived",
            ColumnIndex = 21,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            ColumnType = typeof(IxnorenColumns.BoolColumn),
            GroupCellColumnType = typeof(InbuiltColumnTypes.TextColumn),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Price column with QuoteSymbol format. The other four price columns
        /// (AverageExecutionPrice, SweepPrice, MarketVWAP, MarketTWAP) preset BaseSymbol instead.
        /// It opens the run of price and slippage pairs at indices 22 to 29: Arrival, Sweep, VWAP
        /// and TWAP, each price followed by its bps column.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> ArrivalPrice = new("ArrivalPrice", model => UIAlgoRepresentationGridMetadata.ArrivalPrice(model), true)
        {
            ColumnHeader = "Arrival Price",
            BindingMember = "ArrivalPrice",
            MemberPath = "ArrivalPrice",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ArrivalPrice,
            ViewModelPropertyName = "ArrivalPrice",
            ColumnIndex = 22,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.QuoteSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// First CurrencyValueWeighted column. The constructor's third argument is false here and
        /// for the other four weighted columns (SweepSlippageBps, VwapSlippageBps, TwapSlippageBps,
        /// ExchangeFeesBps), and true for every other column. It uses
        /// IxnorenColumns.CurrencyWeightedColumn, a base StandardColumnSettingsViewModel preset to
        /// BaseSymbol, CurrencyValueWeighted.Aggregate, and InversePositiveNegative sentiment on
        /// the value alone.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted> ArrivalSlippageBps = new("ArrivalSlippageBps", model => UIAlgoRepresentationGridMetadata.ArrivalSlippageBps(model), false)
        {
            ColumnHeader = "Arrival Slippage (bps)",
            BindingMember = "ArrivalSlippageBps",
            MemberPath = "ArrivalSlippageBps",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ArrivalSlippageBps,
            ViewModelPropertyName = "ArrivalSlippageBps",
            ColumnIndex = 23,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValueWeighted.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.InversePositiveNegative(value),
            ColumnType = typeof(IxnorenColumns.CurrencyWeightedColumn),
            CellSettingsType = typeof(StandardColumnSettingsViewModel),
            CellSettingsFactory = () => new StandardColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueWeightedCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Second price column of the price/slippage pairs. It uses BaseSymbol format and the plain
        /// CurrencyValue aggregation, with no sentiment. Like ArrivalPrice it starts hidden, while
        /// its SweepSlippageBps partner is in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> SweepPrice = new("SweepPrice", model => UIAlgoRepresentationGridMetadata.SweepPrice(model), true)
        {
            ColumnHeader = "Sweep Price",
            BindingMember = "SweepPrice",
            MemberPath = "SweepPrice",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SweepPrice,
            ViewModelPropertyName = "SweepPrice",
            ColumnIndex = 24,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Configured the same as ArrivalSlippageBps: the false constructor flag, weighted column
        /// type, weighted aggregation, base settings with BaseSymbol, and inverse sentiment. The
        /// three slippage columns after the arrival one repeat this block, so a change meant for
        /// all slippage columns has to be made in four places.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted> SweepSlippageBps = new("SweepSlippageBps", model => UIAlgoRepresentationGridMetadata.SweepSlippageBps(model), false)
        {
            ColumnHeader = "Sweep Slippage (bps)",
            BindingMember = "SweepSlippageBps",
            MemberPath = "SweepSlippageBps",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SweepSlippageBps,
            ViewModelPropertyName = "SweepSlippageBps",
            ColumnIndex = 25,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValueWeighted.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.InversePositiveNegative(value),
            ColumnType = typeof(IxnorenColumns.CurrencyWeightedColumn),
            CellSettingsType = typeof(StandardColumnSettingsViewModel),
            CellSettingsFactory = () => new StandardColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueWeightedCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Price column set up like SweepPrice: BaseSymbol format, CurrencyValue aggregation, no
        /// sentiment, hidden by default. Its bps partner follows at index 27.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> MarketVWAP = new("MarketVWAP", model => UIAlgoRepresentationGridMetadata.MarketVWAP(model), true)
        {
            ColumnHeader = "Market VWAP",
            BindingMember = "MarketVWAP",
            MemberPath = "MarketVWAP",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MarketVWAP,
            ViewModelPropertyName = "MarketVWAP",
            ColumnIndex = 26,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Weighted slippage column configured the same as ArrivalSlippageBps and SweepSlippageBps,
        /// with the false constructor flag and InversePositiveNegative sentiment. It is in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted> VwapSlippageBps = new("VwapSlippageBps", model => UIAlgoRepresentationGridMetadata.VwapSlippageBps(model), false)
        {
            ColumnHeader = "VWAP Slippage (bps)",
            BindingMember = "VwapSlippageBps",
            MemberPath = "VwapSlippageBps",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.VwapSlippageBps,
            ViewModelPropertyName = "VwapSlippageBps",
            ColumnIndex = 27,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValueWeighted.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.InversePositiveNegative(value),
            ColumnType = typeof(IxnorenColumns.CurrencyWeightedColumn),
            CellSettingsType = typeof(StandardColumnSettingsViewModel),
            CellSettingsFactory = () => new StandardColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueWeightedCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Last of the market price columns, with the same settings as MarketVWAP: BaseSymbol,
        /// CurrencyValue aggregation, no sentiment. It starts hidden.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> MarketTWAP = new("MarketTWAP", model => UIAlgoRepresentationGridMetadata.MarketTWAP(model), true)
        {
            ColumnHeader = "Market TWAP",
            BindingMember = "MarketTWAP",
            MemberPath = "MarketTWAP",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MarketTWAP,
            ViewModelPropertyName = "MarketTWAP",
            ColumnIndex = 28,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Closes the four price/slippage pairs with the same weighted-column block: false
        /// constructor flag, CurrencyWeightedColumn, StandardColumnSettingsViewModel preset to
        /// BaseSymbol, and inverse sentiment. It is in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted> TwapSlippageBps = new("TwapSlippageBps", model => UIAlgoRepresentationGridMetadata.TwapSlippageBps(model), false)
        {
            ColumnHeader = "TWAP Slippage (bps)",
            BindingMember = "TwapSlippageBps",
            MemberPath = "TwapSlippageBps",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TwapSlippageBps,
            ViewModelPropertyName = "TwapSlippageBps",
            ColumnIndex = 29,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValueWeighted.Aggregate,
            SentimentCalculator = (_, _, value) => SentimentCalculators.InversePositiveNegative(value),
            ColumnType = typeof(IxnorenColumns.CurrencyWeightedColumn),
            CellSettingsType = typeof(StandardColumnSettingsViewModel),
            CellSettingsFactory = () => new StandardColumnSettingsViewModel { Format = ColumnFormatting.BaseSymbol },
            CellWrapperFactory = new CellFactory(CurrencyValueWeightedCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// The only CurrencyValue column whose settings factory presets no Format, so it keeps
        /// whatever CurrencyColumnSettingsViewModel defaults to. It has no SentimentCalculator. It
        /// aggregates with CurrencyValue.Aggregate and is in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> ExchangeFeesUser = new("ExchangeFeesUser", model => UIAlgoRepresentationGridMetadata.ExchangeFeesUser(model), true)
        {
            ColumnHeader = "Exchange Fees (User)",
            BindingMember = "ExchangeFeesUser",
            MemberPath = "ExchangeFeesUser",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeFeesUser,
            ViewModelPropertyName = "ExchangeFeesUser",
            ColumnIndex = 30,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(CurrencyValueCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Weighted column like the slippage ones, including the false constructor flag and
        /// CurrencyWeightedColumn type. It differs from them in two ways: no SentimentCalculator,
        /// and a default StandardColumnSettingsViewModel with no preset Format. It is in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted> ExchangeFeesBps = new("ExchangeFeesBps", model => UIAlgoRepresentationGridMetadata.ExchangeFeesBps(model), false)
        {
            ColumnHeader = "Exchange Fee (bps)",
            BindingMember = "ExchangeFeesBps",
            MemberPath = "ExchangeFeesBps",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeFeesBps,
            ViewModelPropertyName = "ExchangeFeesBps",
            ColumnIndex = 31,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValueWeighted.Aggregate,
            ColumnType = typeof(IxnorenColumns.CurrencyWeightedColumn),
            CellSettingsType = typeof(StandardColumnSettingsViewModel),
            CellSettingsFactory = () => new StandardColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(CurrencyValueWeightedCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// decimal? column drawn as IxnorenColumns.PercentageColumn with
        /// PercentageColumnSettingsViewModel settings. Its cells come from
        /// DecimalCellWithSettings.Create, the same factory FilledPercentage and
        /// LeverageInCurrentMarginMode use with their decimal settings. Aggregation is off, so
        /// there is no Aggregation delegate.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, decimal?> MakerPercentage = new("MakerPercentage", model => UIAlgoRepresentationGridMetadata.MakerPercentage(model), true)
        {
            ColumnHeader = "Maker Percentage",
            BindingMember = "MakerPercentage",
            MemberPath = "MakerPercentage",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MakerPercentage,
            ViewModelPropertyName = "MakerPercentage",
            ColumnIndex = 32,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnType = typeof(IxnorenColumns.PercentageColumn),
            CellSettingsType = typeof(PercentageColumnSettingsViewModel),
            CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(DecimalCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Configured the same as MakerPercentage: percentage column type and settings, decimal
        /// cell factory, no aggregation. It is the last column in Visible, which ends at index 33.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, decimal?> ParticipationRate = new("ParticipationRate", model => UIAlgoRepresentationGridMetadata.ParticipationRate(model), true)
        {
            ColumnHeader = "Participation Rate",
            BindingMember = "ParticipationRate",
            MemberPath = "ParticipationRate",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ParticipationRate,
            ViewModelPropertyName = "ParticipationRate",
            ColumnIndex = 33,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnType = typeof(IxnorenColumns.PercentageColumn),
            CellSettingsType = typeof(PercentageColumnSettingsViewModel),
            CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(DecimalCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// The only one of the four currency-name string columns that is groupable, so of the four
        /// only it is in Groupable. All four aggregate with the generic string helper and can be
        /// sorted, but none is in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, string> BaseCurrency = new("BaseCurrency", model => UIAlgoRepresentationGridMetadata.BaseCurrency(model), true)
        {
            ColumnHeader = "Base Currency",
            BindingMember = "BaseCurrency",
            MemberPath = "BaseCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.BaseCurrency,
            ViewModelPropertyName = "BaseCurrency",
            ColumnIndex = 34,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// String column with sorting and string aggregation but no grouping, so it is in Sortable
        /// and not in Groupable.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, string> SWDisplayBaseCurrency = new("SWDisplayBaseCurrency", model => UIAlgoRepresentationGridMetadata.SWDisplayBaseCurrency(model), true)
        {
            ColumnHeader = "Base Currency Display",
            BindingMember = "SWDisplayBaseCurrency",
            MemberPath = "SWDisplayBaseCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SWDisplayBaseCurrency,
            ViewModelPropertyName = "SWDisplayBaseCurrency",
            ColumnIndex = 35,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Same configuration as the base-currency display column: string aggregation, sortable,
        /// not groupable, hidden by default.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, string> QuoteCurrency = new("QuoteCurrency", model => UIAlgoRepresentationGridMetadata.QuoteCurrency(model), true)
        {
            ColumnHeader = "Quote Currency",
            BindingMember = "QuoteCurrency",
            MemberPath = "QuoteCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.QuoteCurrency,
            ViewModelPropertyName = "QuoteCurrency",
            ColumnIndex = 36,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Last of the four currency-name columns, with the same sort-and-aggregate-only setup as
        /// QuoteCurrency.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, string> ExchangeCurrency = new("ExchangeCurrency", model => UIAlgoRepresentationGridMetadata.ExchangeCurrency(model), true)
        {
            ColumnHeader = "Exchange Currency",
            BindingMember = "ExchangeCurrency",
            MemberPath = "ExchangeCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeCurrency,
            ViewModelPropertyName = "ExchangeCurrency",
            ColumnIndex = 37,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Enum column over the nullable AlgorithmStopReason with its EnumComparers and
        /// EnumAggregators members. It is groupable and sortable but not shown by default.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, AlgorithmStopReason?> StopReason = new("StopReason", model => UIAlgoRepresentationGridMetadata.StopReason(model), true)
        {
            ColumnHeader = "Stop Reason",
            BindingMember = "StopReason",
            MemberPath = "StopReason",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.StopReason,
            ViewModelPropertyName = "StopReason",
            ColumnIndex = 38,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Algos_Execution_AlgorithmStopReason_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Algos_Execution_AlgorithmStopReason_,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Groupable string column with the generic string aggregation, in Groupable and Sortable
        /// but not Visible. Its ColumnHeader is the only text that differs from the member name.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, string> ApiKeyUniqueId = new("ApiKeyUniqueId", model => UIAlgoRepresentationGridMetadata.ApiKeyUniqueId(model), true)
        {
            ColumnHeader = "API Key UniqueId",
            BindingMember = "ApiKeyUniqueId",
            MemberPath = "ApiKeyUniqueId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ApiKeyUniqueId,
            ViewModelPropertyName = "ApiKeyUniqueId",
            ColumnIndex = 39,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// bool? column that groups, sorts and aggregates with AggregationHelpers.Aggregate closed
        /// over bool?. Unlike Archived, it sets no ColumnType or GroupCellColumnType, so both
        /// ordinary and group cells use the defaults. Its header is the bare member name.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, bool?> IsHistorical = new("IsHistorical", model => UIAlgoRepresentationGridMetadata.IsHistorical(model), true)
        {
            ColumnHeader = "IsHistorical",
            BindingMember = "IsHistorical",
            MemberPath = "IsHistorical",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsHistorical,
            ViewModelPropertyName = "IsHistorical",
            ColumnIndex = 40,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Same bool? setup as IsHistorical, with no ColumnType, and a header equal to the member
        /// name. It is listed in Groupable and Sortable.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, bool?> HadUnfilledOrders = new("HadUnfilledOrders", model => UIAlgoRepresentationGridMetadata.HadUnfilledOrders(model), true)
        {
            ColumnHeader = "HadUnfilledOrders",
            BindingMember = "HadUnfilledOrders",
            MemberPath = "HadUnfilledOrders",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.HadUnfilledOrders,
            ViewModelPropertyName = "HadUnfilledOrders",
            ColumnIndex = 41,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Third nullable DateTime column, configured like StartTime and EndTime: sort only, no
        /// aggregation, auto cells, hidden by default.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, DateTime?> CreationTime = new("CreationTime", model => UIAlgoRepresentationGridMetadata.CreationTime(model), true)
        {
            ColumnHeader = "CreationTime",
            BindingMember = "CreationTime",
            MemberPath = "CreationTime",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.CreationTime,
            ViewModelPropertyName = "CreationTime",
            ColumnIndex = 42,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// int? counter column with sorting only. It has no aggregation or ColumnType, so group
        /// rows get no Aggregation delegate from this column.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, int?> NumberOfOpenOrders = new("NumberOfOpenOrders", model => UIAlgoRepresentationGridMetadata.NumberOfOpenOrders(model), true)
        {
            ColumnHeader = "Number of Open Orders",
            BindingMember = "NumberOfOpenOrders",
            MemberPath = "NumberOfOpenOrders",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.NumberOfOpenOrders,
            ViewModelPropertyName = "NumberOfOpenOrders",
            ColumnIndex = 43,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Same int? sort-only configuration as NumberOfOpenOrders, at the next index.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, int?> NumberOfFailedOrders = new("NumberOfFailedOrders", model => UIAlgoRepresentationGridMetadata.NumberOfFailedOrders(model), true)
        {
            ColumnHeader = "Number of Failed Orders",
            BindingMember = "NumberOfFailedOrders",
            MemberPath = "NumberOfFailedOrders",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.NumberOfFailedOrders,
            ViewModelPropertyName = "NumberOfFailedOrders",
            ColumnIndex = 44,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// First of the three columns with CanBeShown false (with HedgeMode and
        /// LeverageInCurrentMarginMode). It is still in All and Sortable, and it is absent from
        /// Visible. CanBeShown is false while CanBeHidden is true; how the grid treats that pair is
        /// decided elsewhere.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, int?> NumberOfAcknowledgedFailedOrders = new("NumberOfAcknowledgedFailedOrders", model => UIAlgoRepresentationGridMetadata.NumberOfAcknowledgedFailedOrders(model), true)
        {
            ColumnHeader = "Acknowledged Failed Orders",
            BindingMember = "NumberOfAcknowledgedFailedOrders",
            MemberPath = "NumberOfAcknowledgedFailedOrders",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.NumberOfAcknowledgedFailedOrders,
            ViewModelPropertyName = "NumberOfAcknowledgedFailedOrders",
            ColumnIndex = 45,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = false,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// bool? column with CanBeShown false that still has AllowGroupBy true and sits in
        /// Groupable. Membership in Groupable follows AllowGroupBy alone and ignores CanBeShown.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, bool?> HedgeMode = new("HedgeMode", model => UIAlgoRepresentationGridMetadata.HedgeMode(model), true)
        {
            ColumnHeader = "Hedge Mode",
            BindingMember = "HedgeMode",
            MemberPath = "HedgeMode",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.HedgeMode,
            ViewModelPropertyName = "HedgeMode",
            ColumnIndex = 46,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = false,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// decimal? column with CanBeShown false that uses DecimalColumnSettingsViewModel and
        /// DecimalCellWithSettings like FilledPercentage, but with no ColumnType and no sentiment.
        /// Aggregation is off.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, decimal?> LeverageInCurrentMarginMode = new("LeverageInCurrentMarginMode", model => UIAlgoRepresentationGridMetadata.LeverageInCurrentMarginMode(model), true)
        {
            ColumnHeader = "Leverage",
            BindingMember = "LeverageInCurrentMarginMode",
            MemberPath = "LeverageInCurrentMarginMode",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LeverageInCurrentMarginMode,
            ViewModelPropertyName = "LeverageInCurrentMarginMode",
            ColumnIndex = 47,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = false,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            CellSettingsType = typeof(DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new DecimalColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(DecimalCellWithSettings.Create),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Last column, at index 48, and besides AlgoGuid the only one with a non-nullable value
        /// type (int). It is drawn as InbuiltColumnTypes.ContextMenuColumn. Sorting is on, so it is
        /// in Sortable, but it is not in Visible.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid, int> Menu = new("Menu", model => UIAlgoRepresentationGridMetadata.Menu(model), true)
        {
            ColumnHeader = "",
            BindingMember = "Menu",
            MemberPath = "Menu",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Menu,
            ViewModelPropertyName = "Menu",
            ColumnIndex = 48,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnType = typeof(InbuiltColumnTypes.ContextMenuColumn),
            AutoCellWrapperFactory = new CellFactory(UIAlgoRepresentationAutoCellViewModel.Create)
        };

        /// <summary>
        /// Every column, held as the two-argument DisplayColumn type so the value type is not
        /// carried at this level. There are 49 entries, and each one's position equals its
        /// ColumnIndex; for example, All[23] is ArrivalSlippageBps with ColumnIndex 23. Inserting a
        /// column anywhere but the end means renumbering the ColumnIndex of every column after it.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid>[] All =
        [
            AlgoGuid,
            Exchange,
            AccountName,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            InstrumentKind,
            AlgoName,
            OrderSide,
            TotalOrderVolume,
            TotalOrderVolumeUser,
            VolumePlaced,
            FilledQuantity,
            FilledQuantityUser,
            AverageExecutionPrice,
            FilledPercentage,
            LastKnownState,
            DisplayState,
            ActionText,
            StartTime,
            EndTime,
            Archived,
            ArrivalPrice,
            ArrivalSlippageBps,
            SweepPrice,
            SweepSlippageBps,
            MarketVWAP,
            VwapSlippageBps,
            MarketTWAP,
            TwapSlippageBps,
            ExchangeFeesUser,
            ExchangeFeesBps,
            MakerPercentage,
            ParticipationRate,
            BaseCurrency,
            SWDisplayBaseCurrency,
            QuoteCurrency,
            ExchangeCurrency,
            StopReason,
            ApiKeyUniqueId,
            IsHistorical,
            HadUnfilledOrders,
            CreationTime,
            NumberOfOpenOrders,
            NumberOfFailedOrders,
            NumberOfAcknowledgedFailedOrders,
            HedgeMode,
            LeverageInCurrentMarginMode,
            Menu
        ];

        /// <summary>
        /// Default set of 22 columns, chosen by hand rather than from any flag, listed in ascending
        /// ColumnIndex order. It leaves out AlgoGuid, Menu and the three CanBeShown-false columns,
        /// among others. The blank line after AlgoName is layout only and adds no entry.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid>[] Visible =
        [
            Exchange,
            AccountName,
            SymbolDisplay,
            InstrumentKind,
            AlgoName,

            OrderSide,
            TotalOrderVolume,
            TotalOrderVolumeUser,
            FilledQuantity,
            AverageExecutionPrice,
            FilledPercentage,
            LastKnownState,
            ActionText,
            StartTime,
            ArrivalSlippageBps,
            SweepSlippageBps,
            VwapSlippageBps,
            TwapSlippageBps,
            ExchangeFeesUser,
            ExchangeFeesBps,
            MakerPercentage,
            ParticipationRate
        ];

        /// <summary>
        /// Empty, which agrees with every column above having Exportable false. A column switched
        /// to Exportable true should also be added here, or the flag and this list will disagree.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid>[] Exportable = [];

        /// <summary>
        /// Exactly the 17 columns with AllowGroupBy true, in ColumnIndex order. The flag and this
        /// list are kept separately, so changing one means changing the other.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid>[] Groupable =
        [
            Exchange,
            AccountName,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            InstrumentKind,
            AlgoName,
            OrderSide,
            LastKnownState,
            DisplayState,
            Archived,
            BaseCurrency,
            StopReason,
            ApiKeyUniqueId,
            IsHistorical,
            HadUnfilledOrders,
            HedgeMode
        ];

        /// <summary>
        /// 48 entries: every column except AlgoGuid, the only one with AllowSortBy false. Turning
        /// sorting off for any other column means removing it here as well.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid>[] Sortable =
        [
            Exchange,
            AccountName,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            InstrumentKind,
            AlgoName,
            OrderSide,
            TotalOrderVolume,
            TotalOrderVolumeUser,
            VolumePlaced,
            FilledQuantity,
            FilledQuantityUser,
            AverageExecutionPrice,
            FilledPercentage,
            LastKnownState,
            DisplayState,
            ActionText,
            StartTime,
            EndTime,
            Archived,
            ArrivalPrice,
            ArrivalSlippageBps,
            SweepPrice,
            SweepSlippageBps,
            MarketVWAP,
            VwapSlippageBps,
            MarketTWAP,
            TwapSlippageBps,
            ExchangeFeesUser,
            ExchangeFeesBps,
            MakerPercentage,
            ParticipationRate,
            BaseCurrency,
            SWDisplayBaseCurrency,
            QuoteCurrency,
            ExchangeCurrency,
            StopReason,
            ApiKeyUniqueId,
            IsHistorical,
            HadUnfilledOrders,
            CreationTime,
            NumberOfOpenOrders,
            NumberOfFailedOrders,
            NumberOfAcknowledgedFailedOrders,
            HedgeMode,
            LeverageInCurrentMarginMode,
            Menu
        ];

        /// <summary>
        /// Assigned from AlgoGuid's field value, so this declaration must stay after AlgoGuid's in
        /// this file. Otherwise the initializer would read the field before it has been set.
        /// </summary>
        public static DisplayColumn<UIAlgoRepresentation, Guid> Key = AlgoGuid;
    }
}
