/*
 * Defines the order grid's column catalogue over SWOrderDTO rows as static DisplayColumn
 * descriptors, one per field. Each pairs a name with an accessor that calls the same-named static
 * method on the outer SWOrderGridMetadata, and carries header text, binding paths, sort, group and
 * aggregation flags, sentiment rules and cell factories. The Arrays region gathers these
 * descriptors into All, a default Visible set, an empty Exportable list, Groupable and Sortable
 * lists that mirror the per-column flags, and Key. Static initialisers run in textual order, so
 * the arrays and Key must stay below every column they reference, or they would read unassigned
 * properties.
 */
using System;
using System.Linq;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Common.Sentiment;
using BoolColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.BoolColumn;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public partial class SWOrderGridMetadata
{
    public static partial class Columns
    {
        #region Columns

        /// <summary>
        /// Every accessor lambda in this file writes SWOrderGridMetadata.UniqueId and never the
        /// bare name. Inside Columns, a simple name such as UniqueId binds first to this nested
        /// property, not to the outer static method, so the call would not compile. This int column
        /// is the one Key points at. It is the only column with AllowSortBy false, so it is missing
        /// from Sortable as well as Groupable. Its header "Id" is shared with the Id column at
        /// index 7; the two differ only in their name strings and value types.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, int> UniqueId { get; } = new("UniqueId", model => SWOrderGridMetadata.UniqueId(model))
        {
            ColumnHeader = "Id",
            BindingMember = "UniqueId",
            MemberPath = "UniqueId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.UniqueId,
            ViewModelPropertyName = "UniqueId",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = false,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Enum columns pair IsEnum = true with an EnumComparer, and those that aggregate also use
        /// a matching EnumAggregators entry, both named after the enum's full type path. Keep the
        /// two in step if the value type changes. Exchange is the only enum column with its own
        /// ColumnType and cell settings. CellSettingsFactory is a lambda, so each call yields a new
        /// ExchangeColumnSettingsViewModel rather than one shared instance. CellSettingsType must
        /// name the same type the factory builds.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, ExchangeName?> Exchange { get; } = new("Exchange", model => SWOrderGridMetadata.Exchange(model))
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
            ColumnType = typeof(ExchangeColumn),
            CellSettingsType = typeof(ExchangeColumnSettingsViewModel),
            CellSettingsFactory = () => new ExchangeColumnSettingsViewModel(),
            CellWrapperFactory = ExchangeNameCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// AggregationHelpers.Aggregate is the aggregator for every string column and for the four
        /// bool? columns. The same method group converts to each column's Aggregation delegate
        /// type. Unlike the symbol columns, this groupable column sets no GroupKeySelector, so
        /// grouping gets no derived key from this descriptor.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> AccountName { get; } = new("AccountName", model => SWOrderGridMetadata.AccountName(model))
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
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Site follows the Exchange enum pattern but sets no ColumnType, cell settings or
        /// CellWrapperFactory. Among the factories given here, only AutoCellWrapperFactory supplies
        /// a cell wrapper for it. It is groupable and sortable but not in the default Visible set.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, ExchangeSite?> Site { get; } = new("Site", model => SWOrderGridMetadata.Site(model))
        {
            ColumnHeader = "Site",
            BindingMember = "Site",
            MemberPath = "Site",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Site,
            ViewModelPropertyName = "Site",
            ColumnIndex = 3,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeSite_,
            Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeSite_,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// GroupKeySelector runs the same accessor again and passes its SymbolValue through
        /// SymbolValue.GetGroupKey. Grouping therefore uses that derived key rather than the
        /// SymbolValue itself. The selector repeats the accessor call instead of reusing the
        /// constructor's lambda, so a change to one must be copied to the other. Aggregation
        /// likewise goes through SymbolValue's own Aggregate.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, SymbolValue> SymbolSW { get; } = new("SymbolSW", model => SWOrderGridMetadata.SymbolSW(model))
        {
            ColumnHeader = "Symbol (MITEVEX)",
            BindingMember = "SymbolSW",
            MemberPath = "SymbolSW",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolSW,
            ViewModelPropertyName = "SymbolSW",
            ColumnIndex = 4,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolValue.Aggregate,
            GroupKeySelector = model => SymbolValue.GetGroupKey(SWOrderGridMetadata.SymbolSW(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = SymbolValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// SymbolExchange is configured exactly like SymbolSW, including the shared
        /// SymbolColumnSettingsViewModel and SymbolValueCellWithSettings wrapper. Only the header,
        /// index and the two accessor calls differ, and both of those must point at SymbolExchange.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, SymbolValue> SymbolExchange { get; } = new("SymbolExchange", model => SWOrderGridMetadata.SymbolExchange(model))
        {
            ColumnHeader = "Symbol (Exch)",
            BindingMember = "SymbolExchange",
            MemberPath = "SymbolExchange",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolExchange,
            ViewModelPropertyName = "SymbolExchange",
            ColumnIndex = 5,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolValue.Aggregate,
            GroupKeySelector = model => SymbolValue.GetGroupKey(SWOrderGridMetadata.SymbolExchange(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = SymbolValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// SymbolDisplay holds a SymbolDisplayValue, so its aggregator, group key and cell wrapper
        /// come from that type. It still reuses SymbolColumnSettingsViewModel as its settings type.
        /// Of the three symbol columns it is the only one in Visible.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, SymbolDisplayValue> SymbolDisplay { get; } = new("SymbolDisplay", model => SWOrderGridMetadata.SymbolDisplay(model))
        {
            ColumnHeader = "Symbol",
            BindingMember = "SymbolDisplay",
            MemberPath = "SymbolDisplay",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolDisplay,
            ViewModelPropertyName = "SymbolDisplay",
            ColumnIndex = 6,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolDisplayValue.Aggregate,
            GroupKeySelector = model => SymbolDisplayValue.GetGroupKey(SWOrderGridMetadata.SymbolDisplay(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = SymbolDisplayValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Id is a string column that can be sorted and aggregated but not grouped, so it appears
        /// in Sortable but not Groupable. It shows the same "Id" header as the int UniqueId column.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> Id { get; } = new("Id", model => SWOrderGridMetadata.Id(model))
        {
            ColumnHeader = "Id",
            BindingMember = "Id",
            MemberPath = "Id",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Id,
            ViewModelPropertyName = "Id",
            ColumnIndex = 7,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Type is a nullable engine-model InstrumentKind, distinct from ExchangeInstrumentKind at
        /// index 17, whose enum comes from the web service models. Its comparer and aggregator
        /// names encode that engine-model path, so mixing the two enums up would pair the wrong
        /// helpers.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, InstrumentKind?> Type { get; } = new("Type", model => SWOrderGridMetadata.Type(model))
        {
            ColumnHeader = "Type",
            BindingMember = "Type",
            MemberPath = "Type",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Type,
            ViewModelPropertyName = "Type",
            ColumnIndex = 8,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_InstrumentKind_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_InstrumentKind_,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// The static lambda discards its first two arguments and colours the cell from the value
        /// alone through SentimentCalculators.BuySellSentiment. Being static, it cannot capture any
        /// surrounding state. Because this property is named BuySell, PositionSide and
        /// FilledPercentage below must qualify SWOrderGridMetadata.BuySell to reach the outer
        /// method instead of this column.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, BuySell?> BuySell { get; } = new("BuySell", model => SWOrderGridMetadata.BuySell(model))
        {
            ColumnHeader = "Buy/Sell",
            BindingMember = "BuySell",
            MemberPath = "BuySell",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.BuySell,
            ViewModelPropertyName = "BuySell",
            ColumnIndex = 9,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_BuySell_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_BuySell_,
            SentimentCalculator = static (_, _, value) => SentimentCalculators.BuySellSentiment(value),
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// OrderSide uses the same value-only sentiment pattern as BuySell, through
        /// OrderSideSentiment. Of the two side columns, only this one is in the default Visible
        /// set.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, OrderSide?> OrderSide { get; } = new("OrderSide", model => SWOrderGridMetadata.OrderSide(model))
        {
            ColumnHeader = "Order Side",
            BindingMember = "OrderSide",
            MemberPath = "OrderSide",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.OrderSide,
            ViewModelPropertyName = "OrderSide",
            ColumnIndex = 10,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_OrderSide_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_OrderSide_,
            SentimentCalculator = static (_, _, value) => SentimentCalculators.OrderSideSentiment(value),
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// The type is fully qualified because the name PositionSide is ambiguous here. This
        /// property is called PositionSide, and the imported IxnorenColumns namespace also has a
        /// PositionSide type, used below as ColumnType. An unqualified name would not resolve to
        /// the engine enum. Unlike the plain sentiment columns, which use only the cell value, this
        /// sentiment goes through SWOrderGridMetadata.BuySell with the projection as well as the
        /// value.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, MITEVEX.Models.EngineModels.PositionSide?> PositionSide { get; } = new("PositionSide", model => SWOrderGridMetadata.PositionSide(model))
        {
            ColumnHeader = "Position Side",
            BindingMember = "PositionSide",
            MemberPath = "PositionSide",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.PositionSide,
            ViewModelPropertyName = "PositionSide",
            ColumnIndex = 11,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_PositionSide_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_PositionSide_,
            SentimentCalculator = static (_, projection, value) => SWOrderGridMetadata.BuySell(projection, value),
            ColumnType = typeof(MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.PositionSide),
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// QuantityExchange holds a nullable EditableCurrencyValue shown through
        /// PrivateEditableCurrencyColumn. Its sentiment comes from
        /// SentimentCalculators.PositiveNegative on the value alone. The settings factory uses an
        /// object initialiser, so each new CurrencyColumnSettingsViewModel starts with Format
        /// already set to ColumnFormatting.Quantity. It sorts and aggregates but does not group.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?> QuantityExchange { get; } = new("QuantityExchange", model => SWOrderGridMetadata.QuantityExchange(model))
        {
            ColumnHeader = "Qty (exch)",
            BindingMember = "QuantityExchange",
            MemberPath = "QuantityExchange",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.QuantityExchange,
            ViewModelPropertyName = "QuantityExchange",
            ColumnIndex = 12,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = EditableCurrencyValue.Aggregate,
            SentimentCalculator = static (_, _, value) => SentimentCalculators.PositiveNegative(value),
            ColumnType = typeof(PrivateEditableCurrencyColumn),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
            {
                Format = ColumnFormatting.Quantity,
            },
            CellWrapperFactory = EditableCurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Price shares QuantityExchange's value type, settings factory and cell wrapper, with
        /// three differences. It uses EditableCurrencyColumn as its ColumnType. It aggregates
        /// through AggregatePrice, resolved by simple name from the enclosing scope, instead of
        /// EditableCurrencyValue.Aggregate. It sets no SentimentCalculator.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?> Price { get; } = new("Price", model => SWOrderGridMetadata.Price(model))
        {
            ColumnHeader = "Price",
            BindingMember = "Price",
            MemberPath = "Price",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Price,
            ViewModelPropertyName = "Price",
            ColumnIndex = 13,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregatePrice,
            ColumnType = typeof(EditableCurrencyColumn),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
            {
                Format = ColumnFormatting.Quantity,
            },
            CellWrapperFactory = EditableCurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// The "Fill Price" column is the only one whose settings factory presets
        /// ColumnFormatting.Price. With Aggregate false and no Aggregation delegate, it contributes
        /// no aggregated value, yet it stays sortable and is shown by default.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> AveragePrice { get; } = new("AveragePrice", model => SWOrderGridMetadata.AveragePrice(model))
        {
            ColumnHeader = "Fill Price",
            BindingMember = "AveragePrice",
            MemberPath = "AveragePrice",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.AveragePrice,
            ViewModelPropertyName = "AveragePrice",
            ColumnIndex = 14,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
            {
                Format = ColumnFormatting.Price,
            },
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// FilledQuantityQuote holds a non-nullable CurrencyValue aggregated by
        /// CurrencyValue.Aggregate, with Quantity-format settings and the
        /// CurrencyValueCellWithSettings wrapper. This bundle recurs on the trigger price columns,
        /// and, without the Format preset, on the fee columns.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> FilledQuantityQuote { get; } = new("FilledQuantityQuote", model => SWOrderGridMetadata.FilledQuantityQuote(model))
        {
            ColumnHeader = "Filled Quantity Quote",
            BindingMember = "FilledQuantityQuote",
            MemberPath = "FilledQuantityQuote",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantityQuote,
            ViewModelPropertyName = "FilledQuantityQuote",
            ColumnIndex = 15,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
            {
                Format = ColumnFormatting.Quantity,
            },
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// FilledQuantity is configured the same as FilledQuantityQuote apart from its header,
        /// index and accessor. It is the one of the two placed in the default Visible set.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> FilledQuantity { get; } = new("FilledQuantity", model => SWOrderGridMetadata.FilledQuantity(model))
        {
            ColumnHeader = "Filled Quantity",
            BindingMember = "FilledQuantity",
            MemberPath = "FilledQuantity",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantity,
            ViewModelPropertyName = "FilledQuantity",
            ColumnIndex = 16,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
            {
                Format = ColumnFormatting.Quantity,
            },
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// The property shares its name with its enum value type. In the generic argument the name
        /// sits in a type position, where C# looks up only types, so it still means the enum.
        /// PositionSide needed full qualification only because a type of that name is also imported
        /// by the using static directive.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, ExchangeInstrumentKind?> ExchangeInstrumentKind { get; } = new("ExchangeInstrumentKind", model => SWOrderGridMetadata.ExchangeInstrumentKind(model))
        {
            ColumnHeader = "Type (Exch)",
            BindingMember = "ExchangeInstrumentKind",
            MemberPath = "ExchangeInstrumentKind",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeInstrumentKind,
            ViewModelPropertyName = "ExchangeInstrumentKind",
            ColumnIndex = 17,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeInstrumentKind_,
            Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeInstrumentKind_,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// OrderType is a plain groupable enum column with no sentiment and no custom ColumnType.
        /// Its behaviour comes entirely from the comparer, the aggregator and the auto cell
        /// wrapper.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, OrderType?> OrderType { get; } = new("OrderType", model => SWOrderGridMetadata.OrderType(model))
        {
            ColumnHeader = "Order Type",
            BindingMember = "OrderType",
            MemberPath = "OrderType",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.OrderType,
            ViewModelPropertyName = "OrderType",
            ColumnIndex = 18,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_OrderType_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_OrderType_,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// OrderState is groupable and aggregated through its enum aggregator, so rows can be
        /// grouped by order state. It is not in the default Visible set and has to be shown by the
        /// user.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, OrderState?> OrderState { get; } = new("OrderState", model => SWOrderGridMetadata.OrderState(model))
        {
            ColumnHeader = "Order State",
            BindingMember = "OrderState",
            MemberPath = "OrderState",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.OrderState,
            ViewModelPropertyName = "OrderState",
            ColumnIndex = 19,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_OrderState_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_OrderState_,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// TimeInForce keeps an enum aggregator but has AllowGroupBy false, which leaves it out of
        /// Groupable. It is one of three enum columns, with TriggerReferencePrice and ActionText,
        /// that can be sorted but not grouped.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, TimeInForce?> TimeInForce { get; } = new("TimeInForce", model => SWOrderGridMetadata.TimeInForce(model))
        {
            ColumnHeader = "Time in Force",
            BindingMember = "TimeInForce",
            MemberPath = "TimeInForce",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TimeInForce,
            ViewModelPropertyName = "TimeInForce",
            ColumnIndex = 20,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_TimeInForce_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_TimeInForce_,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// BoolColumn here resolves through the using alias at the top of the file. A using alias
        /// takes precedence over same-named types brought in by namespace imports.
        /// GroupCellColumnType gives group rows a TextColumn while ordinary rows use the bool
        /// column type. The value is a nullable bool aggregated by the shared
        /// AggregationHelpers.Aggregate.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, bool?> PostOnly { get; } = new("PostOnly", model => SWOrderGridMetadata.PostOnly(model))
        {
            ColumnHeader = "Post Only",
            BindingMember = "PostOnly",
            MemberPath = "PostOnly",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.PostOnly,
            ViewModelPropertyName = "PostOnly",
            ColumnIndex = 21,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// ReduceOnly matches PostOnly in every setting except its name, header, index and
        /// accessor. A presentation change to one bool column usually needs repeating on all four:
        /// PostOnly, ReduceOnly, ExecutionAlgoOrder and BotOrder.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, bool?> ReduceOnly { get; } = new("ReduceOnly", model => SWOrderGridMetadata.ReduceOnly(model))
        {
            ColumnHeader = "Reduce Only",
            BindingMember = "ReduceOnly",
            MemberPath = "ReduceOnly",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ReduceOnly,
            ViewModelPropertyName = "ReduceOnly",
            ColumnIndex = 22,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// ExecutionAlgoOrder is shown under the shorter header "Algo Order". Together with
        /// BotOrder, it is one of the two bool columns in the default Visible set.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, bool?> ExecutionAlgoOrder { get; } = new("ExecutionAlgoOrder", model => SWOrderGridMetadata.ExecutionAlgoOrder(model))
        {
            ColumnHeader = "Algo Order",
            BindingMember = "ExecutionAlgoOrder",
            MemberPath = "ExecutionAlgoOrder",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExecutionAlgoOrder,
            ViewModelPropertyName = "ExecutionAlgoOrder",
            ColumnIndex = 23,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// BotOrder is the last of the four bool columns, and the trigger-related columns at
        /// indexes 25 to 27 follow it. Like the others, it groups using a TextColumn for group
        /// rows.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, bool?> BotOrder { get; } = new("BotOrder", model => SWOrderGridMetadata.BotOrder(model))
        {
            ColumnHeader = "Bot Order",
            BindingMember = "BotOrder",
            MemberPath = "BotOrder",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.BotOrder,
            ViewModelPropertyName = "BotOrder",
            ColumnIndex = 24,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// TriggerPrice uses the CurrencyValue bundle with Quantity formatting and
        /// CurrencyValue.Aggregate. It can be sorted and aggregated but not grouped.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> TriggerPrice { get; } = new("TriggerPrice", model => SWOrderGridMetadata.TriggerPrice(model))
        {
            ColumnHeader = "Trigger Price",
            BindingMember = "TriggerPrice",
            MemberPath = "TriggerPrice",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TriggerPrice,
            ViewModelPropertyName = "TriggerPrice",
            ColumnIndex = 25,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
            {
                Format = ColumnFormatting.Quantity,
            },
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// TriggerReferencePrice is a nullable engine-model enum of the same name as the property.
        /// It keeps the enum comparer and aggregator, but AllowGroupBy false keeps it out of
        /// Groupable.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, TriggerReferencePrice?> TriggerReferencePrice { get; } = new("TriggerReferencePrice", model => SWOrderGridMetadata.TriggerReferencePrice(model))
        {
            ColumnHeader = "Trigger Reference Price",
            BindingMember = "TriggerReferencePrice",
            MemberPath = "TriggerReferencePrice",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TriggerReferencePrice,
            ViewModelPropertyName = "TriggerReferencePrice",
            ColumnIndex = 26,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_TriggerReferencePrice_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_TriggerReferencePrice_,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// TriggerOffsetPrice copies TriggerPrice's configuration exactly, including the
        /// Quantity-format settings factory. Only the header, index and accessor differ.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> TriggerOffsetPrice { get; } = new("TriggerOffsetPrice", model => SWOrderGridMetadata.TriggerOffsetPrice(model))
        {
            ColumnHeader = "Trigger Offset Price",
            BindingMember = "TriggerOffsetPrice",
            MemberPath = "TriggerOffsetPrice",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TriggerOffsetPrice,
            ViewModelPropertyName = "TriggerOffsetPrice",
            ColumnIndex = 27,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel
            {
                Format = ColumnFormatting.Quantity,
            },
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// The fee columns build their settings with the parameterless constructor and preset no
        /// Format. Their formatting is therefore whatever CurrencyColumnSettingsViewModel starts
        /// with, unlike the quantity and price columns above.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> FeesQuoteCurrency { get; } = new("FeesQuoteCurrency", model => SWOrderGridMetadata.FeesQuoteCurrency(model))
        {
            ColumnHeader = "Fee (Quote)",
            BindingMember = "FeesQuoteCurrency",
            MemberPath = "FeesQuoteCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FeesQuoteCurrency,
            ViewModelPropertyName = "FeesQuoteCurrency",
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
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// FeesBaseCurrency mirrors FeesQuoteCurrency, including the unformatted settings factory
        /// and CurrencyValue.Aggregate. It differs only in name, header, index and accessor.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> FeesBaseCurrency { get; } = new("FeesBaseCurrency", model => SWOrderGridMetadata.FeesBaseCurrency(model))
        {
            ColumnHeader = "Fee (Base)",
            BindingMember = "FeesBaseCurrency",
            MemberPath = "FeesBaseCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FeesBaseCurrency,
            ViewModelPropertyName = "FeesBaseCurrency",
            ColumnIndex = 29,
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
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// FeesUserCurrency is the only fee column with an explicit ColumnType, UserCurrencyColumn.
        /// Its header is the plain "Fee", while the other two fee headers name the currency side.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, CurrencyValue> FeesUserCurrency { get; } = new("FeesUserCurrency", model => SWOrderGridMetadata.FeesUserCurrency(model))
        {
            ColumnHeader = "Fee",
            BindingMember = "FeesUserCurrency",
            MemberPath = "FeesUserCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FeesUserCurrency,
            ViewModelPropertyName = "FeesUserCurrency",
            ColumnIndex = 30,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = CurrencyValue.Aggregate,
            ColumnType = typeof(UserCurrencyColumn),
            CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// QuantityExchangeUnit is a groupable string column using the shared string aggregator.
        /// Rows can therefore be grouped by the unit that the exchange quantity is expressed in.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> QuantityExchangeUnit { get; } = new("QuantityExchangeUnit", model => SWOrderGridMetadata.QuantityExchangeUnit(model))
        {
            ColumnHeader = "Qty (Exch) Unit",
            BindingMember = "QuantityExchangeUnit",
            MemberPath = "QuantityExchangeUnit",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.QuantityExchangeUnit,
            ViewModelPropertyName = "QuantityExchangeUnit",
            ColumnIndex = 31,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// QuoteCurrency is a groupable and sortable string column, configured the same way as
        /// QuantityExchangeUnit and BaseCurrency.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> QuoteCurrency { get; } = new("QuoteCurrency", model => SWOrderGridMetadata.QuoteCurrency(model))
        {
            ColumnHeader = "Curr (Quote)",
            BindingMember = "QuoteCurrency",
            MemberPath = "QuoteCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.QuoteCurrency,
            ViewModelPropertyName = "QuoteCurrency",
            ColumnIndex = 32,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// BaseCurrency completes the three string currency and unit columns. All three can be
        /// grouped, and none is in the default Visible set.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> BaseCurrency { get; } = new("BaseCurrency", model => SWOrderGridMetadata.BaseCurrency(model))
        {
            ColumnHeader = "Curr (Base)",
            BindingMember = "BaseCurrency",
            MemberPath = "BaseCurrency",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.BaseCurrency,
            ViewModelPropertyName = "BaseCurrency",
            ColumnIndex = 33,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// ClientOrderId is shown under the header "Order ID". It can be sorted and aggregated but
        /// not grouped, like the other Id column.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> ClientOrderId { get; } = new("ClientOrderId", model => SWOrderGridMetadata.ClientOrderId(model))
        {
            ColumnHeader = "Order ID",
            BindingMember = "ClientOrderId",
            MemberPath = "ClientOrderId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ClientOrderId,
            ViewModelPropertyName = "ClientOrderId",
            ColumnIndex = 34,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// ActionText is the only column whose CellWrapperFactory is
        /// SWOrderDTOAutoCellViewModel.Create, the same method as its AutoCellWrapperFactory,
        /// paired with the AutoColumn type. Its enum comparer comes from the view-model
        /// OrderActionText type, not an engine model. With Aggregate false and no aggregator, it
        /// only sorts, and it is shown by default under the header "Cancel".
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, OrderActionText?> ActionText { get; } = new("ActionText", model => SWOrderGridMetadata.ActionText(model))
        {
            ColumnHeader = "Cancel",
            BindingMember = "ActionText",
            MemberPath = "ActionText",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ActionText,
            ViewModelPropertyName = "ActionText",
            ColumnIndex = 35,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_ViewModels_ViewModels_Orders_OrderActionText_,
            ColumnType = typeof(AutoColumn),
            CellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// FilledPercentage renders a nullable decimal in a ProgressColumn with decimal cell
        /// settings. Its sentiment uses the same SWOrderGridMetadata.BuySell(projection, value)
        /// call as PositionSide. Because the row projection is passed along with the value, the
        /// colour can depend on the row and not only on the percentage.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, decimal?> FilledPercentage { get; } = new("FilledPercentage", model => SWOrderGridMetadata.FilledPercentage(model))
        {
            ColumnHeader = "Filled %",
            BindingMember = "FilledPercentage",
            MemberPath = "FilledPercentage",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledPercentage,
            ViewModelPropertyName = "FilledPercentage",
            ColumnIndex = 36,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            SentimentCalculator = static (_, projection, value) => SWOrderGridMetadata.BuySell(projection, value),
            ColumnType = typeof(ProgressColumn),
            CellSettingsType = typeof(DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new DecimalColumnSettingsViewModel(),
            CellWrapperFactory = DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// CreationTime holds a nullable DateTime whose header labels it UTC. It has no aggregator,
        /// grouping or cell settings, and is only sortable.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, DateTime?> CreationTime { get; } = new("CreationTime", model => SWOrderGridMetadata.CreationTime(model))
        {
            ColumnHeader = "Creation Time UTC",
            BindingMember = "CreationTime",
            MemberPath = "CreationTime",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.CreationTime,
            ViewModelPropertyName = "CreationTime",
            ColumnIndex = 37,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Every column in this file spells its name identically in the constructor argument,
        /// BindingMember, MemberPath, ViewModelPropertyName and the ColumnAccessors.Delegates
        /// member. The header text is the only one free to differ, as "Reception Time UTC" does
        /// here. Renaming a column therefore means editing all of these together to keep that
        /// pattern.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, DateTime?> LastUpdateTimeUtc { get; } = new("LastUpdateTimeUtc", model => SWOrderGridMetadata.LastUpdateTimeUtc(model))
        {
            ColumnHeader = "Reception Time UTC",
            BindingMember = "LastUpdateTimeUtc",
            MemberPath = "LastUpdateTimeUtc",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LastUpdateTimeUtc,
            ViewModelPropertyName = "LastUpdateTimeUtc",
            ColumnIndex = 38,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// ApiKeyUniqueId is the last groupable column and the final entry in Groupable. It uses
        /// the shared string aggregator.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> ApiKeyUniqueId { get; } = new("ApiKeyUniqueId", model => SWOrderGridMetadata.ApiKeyUniqueId(model))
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
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// OrderCreationSource is the last column, and its ColumnIndex 40 equals All.Length minus
        /// one. A new column would take index 41 and be appended to All, keeping All[i].ColumnIndex
        /// equal to i.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int, string> OrderCreationSource { get; } = new("OrderCreationSource", model => SWOrderGridMetadata.OrderCreationSource(model))
        {
            ColumnHeader = "OrderCreationSourceStr",
            BindingMember = "OrderCreationSource",
            MemberPath = "OrderCreationSource",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.OrderCreationSource,
            ViewModelPropertyName = "OrderCreationSource",
            ColumnIndex = 40,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = SWOrderDTOAutoCellViewModel.Create,
        };
        #endregion
        #region Arrays

        /// <summary>
        /// All lists all 41 columns in ColumnIndex order, so position in this array and ColumnIndex
        /// agree for each entry. The element type drops the value type argument, so each
        /// three-argument column is stored through the two-argument DisplayColumn type.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int>[] All { get; } =
        [
            UniqueId,
            Exchange,
            AccountName,
            Site,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Id,
            Type,
            BuySell,
            OrderSide,
            PositionSide,
            QuantityExchange,
            Price,
            AveragePrice,
            FilledQuantityQuote,
            FilledQuantity,
            ExchangeInstrumentKind,
            OrderType,
            OrderState,
            TimeInForce,
            PostOnly,
            ReduceOnly,
            ExecutionAlgoOrder,
            BotOrder,
            TriggerPrice,
            TriggerReferencePrice,
            TriggerOffsetPrice,
            FeesQuoteCurrency,
            FeesBaseCurrency,
            FeesUserCurrency,
            QuantityExchangeUnit,
            QuoteCurrency,
            BaseCurrency,
            ClientOrderId,
            ActionText,
            FilledPercentage,
            CreationTime,
            LastUpdateTimeUtc,
            ApiKeyUniqueId,
            OrderCreationSource,
        ];

        /// <summary>
        /// Visible holds the 13 columns shown by default, in ColumnIndex order. Hidden columns such
        /// as UniqueId, Site, the trigger and fee columns, and the timestamps can still be shown,
        /// since every column sets CanBeShown.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int>[] Visible { get; } =
        [
            Exchange,
            AccountName,
            SymbolDisplay,
            Type,
            OrderSide,
            QuantityExchange,
            Price,
            AveragePrice,
            FilledQuantity,
            ExecutionAlgoOrder,
            BotOrder,
            ActionText,
            FilledPercentage,
        ];

        /// <summary>
        /// Exportable is empty, which agrees with every column's Exportable flag being false.
        /// Inside each column's object initialiser, Exportable binds to the DisplayColumn member,
        /// not to this array, because initialiser names are looked up on the constructed type.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int>[] Exportable { get; } = [];

        /// <summary>
        /// Groupable contains exactly the 21 columns whose AllowGroupBy is true, in index order.
        /// Nothing here derives the list from the flags, so changing a column's AllowGroupBy also
        /// means editing this list.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int>[] Groupable { get; } =
        [
            Exchange,
            AccountName,
            Site,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Type,
            BuySell,
            OrderSide,
            PositionSide,
            ExchangeInstrumentKind,
            OrderType,
            OrderState,
            PostOnly,
            ReduceOnly,
            ExecutionAlgoOrder,
            BotOrder,
            QuantityExchangeUnit,
            QuoteCurrency,
            BaseCurrency,
            ApiKeyUniqueId,
        ];

        /// <summary>
        /// Sortable contains 40 columns: every column except UniqueId, the only one with
        /// AllowSortBy false. As with Groupable, the list and the flags are maintained separately
        /// and must be changed together.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int>[] Sortable { get; } =
        [
            Exchange,
            AccountName,
            Site,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Id,
            Type,
            BuySell,
            OrderSide,
            PositionSide,
            QuantityExchange,
            Price,
            AveragePrice,
            FilledQuantityQuote,
            FilledQuantity,
            ExchangeInstrumentKind,
            OrderType,
            OrderState,
            TimeInForce,
            PostOnly,
            ReduceOnly,
            ExecutionAlgoOrder,
            BotOrder,
            TriggerPrice,
            TriggerReferencePrice,
            TriggerOffsetPrice,
            FeesQuoteCurrency,
            FeesBaseCurrency,
            FeesUserCurrency,
            QuantityExchangeUnit,
            QuoteCurrency,
            BaseCurrency,
            ClientOrderId,
            ActionText,
            FilledPercentage,
            CreationTime,
            LastUpdateTimeUtc,
            ApiKeyUniqueId,
            OrderCreationSource,
        ];

        /// <summary>
        /// Key is initialised from UniqueId, so it must stay below that property in the file.
        /// Placed earlier, its static initialiser would run first and read UniqueId before it was
        /// assigned.
        /// </summary>
        public static DisplayColumn<SWOrderDTO, int> Key { get; } = UniqueId;
        #endregion
    }
}
