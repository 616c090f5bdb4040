/*
 * Describes the columns and factories for a virtualized grid of NotionalRiskMetric rows keyed by
 * ApiKeyUniqueId. Private static selector methods read each field from the model, pairing money
 * fields with the row's UserCurrency as a CurrencyValue. The nested Columns class wraps each
 * selector in a DisplayColumn with its header, index, sort, aggregation, sentiment and cell
 * factories. The factory methods build a VirtualGrid or a DataGridViewModel over an ISourceCache,
 * joining row collection options, a toggle-group command and a row configurator. ColumnAccessors
 * read the same values back from the row view model, and the enum helpers order and collapse
 * exchange names.
 */
using DynamicData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.ViewModels.RiskMetrics;

/// <summary>
/// Binds this metadata to NotionalRiskMetric rows and asks for the NotionalRiskMetricViewModel row
/// type; every member of the class is static, so it is never instantiated for its data.
/// </summary>
[VirtualGridMetadata(typeof(NotionalRiskMetric), GenerateViewModel = true)]
public class SWRiskMetricGridMetaData
{
    #region Grid Columns

    /// <summary>
    /// Marks the row key; the grid built in CreateGrid reads the same ApiKeyUniqueId field as its
    /// key selector, so both must stay on one field. The column is hidden by default and left out
    /// of Columns.Visible and Columns.Sortable.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, VisibleByDefault = false)]
    private static string ApiKeyUniqueId(NotionalRiskMetric model) => model.ApiKeyUniqueId;

    [GridColumn("Acc. Name")]
    private static string AccountName(NotionalRiskMetric model) => model.AccountName;

    /// <summary>
    /// Nullable because a row may have no exchange; the comparer and aggregator below both handle
    /// the null case.
    /// </summary>
    [GridColumn("Exchange", ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    private static ExchangeName? Exchange(NotionalRiskMetric model) => model.ExchangeName;

    /// <summary>
    /// The sentiment calculator takes the leverage value's sign, so a negative leverage is shown
    /// differently from a positive one.
    /// </summary>
    [GridColumn("Leverage", SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative")]
    private static decimal CustomLeverageNumber(NotionalRiskMetric model) => model.CustomLeverageNumber;

    /// <summary>
    /// Each calculated money column pairs the row's UserCurrency with a raw decimal through
    /// CurrencyValue.From, so rows in different currencies stay tagged and can be combined by
    /// CurrencyValue.Aggregate when rows are grouped.
    /// </summary>
    [GridCalculatedColumn("Derivative Value", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate", SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative", ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue DerivativeNotional(NotionalRiskMetric model) => CurrencyValue.From(model.UserCurrency, model.DerivativeNotional);

    [GridCalculatedColumn("UPnL", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate", SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative", ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue UPnL(NotionalRiskMetric model) => CurrencyValue.From(model.UserCurrency, model.UPnL);

    [GridCalculatedColumn("Spot Balance", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate", SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative", ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue SpotBalance(NotionalRiskMetric model) => CurrencyValue.From(model.UserCurrency, model.SpotWalletBalance);

    [GridCalculatedColumn("Stable Balance", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate", SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = "PositiveNegative", ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue StableBalance(NotionalRiskMetric model) => CurrencyValue.From(model.UserCurrency, model.StableCoinWalletBalance);

    /// <summary>
    /// Unlike the other balance columns, Fiat Balance sets no sentiment calculator here or in
    /// Columns.FiatBalance, so its cells carry no positive or negative styling.
    /// </summary>
    [GridCalculatedColumn("Fiat Balance", AggregatorType = typeof(CurrencyValue), AggregatorMethodName = "Aggregate", ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue FiatBalance(NotionalRiskMetric model) => CurrencyValue.From(model.UserCurrency, model.FiatWalletBalance);

    /// <summary>
    /// The ratio is kept as a raw decimal; the PercentageColumn type and its settings view model
    /// decide how it is shown.
    /// </summary>
    [GridColumn("Cross Margin Ratio", ColumnType = typeof(PercentageColumn), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal CrossMarginRatio(NotionalRiskMetric model) => model.CrossMarginRatio;

    /// <summary>
    /// Declared as a plain GridColumn, yet Columns.CrossMaintenanceMargin still gives it Aggregate
    /// = true with CurrencyValue.Aggregate, so group rows show a combined value.
    /// </summary>
    [GridColumn("Cross Maintenance Margin", ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue CrossMaintenanceMargin(NotionalRiskMetric model) => CurrencyValue.From(model.UserCurrency, model.CrossMaintenanceMargin);

    /// <summary>
    /// A bare decimal with no aggregator, so group rows leave this cell without a combined value.
    /// </summary>
    [GridColumn("Cross Account Leverage")]
    private static decimal CrossAccountLeverage(NotionalRiskMetric model) => model.CrossAccountLeverage;

    #endregion

    #region Row Collection Options

    /// <summary>
    /// Builds fresh options on every call. The notification scheduler falls back in order: the
    /// argument, then DataGridDefaults.NotificationScheduler, then Scheduler.Immediate when both
    /// are null. The row factory ignores the projection it is given and creates an empty row
    /// through CreateRowViewModel, applying the command and configurator. Properties not set here,
    /// such as FocusPageRadius, keep the option type's own defaults.
    /// </summary>
    public static VirtualizingRowCollectionOptions<NotionalRiskMetric, string, NotionalRiskMetricViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<NotionalRiskMetricViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3) => new()
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };

    /// <summary>
    /// Expression-bodied, so each read returns a new options object; changing one read's result
    /// does not affect the next.
    /// </summary>
    public static VirtualizingRowCollectionOptions<NotionalRiskMetric, string, NotionalRiskMetricViewModel> DefaultRowCollectionOptions
        => CreateDefaultRowCollectionOptions();

    #endregion

    #region Grid Factory Methods

    /// <summary>
    /// Builds the grid over the cache, using the caller's options when given and the defaults
    /// otherwise. A null projection scheduler, key string selector or key comparer is passed on
    /// unchanged for VirtualGrid to handle.
    /// </summary>
    public static VirtualGrid<NotionalRiskMetric, string, NotionalRiskMetricViewModel> CreateGrid(
        ISourceCache<NotionalRiskMetric, string> sourceCache, VirtualizingRowCollectionOptions<NotionalRiskMetric, string, NotionalRiskMetricViewModel>? options = null, IScheduler? projectionScheduler = null, ICommand? toggleGroupCommand = null, Action<NotionalRiskMetricViewModel>? configureRow = null, Func<string, string>? keyStringSelector = null, IEqualityComparer<string>? keyComparer = null)
    {
        // Fails fast before any options are built, so a null cache never reaches the grid
        // constructor.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // With no caller options, the toggle command and configurator are baked straight into the
        // default row factory, and the block below is skipped.
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // Caller options plus a command or configurator cannot be merged in place, so a new
        // options object copies each listed property and wraps the caller's row factory. The
        // caller's options instance is left as it was. With options and neither extra, the
        // caller's object is used directly.
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            effectiveOptions = new VirtualizingRowCollectionOptions<NotionalRiskMetric, string, NotionalRiskMetricViewModel>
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
                    // The caller's factory runs first, so anything it sets on the row is in place
                    // before the extras are applied.
                    var row = options.RowViewModelFactory(projection);
                    // The command fills the row only when the caller's factory left it null; a
                    // command set by that factory wins over the one passed here.
                    if (toggleGroupCommand != null && row.ToggleGroupCommand == null)
                        row.ToggleGroupCommand = toggleGroupCommand;
                    // The configurator runs last, so it sees the final command. If the caller's
                    // factory also applies a configurator, both run, that one first.
                    configureRow?.Invoke(row);
                    return row;
                }
            };
        }

        // The key selector must give the same string as the ApiKeyUniqueId key column, or rows and
        // their key cells would disagree.
        var grid = new VirtualGrid<NotionalRiskMetric, string, NotionalRiskMetricViewModel>(sourceCache, (NotionalRiskMetric item) => item.ApiKeyUniqueId, projectionScheduler, effectiveOptions, keyStringSelector, keyComparer);
        // Hands every column to the grid, the hidden Id column included; which ones show is set by
        // the view model through Columns.Visible.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Wires a view model to a cache, letting each non-null argument here override the value the
    /// view model later passes into its grid factory. The toggle command always comes from the view
    /// model.
    /// </summary>
    public static DataGridViewModel<NotionalRiskMetric, string, NotionalRiskMetricViewModel> CreateDataGrid(
        ISourceCache<NotionalRiskMetric, string> sourceCache, VirtualizingRowCollectionOptions<NotionalRiskMetric, string, NotionalRiskMetricViewModel>? options = null, IScheduler? projectionScheduler = null, Action<NotionalRiskMetricViewModel>? configureRow = null, Func<string, string>? keyStringSelector = null, IEqualityComparer<string>? keyComparer = null)
    {
        // Checked before the view model is built, so a null cache leaves no half-wired view model
        // behind.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // The grid factory set inside this call is replaced on the next line by one that honours
        // this method's arguments.
        var viewModel = CreateDataGrid();
        // The lambda reads viewModel.RowConfigurator each time it runs, not when assigned, so the
        // configurator set on the next statement is still seen by any grid built afterwards.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridScheduler, gridKeySelector, gridKeyComparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? gridScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? gridKeySelector, keyComparer ?? gridKeyComparer);
        // Set after the factory and before Connect, so any grid Connect builds through the factory
        // already gets this configurator.
        viewModel.SetRowConfigurator(configureRow);
        // Supplies all columns and the visible subset, which excludes the Id key column.
        viewModel.WithColumns(Columns.All, Columns.Visible);
        // Connect comes last, once the factory, configurator and columns are in place.
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Builds an unconnected view model whose grid factory passes every value it is given straight
    /// to CreateGrid. The caller is left to call Connect.
    /// </summary>
    public static DataGridViewModel<NotionalRiskMetric, string, NotionalRiskMetricViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<NotionalRiskMetric, string, NotionalRiskMetricViewModel>
        {
            DefaultAllColumns = Columns.All,
            DefaultVisibleColumns = Columns.Visible
        };
        // As in the overload above, RowConfigurator is read when the factory runs, so a
        // configurator set later still applies.
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);

        return viewModel;
    }

    /// <summary>
    /// Convenience overload that projects on RxApp.MainThreadScheduler and notifies on
    /// DataGridDefaults.NotificationScheduler. When that default is null, the fallback in
    /// CreateDefaultRowCollectionOptions picks Scheduler.Immediate.
    /// </summary>
    public static DataGridViewModel<NotionalRiskMetric, string, NotionalRiskMetricViewModel> CreateDataGrid(
        ISourceCache<NotionalRiskMetric, string> sourceCache, Action<NotionalRiskMetricViewModel>? configureRow)
    {
        // Because the options are non-null, the full overload's factory uses them over the view
        // model's, with the view model's configurator wrapped around their row factory.
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler,
            configureRow: configureRow);

        // configureRow goes in twice, inside the options' row factory and as the view model's
        // RowConfigurator, so both places hold it when grids are built.
        return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow);
    }

    #endregion

    #region Row View Model Factory

    /// <summary>
    /// Creates an empty row view model; values are filled in later by the grid.
    /// </summary>
    public static NotionalRiskMetricViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<NotionalRiskMetricViewModel>? configureRow = null)
    {
        // The command is set before the configurator runs, so the configurator can read it or
        // replace it.
        var row = new NotionalRiskMetricViewModel { ToggleGroupCommand = toggleGroupCommand };
        configureRow?.Invoke(row);
        return row;
    }

    #endregion

    #region Column Definitions

    /// <summary>
    /// The member names the columns bind to: each column's binding member, member path and view
    /// model property carry its own name.
    /// </summary>
    private static class ColumnNames
    {
        /// <summary>
        /// nameof on a constant gives that constant's own identifier, so each value equals its
        /// field name: ApiKeyUniqueId holds "ApiKeyUniqueId". Renaming a field changes the binding
        /// string with it.
        /// </summary>
        public const string ApiKeyUniqueId = nameof(ApiKeyUniqueId);
        public const string AccountName = nameof(AccountName);
        public const string Exchange = nameof(Exchange);
        public const string CustomLeverageNumber = nameof(CustomLeverageNumber);
        public const string DerivativeNotional = nameof(DerivativeNotional);
        public const string SpotBalance = nameof(SpotBalance);
        public const string StableBalance = nameof(StableBalance);
        public const string FiatBalance = nameof(FiatBalance);
        public const string UPnL = nameof(UPnL);
        public const string CrossAccountLeverage = nameof(CrossAccountLeverage);
        public const string CrossMaintenanceMargin = nameof(CrossMaintenanceMargin);
        public const string CrossMarginRatio = nameof(CrossMarginRatio);
    }

    /// <summary>
    /// Static readonly fields are initialized in textual order, so the lists All, Visible,
    /// Exportable and Sortable must stay below the column fields. Moved above them, the lists would
    /// capture null entries.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// The first constructor argument is the column name and the second reads the value from
        /// the model through the private selector. ColumnIndex counts from 0 in the same order as
        /// All. Every column sets Exportable = false, which matches the empty Exportable list.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, string> ApiKeyUniqueId = new("ApiKeyUniqueId", model => SWRiskMetricGridMetaData.ApiKeyUniqueId(model))
                {
                    ColumnHeader = "Id",
                    BindingMember = ColumnNames.ApiKeyUniqueId,
                    MemberPath = ColumnNames.ApiKeyUniqueId,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.ApiKeyUniqueId,
                    ViewModelPropertyName = ColumnNames.ApiKeyUniqueId,
                    ColumnIndex = 0,
                    AllowGroupBy = false,
                    AllowSortBy = false,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        /// <summary>
        /// The same text column shape as the Id column, except that sorting is allowed.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, string> AccountName = new("AccountName", model => SWRiskMetricGridMetaData.AccountName(model))
                {
                    ColumnHeader = "Acc. Name",
                    BindingMember = ColumnNames.AccountName,
                    MemberPath = ColumnNames.AccountName,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.AccountName,
                    ViewModelPropertyName = ColumnNames.AccountName,
                    ColumnIndex = 1,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        /// <summary>
        /// IsEnum routes sorting through EnumComparers, which orders exchanges by name text with
        /// nulls first. The aggregator shows one exchange for a group only when every row in it
        /// agrees. Cell settings come from a fresh ExchangeColumnSettingsViewModel per factory
        /// call.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, ExchangeName?> Exchange = new("Exchange", model => SWRiskMetricGridMetaData.Exchange(model))
                {
                    ColumnHeader = "Exchange",
                    BindingMember = ColumnNames.Exchange,
                    MemberPath = ColumnNames.Exchange,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Exchange,
                    ViewModelPropertyName = ColumnNames.Exchange,
                    ColumnIndex = 2,
                    AllowGroupBy = false,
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
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        /// <summary>
        /// Aggregate is false and no Aggregation is set, so group rows carry no leverage total. The
        /// sentiment lambda ignores its first two arguments and looks only at the value.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, decimal> CustomLeverageNumber = new("CustomLeverageNumber", model => SWRiskMetricGridMetaData.CustomLeverageNumber(model))
                {
                    ColumnHeader = "Leverage",
                    BindingMember = ColumnNames.CustomLeverageNumber,
                    MemberPath = ColumnNames.CustomLeverageNumber,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.CustomLeverageNumber,
                    ViewModelPropertyName = ColumnNames.CustomLeverageNumber,
                    ColumnIndex = 3,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                    CellSettingsType = typeof(DecimalColumnSettingsViewModel),
                    CellSettingsFactory = () => new DecimalColumnSettingsViewModel(),
                    CellWrapperFactory = DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        /// <summary>
        /// Money columns share this shape: CurrencyValue.Aggregate for groups, a sign-based
        /// sentiment, and currency cell settings and wrappers.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> DerivativeNotional = new("DerivativeNotional", model => SWRiskMetricGridMetaData.DerivativeNotional(model))
                {
                    ColumnHeader = "Derivative Value",
                    BindingMember = ColumnNames.DerivativeNotional,
                    MemberPath = ColumnNames.DerivativeNotional,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.DerivativeNotional,
                    ViewModelPropertyName = ColumnNames.DerivativeNotional,
                    ColumnIndex = 4,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(UserCurrencyColumn),
                    CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        public static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> UPnL = new("UPnL", model => SWRiskMetricGridMetaData.UPnL(model))
                {
                    ColumnHeader = "UPnL",
                    BindingMember = ColumnNames.UPnL,
                    MemberPath = ColumnNames.UPnL,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.UPnL,
                    ViewModelPropertyName = ColumnNames.UPnL,
                    ColumnIndex = 5,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(UserCurrencyColumn),
                    CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        public static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> SpotBalance = new("SpotBalance", model => SWRiskMetricGridMetaData.SpotBalance(model))
                {
                    ColumnHeader = "Spot Balance",
                    BindingMember = ColumnNames.SpotBalance,
                    MemberPath = ColumnNames.SpotBalance,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.SpotBalance,
                    ViewModelPropertyName = ColumnNames.SpotBalance,
                    ColumnIndex = 6,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(UserCurrencyColumn),
                    CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        public static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> StableBalance = new("StableBalance", model => SWRiskMetricGridMetaData.StableBalance(model))
                {
                    ColumnHeader = "Stable Balance",
                    BindingMember = ColumnNames.StableBalance,
                    MemberPath = ColumnNames.StableBalance,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.StableBalance,
                    ViewModelPropertyName = ColumnNames.StableBalance,
                    ColumnIndex = 7,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = CurrencyValue.Aggregate,
                    SentimentCalculator = (_, _, value) => SentimentCalculators.PositiveNegative(value),
                    ColumnType = typeof(UserCurrencyColumn),
                    CellSettingsType = typeof(CurrencyColumnSettingsViewModel),
                    CellSettingsFactory = () => new CurrencyColumnSettingsViewModel(),
                    CellWrapperFactory = CurrencyValueCellWithSettings.Create,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        public static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> FiatBalance = new("FiatBalance", model => SWRiskMetricGridMetaData.FiatBalance(model))
                {
                    ColumnHeader = "Fiat Balance",
                    BindingMember = ColumnNames.FiatBalance,
                    MemberPath = ColumnNames.FiatBalance,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.FiatBalance,
                    ViewModelPropertyName = ColumnNames.FiatBalance,
                    ColumnIndex = 8,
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
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        /// <summary>
        /// Shown as a PercentageColumn with percentage settings, but cells are wrapped by
        /// DecimalCellWithSettings, the same wrapper the plain decimal columns use. Not aggregated.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, decimal> CrossMarginRatio = new("CrossMarginRatio", model => SWRiskMetricGridMetaData.CrossMarginRatio(model))
                {
                    ColumnHeader = "Cross Margin Ratio",
                    BindingMember = ColumnNames.CrossMarginRatio,
                    MemberPath = ColumnNames.CrossMarginRatio,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.CrossMarginRatio,
                    ViewModelPropertyName = ColumnNames.CrossMarginRatio,
                    ColumnIndex = 9,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    ColumnType = typeof(PercentageColumn),
                    CellSettingsType = typeof(PercentageColumnSettingsViewModel),
                    CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
                    CellWrapperFactory = DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        /// <summary>
        /// Aggregated like the other money columns but with no sentiment calculator, so its cells
        /// are not styled by sign.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> CrossMaintenanceMargin = new("CrossMaintenanceMargin", model => SWRiskMetricGridMetaData.CrossMaintenanceMargin(model))
                {
                    ColumnHeader = "Cross Maintenance Margin",
                    BindingMember = ColumnNames.CrossMaintenanceMargin,
                    MemberPath = ColumnNames.CrossMaintenanceMargin,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.CrossMaintenanceMargin,
                    ViewModelPropertyName = ColumnNames.CrossMaintenanceMargin,
                    ColumnIndex = 10,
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
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };
        /// <summary>
        /// A plain decimal column with decimal cell settings and no aggregation or sentiment.
        /// </summary>
        public static readonly DisplayColumn<NotionalRiskMetric, string, decimal> CrossAccountLeverage = new("CrossAccountLeverage", model => SWRiskMetricGridMetaData.CrossAccountLeverage(model))
                {
                    ColumnHeader = "Cross Account Leverage",
                    BindingMember = ColumnNames.CrossAccountLeverage,
                    MemberPath = ColumnNames.CrossAccountLeverage,
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.CrossAccountLeverage,
                    ViewModelPropertyName = ColumnNames.CrossAccountLeverage,
                    ColumnIndex = 11,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    CellSettingsType = typeof(DecimalColumnSettingsViewModel),
                    CellSettingsFactory = () => new DecimalColumnSettingsViewModel(),
                    CellWrapperFactory = DecimalCellWithSettings.Create,
                    AutoCellWrapperFactory = NotionalRiskMetricAutoCellViewModel.Create
                };

        /// <summary>
        /// Order here matches ColumnIndex 0 to 11; adding a column means updating both.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<NotionalRiskMetric, string>> All =
        [
            ApiKeyUniqueId,
            AccountName,
            Exchange,
            CustomLeverageNumber,
            DerivativeNotional,
            UPnL,
            SpotBalance,
            StableBalance,
            FiatBalance,
            CrossMarginRatio,
            CrossMaintenanceMargin,
            CrossAccountLeverage
        ];

        /// <summary>
        /// Returns the same instance as ApiKeyUniqueId on each read, so reference comparisons
        /// against the key column hold.
        /// </summary>
        public static DisplayColumn<NotionalRiskMetric, string> Key => ApiKeyUniqueId;

        /// <summary>
        /// All columns except the Id key, which stays available but hidden by default.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<NotionalRiskMetric, string>> Visible =
        [
            AccountName,
            Exchange,
            CustomLeverageNumber,
            DerivativeNotional,
            UPnL,
            SpotBalance,
            StableBalance,
            FiatBalance,
            CrossMarginRatio,
            CrossMaintenanceMargin,
            CrossAccountLeverage
        ];

        /// <summary>
        /// Empty because every column above sets Exportable = false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<NotionalRiskMetric, string>> Exportable =
        [
        ];

        /// <summary>
        /// Exactly the columns with AllowSortBy = true, which is every column but Id.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<NotionalRiskMetric, string>> Sortable =
        [
            AccountName,
            Exchange,
            CustomLeverageNumber,
            DerivativeNotional,
            UPnL,
            SpotBalance,
            StableBalance,
            FiatBalance,
            CrossMarginRatio,
            CrossMaintenanceMargin,
            CrossAccountLeverage
        ];
    }

    #endregion

    #region Column Accessors

    /// <summary>
    /// Exposes per-column readers that take a row view model instead of the model. The Columns
    /// definitions use Delegates directly, not these fields.
    /// </summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// Reading Delegates here runs that nested class's initializer first, so each field holds
        /// the same delegate instance as its Delegates counterpart.
        /// </summary>
        public static readonly Func<NotionalRiskMetricViewModel, string> ApiKeyUniqueId = Delegates.ApiKeyUniqueId;
        public static readonly Func<NotionalRiskMetricViewModel, string> AccountName = Delegates.AccountName;
        public static readonly Func<NotionalRiskMetricViewModel, ExchangeName?> Exchange = Delegates.Exchange;
        public static readonly Func<NotionalRiskMetricViewModel, decimal> CustomLeverageNumber = Delegates.CustomLeverageNumber;
        public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> DerivativeNotional = Delegates.DerivativeNotional;
        public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> UPnL = Delegates.UPnL;
        public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> SpotBalance = Delegates.SpotBalance;
        public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> StableBalance = Delegates.StableBalance;
        public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> FiatBalance = Delegates.FiatBalance;
        public static readonly Func<NotionalRiskMetricViewModel, decimal> CrossMarginRatio = Delegates.CrossMarginRatio;
        public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> CrossMaintenanceMargin = Delegates.CrossMaintenanceMargin;
        public static readonly Func<NotionalRiskMetricViewModel, decimal> CrossAccountLeverage = Delegates.CrossAccountLeverage;

        // Internal storage class prevents circular static initialization dependencies
        // between ColumnAccessors and Columns classes - both can now initialize independently
        public static class Delegates
        {
            /// <summary>
            /// Reads the view model's property, so the value reflects whatever the row view model
            /// currently holds, not the model it came from.
            /// </summary>
            public static readonly Func<NotionalRiskMetricViewModel, string> ApiKeyUniqueId = (vm) => vm.ApiKeyUniqueId;
            public static readonly Func<NotionalRiskMetricViewModel, string> AccountName = (vm) => vm.AccountName;
            public static readonly Func<NotionalRiskMetricViewModel, ExchangeName?> Exchange = (vm) => vm.Exchange;
            public static readonly Func<NotionalRiskMetricViewModel, decimal> CustomLeverageNumber = (vm) => vm.CustomLeverageNumber;
            public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> DerivativeNotional = (vm) => vm.DerivativeNotional;
            public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> UPnL = (vm) => vm.UPnL;
            public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> SpotBalance = (vm) => vm.SpotBalance;
            public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> StableBalance = (vm) => vm.StableBalance;
            public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> FiatBalance = (vm) => vm.FiatBalance;
            public static readonly Func<NotionalRiskMetricViewModel, decimal> CrossMarginRatio = (vm) => vm.CrossMarginRatio;
            public static readonly Func<NotionalRiskMetricViewModel, CurrencyValue> CrossMaintenanceMargin = (vm) => vm.CrossMaintenanceMargin;
            public static readonly Func<NotionalRiskMetricViewModel, decimal> CrossAccountLeverage = (vm) => vm.CrossAccountLeverage;
        }
    }

    #endregion

    #region Helper Structures

    #region Enum Comparers

    /// <summary>
    /// Orders exchange names by their text rather than their numeric value, so sort order does not
    /// depend on how the enum is numbered.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Maps each listed member to its name. Any other value falls back to ToString, which for
        /// an undefined enum value yields its digits.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value)
            => value switch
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
                _ => value.ToString() ?? string.Empty,
            };

    /// <summary>
    /// Null sorts first: null against null gives 0, null against a value gives -1, and a value
    /// against null gives 1. Otherwise the names are compared ordinally, character by character, so
    /// capitals sort before lower case. "BitMEX" comes before "Bitfinex" because 'M' is below 'f',
    /// "dYdX" comes after "Zerion", and "FTX" comes before "FTXUS" because it is a prefix.
    /// </summary>
    public static int Compare_SW_WebService_Models_ExchangeName_(MITEVEX.WebService.Models.ExchangeName? left, MITEVEX.WebService.Models.ExchangeName? right)
    {
        if (!left.HasValue) return !right.HasValue ? 0 : -1;
        if (!right.HasValue) return 1;
        return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
    }
}

    #endregion

    #region Enum Aggregators

    /// <summary>
    /// Collapses a group's exchanges into one value for the group row.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Gives null for an empty group, the shared value when every entry is equal, and null on
        /// the first mismatch. For example, Binance, Binance gives Binance; Binance, Bybit gives
        /// null; and Binance, null gives null.
        /// </summary>
        public static MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<MITEVEX.WebService.Models.ExchangeName?> values)
        {
            // The using declaration disposes the enumerator on each return, including the early
            // one on a mismatch.
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext()) return null;
            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                // The default comparer for a nullable treats two nulls as equal, so a group of
                // all-null exchanges returns its first value, which is null.
                if (!EqualityComparer<MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(first, enumerator.Current)) return null;
            }
            return first;
        }
    }

    #endregion

    #endregion
}
