/*
 * Describes the columns of a grid of instrument-service subscriptions and builds the grid objects
 * that show them. Private static accessors read one field each from an
 * InstrumentServiceSubscriptionModel. The nested Columns class wraps each accessor in a
 * DisplayColumn that carries its header, index, sort, group, aggregation and cell settings, and
 * gathers the columns into lists such as All and Visible. CreateDataGrid builds a
 * DataGridViewModel whose GridFactory calls CreateGrid, which merges the row options and builds a
 * VirtualGrid keyed by the model's Id. Each row view model comes from a row factory that sets the
 * group toggle command and then runs an optional row configurator. Enum columns sort by the
 * ordinal text of each value and aggregate to a shared value or null.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Windows.Input;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using DynamicData;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.WebService.Models;
using static MITEVEX.ViewModels.Services.InstrumentsService;

namespace MITEVEX.ViewModels.ViewModels.DevTools;

/// <summary>
/// The DisplayColumn definitions in Columns, not these attributes, are what CreateGrid and
/// CreateDataGrid hand to the grid, so a change to a column's behaviour must be made there as well.
/// </summary>
[VirtualGridMetadata(typeof(InstrumentServiceSubscriptionModel), GenerateViewModel = true)]
public class InstrumentServiceSubscriptionsGridMetaData
{
    /// <summary>
    /// Id is the row key: CreateGrid keys rows with item =&gt; item.Id and Columns.Key returns this
    /// column, so each model needs an Id that no other model in the source cache shares.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = true, AllowGroup = false, VisibleByDefault = true)]
    private static string Id(InstrumentServiceSubscriptionModel model) => model.Id;

    [GridColumn("Method Name", AllowSort = true, AllowGroup = false, VisibleByDefault = true)]
    private static string MethodName(InstrumentServiceSubscriptionModel model) => model.MethodName;

    [GridColumn("Declaring Type", AllowSort = true, AllowGroup = false, VisibleByDefault = true)]
    private static string DeclaringType(InstrumentServiceSubscriptionModel model) => model.DeclaringType;

    /// <summary>
    /// The value is nullable; the column's EnumComparer puts null before any value, and its
    /// aggregator yields null when grouped rows disagree.
    /// </summary>
    [GridColumn("Subcription Type", AllowSort = true, AllowGroup = false, VisibleByDefault = true)]
    private static InstrumentServiceSubcriptionType? SubcriptionType(InstrumentServiceSubscriptionModel model) => model.SubcriptionType;

    /// <summary>
    /// Nullable exchange shown through ExchangeColumn with its own settings type; unlike the
    /// columns above, it is groupable.
    /// </summary>
    [GridColumn("Exchange", AllowGroup = true,ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    private static ExchangeName? Exchange(InstrumentServiceSubscriptionModel model) => model.Exchange;

    /// <summary>
    /// Calculated value built from the model on each call: it passes model.SymbolSW as both the
    /// second and third arguments of SymbolValue.From, with the exchange and a trailing null. It is
    /// hidden by default and left out of Columns.Visible.
    /// </summary>
    [GridCalculatedColumn("Symbol", AllowSort = true, AllowGroup = true, VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolSW(InstrumentServiceSubscriptionModel model) => SymbolValue.From(model.BaseCurrencyDisplay, model.SymbolSW, model.SymbolSW, model.Exchange, null);

    /// <summary>
    /// Differs from SymbolSW only in the second argument, which is model.SymbolExchange; the third
    /// argument stays model.SymbolSW, so both symbol columns share the same third value and
    /// exchange.
    /// </summary>
    [GridCalculatedColumn("Symbol (Exch)", AllowSort = true, AllowGroup = true, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolExchange(InstrumentServiceSubscriptionModel model) => SymbolValue.From(model.BaseCurrencyDisplay, model.SymbolExchange, model.SymbolSW, model.Exchange, null);

    /// <summary>
    /// Nullable expiry; its DisplayColumn turns aggregation off, so grouped rows get no combined
    /// value for it.
    /// </summary>
    [GridColumn("Expiry", AllowGroup = true, ColumnType = typeof(ExchangeColumn))]
    private static DateTime? Expiry(InstrumentServiceSubscriptionModel model) => model.Expiry;



    /// <summary>
    /// Builds paging options whose row factory ignores the projection and creates each row view
    /// model through CreateRowViewModel. With the defaults, PageSize is 60 and MaxTrackedPages is
    /// 3; callers can override both.
    /// </summary>
    public static VirtualizingRowCollectionOptions<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>
        CreateDefaultRowCollectionOptions(IScheduler? notificationScheduler = null, ICommand? toggleGroupCommand = null, Action<InstrumentServiceSubscriptionModelViewModel>? configureRow = null, int pageSize = 60, int maxTrackedPages = 3)
    {
        // The notification scheduler falls back from the argument to
        // DataGridDefaults.NotificationScheduler and then to Scheduler.Immediate. The options
        // therefore always carry a scheduler, even when neither of the first two is set.
        return new VirtualizingRowCollectionOptions<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection =>
            {
                // Every row gets the same toggle command and configurator, captured from this
                // call; nothing from the projection reaches the new view model here.
                return CreateRowViewModel(toggleGroupCommand, configureRow);
            }
        };
    }

    /// <summary>
    /// Quick access properties for common configurations
    /// </summary>
    public static VirtualizingRowCollectionOptions<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>
        DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Creates a strongly-typed VirtualGrid helper for compiled MetaData usage.
    /// </summary>
    public static VirtualGrid<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel> CreateGrid(
        ISourceCache<InstrumentServiceSubscriptionModel, string> sourceCache,
        VirtualizingRowCollectionOptions<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<InstrumentServiceSubscriptionModelViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        // Checked up front so a null cache fails here with a clear parameter name rather than
        // inside the VirtualGrid constructor.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // When no options are passed, the defaults already build the toggle command and
        // configurator into their row factory, so the wrapping below is not needed.
        var finalOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);
        // Caller-supplied options are never changed. When a toggle command or configurator is also
        // given, a new options object is built whose row factory wraps the caller's factory. With
        // options but neither extra, the caller's object is used as is.
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            // Only the properties listed here carry over from the caller's options; any other
            // property of the options type keeps the new object's default value.
            finalOptions = new VirtualizingRowCollectionOptions<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>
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
                    // The caller's factory runs first, so whatever it sets on the row is in place
                    // before the steps below.
                    var vm = options.RowViewModelFactory(projection);
                    // The toggle command is only filled in when the row has none, so a command set
                    // by the caller's factory is kept. With toggleGroupCommand null, the row is
                    // left as the caller's factory made it.
                    if (toggleGroupCommand != null && vm.ToggleGroupCommand == null)
                    {
                        vm.ToggleGroupCommand = toggleGroupCommand;
                    }
                    // The configurator runs last, after the toggle command is settled, and once
                    // for each row this factory creates.
                    configureRow?.Invoke(vm);
                    return vm;
                }
            };
        }

        // The projection scheduler, key string selector and key comparer may be null and are
        // passed on unchanged; only the Id key selector is fixed here.
        var grid = new VirtualGrid<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>(
            sourceCache,
            item => item.Id,
            projectionScheduler,
            finalOptions,
            keyStringSelector,
            keyComparer);
        // All eight columns are set for display here, including SymbolSW. Which ones start visible
        // comes from the Visible list that the view model receives through WithColumns or
        // DefaultVisibleColumns.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Creates a Avalonia-specific DataGridViewModel with columns and binding automatically configured.
    /// </summary>
    public static DataGridViewModel<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel> CreateDataGrid(
        ISourceCache<InstrumentServiceSubscriptionModel, string> sourceCache,
        VirtualizingRowCollectionOptions<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<InstrumentServiceSubscriptionModelViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        // Same null check as CreateGrid, made before any view model is created so no half-built
        // view model is left behind.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // Create the ViewModel wrapper
        var viewModel = CreateDataGrid();
        // This replaces the factory set by the parameterless CreateDataGrid. Arguments given to
        // this overload win over those the view model passes in, falling back to them only when
        // null. viewModel.RowConfigurator is read each time the factory runs, not when the lambda
        // is created, so a configurator set later is still used.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridScheduler, gridKeySelector, gridKeyComparer) => CreateGrid(
            cache,
            options ?? gridOptions,
            projectionScheduler ?? gridScheduler,
            toggleCommand,
            viewModel.RowConfigurator,
            keyStringSelector ?? gridKeySelector,
            keyComparer ?? gridKeyComparer);
        viewModel.SetRowConfigurator(configureRow);

        // Set columns from metadata
        viewModel.WithColumns(Columns.All, Columns.Visible);

        // Connect to source cache
        viewModel.Connect(sourceCache);

        return viewModel;
    }

    /// <summary>
    /// Creates a pre-configured DataGridViewModel with generated defaults wired up.
    /// </summary>
    public static DataGridViewModel<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel> CreateDataGrid()
    {
        // Builds a view model with default column lists and a grid factory but no source cache;
        // the overload that takes a cache calls Connect.
        var viewModel = new DataGridViewModel<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel>();

        // Set the Columns
        viewModel.DefaultAllColumns = Columns.All;
        // Visible holds seven of the eight columns, with SymbolSW the one left out, while
        // DefaultAllColumns keeps all eight.
        viewModel.DefaultVisibleColumns = Columns.Visible;

        // Set the GridFactory
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) => CreateGrid(
            cache,
            options,
            projectionScheduler,
            toggleCommand,
            viewModel.RowConfigurator,
            keyStringSelector,
            keyComparer);

        // The factory reads viewModel.RowConfigurator on each call, so a configurator set on this
        // view model after it is returned still reaches new rows.
        return viewModel;
    }

    /// <summary>
    /// Creates a Avalonia-specific DataGridViewModel with columns and binding automatically configured using the generated default row options.
    /// </summary>
    public static DataGridViewModel<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubscriptionModelViewModel> CreateDataGrid(
        ISourceCache<InstrumentServiceSubscriptionModel, string> sourceCache,
        Action<InstrumentServiceSubscriptionModelViewModel> configureRow)
    {
        // DataGridDefaults.NotificationScheduler is passed explicitly; when it is null,
        // CreateDefaultRowCollectionOptions falls back to Scheduler.Immediate.
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler,
            configureRow: configureRow);

        // Because options is non-null here, the grid factory always uses these options and ignores
        // any the view model passes in. The projection scheduler is RxApp.MainThreadScheduler
        // unless it is null, in which case the view model's scheduler is used.
        return CreateDataGrid(
            sourceCache,
            options,
            RxApp.MainThreadScheduler,
            configureRow);
    }

    /// <summary>
    /// Creates a new view model for a row in the subscription grid.
    /// </summary>
    public static InstrumentServiceSubscriptionModelViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<InstrumentServiceSubscriptionModelViewModel>? configureRow = null)
    {
        // The toggle command is assigned before the configurator runs, so the configurator can
        // read it or replace it. A null command leaves the property null.
        var viewModel = new InstrumentServiceSubscriptionModelViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };
        // With no configurator, the row is returned with only the toggle command set.
        configureRow?.Invoke(viewModel);
        return viewModel;
    }

    /// <summary>
    /// For each column, the name, BindingMember, MemberPath and ViewModelPropertyName are the same
    /// string, and ColumnIndex runs from 0 to 7 in the same order as All. A new column needs all of
    /// these to line up and must also be added to the matching lists below.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// String key column. Exportable is false on every column, which matches the empty
        /// Exportable list, and string columns aggregate with AggregationHelpers.Aggregate.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, string> Id = new(
            "Id",
            model => InstrumentServiceSubscriptionsGridMetaData.Id(model),
            true)
        {
            ColumnHeader = "Id",
            BindingMember = "Id",
            MemberPath = "Id",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Id,
            ViewModelPropertyName = "Id",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// Sortable but not groupable. The value comes from the model through the accessor, while
        /// ViewModelAccessorDelegate reads the same field from the row view model.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, string> MethodName = new(
            "MethodName",
            model => InstrumentServiceSubscriptionsGridMetaData.MethodName(model),
            true)
        {
            ColumnHeader = "Method Name",
            BindingMember = "MethodName",
            MemberPath = "MethodName",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MethodName,
            ViewModelPropertyName = "MethodName",
            ColumnIndex = 1,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// Configured like MethodName: a string column that can be sorted and hidden but not
        /// grouped.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, string> DeclaringType = new(
            "DeclaringType",
            model => InstrumentServiceSubscriptionsGridMetaData.DeclaringType(model),
            true)
        {
            ColumnHeader = "Declaring Type",
            BindingMember = "DeclaringType",
            MemberPath = "DeclaringType",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.DeclaringType,
            ViewModelPropertyName = "DeclaringType",
            ColumnIndex = 2,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// Enum column: IsEnum is true, sorting uses the text-based comparer in EnumComparers, and
        /// grouped rows aggregate to the shared value or null.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, InstrumentServiceSubcriptionType?> SubcriptionType = new(
            "SubcriptionType",
            model => InstrumentServiceSubscriptionsGridMetaData.SubcriptionType(model),
            true)
        {
            ColumnHeader = "Subcription Type",
            BindingMember = "SubcriptionType",
            MemberPath = "SubcriptionType",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SubcriptionType,
            ViewModelPropertyName = "SubcriptionType",
            ColumnIndex = 3,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_ViewModels_Services_InstrumentsService_InstrumentServiceSubcriptionType_,
            Aggregation = EnumAggregators.Aggregate_SW_ViewModels_Services_InstrumentsService_InstrumentServiceSubcriptionType_,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// The only enum column that can be grouped. CellSettingsFactory creates a new settings
        /// object on each call, and ExchangeNameCellWithSettings wraps the cell when settings are
        /// used.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, ExchangeName?> Exchange = new(
            "Exchange",
            model => InstrumentServiceSubscriptionsGridMetaData.Exchange(model),
            true)
        {
            ColumnHeader = "Exchange",
            BindingMember = "Exchange",
            MemberPath = "Exchange",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Exchange,
            ViewModelPropertyName = "Exchange",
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
            ColumnType = typeof(ExchangeColumn),
            CellSettingsType = typeof(ExchangeColumnSettingsViewModel),
            CellSettingsFactory = () => new ExchangeColumnSettingsViewModel(),
            CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.ExchangeNameCellWithSettings.Create,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// Grouping uses SymbolValue.GetGroupKey on the calculated value rather than the
        /// SymbolValue itself. Aggregation uses SymbolValue.Aggregate instead of the string helper.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, SymbolValue> SymbolSW = new(
            "SymbolSW",
            model => InstrumentServiceSubscriptionsGridMetaData.SymbolSW(model),
            true)
        {
            ColumnHeader = "Symbol",
            BindingMember = "SymbolSW",
            MemberPath = "SymbolSW",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolSW,
            ViewModelPropertyName = "SymbolSW",
            ColumnIndex = 5,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolValue.Aggregate,
            GroupKeySelector = model => SymbolValue.GetGroupKey(InstrumentServiceSubscriptionsGridMetaData.SymbolSW(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SymbolValueCellWithSettings.Create,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// Same settings as SymbolSW, except that the group key and value come from the exchange
        /// symbol. This column is in Visible, while SymbolSW is not.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, SymbolValue> SymbolExchange = new(
            "SymbolExchange",
            model => InstrumentServiceSubscriptionsGridMetaData.SymbolExchange(model),
            true)
        {
            ColumnHeader = "Symbol (Exch)",
            BindingMember = "SymbolExchange",
            MemberPath = "SymbolExchange",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolExchange,
            ViewModelPropertyName = "SymbolExchange",
            ColumnIndex = 6,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = SymbolValue.Aggregate,
            GroupKeySelector = model => SymbolValue.GetGroupKey(InstrumentServiceSubscriptionsGridMetaData.SymbolExchange(model)),
            CellSettingsType = typeof(SymbolColumnSettingsViewModel),
            CellSettingsFactory = () => new SymbolColumnSettingsViewModel(),
            CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.SymbolValueCellWithSettings.Create,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// Aggregate is false and no Aggregation is given, so grouped rows have no combined expiry.
        /// It also has no cell settings or settings factory.
        /// </summary>
        public static readonly DisplayColumn<InstrumentServiceSubscriptionModel, string, DateTime?> Expiry = new(
            "Expiry",
            model => InstrumentServiceSubscriptionsGridMetaData.Expiry(model),
            true)
        {
            ColumnHeader = "Expiry",
            BindingMember = "Expiry",
            MemberPath = "Expiry",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Expiry,
            ViewModelPropertyName = "Expiry",
            ColumnIndex = 7,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            ColumnType = typeof(ExchangeColumn),
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.InstrumentServiceSubscriptionModelAutoCellViewModel.Create,
        };

        /// <summary>
        /// Holds all eight columns in ColumnIndex order. CreateGrid sets this list for display, and
        /// it is the all-columns list given to the view model.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<InstrumentServiceSubscriptionModel, string>> All =
        [
            Id,
            MethodName,
            DeclaringType,
            SubcriptionType,
            Exchange,
            SymbolSW,
            SymbolExchange,
            Expiry,
        ];

        /// <summary>
        /// Every column except SymbolSW, in the same order as All.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<InstrumentServiceSubscriptionModel, string>> Visible =
        [
            Id,
            MethodName,
            DeclaringType,
            SubcriptionType,
            Exchange,
            SymbolExchange,
            Expiry,
        ];

        /// <summary>
        /// Empty, consistent with Exportable = false on every column definition above.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<InstrumentServiceSubscriptionModel, string>> Exportable =
        [
        ];

        /// <summary>
        /// Exactly the columns whose AllowGroupBy is true: Exchange, the two symbol columns and
        /// Expiry.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<InstrumentServiceSubscriptionModel, string>> Groupable =
        [
            Exchange,
            SymbolSW,
            SymbolExchange,
            Expiry,
        ];

        /// <summary>
        /// Every column has AllowSortBy set to true, so this list matches All.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<InstrumentServiceSubscriptionModel, string>> Sortable =
        [
            Id,
            MethodName,
            DeclaringType,
            SubcriptionType,
            Exchange,
            SymbolSW,
            SymbolExchange,
            Expiry,
        ];

        /// <summary>
        /// Returns the same instance as Columns.Id, which matches the item =&gt; item.Id key
        /// selector used in CreateGrid.
        /// </summary>
        public static DisplayColumn<InstrumentServiceSubscriptionModel, string> Key => Id;
    }

    /// <summary>
    /// Accessors that read from row view models rather than from models. Each field holds the same
    /// delegate instance as the matching entry in Delegates.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, string> Id = Delegates.Id;

        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, string> MethodName = Delegates.MethodName;

        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, string> DeclaringType = Delegates.DeclaringType;

        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, InstrumentServiceSubcriptionType?> SubcriptionType = Delegates.SubcriptionType;

        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, ExchangeName?> Exchange = Delegates.Exchange;

        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, SymbolValue> SymbolSW = Delegates.SymbolSW;

        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, SymbolValue> SymbolExchange = Delegates.SymbolExchange;

        public static readonly Func<InstrumentServiceSubscriptionModelViewModel, DateTime?> Expiry = Delegates.Expiry;


        /// <summary>
        /// The DisplayColumn initializers above take their ViewModelAccessorDelegate values from
        /// here, so both classes share one delegate per column.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, string> Id = vm => vm.Id;

            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, string> MethodName = vm => vm.MethodName;

            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, string> DeclaringType = vm => vm.DeclaringType;

            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, InstrumentServiceSubcriptionType?> SubcriptionType = vm => vm.SubcriptionType;

            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, ExchangeName?> Exchange = vm => vm.Exchange;

            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, SymbolValue> SymbolSW = vm => vm.SymbolSW;

            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, SymbolValue> SymbolExchange = vm => vm.SymbolExchange;

            public static readonly Func<InstrumentServiceSubscriptionModelViewModel, DateTime?> Expiry = vm => vm.Expiry;

        }
    }

    /// <summary>
    /// Enum columns sort by the text name of each value, not by its numeric value, so the order is
    /// alphabetical by ordinal character code.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Named values map to fixed strings without calling ToString; any other value falls back
        /// to ToString, or to an empty string if that returns null.
        /// </summary>
        private static string GetEnumText_SW_ViewModels_Services_InstrumentsService_InstrumentServiceSubcriptionType(InstrumentServiceSubcriptionType value) => value switch
        {
            InstrumentServiceSubcriptionType.BBO => "BBO",
            InstrumentServiceSubcriptionType.MetaData => "MetaData",
            InstrumentServiceSubcriptionType.Orderbook => "Orderbook",
            InstrumentServiceSubcriptionType.Price => "Price",
            InstrumentServiceSubcriptionType.Trades => "Trades",
            _ => value.ToString() ?? string.Empty,
        };

        /// <summary>
        /// Same pattern as the subscription-type mapping. Values not listed fall back to ToString,
        /// so they still sort by their text.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(ExchangeName value) => value switch
        {
            ExchangeName.All => "All",
            ExchangeName.AltCoinTrader => "AltCoinTrader",
            ExchangeName.Backtesting => "Backtesting",
            ExchangeName.Binance => "Binance",
            ExchangeName.BitMEX => "BitMEX",
            ExchangeName.Bitfinex => "Bitfinex",
            ExchangeName.Bitget => "Bitget",
            ExchangeName.Bybit => "Bybit",
            ExchangeName.CoinGecko => "CoinGecko",
            ExchangeName.Coinbase => "Coinbase",
            ExchangeName.CustomBalance => "CustomBalance",
            ExchangeName.Deribit => "Deribit",
            ExchangeName.Etherscan => "Etherscan",
            ExchangeName.FTX => "FTX",
            ExchangeName.FTXUS => "FTXUS",
            ExchangeName.FXCM => "FXCM",
            ExchangeName.GateIO => "GateIO",
            ExchangeName.HTX => "HTX",
            ExchangeName.Hyperliquid => "Hyperliquid",
            ExchangeName.KrakenFutures => "KrakenFutures",
            ExchangeName.KrakenSpot => "KrakenSpot",
            ExchangeName.Lighter => "Lighter",
            ExchangeName.Luno => "Luno",
            ExchangeName.None => "None",
            ExchangeName.OKX => "OKX",
            ExchangeName.Reserved1DontUse => "Reserved1DontUse",
            ExchangeName.Reserved2DontUse => "Reserved2DontUse",
            ExchangeName.Reserved3DontUse => "Reserved3DontUse",
            ExchangeName.Reserved4DontUse => "Reserved4DontUse",
            ExchangeName.Reserved5DontUse => "Reserved5DontUse",
            ExchangeName.Reserved6DontUse => "Reserved6DontUse",
            ExchangeName.Reserved7DontUse => "Reserved7DontUse",
            ExchangeName.Reserved8DontUse => "Reserved8DontUse",
            ExchangeName.Reserved9DontUse => "Reserved9DontUse",
            ExchangeName.SimExchange => "SimExchange",
            ExchangeName.Trezor => "Trezor",
            ExchangeName.UPbit => "UPbit",
            ExchangeName.VALR => "VALR",
            ExchangeName.Zerion => "Zerion",
            ExchangeName.dYdX => "dYdX",
            _ => value.ToString() ?? string.Empty,
        };

        /// <summary>
        /// Null sorts before any value and two nulls are equal. Otherwise the names are compared
        /// ordinally: Price against Trades gives a negative result because 'P' comes before 'T',
        /// and MetaData against BBO gives a positive one.
        /// </summary>
        public static int Compare_SW_ViewModels_Services_InstrumentsService_InstrumentServiceSubcriptionType_(InstrumentServiceSubcriptionType? left, InstrumentServiceSubcriptionType? right)
        {
            return (left, right) switch
            {
                (null, null) => 0,
                (null, _) => -1,
                (_, null) => 1,
                _ => string.CompareOrdinal(GetEnumText_SW_ViewModels_Services_InstrumentsService_InstrumentServiceSubcriptionType(left.Value), GetEnumText_SW_ViewModels_Services_InstrumentsService_InstrumentServiceSubcriptionType(right.Value))
            };
        }

        /// <summary>
        /// Same null rules as above. Ordinal comparison puts uppercase letters before lowercase
        /// ones, so dYdX sorts after Zerion, since 'd' is 100 and 'Z' is 90.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(ExchangeName? left, ExchangeName? right)
        {
            return (left, right) switch
            {
                (null, null) => 0,
                (null, _) => -1,
                (_, null) => 1,
                _ => string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value))
            };
        }
    }

    /// <summary>
    /// Combines a group's enum values into a single cell value: the shared value when every item
    /// agrees, otherwise null.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// An empty sequence yields null. For example, [Price, Price] gives Price, [Price, Trades]
        /// gives null, and [null, null] gives null.
        /// </summary>
        public static MITEVEX.ViewModels.Services.InstrumentsService.InstrumentServiceSubcriptionType? Aggregate_SW_ViewModels_Services_InstrumentsService_InstrumentServiceSubcriptionType_(IEnumerable<MITEVEX.ViewModels.Services.InstrumentsService.InstrumentServiceSubcriptionType?> values)
        {
            // The enumerator is disposed on every return path, including the early returns inside
            // the loop.
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return default;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                // The default comparer for a nullable treats two nulls as equal and null as
                // unequal to any value, so a single null among values ends the loop with null.
                if (!EqualityComparer<MITEVEX.ViewModels.Services.InstrumentsService.InstrumentServiceSubcriptionType?>.Default.Equals(first, enumerator.Current))
                {
                    return default;
                }
            }

            return first;
        }

        /// <summary>
        /// Same logic for exchanges: for example, [Binance, Binance] gives Binance, while [Binance,
        /// Bybit] or an empty sequence gives null.
        /// </summary>
        public static MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<MITEVEX.WebService.Models.ExchangeName?> values)
        {
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                return default;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(first, enumerator.Current))
                {
                    return default;
                }
            }

            return first;
        }
    }

}
