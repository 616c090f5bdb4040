/*
 * Maps WatchlistItem rows onto a virtualized data grid. Each private static projection method
 * reads one value from an item and carries a column attribute. The nested Columns class wraps
 * those same methods in DisplayColumn objects that add a header, an index, a view-model accessor,
 * a sort comparer, aggregation, sentiment and cell factories. The All, Visible, Groupable,
 * Sortable and Exportable lists group those columns for grid setup, while EnumComparers and
 * EnumAggregators supply ordering and group values for the enum columns. CreateGrid builds a
 * VirtualGrid keyed by UniqueId and registers every column, and the CreateDataGrid overloads wrap
 * it in a DataGridViewModel whose GridFactory calls CreateGrid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reactive.Concurrency;
using System.Windows.Input;
using DynamicData;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.UIModels;
using MITEVEX.Models.UIModels.Watchlist;
using MITEVEX.WebService.Models;
using Sentiment = VirtualGrid.Common.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.Watchlist;

/// <summary>
/// The attribute names WatchlistItem as the row model. The settings on each column attribute below
/// are repeated by hand in the matching Columns entry and in list membership, so a change to one
/// must be made to the other. For example, the Id attribute says AllowSort = false,
/// Columns.UniqueId says AllowSortBy = false, and UniqueId is left out of Sortable.
/// </summary>
[VirtualGridMetadata(typeof(WatchlistItem), GenerateViewModel = true)]
public class SWWatchlistGridMetadata
{
    /// <summary>
    /// Row key column. CreateGrid keys the grid with item =&gt; item.UniqueId and Columns.Key
    /// returns this column, so all three read the same property. It is hidden by default and is
    /// neither sortable nor groupable, so it appears in none of Visible, Sortable or Groupable.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static int UniqueId(WatchlistItem model) => model.UniqueId;
    
    /// <summary>
    /// Nullable exchange value. A null sorts before any exchange in EnumComparers. A group whose
    /// rows all share one exchange shows that exchange as its group value, while a mixed group gets
    /// null from EnumAggregators.
    /// </summary>
    [GridColumn("Exchange", AllowGroup = true, 
        ColumnType = typeof(ExchangeColumn), 
        CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    private static ExchangeName? ExchangeName(WatchlistItem model) => model.ExchangeName;
    
    /// <summary>
    /// Hidden by default, so Site is absent from Visible but still in All, Groupable and Sortable.
    /// Its Columns entry sets CanBeShown = true, so it can still be brought into view.
    /// </summary>
    [GridColumn("Site", AllowGroup = true, VisibleByDefault = false)]
    private static ExchangeSite? Site(WatchlistItem model) => model.ExchangeSite;
    
    /// <summary>
    /// Instrument kind per row. Sorting goes by member name text, not numeric value, so the order
    /// is Future, Margin, None, Option, Perp, Spot, whatever numbers the enum assigns.
    /// </summary>
    [GridColumn("Type", AllowGroup = true)]
    private static InstrumentKind? Type(WatchlistItem model) => model.InstrumentKind;

    /// <summary>
    /// Symbol built from the MITEVEX symbol. It is hidden by default with Aggregate = true, and
    /// grouping runs on SymbolValue.GetGroupKey of this result rather than on the whole value, as
    /// wired in Columns.SymbolSW.
    /// </summary>
    [GridCalculatedColumn("Symbol (MITEVEX)", AllowSort = true, AllowGroup = true, Aggregate = true, 
        VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolSW(WatchlistItem dto)
    {
        // The MITEVEX symbol is passed as both the second and third arguments. SymbolExchange
        // below differs only in the second argument, which there takes the exchange's own symbol.
        return SymbolValue.From(dto.SWDisplayBaseCurrency, dto.SymbolSW, dto.SymbolSW, dto.ExchangeName, null);
    }
    
    /// <summary>
    /// Hidden-by-default counterpart of SymbolSW that puts the exchange's own symbol in the second
    /// argument. It groups through SymbolValue.GetGroupKey of its own result, so its groups follow
    /// whatever key this value produces.
    /// </summary>
    [GridCalculatedColumn("Symbol (Exch)", AllowSort = true, AllowGroup = true, VisibleByDefault = false,
        CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolExchange(WatchlistItem dto)
    {
        return SymbolValue.From(dto.SWDisplayBaseCurrency, dto.SymbolExchange, dto.SymbolSW, dto.ExchangeName, null);
    }
    
    /// <summary>
    /// The only symbol column visible by default. It yields a SymbolDisplayValue rather than a
    /// SymbolValue, so its aggregation, group key and cell wrapper come from SymbolDisplayValue.
    /// </summary>
    [GridCalculatedColumn("Symbol", AllowSort = true, AllowGroup = true,
        CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolDisplayValue SymbolDisplay(WatchlistItem dto)
    {
        // The whole item goes in alongside the MITEVEX symbol, with null as the last argument, as
        // in the two SymbolValue columns above.
        return SymbolDisplayValue.From(dto, dto.SymbolSW, null);
    }
    
    /// <summary>
    /// Shows SWDisplayBaseCurrency under the heading Underlying. The same property is the first
    /// argument of both SymbolValue columns. Grouped rows aggregate through
    /// AggregationHelpers.Aggregate&lt;string&gt;.
    /// </summary>
    [GridColumn("Underlying", AllowGroup = true)]
    private static string Underlying(WatchlistItem model) => model.SWDisplayBaseCurrency;
    
    /// <summary>
    /// A missing LastPrice becomes 0 in the quote currency, so an empty price displays and sorts as
    /// zero rather than blank. Cell colour comes from LastPriceSentiment, which compares the row's
    /// raw current and previous prices instead of this value.
    /// </summary>
    [GridCalculatedColumn("Last Price", AggregatorType = typeof(CurrencyValue), Format = ColumnFormatting.Format2,
        SentimentCalculatorType = typeof(SWWatchlistGridMetadata), SentimentCalculatorMethodName = nameof(LastPriceSentiment))]
    private static CurrencyValue LastPrice(WatchlistItem model) => CurrencyValue.From(model.QuoteCurrency, model.LastPrice ?? 0m);
    
    /// <summary>
    /// Same zero fallback as Last Price: a row whose MarkPrice is null shows 0 in the quote
    /// currency. There is no sentiment calculator, so the cell is not coloured by change.
    /// </summary>
    [GridCalculatedColumn("Mark Price", Format = ColumnFormatting.Format2)]
    private static CurrencyValue MarkPrice(WatchlistItem model) => CurrencyValue.From(model.QuoteCurrency, model.MarkPrice ?? 0m);
    
    /// <summary>
    /// IndexPrice is handed to CurrencyValue.From as it stands, without the ?? 0m used by the two
    /// prices above.
    /// </summary>
    [GridCalculatedColumn("Index Price", Format = ColumnFormatting.Format2)]
    private static CurrencyValue IndexPrice(WatchlistItem model) => CurrencyValue.From(model.QuoteCurrency, model.IndexPrice);
    
    /// <summary>
    /// Percentage column coloured by SentimentCalculators.PositiveNegative from the value alone.
    /// Columns.Change24H sets Aggregate = false and gives no Aggregation delegate, so group rows
    /// get no combined value for it.
    /// </summary>
    [GridColumn("24H Change", ColumnType = typeof(PercentageColumn),
        SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative),
        CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? Change24H(WatchlistItem model) => model.Change24Hr;

    /// <summary>
    /// One of two columns headed "24H Volume". This one is in DefaultQuantityCurrency, and the next
    /// is in UserCurrency with the UserCurrencyColumn type. They share a header but have distinct
    /// member and binding names, and both are in Visible.
    /// </summary>
    [GridCalculatedColumn("24H Volume", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate))]
    private static CurrencyValue Volume24HrInDefaultCurrency(WatchlistItem model) => CurrencyValue.From(model.DefaultQuantityCurrency, model.Volume24HrInDefaultCurrency);

    /// <summary>
    /// User-currency volume. CurrencyValue.Aggregate combines the values of grouped rows, the same
    /// aggregator the default-currency volume uses.
    /// </summary>
    [GridCalculatedColumn("24H Volume", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate),
        ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue Volume24HInUserCurrency(WatchlistItem model) => CurrencyValue.From(model.UserCurrency, model.Volume24HrInUserCurrency);
    
    /// <summary>
    /// Daily high in the quote currency. It is aggregated with CurrencyValue.Aggregate and
    /// formatted with Format2, like the three price columns.
    /// </summary>
    [GridCalculatedColumn("24H High", Format = ColumnFormatting.Format2, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate))]
    private static CurrencyValue High24H(WatchlistItem model) => CurrencyValue.From(model.QuoteCurrency, model.High24Hr);
    
    /// <summary>
    /// Daily low, set up the same way as 24H High: quote currency, Format2 and
    /// CurrencyValue.Aggregate.
    /// </summary>
    [GridCalculatedColumn("24H Low", Format = ColumnFormatting.Format2, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate))]
    private static CurrencyValue Low24H(WatchlistItem model) => CurrencyValue.From(model.QuoteCurrency, model.Low24Hr);
    
    /// <summary>
    /// Open interest in the default quantity currency, visible by default. The user-currency
    /// variant below shares the "Open Interest" header but is hidden by default.
    /// </summary>
    [GridCalculatedColumn("Open Interest", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate))]
    private static CurrencyValue OpenInterestInDefaultQuantityCurrency(WatchlistItem model) => CurrencyValue.From(model.DefaultQuantityCurrency, model.OpenInterestInDefaultCurrency);

    /// <summary>
    /// Hidden by default, so it is in All and Sortable but not in Visible. ColumnType marks it as
    /// the user-currency variant.
    /// </summary>
    [GridCalculatedColumn("Open Interest", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate),
        VisibleByDefault = false, ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue OpenInterestInUserCurrency(WatchlistItem model) => CurrencyValue.From(model.UserCurrency, model.OpenInterestInUserCurrency);
    
    /// <summary>
    /// Funding rate uses InversePositiveNegative rather than the PositiveNegative used for 24H
    /// Change. Funding APR below uses the same calculator, so the two funding columns are coloured
    /// by one rule.
    /// </summary>
    [GridColumn("Funding", ColumnType = typeof(PercentageColumn),
        SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.InversePositiveNegative),
        CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? Funding(WatchlistItem model) => model.FundingRate;
    
    /// <summary>
    /// ToLocalTime shifts a UTC value into the machine's time zone. A value whose Kind is Local
    /// comes back unchanged, and one whose Kind is Unspecified is treated as UTC. A null
    /// FundingTime stays null through ?. and the column value is null.
    /// </summary>
    [GridColumn("Funding Time")]
    private static DateTime? FundingTime(WatchlistItem model) => model.FundingTime?.ToLocalTime();
    
    /// <summary>
    /// Funding APR shown as a percentage. It uses the same sentiment calculator, column type and
    /// cell settings as Funding.
    /// </summary>
    [GridColumn("Funding APR", 
        SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.InversePositiveNegative),
        ColumnType = typeof(PercentageColumn), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? FundingAPR(WatchlistItem model) => model.FundingAPR;
    
    /// <summary>
    /// Colours the Last Price cell by the direction of the latest tick. It reads LastPrice and
    /// PreviousLastPrice from the row behind the projection rather than from the CurrencyValue
    /// argument. Example: previous 100 and current 101 gives Greener, current 99 gives Redder, and
    /// equal prices give Neutral. A null price counts as 0, so a null current price against a
    /// previous price of 5 compares 0 &lt; 5 and gives Redder.
    /// </summary>
    public static Sentiment LastPriceSentiment(RowPresentation<WatchlistItem, int> rowProjection, CurrencyValue value)
    {
        // Neutral is kept when neither comparison holds, which covers equal prices.
        var sentiment = Sentiment.Neutral;
        
        // Row?. covers a projection with no row, in which case both prices fall to 0 and the
        // result stays Neutral.
        var currentLastPrice = rowProjection.Row?.LastPrice ?? 0m;
        var previousLastPrice = rowProjection.Row?.PreviousLastPrice ?? 0m;

        // The two conditions cannot both hold, so at most one of them overwrites the Neutral
        // default.
        if (currentLastPrice > previousLastPrice)
            sentiment = Sentiment.Greener;
        if (currentLastPrice < previousLastPrice)
            sentiment = Sentiment.Redder;
        return sentiment;
    }

    /// <summary>
    /// DisplayColumn definitions the grid works with. Each one wraps the matching private
    /// projection method for row values and the matching ColumnAccessors delegate for view-model
    /// values, and ColumnIndex runs from 0 to 20 in the order of All. Static fields initialize in
    /// textual order, so the lists below must stay after the columns they contain or they would
    /// capture nulls. Every column sets Exportable = false, which is why the Exportable list is
    /// empty.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// AllowSortBy = false matches the attribute and keeps the Id column out of Sortable.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, int> UniqueId =
            new DisplayColumn<WatchlistItem, int, int>(nameof(UniqueId),
                model => SWWatchlistGridMetadata.UniqueId(model))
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
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Sorting uses EnumComparers by member name text, and Aggregation returns the one shared
        /// exchange or null. This is the only enum column with its own column type, cell settings
        /// factory and settings-aware cell wrapper, matching the attribute's ColumnType and
        /// CellSettingsType.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, ExchangeName?> ExchangeName =
            new DisplayColumn<WatchlistItem, int, ExchangeName?>(nameof(ExchangeName),
                model => SWWatchlistGridMetadata.ExchangeName(model))
            {
                ColumnHeader = "Exchange",
                BindingMember = "ExchangeName",
                MemberPath = "ExchangeName",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeName,
                ViewModelPropertyName = "ExchangeName",
                ColumnIndex = 1,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
                Aggregation = (global::System.Collections.Generic.IEnumerable<ExchangeName?> values) => EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_(values),
                ColumnType = typeof(ExchangeColumn),
                CellSettingsType = typeof(ExchangeColumnSettingsViewModel),
                CellSettingsFactory = () => new ExchangeColumnSettingsViewModel(),
                CellWrapperFactory = ExchangeNameCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Like ExchangeName but with no custom column type or cell settings, so only the auto cell
        /// wrapper is set. EnumComparer and Aggregation come from the ExchangeSite helpers.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, ExchangeSite?> Site =
            new DisplayColumn<WatchlistItem, int, ExchangeSite?>(nameof(Site),
                model => SWWatchlistGridMetadata.Site(model))
            {
                ColumnHeader = "Site",
                BindingMember = "Site",
                MemberPath = "Site",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Site,
                ViewModelPropertyName = "Site",
                ColumnIndex = 2,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeSite_,
                Aggregation = (global::System.Collections.Generic.IEnumerable<ExchangeSite?> values) => EnumAggregators.Aggregate_SW_WebService_Models_ExchangeSite_(values),
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Same shape as Site, using the InstrumentKind comparer and aggregator.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, InstrumentKind?> Type =
            new DisplayColumn<WatchlistItem, int, InstrumentKind?>(nameof(Type),
                model => SWWatchlistGridMetadata.Type(model))
            {
                ColumnHeader = "Type",
                BindingMember = "Type",
                MemberPath = "Type",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Type,
                ViewModelPropertyName = "Type",
                ColumnIndex = 3,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_InstrumentKind_,
                Aggregation = (global::System.Collections.Generic.IEnumerable<InstrumentKind?> values) => EnumAggregators.Aggregate_SW_Models_EngineModels_InstrumentKind_(values),
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// GroupKeySelector rebuilds the SymbolValue from the row and reduces it with
        /// SymbolValue.GetGroupKey, so grouping runs on that key rather than on the SymbolValue
        /// itself. A change to the SymbolSW projection therefore changes both what is shown and how
        /// rows group.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, SymbolValue> SymbolSW =
            new DisplayColumn<WatchlistItem, int, SymbolValue>(nameof(SymbolSW),
                model => SWWatchlistGridMetadata.SymbolSW(model))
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
                GroupKeySelector = (MITEVEX.Models.UIModels.Watchlist.WatchlistItem model) => SymbolValue.GetGroupKey(SWWatchlistGridMetadata.SymbolSW(model)),
                CellSettingsType = typeof(SymbolColumnSettingsViewModel),
                CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
                CellWrapperFactory = SymbolValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Same as SymbolSW, but it calls the SymbolExchange projection for both the displayed
        /// value and the group key.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, SymbolValue> SymbolExchange =
            new DisplayColumn<WatchlistItem, int, SymbolValue>(nameof(SymbolExchange),
                model => SWWatchlistGridMetadata.SymbolExchange(model))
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
                GroupKeySelector = (MITEVEX.Models.UIModels.Watchlist.WatchlistItem model) => SymbolValue.GetGroupKey(SWWatchlistGridMetadata.SymbolExchange(model)),
                CellSettingsType = typeof(SymbolColumnSettingsViewModel),
                CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
                CellWrapperFactory = SymbolValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Uses SymbolDisplayValue's Aggregate and GetGroupKey and its own cell wrapper. It shares
        /// SymbolColumnSettingsViewModel with the two SymbolValue columns.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, SymbolDisplayValue> SymbolDisplay =
            new DisplayColumn<WatchlistItem, int, SymbolDisplayValue>(nameof(SymbolDisplay),
                model => SWWatchlistGridMetadata.SymbolDisplay(model))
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
                GroupKeySelector = (MITEVEX.Models.UIModels.Watchlist.WatchlistItem model) => SymbolDisplayValue.GetGroupKey(SWWatchlistGridMetadata.SymbolDisplay(model)),
                CellSettingsType = typeof(SymbolColumnSettingsViewModel),
                CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
                CellWrapperFactory = SymbolDisplayValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// String column aggregated with the generic AggregationHelpers.Aggregate&lt;string&gt;. It
        /// has no cell settings, so it is shown only through the auto cell wrapper.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, string> Underlying =
            new DisplayColumn<WatchlistItem, int, string>(nameof(Underlying),
                model => SWWatchlistGridMetadata.Underlying(model))
            {
                ColumnHeader = "Underlying",
                BindingMember = "Underlying",
                MemberPath = "Underlying",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Underlying,
                ViewModelPropertyName = "Underlying",
                ColumnIndex = 7,
                AllowGroupBy = true,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate<string>,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// The sentiment lambda drops the column argument and forwards the row projection and value
        /// to LastPriceSentiment. The settings factory sets Format2 so that a fresh settings object
        /// matches the attribute's Format. Like every currency column it is not groupable.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> LastPrice =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(LastPrice),
                model => SWWatchlistGridMetadata.LastPrice(model))
            {
                ColumnHeader = "Last Price",
                BindingMember = "LastPrice",
                MemberPath = "LastPrice",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.LastPrice,
                ViewModelPropertyName = "LastPrice",
                ColumnIndex = 8,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = CurrencyValue.Aggregate,
                SentimentCalculator = (DisplayColumn<WatchlistItem, int, CurrencyValue> _, RowPresentation<WatchlistItem, int> projection, CurrencyValue value) => SWWatchlistGridMetadata.LastPriceSentiment(projection, value),
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.Format2 },
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Same wiring as Last Price, without a sentiment calculator.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> MarkPrice =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(MarkPrice),
                model => SWWatchlistGridMetadata.MarkPrice(model))
            {
                ColumnHeader = "Mark Price",
                BindingMember = "MarkPrice",
                MemberPath = "MarkPrice",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.MarkPrice,
                ViewModelPropertyName = "MarkPrice",
                ColumnIndex = 9,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = CurrencyValue.Aggregate,
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.Format2 },
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Same wiring as Mark Price: Format2 settings, CurrencyValue aggregation and no sentiment.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> IndexPrice =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(IndexPrice),
                model => SWWatchlistGridMetadata.IndexPrice(model))
            {
                ColumnHeader = "Index Price",
                BindingMember = "IndexPrice",
                MemberPath = "IndexPrice",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.IndexPrice,
                ViewModelPropertyName = "IndexPrice",
                ColumnIndex = 10,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = CurrencyValue.Aggregate,
                CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.Format2 },
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Aggregate = false and no Aggregation delegate. The sentiment lambda discards both the
        /// column and the row, so the colour is computed from the percentage value alone.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, decimal?> Change24H =
            new DisplayColumn<WatchlistItem, int, decimal?>(nameof(Change24H),
                model => SWWatchlistGridMetadata.Change24H(model))
            {
                ColumnHeader = "24H Change",
                BindingMember = "Change24H",
                MemberPath = "Change24H",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Change24H,
                ViewModelPropertyName = "Change24H",
                ColumnIndex = 11,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                SentimentCalculator = (DisplayColumn<WatchlistItem, int, decimal?> _, RowPresentation<WatchlistItem, int> _, decimal? value) => SentimentCalculators.PositiveNegative(value),
                ColumnType = typeof(PercentageColumn),
                CellSettingsType = typeof(PercentageColumnSettingsViewModel),
                CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
                CellWrapperFactory = DecimalCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// The settings factory leaves Format at its default because the attribute gives no Format
        /// for this column, unlike the price, high and low columns, which set Format2.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> Volume24HrInDefaultCurrency =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(Volume24HrInDefaultCurrency),
                model => SWWatchlistGridMetadata.Volume24HrInDefaultCurrency(model))
            {
                ColumnHeader = "24H Volume",
                BindingMember = "Volume24HrInDefaultCurrency",
                MemberPath = "Volume24HrInDefaultCurrency",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Volume24HrInDefaultCurrency,
                ViewModelPropertyName = "Volume24HrInDefaultCurrency",
                ColumnIndex = 12,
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
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Differs from the default-currency volume only in its member names, ColumnType =
        /// UserCurrencyColumn, and the currency its projection uses.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> Volume24HInUserCurrency =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(Volume24HInUserCurrency),
                model => SWWatchlistGridMetadata.Volume24HInUserCurrency(model))
            {
                ColumnHeader = "24H Volume",
                BindingMember = "Volume24HInUserCurrency",
                MemberPath = "Volume24HInUserCurrency",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Volume24HInUserCurrency,
                ViewModelPropertyName = "Volume24HInUserCurrency",
                ColumnIndex = 13,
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
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Format2 settings and CurrencyValue aggregation, matching the attribute on High24H.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> High24H =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(High24H),
                model => SWWatchlistGridMetadata.High24H(model))
            {
                ColumnHeader = "24H High",
                BindingMember = "High24H",
                MemberPath = "High24H",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.High24H,
                ViewModelPropertyName = "High24H",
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
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.Format2 },
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Same setup as 24H High, reading the Low24H projection.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> Low24H =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(Low24H),
                model => SWWatchlistGridMetadata.Low24H(model))
            {
                ColumnHeader = "24H Low",
                BindingMember = "Low24H",
                MemberPath = "Low24H",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Low24H,
                ViewModelPropertyName = "Low24H",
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
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel { Format = ColumnFormatting.Format2 },
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Default-quantity-currency open interest. Its settings have no Format, as with the volume
        /// columns.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> OpenInterestInDefaultQuantityCurrency =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(OpenInterestInDefaultQuantityCurrency),
                model => SWWatchlistGridMetadata.OpenInterestInDefaultQuantityCurrency(model))
            {
                ColumnHeader = "Open Interest",
                BindingMember = "OpenInterestInDefaultQuantityCurrency",
                MemberPath = "OpenInterestInDefaultQuantityCurrency",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.OpenInterestInDefaultQuantityCurrency,
                ViewModelPropertyName = "OpenInterestInDefaultQuantityCurrency",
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
                CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// User-currency open interest with ColumnType = UserCurrencyColumn. It is hidden by
        /// default, so it is not in Visible.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, CurrencyValue> OpenInterestInUserCurrency =
            new DisplayColumn<WatchlistItem, int, CurrencyValue>(nameof(OpenInterestInUserCurrency),
                model => SWWatchlistGridMetadata.OpenInterestInUserCurrency(model))
            {
                ColumnHeader = "Open Interest",
                BindingMember = "OpenInterestInUserCurrency",
                MemberPath = "OpenInterestInUserCurrency",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.OpenInterestInUserCurrency,
                ViewModelPropertyName = "OpenInterestInUserCurrency",
                ColumnIndex = 17,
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
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Not aggregated. Sentiment comes from the value alone through InversePositiveNegative,
        /// ignoring both the column and the row.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, decimal?> Funding =
            new DisplayColumn<WatchlistItem, int, decimal?>(nameof(Funding),
                model => SWWatchlistGridMetadata.Funding(model))
            {
                ColumnHeader = "Funding",
                BindingMember = "Funding",
                MemberPath = "Funding",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Funding,
                ViewModelPropertyName = "Funding",
                ColumnIndex = 18,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                SentimentCalculator = (DisplayColumn<WatchlistItem, int, decimal?> _, RowPresentation<WatchlistItem, int> _, decimal? value) => SentimentCalculators.InversePositiveNegative(value),
                ColumnType = typeof(PercentageColumn),
                CellSettingsType = typeof(PercentageColumnSettingsViewModel),
                CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
                CellWrapperFactory = DecimalCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Minimal definition with no column type, cell settings, sentiment or aggregation.
        /// FundingTime cells therefore come only from the auto cell wrapper, showing the local-time
        /// value the projection returns.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, DateTime?> FundingTime =
            new DisplayColumn<WatchlistItem, int, DateTime?>(nameof(FundingTime),
                model => SWWatchlistGridMetadata.FundingTime(model))
            {
                ColumnHeader = "Funding Time",
                BindingMember = "FundingTime",
                MemberPath = "FundingTime",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.FundingTime,
                ViewModelPropertyName = "FundingTime",
                ColumnIndex = 19,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Same sentiment, column type and cell wiring as Funding.
        /// </summary>
        public static readonly DisplayColumn<WatchlistItem, int, decimal?> FundingAPR =
            new DisplayColumn<WatchlistItem, int, decimal?>(nameof(FundingAPR),
                model => SWWatchlistGridMetadata.FundingAPR(model))
            {
                ColumnHeader = "Funding APR",
                BindingMember = "FundingAPR",
                MemberPath = "FundingAPR",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.FundingAPR,
                ViewModelPropertyName = "FundingAPR",
                ColumnIndex = 20,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                SentimentCalculator = (DisplayColumn<WatchlistItem, int, decimal?> _, RowPresentation<WatchlistItem, int> _, decimal? value) => SentimentCalculators.InversePositiveNegative(value),
                ColumnType = typeof(PercentageColumn),
                CellSettingsType = typeof(PercentageColumnSettingsViewModel),
                CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
                CellWrapperFactory = DecimalCellWithSettings.Create,
                AutoCellWrapperFactory = WatchlistItemAutoCellViewModel.Create
            };

        /// <summary>
        /// Every column in ColumnIndex order. CreateGrid passes this list to SetDisplayColumns, and
        /// the CreateDataGrid overloads use it as the full column set. A new column needs an entry
        /// here with the next index, as well as in each of the lists below that applies to it.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<WatchlistItem, int>> All = new DisplayColumn<WatchlistItem, int>[]
        {
            UniqueId,
            ExchangeName,
            Site,
            Type,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Underlying,
            LastPrice,
            MarkPrice,
            IndexPrice,
            Change24H,
            Volume24HrInDefaultCurrency,
            Volume24HInUserCurrency,
            High24H,
            Low24H,
            OpenInterestInDefaultQuantityCurrency,
            OpenInterestInUserCurrency,
            Funding,
            FundingTime,
            FundingAPR,
        };

        /// <summary>
        /// Default-visible subset of 16 columns: All minus UniqueId, Site, SymbolSW, SymbolExchange
        /// and OpenInterestInUserCurrency, which are the columns whose attribute has
        /// VisibleByDefault = false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<WatchlistItem, int>> Visible = new DisplayColumn<WatchlistItem, int>[]
        {
            ExchangeName,
            Type,
            SymbolDisplay,
            Underlying,
            LastPrice,
            MarkPrice,
            IndexPrice,
            Change24H,
            Volume24HrInDefaultCurrency,
            Volume24HInUserCurrency,
            High24H,
            Low24H,
            OpenInterestInDefaultQuantityCurrency,
            Funding,
            FundingTime,
            FundingAPR,
        };

        /// <summary>
        /// Empty because every column sets Exportable = false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<WatchlistItem, int>> Exportable = new DisplayColumn<WatchlistItem, int>[]{ };

        /// <summary>
        /// The seven columns with AllowGroupBy = true: the three enum columns, the three symbol
        /// columns and Underlying.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<WatchlistItem, int>> Groupable = new DisplayColumn<WatchlistItem, int>[]
        {
            ExchangeName,
            Site,
            Type,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Underlying,
        };

        /// <summary>
        /// Every column except UniqueId, matching AllowSortBy = true on each entry; 20 of the 21.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<WatchlistItem, int>> Sortable = new DisplayColumn<WatchlistItem, int>[]
        {
            ExchangeName,
            Site,
            Type,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Underlying,
            LastPrice,
            MarkPrice,
            IndexPrice,
            Change24H,
            Volume24HrInDefaultCurrency,
            Volume24HInUserCurrency,
            High24H,
            Low24H,
            OpenInterestInDefaultQuantityCurrency,
            OpenInterestInUserCurrency,
            Funding,
            FundingTime,
            FundingAPR,
        };

        /// <summary>
        /// The key column. It is the same column whose UniqueId property CreateGrid uses as the
        /// grid's key selector.
        /// </summary>
        public static DisplayColumn<WatchlistItem, int> Key => UniqueId;
    }

    /// <summary>
    /// Group aggregation for the enum columns. The result is the value all rows share, or null when
    /// the input is empty or any two values differ. Examples: [Spot, Spot] gives Spot, [Spot, Perp]
    /// gives null, [] gives null, and [null, Spot] gives null. The three methods are identical
    /// apart from the enum type.
    /// </summary>
    private static class EnumAggregators
    {
        public static InstrumentKind? Aggregate_SW_Models_EngineModels_InstrumentKind_(IEnumerable<InstrumentKind?> values)
        {
            InstrumentKind? result = null;
            // The using block disposes the enumerator on every exit, including the early return
            // inside the loop.
            using (var enumerator = values.GetEnumerator())
            {
                // Empty input has no value to report, so the result is null.
                if (!enumerator.MoveNext())
                    return null;
                // The first element seeds the result, and each later element must equal it.
                result = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    // The default comparer for a nullable enum treats two nulls as equal and a
                    // null against a value as different. The first mismatch ends the scan without
                    // reading the remaining values.
                    if (!EqualityComparer<InstrumentKind?>.Default.Equals(result, enumerator.Current))
                        return null;
                }
            }
            return result;
        }
        /// <summary>
        /// ExchangeName version of the same rule: a group of rows all on one exchange shows that
        /// exchange, and a mixed group shows null.
        /// </summary>
        public static ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<ExchangeName?> values)
        {
            ExchangeName? result = null;
            using (var enumerator = values.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    return null;
                result = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!EqualityComparer<ExchangeName?>.Default.Equals(result, enumerator.Current))
                        return null;
                }
            }
            return result;
        }
        /// <summary>
        /// ExchangeSite version: an all-Live group yields Live, and a mix of Live and Test yields
        /// null.
        /// </summary>
        public static ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(IEnumerable<ExchangeSite?> values)
        {
            ExchangeSite? result = null;
            using (var enumerator = values.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    return null;
                result = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    if (!EqualityComparer<ExchangeSite?>.Default.Equals(result, enumerator.Current))
                        return null;
                }
            }
            return result;
        }
    }
    
    /// <summary>
    /// Sort comparers for the enum columns. They order by the text of the member name using ordinal
    /// comparison, not by numeric value, and put null before any value. Ordinal order compares
    /// character codes, so upper case sorts before lower case: BitMEX sorts before Bitfinex because
    /// 'M' comes before 'f', and dYdX sorts after Zerion because 'd' comes after 'Z'.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Maps each named member to its name with nameof, so renaming a member changes where it
        /// sorts. A value outside the listed members falls through to ToString(), which for an
        /// undefined enum value gives its number as text. Digits precede letters in ordinal order,
        /// so such values sort ahead of named ones.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_InstrumentKind(InstrumentKind value) => value switch
        {
            InstrumentKind.Future => nameof(InstrumentKind.Future),
            InstrumentKind.Margin => nameof(InstrumentKind.Margin),
            InstrumentKind.None => nameof(InstrumentKind.None),
            InstrumentKind.Option => nameof(InstrumentKind.Option),
            InstrumentKind.Perp => nameof(InstrumentKind.Perp),
            InstrumentKind.Spot => nameof(InstrumentKind.Spot),
            _ => value.ToString()
        };
        /// <summary>
        /// Same mapping for ExchangeName. A member added to the enum but not listed here still
        /// sorts by its ToString() text, which for a defined member is its name.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(ExchangeName value) => value switch
        {
            MITEVEX.WebService.Models.ExchangeName.All => nameof(MITEVEX.WebService.Models.ExchangeName.All),
            MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => nameof(MITEVEX.WebService.Models.ExchangeName.AltCoinTrader),
            MITEVEX.WebService.Models.ExchangeName.Backtesting => nameof(MITEVEX.WebService.Models.ExchangeName.Backtesting),
            MITEVEX.WebService.Models.ExchangeName.Binance => nameof(MITEVEX.WebService.Models.ExchangeName.Binance),
            MITEVEX.WebService.Models.ExchangeName.BitMEX => nameof(MITEVEX.WebService.Models.ExchangeName.BitMEX),
            MITEVEX.WebService.Models.ExchangeName.Bitfinex => nameof(MITEVEX.WebService.Models.ExchangeName.Bitfinex),
            MITEVEX.WebService.Models.ExchangeName.Bitget => nameof(MITEVEX.WebService.Models.ExchangeName.Bitget),
            MITEVEX.WebService.Models.ExchangeName.Bybit => nameof(MITEVEX.WebService.Models.ExchangeName.Bybit),
            MITEVEX.WebService.Models.ExchangeName.CoinGecko => nameof(MITEVEX.WebService.Models.ExchangeName.CoinGecko),
            MITEVEX.WebService.Models.ExchangeName.Coinbase => nameof(MITEVEX.WebService.Models.ExchangeName.Coinbase),
            MITEVEX.WebService.Models.ExchangeName.CustomBalance => nameof(MITEVEX.WebService.Models.ExchangeName.CustomBalance),
            MITEVEX.WebService.Models.ExchangeName.Deribit => nameof(MITEVEX.WebService.Models.ExchangeName.Deribit),
            MITEVEX.WebService.Models.ExchangeName.Etherscan => nameof(MITEVEX.WebService.Models.ExchangeName.Etherscan),
            MITEVEX.WebService.Models.ExchangeName.FTX => nameof(MITEVEX.WebService.Models.ExchangeName.FTX),
            MITEVEX.WebService.Models.ExchangeName.FTXUS => nameof(MITEVEX.WebService.Models.ExchangeName.FTXUS),
            MITEVEX.WebService.Models.ExchangeName.FXCM => nameof(MITEVEX.WebService.Models.ExchangeName.FXCM),
            MITEVEX.WebService.Models.ExchangeName.GateIO => nameof(MITEVEX.WebService.Models.ExchangeName.GateIO),
            MITEVEX.WebService.Models.ExchangeName.HTX => nameof(MITEVEX.WebService.Models.ExchangeName.HTX),
            MITEVEX.WebService.Models.ExchangeName.Hyperliquid => nameof(MITEVEX.WebService.Models.ExchangeName.Hyperliquid),
            MITEVEX.WebService.Models.ExchangeName.KrakenFutures => nameof(MITEVEX.WebService.Models.ExchangeName.KrakenFutures),
            MITEVEX.WebService.Models.ExchangeName.KrakenSpot => nameof(MITEVEX.WebService.Models.ExchangeName.KrakenSpot),
            MITEVEX.WebService.Models.ExchangeName.Lighter => nameof(MITEVEX.WebService.Models.ExchangeName.Lighter),
            MITEVEX.WebService.Models.ExchangeName.Luno => nameof(MITEVEX.WebService.Models.ExchangeName.Luno),
            MITEVEX.WebService.Models.ExchangeName.None => nameof(MITEVEX.WebService.Models.ExchangeName.None),
            MITEVEX.WebService.Models.ExchangeName.OKX => nameof(MITEVEX.WebService.Models.ExchangeName.OKX),
            MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse),
            MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => nameof(MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse),
            MITEVEX.WebService.Models.ExchangeName.SimExchange => nameof(MITEVEX.WebService.Models.ExchangeName.SimExchange),
            MITEVEX.WebService.Models.ExchangeName.Trezor => nameof(MITEVEX.WebService.Models.ExchangeName.Trezor),
            MITEVEX.WebService.Models.ExchangeName.UPbit => nameof(MITEVEX.WebService.Models.ExchangeName.UPbit),
            MITEVEX.WebService.Models.ExchangeName.VALR => nameof(MITEVEX.WebService.Models.ExchangeName.VALR),
            MITEVEX.WebService.Models.ExchangeName.Zerion => nameof(MITEVEX.WebService.Models.ExchangeName.Zerion),
            MITEVEX.WebService.Models.ExchangeName.dYdX => nameof(MITEVEX.WebService.Models.ExchangeName.dYdX),
            _ => value.ToString()
        };
        /// <summary>
        /// Site mapping for Live and Test, with the same ToString() fallback.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeSite(ExchangeSite value) => value switch
        {
            ExchangeSite.Live => nameof(ExchangeSite.Live),
            ExchangeSite.Test => nameof(ExchangeSite.Test),
            _ => value.ToString()
        };
        /// <summary>
        /// Null handling: both null gives 0, a null left gives -1 and a null right gives 1, so rows
        /// without a kind sort first in ascending order. Otherwise String.CompareOrdinal compares
        /// the names, so Perp against Spot is negative because 'P' precedes 'S'.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_InstrumentKind_(InstrumentKind? left, InstrumentKind? right)
        {
            if (left == null)
                return right == null ? 0 : -1;
            if (right == null)
                return 1;
            return String.CompareOrdinal(GetEnumText_SW_Models_EngineModels_InstrumentKind(left.Value), GetEnumText_SW_Models_EngineModels_InstrumentKind(right.Value));
        }
        /// <summary>
        /// Same null rule as the InstrumentKind comparer. Two exchanges compare by name text, so
        /// Binance comes before Bybit because 'i' precedes 'y' at the second character.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(ExchangeName? left, ExchangeName? right)
        {
            if (left == null)
                return right == null ? 0 : -1;
            if (right == null)
                return 1;
            return String.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
        }
        /// <summary>
        /// Same null rule for sites. Live sorts before Test because 'L' precedes 'T'.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeSite_(ExchangeSite? left, ExchangeSite? right)
        {
            if (left == null)
                return right == null ? 0 : -1;
            if (right == null)
                return 1;
            return String.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeSite(left.Value), GetEnumText_SW_WebService_Models_ExchangeSite(right.Value));
        }
    }
    
    /// <summary>
    /// Reads column values from a WatchlistItemViewModel rather than from the model. Each Columns
    /// entry takes its ViewModelAccessorDelegate from the nested Delegates class.
    /// </summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// Holds one lambda per column. The property each lambda reads has the same name as the
        /// ViewModelPropertyName of its column.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<WatchlistItemViewModel, int> UniqueId = vm => vm.UniqueId;
            public static readonly Func<WatchlistItemViewModel, ExchangeName?> ExchangeName = vm => vm.ExchangeName;
            public static readonly Func<WatchlistItemViewModel, ExchangeSite?> Site = vm => vm.Site;
            public static readonly Func<WatchlistItemViewModel, InstrumentKind?> Type = vm => vm.Type;
            public static readonly Func<WatchlistItemViewModel, SymbolValue> SymbolSW = vm => vm.SymbolSW;
            public static readonly Func<WatchlistItemViewModel, SymbolValue> SymbolExchange = vm => vm.SymbolExchange;
            public static readonly Func<WatchlistItemViewModel, SymbolDisplayValue> SymbolDisplay = vm => vm.SymbolDisplay;
            public static readonly Func<WatchlistItemViewModel, string> Underlying = vm => vm.Underlying;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> LastPrice = vm => vm.LastPrice;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> MarkPrice = vm => vm.MarkPrice;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> IndexPrice = vm => vm.IndexPrice;
            public static readonly Func<WatchlistItemViewModel, decimal?> Change24H = vm => vm.Change24H;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> Volume24HrInDefaultCurrency = vm => vm.Volume24HrInDefaultCurrency;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> Volume24HInUserCurrency = vm => vm.Volume24HInUserCurrency;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> High24H = vm => vm.High24H;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> Low24H = vm => vm.Low24H;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> OpenInterestInDefaultQuantityCurrency = vm => vm.OpenInterestInDefaultQuantityCurrency;
            public static readonly Func<WatchlistItemViewModel, CurrencyValue> OpenInterestInUserCurrency = vm => vm.OpenInterestInUserCurrency;
            public static readonly Func<WatchlistItemViewModel, decimal?> Funding = vm => vm.Funding;
            public static readonly Func<WatchlistItemViewModel, DateTime?> FundingTime = vm => vm.FundingTime;
            public static readonly Func<WatchlistItemViewModel, decimal?> FundingAPR = vm => vm.FundingAPR;
        }
        /// <summary>
        /// The outer fields are assigned from Delegates, so both names refer to the same delegate
        /// instances. Initializing the outer class reads the nested fields, which initializes
        /// Delegates first.
        /// </summary>
        public static readonly Func<WatchlistItemViewModel, int> UniqueId = Delegates.UniqueId;
        public static readonly Func<WatchlistItemViewModel, ExchangeName?> ExchangeName = Delegates.ExchangeName;
        public static readonly Func<WatchlistItemViewModel, ExchangeSite?> Site = Delegates.Site;
        public static readonly Func<WatchlistItemViewModel, InstrumentKind?> Type = Delegates.Type;
        public static readonly Func<WatchlistItemViewModel, SymbolValue> SymbolSW = Delegates.SymbolSW;
        public static readonly Func<WatchlistItemViewModel, SymbolValue> SymbolExchange = Delegates.SymbolExchange;
        public static readonly Func<WatchlistItemViewModel, SymbolDisplayValue> SymbolDisplay = Delegates.SymbolDisplay;
        public static readonly Func<WatchlistItemViewModel, string> Underlying = Delegates.Underlying;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> LastPrice = Delegates.LastPrice;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> MarkPrice = Delegates.MarkPrice;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> IndexPrice = Delegates.IndexPrice;
        public static readonly Func<WatchlistItemViewModel, decimal?> Change24H = Delegates.Change24H;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> Volume24HrInDefaultCurrency = Delegates.Volume24HrInDefaultCurrency;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> Volume24HInUserCurrency = Delegates.Volume24HInUserCurrency;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> High24H = Delegates.High24H;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> Low24H = Delegates.Low24H;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> OpenInterestInDefaultQuantityCurrency = Delegates.OpenInterestInDefaultQuantityCurrency;
        public static readonly Func<WatchlistItemViewModel, CurrencyValue> OpenInterestInUserCurrency = Delegates.OpenInterestInUserCurrency;
        public static readonly Func<WatchlistItemViewModel, decimal?> Funding = Delegates.Funding;
        public static readonly Func<WatchlistItemViewModel, DateTime?> FundingTime = Delegates.FundingTime;
        public static readonly Func<WatchlistItemViewModel, decimal?> FundingAPR = Delegates.FundingAPR;
    }

    /// <summary>
    /// Creates the default options required for the generated Watchlist grid.
    /// </summary>
    public static VirtualizingRowCollectionOptions<WatchlistItem, int, WatchlistItemViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<WatchlistItemViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // Defaults to pages of 60 rows with at most 3 pages tracked. The notification scheduler
        // falls back from the argument to DataGridDefaults.NotificationScheduler and then to
        // Scheduler.Immediate, so it is never null. The row factory ignores the projection and
        // calls CreateRowViewModel for each row with the captured command and callback.
        var options = new VirtualizingRowCollectionOptions<WatchlistItem, int, WatchlistItemViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = (projection) =>
                CreateRowViewModel(toggleGroupCommand, configureRow),
        };

        return options;
     }

    /// <summary>
    /// Expression-bodied, so every read builds a new options object with all the defaults; changing
    /// the object from one read does not affect the next.
    /// </summary>
    public static VirtualizingRowCollectionOptions<WatchlistItem, int, WatchlistItemViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Creates a <see cref="VirtualGrid{T, TKey, TViewModel}"/> instance for running a UI-less <see cref="MITEVEX.Models.UIModels.Watchlist.WatchlistItem"/> grid engine using the watchlist metadata defined on <see cref="SWWatchlistGridMetadata"/>.
    /// </summary>
    /// <param name="sourceCache">The backing cache that supplies the data source (see DynamicData.Cache.ISourceCache).</param>
    /// <param name="options">Optional row collection options; the defaults are used when omitted.</param>
    /// <param name="projectionScheduler">Optional scheduler used while building projections.</param>
    /// <param name="toggleGroupCommand">Optional command injected into each <see cref="WatchlistItemViewModel"/> for toggling group membership.</param>
    /// <param name="configureRow">Optional callback executed for each <see cref="WatchlistItemViewModel"/> created by this grid.</param>
    /// <param name="keyStringSelector">Optional function that maps <see cref="int"/> keys to string identifiers.</param>
    /// <param name="keyComparer">Optional equality comparer used when resolving key identity.</param>
    public static VirtualGrid<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel> CreateGrid(
        DynamicData.ISourceCache<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int> sourceCache,
        VirtualizingRowCollectionOptions<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<WatchlistItemViewModel>? configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null) 
    {
        // sourceCache is the only required argument; every other parameter may be null.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // Without caller options, the defaults are built with the command and callback, and
        // CreateRowViewModel then applies them to each row.
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(
            toggleGroupCommand: toggleGroupCommand,
            configureRow: configureRow);

        // With caller options plus a command or callback, the options are copied into a new object
        // whose row factory wraps the caller's, and the caller's object is left as it was. With
        // options but neither extra, the caller's object is used unchanged.
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            effectiveOptions = new VirtualizingRowCollectionOptions<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel>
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
                RowViewModelFactory = (projection) =>
                {
                    // The caller's factory runs first. The command is set only when that factory
                    // left ToggleGroupCommand null, so a command it set takes precedence. The
                    // callback runs afterwards on every row and so sees the final command.
                    var vm = options.RowViewModelFactory(projection);
                    if (toggleGroupCommand != null && vm.ToggleGroupCommand == null)
                    {
                        vm.ToggleGroupCommand = toggleGroupCommand;
                    }
                    configureRow?.Invoke(vm);
                    return vm;
                }
            };
        }

        // Keyed by UniqueId, the same key as Columns.Key. The projection scheduler, key-string
        // selector and key comparer are passed through as given, nulls included.
        var grid = new VirtualGrid<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel>(
            sourceCache,
            item => item.UniqueId,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        // All 21 columns are registered with the grid engine. The Visible list is not used here.
        grid.SetDisplayColumns(Columns.All);
        
        return grid;
    }

    public static DataGridViewModel<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel> CreateDataGrid(
        DynamicData.ISourceCache<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int> sourceCache,
        VirtualizingRowCollectionOptions<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<WatchlistItemViewModel> configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null)
    {
        // Checked before any view model is built, so a null cache creates nothing.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));
       
        // Starts from the parameterless overload, which sets the default column lists and a
        // GridFactory; the next statement replaces that factory.
        var viewModel = CreateDataGrid();
        // Arguments given to this overload take precedence over those the factory receives.
        viewModel.GridFactory = (cache, toggleCmd, opts, scheduler, keyFunc, keyComp) =>
            CreateGrid(cache, options ?? opts, projectionScheduler ?? scheduler, toggleCmd, viewModel.RowConfigurator,
                keyStringSelector ?? keyFunc, keyComparer ?? keyComp);
        // GridFactory reads viewModel.RowConfigurator each time it runs rather than when it was
        // assigned, so any change this call makes to it reaches the grids the factory builds
        // afterwards.
        viewModel.SetRowConfigurator(configureRow);
        // Sets the full and visible column lists again: the same two lists the parameterless
        // overload assigned as defaults.
        viewModel.WithColumns(Columns.All, Columns.Visible);
        // Connected last, after the factory, the row configurator and the columns are in place.
        viewModel.Connect(sourceCache);
        
        return viewModel;
    }
    
    public static DataGridViewModel<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, WatchlistItemViewModel>();
        
        // Defaults that a caller can restore to: all 21 columns, with the 16 in Visible shown.
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        // Forwards the factory's arguments unchanged. RowConfigurator is read when the factory
        // runs, so a configurator set after this method returns still applies. No source is
        // connected here.
        viewModel.GridFactory = (cache, toggleCmd, opts, scheduler, keyFunc, keyComp) =>
            CreateGrid(cache, opts, scheduler, toggleCmd, viewModel.RowConfigurator, keyFunc, keyComp);

        return viewModel;
    }
    
    public static DataGridViewModel<WatchlistItem, int, WatchlistItemViewModel> CreateDataGrid(
        ISourceCache<WatchlistItem, int> sourceCache,
        Action<WatchlistItemViewModel> configureRow)
    {
        // Default options of 60-row pages and 3 tracked pages, built without a command or row
        // callback, with the notification scheduler taken from DataGridDefaults.
        var options = CreateDefaultRowCollectionOptions(notificationScheduler: DataGridDefaults.NotificationScheduler);
        // Projections run on ReactiveUI's main-thread scheduler. Because these options are
        // non-null, CreateGrid applies any row configurator by wrapping the options' factory,
        // running it once per row after CreateRowViewModel.
        return CreateDataGrid(sourceCache, options, ReactiveUI.RxApp.MainThreadScheduler, configureRow);
    }
    
    /// <summary>
    /// Creates one row view model; the default options' row factory calls it for every row.
    /// </summary>
    public static WatchlistItemViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<WatchlistItemViewModel>? configureRow = null)
    {
        // The command is assigned even when it is null, in which case ToggleGroupCommand stays
        // null.
        var viewModel = new WatchlistItemViewModel 
        { 
            ToggleGroupCommand = toggleGroupCommand
        };
        // The callback runs after the command is set, so it can read or replace the command.
        configureRow?.Invoke(viewModel);
        return viewModel;
    }
}
