/*
 * Describes how BosSocketSubscriptionDTO records appear in a virtualized data grid, and builds
 * that grid and its view model. Each private static selector reads one DTO field, and its
 * attributes record the header, grouping and visibility. The nested Columns class wraps each
 * selector in a DisplayColumn, paired with an accessor from ColumnAccessors.Delegates that reads
 * the same value from the row view model. The usual path is CreateDataGrid(sourceCache,
 * configureRow), then the full CreateDataGrid overload, then the parameterless one for defaults.
 * The grid factory it installs calls CreateGrid, which keys rows on SubscriptionId and applies all
 * twelve columns. The row configurator and grid factory are set before Connect.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Reactive.Concurrency;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Models.DTO.Socket;


namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

/// <summary>
/// Ties this metadata to BosSocketSubscriptionDTO with the GenerateViewModel flag set. The row type
/// used throughout is BosSocketSubscriptionDTOViewModel, and keys are strings taken from
/// SubscriptionId.
/// </summary>
[VirtualGridMetadata(typeof(BosSocketSubscriptionDTO), GenerateViewModel = true)]
public class BosSocketSubscriptionGridMetaData
{

    /// <summary>
    /// SubscriptionId is the key column, and grouping is turned off for it. CreateGrid keys the
    /// grid with the same dto =&gt; dto.SubscriptionId selector, and Columns.Key returns this
    /// column, so a change of key has to be made in all three places.
    /// </summary>
    [KeyColumn]
    [GridColumn("Subscription Id", AllowSort = true, AllowGroup = false, VisibleByDefault = true )]
    private static string SubscriptionId(BosSocketSubscriptionDTO dto) => dto.SubscriptionId;

    /// <summary>
    /// The three nullable bool columns are the only ones that allow grouping, which matches the
    /// three entries in Columns.Groupable. A null value is a possible state here, besides true and
    /// false.
    /// </summary>
    [GridColumn("Marked For Unsubscription", AllowGroup = true, VisibleByDefault = true )]
    private static bool? MarkedForUnsubscription(BosSocketSubscriptionDTO dto) => dto.MarkedForUnsubscription;

    [GridColumn("Is Private", AllowGroup = true, VisibleByDefault = true )]
    private static bool? IsPrivate(BosSocketSubscriptionDTO dto) => dto.IsPrivate;

    [GridColumn("Is Active", AllowGroup = true, VisibleByDefault = true )]
    private static bool? IsActive(BosSocketSubscriptionDTO dto) => dto.IsActive;

    /// <summary>
    /// A plain int, so unlike the bool? columns it never holds null. Grouping is off, and the
    /// matching DisplayColumn does not aggregate.
    /// </summary>
    [GridColumn("Message Count", AllowGroup = false, VisibleByDefault = true )]
    private static int MessageCount(BosSocketSubscriptionDTO dto) => dto.MessageCount;

    /// <summary>
    /// DateTime columns are neither grouped nor aggregated; they are only shown and sorted through
    /// their DisplayColumn.
    /// </summary>
    [GridColumn("Last Message Received UTC", AllowGroup = false, VisibleByDefault = true )]
    private static DateTime LastMessageReceivedUTC(BosSocketSubscriptionDTO dto) => dto.LastMessageReceivedUTC;

    /// <summary>
    /// Another int counter, set up like MessageCount: no grouping, and no aggregation in its
    /// DisplayColumn.
    /// </summary>
    [GridColumn("ReSubscription Count", AllowGroup = false, VisibleByDefault = true )]
    private static int ReSubscriptionCount(BosSocketSubscriptionDTO dto) => dto.ReSubscriptionCount;

    /// <summary>
    /// Set up like LastMessageReceivedUTC: a DateTime column that can be sorted but not grouped.
    /// </summary>
    [GridColumn("Last Subscription Sent UTC", AllowGroup = false, VisibleByDefault = true )]
    private static DateTime LastSubscriptionSentUTC(BosSocketSubscriptionDTO dto) => dto.LastSubscriptionSentUTC;

    /// <summary>
    /// The third DateTime column, with the same grouping and aggregation settings as the other two.
    /// </summary>
    [GridColumn("Last Activated UTC", AllowGroup = false, VisibleByDefault = true )]
    private static DateTime LastActivatedUTC(BosSocketSubscriptionDTO dto) => dto.LastActivatedUTC;

    /// <summary>
    /// The only TimeSpan column; in its DisplayColumn it sorts but neither groups nor aggregates.
    /// </summary>
    [GridColumn("Subscription Time", AllowGroup = false, VisibleByDefault = true )]
    private static TimeSpan SubscriptionTime(BosSocketSubscriptionDTO dto) => dto.SubscriptionTime;

    /// <summary>
    /// A string column that is not grouped, though its DisplayColumn does turn on aggregation like
    /// the other string columns.
    /// </summary>
    [GridColumn("Subscribe Json", AllowGroup = false, VisibleByDefault = true )]
    private static string SubscribeJson(BosSocketSubscriptionDTO dto) => dto.SubscribeJson;

    /// <summary>
    /// The last column in index order, set up the same way as SubscribeJson.
    /// </summary>
    [GridColumn("UnSubscribe Json", AllowGroup = false, VisibleByDefault = true )]
    private static string UnSubscribeJson(BosSocketSubscriptionDTO dto) => dto.UnSubscribeJson;


    /// <summary>
    /// Builds a fresh options object for each call, with paging defaults of 60 rows per page and 3
    /// tracked pages. Any other option properties keep the options type's own defaults.
    /// </summary>
    public static VirtualizingRowCollectionOptions<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
        CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<BosSocketSubscriptionDTOViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
    {
        // The scheduler falls back in order: the argument, then
        // DataGridDefaults.NotificationScheduler, then Scheduler.Immediate. With both of the first
        // two null, notifications run at once on the calling thread. The row factory ignores its
        // projection argument. Each call builds a new row view model with the toggle command and
        // configureRow applied.
        var options = new VirtualizingRowCollectionOptions<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };

        return options;
    }

    /// <summary>
    /// An expression-bodied property, so each read calls CreateDefaultRowCollectionOptions again
    /// and returns a new instance. Changing one returned object does not affect later reads.
    /// </summary>
    public static VirtualizingRowCollectionOptions<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
        DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds the VirtualGrid for a source cache. If caller-supplied options exist but a toggle
    /// command or row hook is also given, the hooks are layered onto a copy of those options. Null
    /// scheduler, key string selector and key comparer are passed through unchanged.
    /// </summary>
    public static VirtualGrid<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
        CreateGrid(
            DynamicData.ISourceCache<BosSocketSubscriptionDTO, string> sourceCache,
            VirtualizingRowCollectionOptions<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<BosSocketSubscriptionDTOViewModel>? configureRow = null,
            Func<string, string>? keyStringSelector = null,
            IEqualityComparer<string>? keyComparer = null)
    {
        // A null cache is rejected before any options are built, so no half-set-up grid is
        // returned.
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        // With no options supplied, the toggle command and row hook go straight into fresh
        // defaults. The copy branch below is then skipped, because it needs options to be
        // non-null.
        var resolvedOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // Supplied options with neither hook given are used exactly as passed. A copy is made only
        // when there is something to add to the row factory.
        if (options is not null)
        {
            // A new options object is built, so the caller's instance is never changed by
            // assignment here. Only the properties listed below are carried over from it.
            if (toggleGroupCommand is not null || configureRow is not null)
            {
                resolvedOptions = new VirtualizingRowCollectionOptions<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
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
                        // The caller's factory runs first and produces the base row view model.
                        // The toggle command and configureRow are then applied on top of its
                        // result.
                        var viewModel = options.RowViewModelFactory(projection);

                        // The toggle command only fills a gap: a command already set by the
                        // caller's factory is kept. For example, a factory that sets its own
                        // command leaves the passed-in one unused.
                        if (toggleGroupCommand is not null && viewModel.ToggleGroupCommand is null)
                            viewModel.ToggleGroupCommand = toggleGroupCommand;

                        // Runs after the toggle command has been filled in, so the hook sees the
                        // final command and can still replace it.
                        configureRow?.Invoke(viewModel);
                        return viewModel;
                    }
                };
            }
        }

        // The key selector must agree with the KeyColumn and Columns.Key, which both use
        // SubscriptionId. Two DTOs with the same SubscriptionId share a key.
        var grid = new VirtualGrid<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>(
            sourceCache,
            dto => dto.SubscriptionId,
            projectionScheduler,
            resolvedOptions,
            keyStringSelector,
            keyComparer);

        // Every column in Columns.All is applied, in ColumnIndex order from 0 to 11.
        grid.SetDisplayColumns(BosSocketSubscriptionGridMetaData.Columns.All);
        return grid;
    }

    /// <summary>
    /// The full overload: there is no toggle command parameter, so the command comes from whatever
    /// the DataGridViewModel passes to its GridFactory. Explicit arguments here override the values
    /// the factory call supplies.
    /// </summary>
    public static DataGridViewModel<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
        CreateDataGrid(
            DynamicData.ISourceCache<BosSocketSubscriptionDTO, string> sourceCache,
            VirtualizingRowCollectionOptions<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<BosSocketSubscriptionDTOViewModel>? configureRow = null,
            Func<string, string>? keyStringSelector = null,
            IEqualityComparer<string>? keyComparer = null)
    {
        // Checked here too, because this overload reaches Connect with the cache directly and not
        // only through CreateGrid.
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        // Starts from the parameterless overload to get the default column lists, then replaces
        // the GridFactory it installed.
        var viewModel = CreateDataGrid();
        // Each argument of this overload wins when it is non-null, and otherwise the factory's own
        // argument is used. For example, with options null and factoryOptions set, factoryOptions
        // is passed on. RowConfigurator is read from the view model when the factory runs, not
        // when the lambda is created, so the configurator set on the next line is the one used.
        viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeyStringSelector, factoryKeyComparer) =>
            CreateGrid(cache, options ?? factoryOptions, projectionScheduler ?? factoryScheduler, toggleCommand, viewModel.RowConfigurator,
                keyStringSelector ?? factoryKeyStringSelector, keyComparer ?? factoryKeyComparer);
        // Set after the factory is assigned and before Connect, so the configurator is in place
        // for any grid built from then on.
        viewModel.SetRowConfigurator(configureRow);
        // Here All and Visible hold the same twelve columns, so every column starts visible.
        viewModel.WithColumns(BosSocketSubscriptionGridMetaData.Columns.All, BosSocketSubscriptionGridMetaData.Columns.Visible);
        // Called last, after columns, factory and row configurator are in place.
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Builds an unconnected view model with default column lists. Its factory passes every
    /// argument through to CreateGrid unchanged, together with the view model's current
    /// RowConfigurator.
    /// </summary>
    public static DataGridViewModel<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
        CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>();
        viewModel.DefaultAllColumns = BosSocketSubscriptionGridMetaData.Columns.All;
        viewModel.DefaultVisibleColumns = BosSocketSubscriptionGridMetaData.Columns.Visible;
        // The lambda captures viewModel and reads RowConfigurator each time it runs, so a
        // configurator set later still reaches CreateGrid.
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);

        return viewModel;
    }

    /// <summary>
    /// A convenience overload with default paging, which projects on RxApp.MainThreadScheduler. It
    /// has no null check of its own, but the overload it calls throws ArgumentNullException for a
    /// null cache.
    /// </summary>
    public static DataGridViewModel<BosSocketSubscriptionDTO, string, BosSocketSubscriptionDTOViewModel>
        CreateDataGrid(DynamicData.ISourceCache<BosSocketSubscriptionDTO, string> sourceCache,
        Action<BosSocketSubscriptionDTOViewModel>? configureRow)
    {
        // Passing DataGridDefaults.NotificationScheduler explicitly gives the same fallback as
        // passing nothing. If it is null, Scheduler.Immediate is used. Because these options are
        // non-null, CreateGrid takes its copy branch whenever a toggle command or row configurator
        // reaches it.
        var options = CreateDefaultRowCollectionOptions(notificationScheduler: DataGridDefaults.NotificationScheduler);
        
        var viewModel = CreateDataGrid(
            sourceCache: sourceCache,
            options: options,
            projectionScheduler: RxApp.MainThreadScheduler,
            configureRow: configureRow);

        return viewModel;
    }

    /// <summary>
    /// Used by the default options' row factory. It is also public, so rows can be built with the
    /// same setup outside a grid.
    /// </summary>
    public static BosSocketSubscriptionDTOViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<BosSocketSubscriptionDTOViewModel>? configureRow = null)
    {
        // The toggle command may be null; it is assigned as given.
        var vm = new BosSocketSubscriptionDTOViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };

        // The hook runs after the command is assigned, so it can read or replace it.
        configureRow?.Invoke(vm);
        return vm;
    }


    /// <summary>
    /// Holds one DisplayColumn per selector. Each column's ColumnIndex matches its position in All,
    /// from 0 to 11. The lists at the end are declared after the column fields on purpose: static
    /// initializers run in textual order, and moving a list above a field would store null for that
    /// column.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Reads the DTO through the private selector and the row view model through
        /// ColumnAccessors.Delegates, so both paths give the same value. Export is off, and
        /// aggregation is on with the shared AggregationHelpers.Aggregate.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, string> SubscriptionId = new(
            "SubscriptionId",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.SubscriptionId(model),
            true)
        {
            ColumnHeader = "Subscription Id",
            BindingMember = "SubscriptionId",
            MemberPath = "SubscriptionId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SubscriptionId,
            ViewModelPropertyName = "SubscriptionId",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,

            IsEnum = false,

            // Explicit aggregation hookup for the concrete column type.
            Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// The first groupable column, at index 1. It also aggregates, like the other bool? and
        /// string columns.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, bool?> MarkedForUnsubscription = new(
            "MarkedForUnsubscription",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.MarkedForUnsubscription(model),
            true)
        {
            ColumnHeader = "Marked For Unsubscription",
            BindingMember = "MarkedForUnsubscription",
            MemberPath = "MarkedForUnsubscription",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MarkedForUnsubscription,
            ViewModelPropertyName = "MarkedForUnsubscription",
            ColumnIndex = 1,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,

            IsEnum = false,

            // Explicit aggregation hookup for the concrete column type.
            Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// Set up like MarkedForUnsubscription, at index 2: groupable, sortable, aggregated, and
        /// not exportable.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, bool?> IsPrivate = new(
            "IsPrivate",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.IsPrivate(model),
            true)
        {
            ColumnHeader = "Is Private",
            BindingMember = "IsPrivate",
            MemberPath = "IsPrivate",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsPrivate,
            ViewModelPropertyName = "IsPrivate",
            ColumnIndex = 2,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,

            IsEnum = false,

            // Explicit aggregation hookup for the concrete column type.
            Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// The last of the three groupable columns, at index 3. All three appear in Groupable.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, bool?> IsActive = new(
            "IsActive",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.IsActive(model),
            true)
        {
            ColumnHeader = "Is Active",
            BindingMember = "IsActive",
            MemberPath = "IsActive",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsActive,
            ViewModelPropertyName = "IsActive",
            ColumnIndex = 3,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,

            IsEnum = false,

            // Explicit aggregation hookup for the concrete column type.
            Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// The int, DateTime and TimeSpan columns set Aggregate to false and assign no Aggregation
        /// delegate. The bool? and string columns set it to true and assign the shared helper.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, int> MessageCount = new(
            "MessageCount",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.MessageCount(model),
            true)
        {
            ColumnHeader = "Message Count",
            BindingMember = "MessageCount",
            MemberPath = "MessageCount",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MessageCount,
            ViewModelPropertyName = "MessageCount",
            ColumnIndex = 4,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,

            IsEnum = false,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// A DateTime column at index 5 with sorting only; no grouping, aggregation or export.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, DateTime> LastMessageReceivedUTC = new(
            "LastMessageReceivedUTC",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.LastMessageReceivedUTC(model),
            true)
        {
            ColumnHeader = "Last Message Received UTC",
            BindingMember = "LastMessageReceivedUTC",
            MemberPath = "LastMessageReceivedUTC",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LastMessageReceivedUTC,
            ViewModelPropertyName = "LastMessageReceivedUTC",
            ColumnIndex = 5,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,

            IsEnum = false,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// The second int column, at index 6, set up the same way as MessageCount.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, int> ReSubscriptionCount = new(
            "ReSubscriptionCount",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.ReSubscriptionCount(model),
            true)
        {
            ColumnHeader = "ReSubscription Count",
            BindingMember = "ReSubscriptionCount",
            MemberPath = "ReSubscriptionCount",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ReSubscriptionCount,
            ViewModelPropertyName = "ReSubscriptionCount",
            ColumnIndex = 6,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,

            IsEnum = false,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// A DateTime column at index 7, set up the same way as LastMessageReceivedUTC.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, DateTime> LastSubscriptionSentUTC = new(
            "LastSubscriptionSentUTC",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.LastSubscriptionSentUTC(model),
            true)
        {
            ColumnHeader = "Last Subscription Sent UTC",
            BindingMember = "LastSubscriptionSentUTC",
            MemberPath = "LastSubscriptionSentUTC",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LastSubscriptionSentUTC,
            ViewModelPropertyName = "LastSubscriptionSentUTC",
            ColumnIndex = 7,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,

            IsEnum = false,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// A DateTime column at index 8; the last of the three date columns.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, DateTime> LastActivatedUTC = new(
            "LastActivatedUTC",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.LastActivatedUTC(model),
            true)
        {
            ColumnHeader = "Last Activated UTC",
            BindingMember = "LastActivatedUTC",
            MemberPath = "LastActivatedUTC",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LastActivatedUTC,
            ViewModelPropertyName = "LastActivatedUTC",
            ColumnIndex = 8,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,

            IsEnum = false,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// The TimeSpan column, at index 9, with no aggregation.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, TimeSpan> SubscriptionTime = new(
            "SubscriptionTime",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.SubscriptionTime(model),
            true)
        {
            ColumnHeader = "Subscription Time",
            BindingMember = "SubscriptionTime",
            MemberPath = "SubscriptionTime",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SubscriptionTime,
            ViewModelPropertyName = "SubscriptionTime",
            ColumnIndex = 9,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,

            IsEnum = false,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// A string column at index 10 that turns aggregation back on, like SubscriptionId.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, string> SubscribeJson = new(
            "SubscribeJson",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.SubscribeJson(model),
            true)
        {
            ColumnHeader = "Subscribe Json",
            BindingMember = "SubscribeJson",
            MemberPath = "SubscribeJson",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SubscribeJson,
            ViewModelPropertyName = "SubscribeJson",
            ColumnIndex = 10,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,

            IsEnum = false,

            // Explicit aggregation hookup for the concrete column type.
            Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };

        /// <summary>
        /// The final column, at index 11. Adding a column after it means extending All, Visible and
        /// Sortable, and using index 12.
        /// </summary>
        public static readonly DisplayColumn<BosSocketSubscriptionDTO, string, string> UnSubscribeJson = new(
            "UnSubscribeJson",
            (BosSocketSubscriptionDTO model) => BosSocketSubscriptionGridMetaData.UnSubscribeJson(model),
            true)
        {
            ColumnHeader = "UnSubscribe Json",
            BindingMember = "UnSubscribeJson",
            MemberPath = "UnSubscribeJson",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.UnSubscribeJson,
            ViewModelPropertyName = "UnSubscribeJson",
            ColumnIndex = 11,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,

            IsEnum = false,

            // Explicit aggregation hookup for the concrete column type.
            Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = new Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>(MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BosSocketSubscriptionDTOAutoCellViewModel.Create)
        };


        /// <summary>
        /// Returns the same instance as SubscriptionId, typed as the base DisplayColumn so callers
        /// need not know its value type.
        /// </summary>
        public static DisplayColumn<BosSocketSubscriptionDTO, string> Key => SubscriptionId;

        /// <summary>
        /// Listed in ColumnIndex order. This is the list CreateGrid and CreateDataGrid apply, so a
        /// column missing from it is never displayed.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketSubscriptionDTO, string>> All =
        [
            SubscriptionId,
            MarkedForUnsubscription,
            IsPrivate,
            IsActive,
            MessageCount,
            LastMessageReceivedUTC,
            ReSubscriptionCount,
            LastSubscriptionSentUTC,
            LastActivatedUTC,
            SubscriptionTime,
            SubscribeJson,
            UnSubscribeJson
        ];

        /// <summary>
        /// The same twelve columns as All, matching VisibleByDefault = true on every selector
        /// attribute.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketSubscriptionDTO, string>> Visible =
        [
            SubscriptionId,
            MarkedForUnsubscription,
            IsPrivate,
            IsActive,
            MessageCount,
            LastMessageReceivedUTC,
            ReSubscriptionCount,
            LastSubscriptionSentUTC,
            LastActivatedUTC,
            SubscriptionTime,
            SubscribeJson,
            UnSubscribeJson
        ];

        /// <summary>
        /// Empty, which matches Exportable = false on every column.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketSubscriptionDTO, string>> Exportable =
            Array.Empty<DisplayColumn<BosSocketSubscriptionDTO, string>>();

        /// <summary>
        /// Exactly the three bool? columns whose DisplayColumn sets AllowGroupBy = true.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketSubscriptionDTO, string>> Groupable =
        [
            MarkedForUnsubscription,
            IsPrivate,
            IsActive
        ];

        /// <summary>
        /// All twelve columns, matching AllowSortBy = true on every DisplayColumn.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketSubscriptionDTO, string>> Sortable =
        [
            SubscriptionId,
            MarkedForUnsubscription,
            IsPrivate,
            IsActive,
            MessageCount,
            LastMessageReceivedUTC,
            ReSubscriptionCount,
            LastSubscriptionSentUTC,
            LastActivatedUTC,
            SubscriptionTime,
            SubscribeJson,
            UnSubscribeJson
        ];
    }

    /// <summary>
    /// Each public field here points at the matching field in Delegates, so both names refer to one
    /// delegate instance. Delegates is a separate nested class with its own static initializer, so
    /// these fields are never read before it is initialized.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<BosSocketSubscriptionDTOViewModel, string> SubscriptionId =
            ColumnAccessors.Delegates.SubscriptionId;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, bool?> MarkedForUnsubscription =
            ColumnAccessors.Delegates.MarkedForUnsubscription;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, bool?> IsPrivate =
            ColumnAccessors.Delegates.IsPrivate;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, bool?> IsActive =
            ColumnAccessors.Delegates.IsActive;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, int> MessageCount =
            ColumnAccessors.Delegates.MessageCount;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, DateTime> LastMessageReceivedUTC =
            ColumnAccessors.Delegates.LastMessageReceivedUTC;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, int> ReSubscriptionCount =
            ColumnAccessors.Delegates.ReSubscriptionCount;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, DateTime> LastSubscriptionSentUTC =
            ColumnAccessors.Delegates.LastSubscriptionSentUTC;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, DateTime> LastActivatedUTC =
            ColumnAccessors.Delegates.LastActivatedUTC;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, TimeSpan> SubscriptionTime =
            ColumnAccessors.Delegates.SubscriptionTime;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, string> SubscribeJson =
            ColumnAccessors.Delegates.SubscribeJson;

        public static readonly Func<BosSocketSubscriptionDTOViewModel, string> UnSubscribeJson =
            ColumnAccessors.Delegates.UnSubscribeJson;

        /// <summary>
        /// Reads values from the row view model rather than the DTO. Columns assigns these fields
        /// to ViewModelAccessorDelegate, so a property renamed on the view model must be renamed
        /// here too.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<BosSocketSubscriptionDTOViewModel, string> SubscriptionId =
                (BosSocketSubscriptionDTOViewModel vm) => vm.SubscriptionId;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, bool?> MarkedForUnsubscription =
                (BosSocketSubscriptionDTOViewModel vm) => vm.MarkedForUnsubscription;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, bool?> IsPrivate =
                (BosSocketSubscriptionDTOViewModel vm) => vm.IsPrivate;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, bool?> IsActive =
                (BosSocketSubscriptionDTOViewModel vm) => vm.IsActive;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, int> MessageCount =
                (BosSocketSubscriptionDTOViewModel vm) => vm.MessageCount;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, DateTime> LastMessageReceivedUTC =
                (BosSocketSubscriptionDTOViewModel vm) => vm.LastMessageReceivedUTC;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, int> ReSubscriptionCount =
                (BosSocketSubscriptionDTOViewModel vm) => vm.ReSubscriptionCount;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, DateTime> LastSubscriptionSentUTC =
                (BosSocketSubscriptionDTOViewModel vm) => vm.LastSubscriptionSentUTC;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, DateTime> LastActivatedUTC =
                (BosSocketSubscriptionDTOViewModel vm) => vm.LastActivatedUTC;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, TimeSpan> SubscriptionTime =
                (BosSocketSubscriptionDTOViewModel vm) => vm.SubscriptionTime;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, string> SubscribeJson =
                (BosSocketSubscriptionDTOViewModel vm) => vm.SubscribeJson;

            public static readonly Func<BosSocketSubscriptionDTOViewModel, string> UnSubscribeJson =
                (BosSocketSubscriptionDTOViewModel vm) => vm.UnSubscribeJson;
        }

    }
}
