/*
 * Describes the grid for UIBotFill rows and connects it to VirtualGrid row collections and data
 * grid view models. Private static reader methods take each value from a UIBotFill, and the
 * Columns fields wrap each reader in a DisplayColumn with its header, index, sort, group and
 * aggregation settings. The ColumnAccessors delegates read the same values back from
 * UIBotFillViewModel. The four enum columns get ordinal text comparers and all-equal aggregators
 * from two private helper classes. CreateDataGrid builds the DataGridViewModel and installs a
 * GridFactory that calls CreateGrid, which resolves the row collection options, keys rows by
 * RowKey and registers Columns.All. CreateRowViewModel makes each row view model.
 */
#nullable enable

using System;
using MITEVEX.Models.EngineModels;
using VirtualGrid.Common;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Avalonia.Utils;
using MITEVEX.WebService.Models;
using System.Reactive.Concurrency;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using System.Collections.Generic;
using System.Windows.Input;
using DynamicData;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;

namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    /// <summary>
    /// Every generated column below repeats its metadata method name as its key, BindingMember,
    /// MemberPath and ViewModelPropertyName. The accessor delegates read UIBotFillViewModel
    /// properties by those same names.
    /// </summary>
    [VirtualGridMetadata(typeof(UIBotFill), GenerateViewModel = true)]
    public class UIBotFillGridMetadata
    {
        /// <summary>
        /// The value shown here is also the key selector in CreateGrid, so the key column and the
        /// grid's row identity are the same string.
        /// </summary>
        [KeyColumn]
        [GridColumn("Fill Id", AllowSort = true)]
        private static string? RowKey(UIBotFill fill) 
            => fill.RowKey;

        /// <summary>
        /// Produced as a string, so sorting is by text. Every field in the pattern is fixed-width
        /// and zero-padded, which keeps text order equal to time order. Sub-second precision is
        /// dropped, so fills within the same second tie.
        /// </summary>
        [GridCalculatedColumn("Time (UTC)", AllowSort = true, ColumnType = typeof(InbuiltColumnTypes.TextColumn))]
        private static string? ExecutionTimeUTC(UIBotFill fill) 
            => fill.Fill.ExecutionTimeUTC.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// LegName is read from the UIBotFill itself, as RowKey and LegGuid are, while every other
        /// reader goes through fill.Fill. Its AllowGroup appears as AllowGroupBy = true on the
        /// Columns.LegName field, so LegName is in Columns.Groupable. That field's Aggregation is
        /// AggregationHelpers.Aggregate&lt;string&gt;.
        /// </summary>
        [GridColumn("Leg", AllowSort = true, AllowGroup = true)]
        private static string? LegName(UIBotFill fill) 
            => fill.LegName;

        /// <summary>
        /// Sorted by its text form rather than by Guid comparison. The "D" form is lower-case hex
        /// with hyphens, so text order and Guid.CompareTo order need not agree.
        /// </summary>
        [GridCalculatedColumn("Leg Guid", AllowSort = true, ColumnType = typeof(InbuiltColumnTypes.TextColumn))]
        private static string? LegGuid(UIBotFill fill) 
            => fill.LegGuid.ToString();

        /// <summary>
        /// Returns a nullable ExchangeName, so its Columns field is an enum column. IsEnum is true
        /// there, and sorting goes through Compare_SW_WebService_Models_ExchangeName_, which orders
        /// by name text. Changing this return type also means changing the Columns field's third
        /// type argument and both accessor delegate types, since all of them name ExchangeName?.
        /// </summary>
        [GridColumn("Exchange", AllowSort = true, AllowGroup = true)]
        private static ExchangeName? ExchangeName(UIBotFill fill) 
            => fill.Fill.ExchangeName;

        /// <summary>
        /// Read from fill.Fill like the exchange name. The matching comparer puts Live before Test
        /// because 'L' is below 'T'. The matching aggregator gives Live for a group of Live fills
        /// and null for a mixed group.
        /// </summary>
        [GridColumn("Site", AllowSort = true, AllowGroup = true)]
        private static ExchangeSite? ExchangeSite(UIBotFill fill) 
            => fill.Fill.ExchangeSite;

        /// <summary>
        /// Another enum reader, whose Columns field pairs it with the ExchangeInstrumentKind
        /// comparer and aggregator. A group holding both Spot and Margin fills aggregates to null,
        /// because the aggregator returns a value only when every item matches the first.
        /// </summary>
        [GridColumn("Exch. Instr. Kind", AllowSort = true, AllowGroup = true)]
        private static ExchangeInstrumentKind? ExchangeInstrumentKind(UIBotFill fill) 
            => fill.Fill.ExchangeInstrumentKind;

        /// <summary>
        /// A plain string reader with grouping and sorting on. Strings use
        /// AggregationHelpers.Aggregate&lt;string&gt; rather than EnumAggregators, and no
        /// EnumComparer is set on its Columns field.
        /// </summary>
        [GridColumn("Symbol (MITEVEX)", AllowSort = true, AllowGroup = true)]
        private static string? SymbolSW(UIBotFill fill) 
            => fill.Fill.SymbolSW;

        /// <summary>
        /// Same settings as SymbolSW but reads SymbolExchange. The two symbol columns sit side by
        /// side at ColumnIndex 7 and 8 in Columns.All.
        /// </summary>
        [GridColumn("Symbol (Exch)", AllowSort = true, AllowGroup = true)]
        private static string? SymbolExchange(UIBotFill fill) 
            => fill.Fill.SymbolExchange;

        /// <summary>
        /// The method named here must stay public, static and accept (UIBotFill, BuySell?). The
        /// generated BuySell column calls it directly.
        /// </summary>
        [GridColumn("Buy/Sell", AllowSort = true, AllowGroup = true, SentimentCalculatorType = typeof(UIBotFillGridMetadata), SentimentCalculatorMethodName = nameof(BuySellSentimentCalculator))]
        private static BuySell? BuySell(UIBotFill fill) 
            => fill.Fill.BuySell;

        // Buys are positive, sells negative
        public static VirtualGrid.Common.Sentiment BuySellSentimentCalculator(UIBotFill fill, BuySell? buySell)
        {
            // A null value and BuySell.None both fall to the discard arm and get no colouring. The
            // fill argument is accepted but not read.
            return buySell switch
            {
                MITEVEX.Models.EngineModels.BuySell.Buy => VirtualGrid.Common.Sentiment.Positive,
                MITEVEX.Models.EngineModels.BuySell.Sell => VirtualGrid.Common.Sentiment.Negative,
                _ => VirtualGrid.Common.Sentiment.None
            };
        }

        /// <summary>
        /// Returns bool?, and grouping is allowed. The Columns.IsMaker field lists it in Groupable
        /// and aggregates with the bool? form of AggregationHelpers.Aggregate.
        /// </summary>
        [GridColumn("Maker", AllowSort = true, AllowGroup = true)]
        private static bool? IsMaker(UIBotFill fill) 
            => fill.Fill.IsMaker;

        /// <summary>
        /// Format = 3 here corresponds to ColumnFormatting.ThreeDp in the generated FilledQuantity
        /// column below.
        /// </summary>
        [GridColumn("Filled Qty", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros)]
        private static decimal? FilledQuantity(UIBotFill fill) 
            => fill.Fill.FilledQuantity;

        /// <summary>
        /// The quote amount. As with FilledQuantity, its Columns field turns grouping and
        /// aggregation off and takes cells from DecimalCellWithSettings. Its settings factory sets
        /// Format to ColumnFormatting.ThreeDp.
        /// </summary>
        [GridColumn("Filled Qty (quote)", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros)]
        private static decimal? FilledQuantityQuote(UIBotFill fill) 
            => fill.Fill.FilledQuantityQuote;

        /// <summary>
        /// The third decimal amount reader; the three differ only in the Fill property they read.
        /// Its Columns field sits at ColumnIndex 13, right after the quote amount.
        /// </summary>
        [GridColumn("Filled Qty (user)", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros)]
        private static decimal? FilledQuantityUserCurrency(UIBotFill fill) 
            => fill.Fill.FilledQuantityUserCurrency;

        /// <summary>
        /// Text shown under the header Qty Currency. Grouping on it gathers fills by that text, and
        /// its header value comes from the string aggregator.
        /// </summary>
        [GridColumn("Qty Currency", AllowSort = true, AllowGroup = true)]
        private static string? QuantityExchangeUnit(UIBotFill fill) 
            => fill.Fill.QuantityExchangeUnit;

        /// <summary>
        /// Groupable text that, like the other text columns, uses the string aggregator. It sits at
        /// ColumnIndex 15, just after Qty Currency.
        /// </summary>
        [GridColumn("User Currency", AllowSort = true, AllowGroup = true)]
        private static string? UserCurrency(UIBotFill fill) 
            => fill.Fill.UserCurrency;

        /// <summary>
        /// A decimal? like the filled amounts. Its Columns field gets the same ThreeDp settings
        /// factory and DecimalCellWithSettings cells, with grouping and aggregation off.
        /// </summary>
        [GridColumn("Price", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros)]
        private static decimal? Price(UIBotFill fill) 
            => fill.Fill.Price;

        /// <summary>
        /// Only sorting is enabled here. With AllowGroup unset, its Columns field has AllowGroupBy
        /// false and the column is absent from Groupable, though Aggregate is still true there.
        /// </summary>
        [GridColumn("Order Id", AllowSort = true)]
        private static string? OrderId(UIBotFill fill) 
            => fill.Fill.OrderId;

        /// <summary>
        /// Same shape as OrderId but reads ClientOrderId. It can be sorted but not grouped.
        /// </summary>
        [GridColumn("Client Order Id", AllowSort = true)]
        private static string? ClientOrderId(UIBotFill fill) 
            => fill.Fill.ClientOrderId;

        /// <summary>
        /// Groupable account name text, placed at ColumnIndex 19 by its Columns field.
        /// </summary>
        [GridColumn("Acc. Name", AllowSort = true, AllowGroup = true)]
        private static string? AccountName(UIBotFill fill) 
            => fill.Fill.AccountName;

        /// <summary>
        /// Groupable text at ColumnIndex 20, and the last entry of Columns.Groupable.
        /// </summary>
        [GridColumn("Api Key Id", AllowSort = true, AllowGroup = true)]
        private static string? ApiKeyUniqueId(UIBotFill fill) 
            => fill.Fill.ApiKeyUniqueId;

        /// <summary>
        /// Text form as with Leg Guid; sorting compares strings, not Guid values.
        /// </summary>
        [GridCalculatedColumn("Source Guid", AllowSort = true, ColumnType = typeof(InbuiltColumnTypes.TextColumn))]
        private static string? SourceGuid(UIBotFill fill) 
            => fill.Fill.SourceGuid.ToString();

        /// <summary>
        /// Reads the Fill's HashCode property as an int?. Its Columns field is the last one,
        /// ColumnIndex 22, with grouping and aggregation off.
        /// </summary>
        [GridColumn("Hash Code", AllowSort = true)]
        private static int? HashCode(UIBotFill fill) 
            => fill.Fill.HashCode;

        /// <summary>
        /// Nested inside the metadata class, so its lambdas can call the private reader methods
        /// above; C# lets nested types reach the enclosing type's private members. Each
        /// DisplayColumn takes a key string and a reader over UIBotFill. Its type arguments are the
        /// model, the row key type string, and the value type, which matches both the reader's
        /// result and the accessor delegate's result.
        /// </summary>
        public static class Columns
        {
            /// <summary>
            /// Aggregate is true but AllowGroupBy is false; aggregation then combines the strings
            /// of the rows under any group header with AggregationHelpers.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> RowKey = 
                new("RowKey", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.RowKey(model))
                {
                    ColumnHeader = "Fill Id",
                    BindingMember = "RowKey",
                    MemberPath = "RowKey",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.RowKey,
                    ViewModelPropertyName = "RowKey",
                    ColumnIndex = 0,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Paired with the calculated ExecutionTimeUTC reader, so the cell value is already a
            /// formatted string. That is why ColumnType is TextColumn and the aggregator is the
            /// string form. AllowGroupBy false keeps it out of Groupable.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> ExecutionTimeUTC = 
                new("ExecutionTimeUTC", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.ExecutionTimeUTC(model))
                {
                    ColumnHeader = "Time (UTC)",
                    BindingMember = "ExecutionTimeUTC",
                    MemberPath = "ExecutionTimeUTC",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExecutionTimeUTC,
                    ViewModelPropertyName = "ExecutionTimeUTC",
                    ColumnIndex = 1,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    ColumnType = typeof(InbuiltColumnTypes.TextColumn),
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// LegName is the first groupable column in ColumnIndex order and the first entry of
            /// Columns.Groupable.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> LegName = 
                new("LegName", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.LegName(model))
                {
                    ColumnHeader = "Leg",
                    BindingMember = "LegName",
                    MemberPath = "LegName",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.LegName,
                    ViewModelPropertyName = "LegName",
                    ColumnIndex = 2,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// The leg Guid in text form, with TextColumn type, string aggregation and no grouping.
            /// It has the same shape as SourceGuid at ColumnIndex 21.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> LegGuid = 
                new("LegGuid", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.LegGuid(model))
                {
                    ColumnHeader = "Leg Guid",
                    BindingMember = "LegGuid",
                    MemberPath = "LegGuid",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.LegGuid,
                    ViewModelPropertyName = "LegGuid",
                    ColumnIndex = 3,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    ColumnType = typeof(InbuiltColumnTypes.TextColumn),
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Enum columns swap the generic aggregator for EnumAggregators and add a text-based
            /// EnumComparer. Their sort order is therefore alphabetical by name, not by underlying
            /// value.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, MITEVEX.WebService.Models.ExchangeName?> ExchangeName = 
                new("ExchangeName", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.ExchangeName(model))
                {
                    ColumnHeader = "Exchange",
                    BindingMember = "ExchangeName",
                    MemberPath = "ExchangeName",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeName,
                    ViewModelPropertyName = "ExchangeName",
                    ColumnIndex = 4,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = true,
                    EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
                    Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// An enum column like ExchangeName, whose EnumComparer and Aggregation both come from
            /// the private ExchangeSite helpers. The third type argument, ExchangeSite?, matches
            /// both the reader and ColumnAccessors.Delegates.ExchangeSite.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, MITEVEX.WebService.Models.ExchangeSite?> ExchangeSite = 
                new("ExchangeSite", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.ExchangeSite(model))
                {
                    ColumnHeader = "Site",
                    BindingMember = "ExchangeSite",
                    MemberPath = "ExchangeSite",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeSite,
                    ViewModelPropertyName = "ExchangeSite",
                    ColumnIndex = 5,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = true,
                    EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeSite_,
                    Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeSite_,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Its comparer orders by text, so CoinMarginedFuture comes before CrossMargin ('o' is
            /// below 'r') whatever their numeric values are.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, MITEVEX.WebService.Models.ExchangeInstrumentKind?> ExchangeInstrumentKind = 
                new("ExchangeInstrumentKind", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.ExchangeInstrumentKind(model))
                {
                    ColumnHeader = "Exch. Instr. Kind",
                    BindingMember = "ExchangeInstrumentKind",
                    MemberPath = "ExchangeInstrumentKind",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeInstrumentKind,
                    ViewModelPropertyName = "ExchangeInstrumentKind",
                    ColumnIndex = 6,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = true,
                    EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeInstrumentKind_,
                    Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeInstrumentKind_,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Plain string column, groupable and sortable, with the string aggregator. No
            /// EnumComparer is set because IsEnum is false.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> SymbolSW = 
                new("SymbolSW", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.SymbolSW(model))
                {
                    ColumnHeader = "Symbol (MITEVEX)",
                    BindingMember = "SymbolSW",
                    MemberPath = "SymbolSW",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolSW,
                    ViewModelPropertyName = "SymbolSW",
                    ColumnIndex = 7,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Same settings as SymbolSW; only the key, header, index and reader differ.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> SymbolExchange = 
                new("SymbolExchange", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.SymbolExchange(model))
                {
                    ColumnHeader = "Symbol (Exch)",
                    BindingMember = "SymbolExchange",
                    MemberPath = "SymbolExchange",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolExchange,
                    ViewModelPropertyName = "SymbolExchange",
                    ColumnIndex = 8,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// The sentiment lambda discards its first argument and passes projection.Row, the
            /// underlying UIBotFill, together with the column value to BuySellSentimentCalculator.
            /// For a Sell value the cell gets Sentiment.Negative.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, MITEVEX.Models.EngineModels.BuySell?> BuySell = 
                new("BuySell", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.BuySell(model))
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
                    SentimentCalculator = (_, projection, value) => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.BuySellSentimentCalculator(projection.Row, value),
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// A nullable flag uses the generic aggregator, so a group with mixed or missing Maker
            /// values is handled by AggregationHelpers rather than by EnumAggregators.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, bool?> IsMaker = 
                new("IsMaker", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.IsMaker(model))
                {
                    ColumnHeader = "Maker",
                    BindingMember = "IsMaker",
                    MemberPath = "IsMaker",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsMaker,
                    ViewModelPropertyName = "IsMaker",
                    ColumnIndex = 10,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<bool?>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Amount columns turn aggregation off and set no Aggregation delegate. Their cells
            /// come from DecimalCellWithSettings, configured by the settings factory.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, decimal?> FilledQuantity = 
                new("FilledQuantity", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.FilledQuantity(model))
                {
                    ColumnHeader = "Filled Qty",
                    BindingMember = "FilledQuantity",
                    MemberPath = "FilledQuantity",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantity,
                    ViewModelPropertyName = "FilledQuantity",
                    ColumnIndex = 11,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
                    CellSettingsFactory = () =>
                    new VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel()
                    {
                        Format = ColumnFormatting.ThreeDp
                    },
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Shares every setting with FilledQuantity except key, header, index and reader. Its
            /// settings factory is a lambda, so each call returns a new
            /// DecimalColumnSettingsViewModel, and changing one settings object leaves every other
            /// column's untouched.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, decimal?> FilledQuantityQuote = 
                new("FilledQuantityQuote", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.FilledQuantityQuote(model))
                {
                    ColumnHeader = "Filled Qty (quote)",
                    BindingMember = "FilledQuantityQuote",
                    MemberPath = "FilledQuantityQuote",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantityQuote,
                    ViewModelPropertyName = "FilledQuantityQuote",
                    ColumnIndex = 12,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
                    CellSettingsFactory = () =>
                    new VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel()
                    {
                        Format = ColumnFormatting.ThreeDp
                    },
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// The third decimal amount column, at ColumnIndex 13, built the same way as
            /// FilledQuantity and FilledQuantityQuote.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, decimal?> FilledQuantityUserCurrency = 
                new("FilledQuantityUserCurrency", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.FilledQuantityUserCurrency(model))
                {
                    ColumnHeader = "Filled Qty (user)",
                    BindingMember = "FilledQuantityUserCurrency",
                    MemberPath = "FilledQuantityUserCurrency",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantityUserCurrency,
                    ViewModelPropertyName = "FilledQuantityUserCurrency",
                    ColumnIndex = 13,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
                    CellSettingsFactory = () =>
                    new VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel()
                    {
                        Format = ColumnFormatting.ThreeDp
                    },
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Text column under the header Qty Currency. It is groupable and appears in Groupable
            /// between IsMaker and UserCurrency.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> QuantityExchangeUnit = 
                new("QuantityExchangeUnit", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.QuantityExchangeUnit(model))
                {
                    ColumnHeader = "Qty Currency",
                    BindingMember = "QuantityExchangeUnit",
                    MemberPath = "QuantityExchangeUnit",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.QuantityExchangeUnit,
                    ViewModelPropertyName = "QuantityExchangeUnit",
                    ColumnIndex = 14,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Groupable text at ColumnIndex 15, with the string aggregator.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> UserCurrency = 
                new("UserCurrency", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.UserCurrency(model))
                {
                    ColumnHeader = "User Currency",
                    BindingMember = "UserCurrency",
                    MemberPath = "UserCurrency",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.UserCurrency,
                    ViewModelPropertyName = "UserCurrency",
                    ColumnIndex = 15,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Uses the same decimal column shape as the filled amounts: no grouping, no
            /// aggregation, DecimalCellWithSettings cells and a ThreeDp settings factory.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, decimal?> Price = 
                new("Price", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.Price(model))
                {
                    ColumnHeader = "Price",
                    BindingMember = "Price",
                    MemberPath = "Price",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Price,
                    ViewModelPropertyName = "Price",
                    ColumnIndex = 16,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
                    CellSettingsFactory = () =>
                    new VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel()
                    {
                        Format = ColumnFormatting.ThreeDp
                    },
                    CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Sortable only. Aggregate stays true with the string aggregator, so values can still
            /// be combined under headers formed by other, groupable columns.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> OrderId = 
                new("OrderId", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.OrderId(model))
                {
                    ColumnHeader = "Order Id",
                    BindingMember = "OrderId",
                    MemberPath = "OrderId",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.OrderId,
                    ViewModelPropertyName = "OrderId",
                    ColumnIndex = 17,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Same shape as OrderId, at ColumnIndex 18.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> ClientOrderId = 
                new("ClientOrderId", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.ClientOrderId(model))
                {
                    ColumnHeader = "Client Order Id",
                    BindingMember = "ClientOrderId",
                    MemberPath = "ClientOrderId",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ClientOrderId,
                    ViewModelPropertyName = "ClientOrderId",
                    ColumnIndex = 18,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Groupable text at ColumnIndex 19.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> AccountName = 
                new("AccountName", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.AccountName(model))
                {
                    ColumnHeader = "Acc. Name",
                    BindingMember = "AccountName",
                    MemberPath = "AccountName",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.AccountName,
                    ViewModelPropertyName = "AccountName",
                    ColumnIndex = 19,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Groupable text at ColumnIndex 20, and the last entry of the Groupable list.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> ApiKeyUniqueId = 
                new("ApiKeyUniqueId", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.ApiKeyUniqueId(model))
                {
                    ColumnHeader = "Api Key Id",
                    BindingMember = "ApiKeyUniqueId",
                    MemberPath = "ApiKeyUniqueId",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ApiKeyUniqueId,
                    ViewModelPropertyName = "ApiKeyUniqueId",
                    ColumnIndex = 20,
                    AllowGroupBy = true,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// The fill's SourceGuid in text form, a TextColumn like LegGuid and ExecutionTimeUTC,
            /// and not groupable.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, string> SourceGuid = 
                new("SourceGuid", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.SourceGuid(model))
                {
                    ColumnHeader = "Source Guid",
                    BindingMember = "SourceGuid",
                    MemberPath = "SourceGuid",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.SourceGuid,
                    ViewModelPropertyName = "SourceGuid",
                    ColumnIndex = 21,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
                    ColumnType = typeof(InbuiltColumnTypes.TextColumn),
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };
            /// <summary>
            /// Neither aggregation nor a cell settings type is set, so the grid's default handling
            /// applies to this int column.
            /// </summary>
            public static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string, int?> HashCode = 
                new("HashCode", model => MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillGridMetadata.HashCode(model))
                {
                    ColumnHeader = "Hash Code",
                    BindingMember = "HashCode",
                    MemberPath = "HashCode",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.HashCode,
                    ViewModelPropertyName = "HashCode",
                    ColumnIndex = 22,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotFillAutoCellViewModel.Create
                };

            /// <summary>
            /// Static fields are initialized in textual order, so these lists must stay below every
            /// column field they name. Moved above them, they would capture nulls. The list order
            /// also matches ColumnIndex, 0 to 22.
            /// </summary>
            public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string>> All =
            [
                RowKey,
                ExecutionTimeUTC,
                LegName,
                LegGuid,
                ExchangeName,
                ExchangeSite,
                ExchangeInstrumentKind,
                SymbolSW,
                SymbolExchange,
                BuySell,
                IsMaker,
                FilledQuantity,
                FilledQuantityQuote,
                FilledQuantityUserCurrency,
                QuantityExchangeUnit,
                UserCurrency,
                Price,
                OrderId,
                ClientOrderId,
                AccountName,
                ApiKeyUniqueId,
                SourceGuid,
                HashCode,
            ];

            /// <summary>
            /// Identical to All, so every column starts visible.
            /// </summary>
            public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string>> Visible =
            [
                RowKey,
                ExecutionTimeUTC,
                LegName,
                LegGuid,
                ExchangeName,
                ExchangeSite,
                ExchangeInstrumentKind,
                SymbolSW,
                SymbolExchange,
                BuySell,
                IsMaker,
                FilledQuantity,
                FilledQuantityQuote,
                FilledQuantityUserCurrency,
                QuantityExchangeUnit,
                UserCurrency,
                Price,
                OrderId,
                ClientOrderId,
                AccountName,
                ApiKeyUniqueId,
                SourceGuid,
                HashCode,
            ];

            /// <summary>
            /// Empty because no column sets Exportable to true. A column made exportable must also
            /// be added here.
            /// </summary>
            public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string>> Exportable = [];

            /// <summary>
            /// Holds exactly the columns whose AllowGroupBy is true: the repeated text, enum and
            /// flag values. Ids, guids, times and amounts are left out. Changing a column's
            /// AllowGroupBy means changing this list too.
            /// </summary>
            public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string>> Groupable =
            [
                LegName,
                ExchangeName,
                ExchangeSite,
                ExchangeInstrumentKind,
                SymbolSW,
                SymbolExchange,
                BuySell,
                IsMaker,
                QuantityExchangeUnit,
                UserCurrency,
                AccountName,
                ApiKeyUniqueId,
            ];

            /// <summary>
            /// Holds every column, matching AllowSortBy = true on each. A column switched off for
            /// sorting must also be removed here.
            /// </summary>
            public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string>> Sortable =
            [
                RowKey,
                ExecutionTimeUTC,
                LegName,
                LegGuid,
                ExchangeName,
                ExchangeSite,
                ExchangeInstrumentKind,
                SymbolSW,
                SymbolExchange,
                BuySell,
                IsMaker,
                FilledQuantity,
                FilledQuantityQuote,
                FilledQuantityUserCurrency,
                QuantityExchangeUnit,
                UserCurrency,
                Price,
                OrderId,
                ClientOrderId,
                AccountName,
                ApiKeyUniqueId,
                SourceGuid,
                HashCode,
            ];

            /// <summary>
            /// Returns the same static instance as RowKey on every read, so it can be compared by
            /// reference.
            /// </summary>
            public static VirtualGrid.Common.DisplayColumn<MITEVEX.ViewModels.Models.UIBotFill, string> Key => RowKey;
        }

        /// <summary>
        /// Holds the typed readers over UIBotFillViewModel. Reading any field here first runs the
        /// Delegates type initializer, because these initializers read Delegates fields. The
        /// delegate references are then copied into these fields.
        /// </summary>
        public static class ColumnAccessors
        {
            /// <summary>
            /// Each field here holds the same delegate instance as the matching Delegates field, so
            /// comparing by reference across the two classes succeeds.
            /// </summary>
            public static readonly Func<UIBotFillViewModel, string?> RowKey = Delegates.RowKey;
            /// <summary>
            /// Typed Func&lt;UIBotFillViewModel, string?&gt;, matching the string value type of
            /// Columns.ExecutionTimeUTC.
            /// </summary>
            public static readonly Func<UIBotFillViewModel, string?> ExecutionTimeUTC = Delegates.ExecutionTimeUTC;
            public static readonly Func<UIBotFillViewModel, string?> LegName = Delegates.LegName;
            public static readonly Func<UIBotFillViewModel, string?> LegGuid = Delegates.LegGuid;
            /// <summary>
            /// Enum accessors return nullable enums so they match the nullable value types of the
            /// enum Columns fields.
            /// </summary>
            public static readonly Func<UIBotFillViewModel, MITEVEX.WebService.Models.ExchangeName?> ExchangeName = Delegates.ExchangeName;
            public static readonly Func<UIBotFillViewModel, MITEVEX.WebService.Models.ExchangeSite?> ExchangeSite = Delegates.ExchangeSite;
            public static readonly Func<UIBotFillViewModel, MITEVEX.WebService.Models.ExchangeInstrumentKind?> ExchangeInstrumentKind = Delegates.ExchangeInstrumentKind;
            public static readonly Func<UIBotFillViewModel, string?> SymbolSW = Delegates.SymbolSW;
            public static readonly Func<UIBotFillViewModel, string?> SymbolExchange = Delegates.SymbolExchange;
            /// <summary>
            /// BuySell? accessor. Its Delegates counterpart is the delegate that Columns.BuySell
            /// stores as ViewModelAccessorDelegate.
            /// </summary>
            public static readonly Func<UIBotFillViewModel, MITEVEX.Models.EngineModels.BuySell?> BuySell = Delegates.BuySell;
            public static readonly Func<UIBotFillViewModel, bool?> IsMaker = Delegates.IsMaker;
            /// <summary>
            /// The result type is decimal?, matching the decimal? value type of the three amount
            /// columns and Price.
            /// </summary>
            public static readonly Func<UIBotFillViewModel, decimal?> FilledQuantity = Delegates.FilledQuantity;
            public static readonly Func<UIBotFillViewModel, decimal?> FilledQuantityQuote = Delegates.FilledQuantityQuote;
            public static readonly Func<UIBotFillViewModel, decimal?> FilledQuantityUserCurrency = Delegates.FilledQuantityUserCurrency;
            public static readonly Func<UIBotFillViewModel, string?> QuantityExchangeUnit = Delegates.QuantityExchangeUnit;
            public static readonly Func<UIBotFillViewModel, string?> UserCurrency = Delegates.UserCurrency;
            public static readonly Func<UIBotFillViewModel, decimal?> Price = Delegates.Price;
            public static readonly Func<UIBotFillViewModel, string?> OrderId = Delegates.OrderId;
            public static readonly Func<UIBotFillViewModel, string?> ClientOrderId = Delegates.ClientOrderId;
            public static readonly Func<UIBotFillViewModel, string?> AccountName = Delegates.AccountName;
            public static readonly Func<UIBotFillViewModel, string?> ApiKeyUniqueId = Delegates.ApiKeyUniqueId;
            public static readonly Func<UIBotFillViewModel, string?> SourceGuid = Delegates.SourceGuid;
            /// <summary>
            /// Last accessor, int?, matching Columns.HashCode.
            /// </summary>
            public static readonly Func<UIBotFillViewModel, int?> HashCode = Delegates.HashCode;

            /// <summary>
            /// Declared inside ColumnAccessors, but its fields are set when Delegates is first
            /// touched. The Columns fields above refer to them directly, which starts that
            /// initialization.
            /// </summary>
            public static class Delegates
            {
                /// <summary>
                /// Each lambda reads one view model property with the same name as its column. A
                /// null vm throws NullReferenceException, because no lambda checks for null.
                /// </summary>
                public static readonly Func<UIBotFillViewModel, string?> RowKey = vm => vm.RowKey;
                public static readonly Func<UIBotFillViewModel, string?> ExecutionTimeUTC = vm => vm.ExecutionTimeUTC;
                public static readonly Func<UIBotFillViewModel, string?> LegName = vm => vm.LegName;
                public static readonly Func<UIBotFillViewModel, string?> LegGuid = vm => vm.LegGuid;
                /// <summary>
                /// Returns the view model's ExchangeName as ExchangeName?, the nullable form that
                /// the enum comparers and aggregators take.
                /// </summary>
                public static readonly Func<UIBotFillViewModel, MITEVEX.WebService.Models.ExchangeName?> ExchangeName = vm => vm.ExchangeName;
                public static readonly Func<UIBotFillViewModel, MITEVEX.WebService.Models.ExchangeSite?> ExchangeSite = vm => vm.ExchangeSite;
                public static readonly Func<UIBotFillViewModel, MITEVEX.WebService.Models.ExchangeInstrumentKind?> ExchangeInstrumentKind = vm => vm.ExchangeInstrumentKind;
                public static readonly Func<UIBotFillViewModel, string?> SymbolSW = vm => vm.SymbolSW;
                public static readonly Func<UIBotFillViewModel, string?> SymbolExchange = vm => vm.SymbolExchange;
                /// <summary>
                /// Read by Columns.BuySell through ColumnAccessors.Delegates.BuySell; the same
                /// instance also sits in ColumnAccessors.BuySell.
                /// </summary>
                public static readonly Func<UIBotFillViewModel, MITEVEX.Models.EngineModels.BuySell?> BuySell = vm => vm.BuySell;
                public static readonly Func<UIBotFillViewModel, bool?> IsMaker = vm => vm.IsMaker;
                /// <summary>
                /// This reader, the next two and Price return decimal?, the same value type as
                /// their Columns fields.
                /// </summary>
                public static readonly Func<UIBotFillViewModel, decimal?> FilledQuantity = vm => vm.FilledQuantity;
                public static readonly Func<UIBotFillViewModel, decimal?> FilledQuantityQuote = vm => vm.FilledQuantityQuote;
                public static readonly Func<UIBotFillViewModel, decimal?> FilledQuantityUserCurrency = vm => vm.FilledQuantityUserCurrency;
                public static readonly Func<UIBotFillViewModel, string?> QuantityExchangeUnit = vm => vm.QuantityExchangeUnit;
                public static readonly Func<UIBotFillViewModel, string?> UserCurrency = vm => vm.UserCurrency;
                public static readonly Func<UIBotFillViewModel, decimal?> Price = vm => vm.Price;
                public static readonly Func<UIBotFillViewModel, string?> OrderId = vm => vm.OrderId;
                public static readonly Func<UIBotFillViewModel, string?> ClientOrderId = vm => vm.ClientOrderId;
                public static readonly Func<UIBotFillViewModel, string?> AccountName = vm => vm.AccountName;
                public static readonly Func<UIBotFillViewModel, string?> ApiKeyUniqueId = vm => vm.ApiKeyUniqueId;
                public static readonly Func<UIBotFillViewModel, string?> SourceGuid = vm => vm.SourceGuid;
                /// <summary>
                /// Last of the readers. The fields here follow the same ColumnIndex order as the
                /// Columns fields, from RowKey to HashCode.
                /// </summary>
                public static readonly Func<UIBotFillViewModel, int?> HashCode = vm => vm.HashCode;
            }
        }

        /// <summary>
        /// Only the Compare methods are public, and they are reached through the EnumComparer
        /// values set on the enum columns.
        /// </summary>
        private static class EnumComparers
        {
            /// <summary>
            /// Each arm returns the member's own name, which is also what ToString gives for a
            /// defined member. A member added to the enum without an arm here therefore still sorts
            /// by its name. A value with no defined name falls to ToString, which yields its number
            /// as text, and digits sort before all letters.
            /// </summary>
            private static string GetEnumText_SW_Models_EngineModels_BuySell(MITEVEX.Models.EngineModels.BuySell value)
            {
                // Each named arm returns a string literal, so only the discard arm calls ToString.
                // Example: BuySell.Sell maps to "Sell", which Compare places after "Buy" and
                // "None".
                return value switch
                {
                    MITEVEX.Models.EngineModels.BuySell.Buy => "Buy",
                    MITEVEX.Models.EngineModels.BuySell.None => "None",
                    MITEVEX.Models.EngineModels.BuySell.Sell => "Sell",
                    _ => value.ToString() ?? string.Empty
                };
            }

            /// <summary>
            /// Same pattern as the BuySell text method. The order of its arms has no effect on
            /// sorting, which uses only the returned text.
            /// </summary>
            private static string GetEnumText_SW_WebService_Models_ExchangeInstrumentKind(MITEVEX.WebService.Models.ExchangeInstrumentKind value)
            {
                // Examples of the ordinal order: "NFT" sorts before "None" because 'F' (0x46) is
                // below 'o' (0x6F), and "USDCFuture" sorts before "USDCPerpetual" because 'F' is
                // below 'P'. "Margin" and "Mining" part at the second letter, 'a' before 'i'.
                return value switch
                {
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.None => "None",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Spot => "Spot",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Margin => "Margin",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Future => "Future",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Swap => "Swap",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Option => "Option",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Unified => "Unified",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.UnifiedDerivatives => "UnifiedDerivatives",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.CrossMargin => "CrossMargin",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.IsolatedMargin => "IsolatedMargin",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.USDTMarginedFuture => "USDTMarginedFuture",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.CoinMarginedFuture => "CoinMarginedFuture",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.InversePerpetual => "InversePerpetual",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.USDTPerpetual => "USDTPerpetual",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.InverseFuture => "InverseFuture",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.USDCPerpetual => "USDCPerpetual",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Derivative => "Derivative",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.UnifiedTrading => "UnifiedTrading",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.InverseDerivative => "InverseDerivative",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Funding => "Funding",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.NFT => "NFT",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Wallet => "Wallet",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Claimable => "Claimable",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Vault => "Vault",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Reserved1DontUse => "Reserved1DontUse",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Reserved2DontUse => "Reserved2DontUse",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.USDCFuture => "USDCFuture",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.LinearDerivative => "LinearDerivative",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Earn => "Earn",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Saving => "Saving",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Staking => "Staking",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Mining => "Mining",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Investment => "Investment",
                    MITEVEX.WebService.Models.ExchangeInstrumentKind.Loan => "Loan",
                    _ => value.ToString() ?? string.Empty
                };
            }

            /// <summary>
            /// Text source for the ExchangeName comparer. It gives each named member its own name,
            /// so the Reserved members sort by their text too.
            /// </summary>
            private static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value)
            {
                // Examples of the ordinal order: "FTX" sorts before "FTXUS" because a shorter
                // prefix comes first. "FTXUS" sorts before "FXCM" because 'T' is below 'X', and
                // "HTX" sorts before "Hyperliquid" because 'T' is below 'y'.
                return value switch
                {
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
                    _ => value.ToString() ?? string.Empty
                };
            }

            /// <summary>
            /// Text source for the two-member ExchangeSite comparer.
            /// </summary>
            private static string GetEnumText_SW_WebService_Models_ExchangeSite(MITEVEX.WebService.Models.ExchangeSite value)
            {
                // With only Live and Test named, ordinal sorting puts Live first, since 'L' is
                // below 'T'.
                return value switch
                {
                    MITEVEX.WebService.Models.ExchangeSite.Live => "Live",
                    MITEVEX.WebService.Models.ExchangeSite.Test => "Test",
                    _ => value.ToString() ?? string.Empty
                };
            }

            /// <summary>
            /// Sorts by display text with ordinal comparison, not by the enum's numeric value. With
            /// these names that gives Buy, None, Sell. A null sorts before every value, and two
            /// nulls compare equal.
            /// </summary>
            public static int Compare_SW_Models_EngineModels_BuySell_(MITEVEX.Models.EngineModels.BuySell? left, MITEVEX.Models.EngineModels.BuySell? right)
            {
                // HasValue is checked first, so the text method never sees a null, and left.Value
                // is read only once left is known to hold a value.
                if (!left.HasValue)
                {
                    // When left is null the result is -1 if right holds any value, so
                    // Compare(null, Buy) is -1. Two nulls give 0.
                    return right.HasValue ? -1 : 0;
                }

                // Both present: the sign of CompareOrdinal on their texts. Compare(Buy, Sell)
                // compares "Buy" with "Sell", and 'B' is below 'S', so the result is negative.
                // Compare(None, None) is 0, and Compare(Sell, null) is 1, which mirrors the branch
                // above.
                return right.HasValue
                    ? string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_BuySell(left.Value), GetEnumText_SW_Models_EngineModels_BuySell(right.Value))
                    : 1;
            }
            /// <summary>
            /// Same null handling and ordinal text rule as the BuySell comparer; only the text
            /// method differs. CompareOrdinal returns a difference rather than just -1, 0 or 1, so
            /// only the sign of the result carries meaning.
            /// </summary>
            public static int Compare_SW_WebService_Models_ExchangeInstrumentKind_(MITEVEX.WebService.Models.ExchangeInstrumentKind? left, MITEVEX.WebService.Models.ExchangeInstrumentKind? right)
            {
                // A null left is handled before any text lookup, as in the BuySell comparer.
                if (!left.HasValue)
                {
                    // Compare(null, Spot) gives -1 and Compare(null, null) gives 0.
                    return right.HasValue ? -1 : 0;
                }

                // Compare(Spot, Swap) compares "Spot" with "Swap", which differ at the second
                // letter; 'p' is below 'w', so the result is negative. Compare(Swap, null) returns
                // 1.
                return right.HasValue
                    ? string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeInstrumentKind(left.Value), GetEnumText_SW_WebService_Models_ExchangeInstrumentKind(right.Value))
                    : 1;
            }
        
            /// <summary>
            /// Ordinal comparison is case-sensitive and orders by UTF-16 code unit, so every
            /// upper-case letter comes before every lower-case one. Thus "BitMEX" sorts before
            /// "Bitfinex" ('M' is below 'f'), and "dYdX" sorts after "Zerion" at the very end. The
            /// Reserved names sort among the others by text, not grouped by value.
            /// </summary>
            public static int Compare_SW_WebService_Models_ExchangeName_(MITEVEX.WebService.Models.ExchangeName? left, MITEVEX.WebService.Models.ExchangeName? right)
            {
                // Same null-first rule, so in ascending order nulls come first, then exchange
                // names in ordinal text order.
                if (!left.HasValue)
                {
                    // Compare(null, Binance) is -1; two nulls give 0.
                    return right.HasValue ? -1 : 0;
                }

                // Compare(dYdX, Zerion) is positive because 'd' (0x64) is above 'Z' (0x5A).
                // Compare(KrakenFutures, KrakenSpot) is negative at the seventh character, where
                // 'F' is below 'S'.
                return right.HasValue
                    ? string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value))
                    : 1;
            }
            /// <summary>
            /// ExchangeSite comparer, built the same way as the other three.
            /// </summary>
            public static int Compare_SW_WebService_Models_ExchangeSite_(MITEVEX.WebService.Models.ExchangeSite? left, MITEVEX.WebService.Models.ExchangeSite? right)
            {
                // Nulls are checked before ExchangeSite text is looked up.
                if (!left.HasValue)
                {
                    // Compare(null, Test) is -1; Compare(null, null) is 0.
                    return right.HasValue ? -1 : 0;
                }

                // Compare(Live, Test) is negative and Compare(Test, Live) positive. Compare(Live,
                // null) is 1.
                return right.HasValue
                    ? string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeSite(left.Value), GetEnumText_SW_WebService_Models_ExchangeSite(right.Value))
                    : 1;
            }
        }

        /// <summary>
        /// One aggregator per enum column type, each with the same logic as the BuySell one above.
        /// </summary>
        private static class EnumAggregators
        {
            /// <summary>
            /// Yields the shared value when every item is equal, otherwise null. Examples: [Buy,
            /// Buy] gives Buy; [Buy, Sell] gives null; [Buy, null] gives null, because null counts
            /// as a distinct value; an empty sequence gives null. The sequence is walked once and
            /// the walk stops at the first mismatch, so a lazy source is enumerated a single time.
            /// </summary>
            public static MITEVEX.Models.EngineModels.BuySell? Aggregate_SW_Models_EngineModels_BuySell_(IEnumerable<MITEVEX.Models.EngineModels.BuySell?> values)
            {
            // The using declaration disposes the enumerator on every return path, including the
            // early exit on a mismatch.
            using var enumerator = values.GetEnumerator();
            // False on the first MoveNext means the group has no items.
            if (!enumerator.MoveNext())
            {
                // An empty group has no common value; default of a nullable enum is null.
                return default;
            }

            // The first item is the reference value. Every later item is compared with it rather
            // than with its neighbour, which gives the same answer for equality.
            var first = enumerator.Current;
            // Continues while items remain. A single-item group skips the loop and returns that
            // item.
            while (enumerator.MoveNext())
            {
                // EqualityComparer<T?>.Default on a nullable enum treats two nulls as equal and a
                // null as unequal to any value. So [null, null] reaches the end and returns null,
                // while [Sell, null] stops here.
                if (!global::System.Collections.Generic.EqualityComparer<MITEVEX.Models.EngineModels.BuySell?>.Default.Equals(first, enumerator.Current))
                {
                    // A null result here cannot be told apart from a group whose items were all
                    // null.
                    return default;
                }
            }

            // Reached only when every item equalled the first; [Sell, Sell, Sell] returns Sell
            // after two comparisons.
            return first;
            }
            /// <summary>
            /// Same walk as the BuySell aggregator, for ExchangeInstrumentKind: [Spot, Spot] gives
            /// Spot and [Spot, Margin] gives null.
            /// </summary>
            public static MITEVEX.WebService.Models.ExchangeInstrumentKind? Aggregate_SW_WebService_Models_ExchangeInstrumentKind_(IEnumerable<MITEVEX.WebService.Models.ExchangeInstrumentKind?> values)
            {
            // Disposed by using on every return path, as in the BuySell aggregator.
            using var enumerator = values.GetEnumerator();
            // An empty group stops here.
            if (!enumerator.MoveNext())
            {
                // [] returns null.
                return default;
            }

            // first may itself be null, in which case only an all-null group returns it.
            var first = enumerator.Current;
            // Walks the remaining items once.
            while (enumerator.MoveNext())
            {
                // [Spot, Spot, Margin] fails here on the second comparison.
                if (!global::System.Collections.Generic.EqualityComparer<MITEVEX.WebService.Models.ExchangeInstrumentKind?>.Default.Equals(first, enumerator.Current))
                {
                    // Any mismatch gives null for the whole group.
                    return default;
                }
            }

            // [Swap, Swap] returns Swap.
            return first;
            }
        
            /// <summary>
            /// ExchangeName version: [Binance, Binance] gives Binance and [Binance, Bybit] gives
            /// null.
            /// </summary>
            public static MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<MITEVEX.WebService.Models.ExchangeName?> values)
            {
            // Disposed by using whether the walk ends early or not.
            using var enumerator = values.GetEnumerator();
            // An empty group stops here.
            if (!enumerator.MoveNext())
            {
                // [] returns null.
                return default;
            }

            // The reference value every later item must equal.
            var first = enumerator.Current;
            // One pass over the source, ending at the first mismatch.
            while (enumerator.MoveNext())
            {
                // Items are compared only with the first, so in [OKX, Bybit, OKX] the walk stops
                // at Bybit and never reads the third item.
                if (!global::System.Collections.Generic.EqualityComparer<MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(first, enumerator.Current))
                {
                    // A mixed group gives null.
                    return default;
                }
            }

            // Every item matched, so the shared exchange is returned.
            return first;
            }
            /// <summary>
            /// ExchangeSite version: [Live, Live, Test] passes the first comparison, stops at Test
            /// and returns null.
            /// </summary>
            public static MITEVEX.WebService.Models.ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(IEnumerable<MITEVEX.WebService.Models.ExchangeSite?> values)
            {
            // Disposed by using on all three return paths.
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                // [] returns null.
                return default;
            }

            // The reference site every later item must equal.
            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                // [Test, Live] fails at the first comparison.
                if (!global::System.Collections.Generic.EqualityComparer<MITEVEX.WebService.Models.ExchangeSite?>.Default.Equals(first, enumerator.Current))
                {
                    // A mixed group gives null.
                    return default;
                }
            }

            // [Live, Live] returns Live.
            return first;
            }
        }

        /// <summary>
        /// pageSize and maxTrackedPages pass straight through; with the defaults, at most 3 pages
        /// of 60 rows are tracked, 180 rows in all.
        /// </summary>
        public static VirtualGrid.Common.VirtualizingRowCollectionOptions<UIBotFill, string, UIBotFillViewModel> CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<UIBotFillViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
        {
            // The scheduler falls back from the argument, to the shared DataGridDefaults
            // scheduler, to Scheduler.Immediate. That last choice delivers notifications
            // synchronously on whichever thread raised them.
            var options = new VirtualGrid.Common.VirtualizingRowCollectionOptions<UIBotFill, string, UIBotFillViewModel>
            {
                PageSize = pageSize,
                MaxTrackedPages = maxTrackedPages,
                NotificationScheduler = notificationScheduler ?? VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
                RowViewModelFactory = projection =>
                {
                    // The projection is not used. Every row starts from a fresh view model
                    // carrying the same toggle command and configurator.
                    return CreateRowViewModel(toggleGroupCommand, configureRow);
                }
            };

            // Properties not set in the initializer, such as FocusPageRadius and
            // MaxConcurrentPageLoads, keep the options type's own defaults. These are among the
            // properties CreateGrid copies when it rebuilds caller options.
            return options;
        }

        /// <summary>
        /// Builds a new options object on every read rather than caching one, so changes to one
        /// copy never leak into another.
        /// </summary>
        public static VirtualGrid.Common.VirtualizingRowCollectionOptions<UIBotFill, string, UIBotFillViewModel> DefaultRowCollectionOptions
            => CreateDefaultRowCollectionOptions();

        /// <summary>
        /// Builds a VirtualGrid over the cache. It resolves the options to the defaults, to the
        /// caller's, or to the caller's rebuilt around the extras, then constructs the grid keyed
        /// by RowKey and registers Columns.All. projectionScheduler, keyStringSelector and
        /// keyComparer pass through unchanged, null included.
        /// </summary>
        public static VirtualGrid.Common.VirtualGrid<UIBotFill, string, UIBotFillViewModel> CreateGrid(
            ISourceCache<UIBotFill, string> sourceCache,
            VirtualGrid.Common.VirtualizingRowCollectionOptions<UIBotFill, string, UIBotFillViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<UIBotFillViewModel>? configureRow = null,
            Func<string, string>? keyStringSelector = null,
            IEqualityComparer<string>? keyComparer = null)
        {
            // Checked before any options or grid are built, so a null cache fails with nothing
            // half constructed.
            if (sourceCache == null)
            {
                // nameof keeps the reported parameter name in step with the parameter if it is
                // renamed.
                throw new ArgumentNullException(nameof(sourceCache));
            }

            // Defaults are built with a null scheduler, so they take the fallback chain in
            // CreateDefaultRowCollectionOptions.
            var resolvedOptions = options ?? CreateDefaultRowCollectionOptions(
                null,
                toggleGroupCommand,
                configureRow);

            // Caller options carry their own RowViewModelFactory, which knows nothing of the
            // toggle command or configurator passed here. So when both options and either extra
            // are given, the options are rebuilt around a wrapping factory. When options is null,
            // the defaults above already bake both extras into CreateRowViewModel, and no wrapping
            // is needed.
            if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
            {
                // Only the properties listed here are copied; any other property on the options
                // type keeps its default in the rebuilt instance. A setting added to
                // VirtualizingRowCollectionOptions must be added here too, or it is silently
                // dropped whenever toggleGroupCommand or configureRow is supplied alongside
                // options.
                resolvedOptions = new VirtualGrid.Common.VirtualizingRowCollectionOptions<UIBotFill, string, UIBotFillViewModel>
                {
                    PageSize = options.PageSize,
                    FocusPageRadius = options.FocusPageRadius,
                    MaxConcurrentPageLoads = options.MaxConcurrentPageLoads,
                    MaxTrackedPages = options.MaxTrackedPages,
                    DiagnosticsSink = options.DiagnosticsSink,
                    NotificationScheduler = options.NotificationScheduler,
                    PlaceholderFactory = options.PlaceholderFactory,
                    PageHydrator = options.PageHydrator,
                    TraceSink = options.TraceSink,
                    RowViewModelFactory = projection =>
                    {
                        // The caller's factory runs first and builds the view model; the wrapper
                        // only adds to what it returns. The lambda reads
                        // options.RowViewModelFactory each time it runs, so a factory swapped
                        // later on the caller's options object is used. The other properties were
                        // copied once, when this object was built.
                        var viewModel = options.RowViewModelFactory(projection);

                        // The command is filled in only when the caller's factory left it null, so
                        // a command the factory chose itself always wins over the one passed to
                        // CreateGrid.
                        if (toggleGroupCommand is not null && viewModel.ToggleGroupCommand is null)
                        {
                            // Example: if the factory leaves ToggleGroupCommand null and command T
                            // was passed in, the row ends with T. If the factory set its own
                            // command C, C stays.
                            viewModel.ToggleGroupCommand = toggleGroupCommand;
                        }

                        // Runs after the toggle command has been settled, so the configurator sees
                        // the final ToggleGroupCommand and may still replace it.
                        configureRow?.Invoke(viewModel);
                        // Returns the same instance the caller's factory made, now possibly
                        // carrying the command and the configurator's changes.
                        return viewModel;
                    }
                };
            }

            // Rows are keyed by UIBotFill.RowKey, the same value the Fill Id key column shows.
            // Cache keys and this selector are expected to agree.
            var grid = new VirtualGrid.Common.VirtualGrid<UIBotFill, string, UIBotFillViewModel>(
                sourceCache,
                item => item.RowKey,
                projectionScheduler,
                resolvedOptions,
                keyStringSelector,
                keyComparer);
            // Registers every column in the order of All; which ones appear is left to later
            // visibility settings.
            grid.SetDisplayColumns(Columns.All);
            // Returned with its columns already registered; this class keeps no reference to it.
            return grid;
        }

        /// <summary>
        /// Creates a <see cref="VirtualGrid.Avalonia.ViewModels.DataGridViewModel{TModel,TRowKey,TRowViewModel}"/> facade bound to the provided <paramref name="sourceCache"/>.
        /// </summary>
        public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<UIBotFill, string, UIBotFillViewModel> CreateDataGrid(
            ISourceCache<UIBotFill, string> sourceCache,
            VirtualGrid.Common.VirtualizingRowCollectionOptions<UIBotFill, string, UIBotFillViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<UIBotFillViewModel>? configureRow = null,
            Func<string, string>? keyStringSelector = null,
            IEqualityComparer<string>? keyComparer = null)
        {
            // Checked first, so a null cache throws before a view model is created and left
            // unconnected.
            if (sourceCache == null)
            {
                // Same guard as CreateGrid, so both entry points reject a null cache with the same
                // parameter name.
                throw new ArgumentNullException(nameof(sourceCache));
            }

            // The configurator and columns are applied before Connect, so anything Connect builds
            // through GridFactory already sees them. Moving Connect earlier would let rows be
            // created without the configurator.
            var viewModel = CreateDataGrid();
            // Replaces the GridFactory that the parameterless overload installed. Arguments given
            // here win over the defaults the view model hands to the factory: options ??
            // defaultOptions, and likewise for the scheduler, key selector and comparer. In this
            // factory the toggle command always comes from the view model.
            viewModel.GridFactory = (cache, toggleCommand, defaultOptions, defaultScheduler, defaultKeyStringSelector, defaultKeyComparer) =>
                    CreateGrid(
                        cache,
                        options ?? defaultOptions,
                        projectionScheduler ?? defaultScheduler,
                        toggleCommand,
                        viewModel.RowConfigurator,
                        keyStringSelector ?? defaultKeyStringSelector,
                        keyComparer ?? defaultKeyComparer);
            // Stores configureRow on the view model. The factory above reads it back through
            // viewModel.RowConfigurator when a grid is built.
            viewModel.SetRowConfigurator(configureRow);
            // Passes the same two lists that CreateDataGrid() already set as DefaultAllColumns and
            // DefaultVisibleColumns.
            viewModel.WithColumns(Columns.All, Columns.Visible);
            // Connect takes the cache passed to this method. The factory receives its cache as a
            // parameter rather than capturing sourceCache.
            viewModel.Connect(sourceCache);
            // Returned connected, with factory, configurator and columns in place.
            return viewModel;
        }

        /// <summary>
        /// Creates a <see cref="VirtualGrid.Avalonia.ViewModels.DataGridViewModel{TModel,TRowKey,TRowViewModel}"/> facade that still requires connection to a concrete cache.
        /// </summary>
        public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<UIBotFill, string, UIBotFillViewModel> CreateDataGrid()
        {
            // This facade has columns but no data until Connect is called with a cache.
            var viewModel = new VirtualGrid.Avalonia.ViewModels.DataGridViewModel<UIBotFill, string, UIBotFillViewModel>
            {
                DefaultAllColumns = Columns.All,
                DefaultVisibleColumns = Columns.Visible,
            };
            // The lambda captures viewModel and reads RowConfigurator each time the factory runs,
            // not when it is assigned, so a configurator set later through SetRowConfigurator
            // still reaches grids built afterwards. The parameter order differs from CreateGrid:
            // the toggle command arrives second here but is passed fourth, after options and
            // scheduler.
            viewModel.GridFactory = (cache, toggleCommand, options, scheduler, keyStringSelector, keyComparer) =>
                    CreateGrid(
                        cache,
                        options,
                        scheduler,
                        toggleCommand,
                        viewModel.RowConfigurator,
                        keyStringSelector,
                        keyComparer);

            // The returned view model has columns and a factory but no cache. Callers connect it
            // themselves, or use the overload taking sourceCache, which replaces this factory.
            return viewModel;
        }

        /// <summary>
        /// Convenience method to create a fully initialized <see cref="VirtualGrid.Avalonia.ViewModels.DataGridViewModel{TModel,TRowKey,TRowViewModel}"/> with default
        /// options and projection scheduler. The caller still supplies the source data stream.
        /// </summary>
        public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<UIBotFill, string, UIBotFillViewModel> CreateDataGrid(
            ISourceCache<UIBotFill, string> sourceCache,
            Action<UIBotFillViewModel>? configureRow)
        {
            // The configurator is baked into these default options as well as being passed on by
            // name to the overload below.
            var defaultOptions = CreateDefaultRowCollectionOptions(
                VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,
                configureRow: configureRow);
            // The projection scheduler is the ReactiveUI main-thread scheduler; the key selector
            // and comparer stay null.
            return CreateDataGrid(
                sourceCache,
                defaultOptions,
                ReactiveUI.RxApp.MainThreadScheduler,
                configureRow,
                null,
                null);
        }

        /// <summary>
        /// The default options' RowViewModelFactory calls this for every row, and callers may also
        /// call it directly.
        /// </summary>
        public static UIBotFillViewModel CreateRowViewModel(
            ICommand? toggleGroupCommand = null,
            Action<UIBotFillViewModel>? configureRow = null)
        {
            // The command is set in the initializer before configureRow runs, so the configurator
            // can read it or overwrite it.
            var viewModel = new UIBotFillViewModel
            {
                ToggleGroupCommand = toggleGroupCommand,
            };

            // A null configurator is skipped, and the view model is returned with only the toggle
            // command set.
            configureRow?.Invoke(viewModel);
            // Returns a new instance on every call, so no two rows share a view model.
            return viewModel;
        }
    }
}
