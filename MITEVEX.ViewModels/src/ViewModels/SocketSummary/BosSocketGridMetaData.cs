/*
 * Defines the column layout of a virtualized grid of socket status records and builds the grid and
 * data grid view models that show them. Static getters read one value per column from a
 * BosSocketModel, and the nested Columns class wraps each getter in a DisplayColumn with its
 * header, index, grouping, sorting, aggregation and cell factories. CreateGrid pairs a DynamicData
 * source cache, keyed by SocketId, with paging options whose row factory builds
 * BosSocketModelViewModel rows. The CreateDataGrid overloads install a GridFactory that calls
 * CreateGrid, then attach columns and, where a cache is given, connect it. Enum columns sort by
 * ordinal member text and aggregate to one value only when a group agrees.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ReactiveUI;
using System.Reactive.Concurrency;
using System;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using DynamicData;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using MITEVEX.ViewModels.Models;
using MITEVEX.WebService.Models;
using BoolColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.BoolColumn;
using CellFactory = System.Func<object, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

/// <summary>
/// The attribute names BosSocketModel as the row model. The static getters below are where every
/// column value comes from, because each DisplayColumn in Columns calls back into its getter
/// through valueGetter. The GridColumn settings on each getter are repeated by the matching Columns
/// entry and by the All, Visible, Groupable and Sortable lists, so a change to one must be checked
/// against the others.
/// </summary>
[VirtualGridMetadata(typeof(BosSocketModel), GenerateViewModel = true)]
public class BosSocketGridMetaData
{
    /// <summary>
    /// SocketId is the key column. CreateGrid keys the grid by the same property, and Columns.Key
    /// returns this column. Because AllowSort, AllowGroup and VisibleByDefault are all false, it is
    /// left out of Columns.Sortable, Groupable and Visible. It stays in Columns.All with CanBeShown
    /// true, so a user can still bring it into view.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    static Guid SocketId(BosSocketModel model) => model.SocketId;

    /// <summary>
    /// Exchange is a nullable enum with its own column type and cell settings type. Its
    /// DisplayColumn also gets a settings factory and a per-column cell wrapper. It sorts and
    /// aggregates through EnumComparers and EnumAggregators instead of the AggregationHelpers used
    /// by the non-enum columns.
    /// </summary>
    [GridColumn("Exchange", AllowGroup = true, ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    static ExchangeName? Exchange(BosSocketModel model) => model.Exchange;

    /// <summary>
    /// AccountName is declared as a nullable string, while Name, Description and WsBaseUrl are
    /// declared non-nullable. The value types of their DisplayColumn entries in Columns differ in
    /// the same way.
    /// </summary>
    [GridColumn("Acc. Name", AllowGroup = true)]
    static string? AccountName(BosSocketModel model) => model.AccountName;

    /// <summary>
    /// Site is the second enum column. Unlike Exchange, it keeps the grid's default column and cell
    /// types and only swaps in the enum comparer and aggregator.
    /// </summary>
    [GridColumn("Site", AllowGroup = true)]
    static ExchangeSite? Site(BosSocketModel model) => model.Site;

    /// <summary>
    /// The four status flags share one pattern: a BoolColumn for ordinary rows and a TextColumn for
    /// group cells, where the aggregated bool? is shown. Aggregate = true makes the Columns entry
    /// use AggregationHelpers.Aggregate&lt;bool?&gt; to build that group value.
    /// </summary>
    [GridColumn("Is Online", AllowGroup = true, Aggregate = true, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static bool? IsOnline(BosSocketModel model) => model.IsOnline;

    /// <summary>
    /// Has the same settings as IsOnline. Keep all four flag columns in step, because each Columns
    /// entry repeats these flags value for value.
    /// </summary>
    [GridColumn("Is Authenticated", AllowGroup = true, Aggregate = true, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static bool? IsAuthenticated(BosSocketModel model) => model.IsAuthenticated;

    /// <summary>
    /// Has the same settings as the other flag columns and sits at ColumnIndex 6 in Columns.
    /// </summary>
    [GridColumn("Is Connected", AllowGroup = true, Aggregate = true, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static bool? IsConnected(BosSocketModel model) => model.IsConnected;

    /// <summary>
    /// This is the last of the four flag columns, at ColumnIndex 7. The count columns that follow
    /// start at index 8.
    /// </summary>
    [GridColumn("Is Open", AllowGroup = true, Aggregate = true, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static bool? IsOpen(BosSocketModel model) => model.IsOpen;

    /// <summary>
    /// This is the only getter that computes a value instead of copying one. It takes Count from
    /// the model's Subscriptions collection at each call, so the cell shows the count at the moment
    /// it is read. This column and the four int columns after it disallow grouping, which keeps
    /// them out of Columns.Groupable. They stay sortable and are aggregated with
    /// AggregationHelpers.Aggregate&lt;int&gt;.
    /// </summary>
    [GridColumn("No. Subscriptions", AllowGroup = false, Aggregate = true)]
    static int NumberOfSubscriptions(BosSocketModel model) => model.Subscriptions.Count;

    /// <summary>
    /// Passes the model's per-minute figure through unchanged. No windowing or averaging happens in
    /// this class.
    /// </summary>
    [GridColumn("Messages / Min", AllowGroup = false, Aggregate = true)]
    static int MessagesInLastMinute(BosSocketModel model) => model.MessagesInLastMinute;

    /// <summary>
    /// Copies the model's queue count as an int; grouping is off, but sorting and aggregation are
    /// on.
    /// </summary>
    [GridColumn("Message Queue Count", AllowGroup = false, Aggregate = true)]
    static int MessageQueueCount(BosSocketModel model) => model.MessageQueueCount;

    /// <summary>
    /// Like MessagesInLastMinute, this passes a stored per-minute figure through untouched.
    /// </summary>
    [GridColumn("Data Packets / Min", AllowGroup = false, Aggregate = true)]
    static int DataPacketsInLastMinute(BosSocketModel model) => model.DataPacketsInLastMinute;

    /// <summary>
    /// This is the last of the five int columns, at ColumnIndex 12.
    /// </summary>
    [GridColumn("Data Queue Count", AllowGroup = false, Aggregate = true)]
    static int DataQueueCount(BosSocketModel model) => model.DataQueueCount;

    /// <summary>
    /// Name, Description and WsBaseUrl are groupable text columns with ColumnIndex 13 to 15. Those
    /// indexes match their position in this class and in Columns.All.
    /// </summary>
    [GridColumn("Name", AllowGroup = true)]
    static string Name(BosSocketModel model) => model.Name;

    /// <summary>
    /// Returns the model's Description as is; it aggregates with
    /// AggregationHelpers.Aggregate&lt;string&gt;, like the other text columns.
    /// </summary>
    [GridColumn("Description", AllowGroup = true)]
    static string Description(BosSocketModel model) => model.Description;

    /// <summary>
    /// WsBaseUrl uses its property name as the header text. Every other column has a spaced label.
    /// </summary>
    [GridColumn("WsBaseUrl", AllowGroup = true)]
    static string WsBaseUrl(BosSocketModel model) => model.WsBaseUrl;

    /// <summary>
    /// Creates default virtualization options for Bos socket grids.
    /// </summary>
    /// <param name="notificationScheduler">
    /// Scheduler on which row projection notifications are emitted.
    /// </param>
    /// <param name="toggleGroupCommand">Toggle command assigned to each Bos socket row view model.</param>
    /// <param name="configureRow">Optional callback to customize generated row view models.</param>
    /// <param name="pageSize">Virtualization page size.</param>
    /// <param name="maxTrackedPages">Maximum number of tracked pages.</param>
    /// <returns>A configured <see cref="VirtualizingRowCollectionOptions{BosSocketModel,Guid,BosSocketModelViewModel}"/>.</returns>
    public static VirtualizingRowCollectionOptions<BosSocketModel, Guid, BosSocketModelViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<BosSocketModelViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // The notification scheduler falls back in order: the argument, then
        // DataGridDefaults.NotificationScheduler, then Scheduler.Immediate. The row factory
        // ignores its projection argument. Each call builds a new BosSocketModelViewModel with the
        // toggle command and callback captured here. DefaultRowCollectionOptions calls this method
        // with no arguments, so every read of that property returns a new options object with page
        // size 60 and three tracked pages.
        return new VirtualizingRowCollectionOptions<BosSocketModel, Guid, BosSocketModelViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = (projection) => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    /// <summary>
    /// Default virtualization options for Bos socket grids.
    /// </summary>
    public static VirtualizingRowCollectionOptions<BosSocketModel, Guid, BosSocketModelViewModel> DefaultRowCollectionOptions
        => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Creates a generated <see cref="VirtualGrid{BosSocketModel,Guid,BosSocketModelViewModel}"/>.
    /// </summary>
    /// <param name="sourceCache">Source cache to project.</param>
    /// <param name="options">Optional virtualization options.</param>
    /// <param name="projectionScheduler">Optional scheduler for projection operations.</param>
    /// <param name="toggleGroupCommand">Optional toggle command applied to each row view model.</param>
    /// <param name="configureRow">Optional callback to customize each row view model.</param>
    /// <param name="keyStringSelector">Optional key-to-string selector.</param>
    /// <param name="keyComparer">Optional key comparer.</param>
    /// <returns>A configured <see cref="VirtualGrid{BosSocketModel,Guid,BosSocketModelViewModel}"/>.</returns>
    public static VirtualGrid<BosSocketModel, Guid, BosSocketModelViewModel> CreateGrid(
        ISourceCache<BosSocketModel, Guid> sourceCache,
        VirtualizingRowCollectionOptions<BosSocketModel, Guid, BosSocketModelViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<BosSocketModelViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        // The cache check runs first, so no options are built or copied for a call that then
        // fails.
        if (sourceCache == null)
        {
            // Only a null cache throws. Every other argument may be null and is either defaulted
            // or passed through.
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // Without caller options, defaults are built with the toggle command and row callback
        // already inside the row factory, so the wrapping branch below is skipped. The explicit 60
        // and 3 repeat the defaults of CreateDefaultRowCollectionOptions. The null notification
        // scheduler triggers its fallback chain.
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(
            notificationScheduler: null,
            toggleGroupCommand: toggleGroupCommand,
            configureRow: configureRow,
            pageSize: 60,
            maxTrackedPages: 3);

        // Caller options are used as given unless a toggle command or callback has to be added. In
        // that case a copy is made, so the caller's options object is left untouched and can be
        // shared by several grids. Example: options given with no toggle command and no callback
        // gives effectiveOptions == options; options given with a callback gives the wrapped copy.
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            // Only the properties listed here are carried into the copy. Any other property of the
            // options type takes its default in the new instance, so a newly added option must be
            // listed here to survive the wrapping.
            effectiveOptions = new VirtualizingRowCollectionOptions<BosSocketModel, Guid, BosSocketModelViewModel>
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
                    // The caller's factory still builds the row, and this wrapper only adds to the
                    // result. options.RowViewModelFactory is read on every call, not once when the
                    // copy is made.
                    var viewModel = options.RowViewModelFactory(projection);
                    // The toggle command is filled in only when the row has none, so a command
                    // already set by the caller's factory wins over the argument.
                    if (toggleGroupCommand != null && viewModel.ToggleGroupCommand is null)
                    {
                        // Each row built through this wrapper gets the same command instance.
                        viewModel.ToggleGroupCommand = toggleGroupCommand;
                    }

                    // The callback runs after the toggle command is set, so it can read or replace
                    // ToggleGroupCommand on the row it receives.
                    configureRow?.Invoke(viewModel);
                    // The same instance built by the caller's factory is returned, not a copy.
                    return viewModel;
                }
            };
        }

        // Rows are keyed by SocketId through a static lambda that captures nothing.
        // projectionScheduler, keyStringSelector and keyComparer are passed through as given,
        // nulls included, because this method applies no defaults to them.
        var grid = new VirtualGrid<BosSocketModel, Guid, BosSocketModelViewModel>(
            sourceCache,
            static item => item.SocketId,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);
        // All 16 columns go to the grid, including SocketId, which is hidden by default. Which of
        // them are shown is set elsewhere, for example by WithColumns in CreateDataGrid.
        grid.SetDisplayColumns(Columns.All);
        // The grid goes back to the caller, which owns it from here on.
        return grid;
    }

    /// <summary>
    /// Creates a <see cref="DataGridViewModel{BosSocketModel,Guid,BosSocketModelViewModel}"/>
    /// wired with generated columns and generated grid factory.
    /// </summary>
    /// <param name="sourceCache">Source cache consumed by the generated grid.</param>
    /// <param name="options">Optional virtualization options.</param>
    /// <param name="projectionScheduler">Optional scheduler for projection operations.</param>
    /// <param name="configureRow">
    /// Optional callback to configure each generated row view model instance.
    /// </param>
    /// <param name="keyStringSelector">Optional key-to-string selector.</param>
    /// <param name="keyComparer">Optional key comparer.</param>
    /// <returns>
    /// A ready-to-use data grid view model. The underlying grid is created on subscription.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="sourceCache"/> is null.
    /// </exception>
    public static DataGridViewModel<BosSocketModel, Guid, BosSocketModelViewModel> CreateDataGrid(
        ISourceCache<BosSocketModel, Guid> sourceCache,
        VirtualizingRowCollectionOptions<BosSocketModel, Guid, BosSocketModelViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<BosSocketModelViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        // This overload checks the cache itself, because it calls Connect below.
        if (sourceCache == null)
        {
            // The exception names sourceCache, matching the check in CreateGrid.
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // Starts from the overload without a cache so that the default column lists are set. It
        // then replaces that GridFactory with one that can see this call's arguments. The toggle
        // command still comes from the view model, because this overload takes none.
        var viewModel = CreateDataGrid();
        // Arguments given to this overload take precedence over those the view model passes in.
        viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeySelector, factoryKeyComparer) =>
        {
            // viewModel.RowConfigurator is read each time the factory runs, not when the factory
            // is assigned. So the SetRowConfigurator call below still reaches every grid that this
            // factory builds.
            return CreateGrid(
                cache,
                options ?? factoryOptions,
                projectionScheduler ?? factoryScheduler,
                toggleCommand,
                viewModel.RowConfigurator,
                keyStringSelector ?? factoryKeySelector,
                keyComparer ?? factoryKeyComparer);
        };
        // Set before Connect, so that any grid created from then on sees the callback.
        viewModel.SetRowConfigurator(configureRow);

        // Uses the same lists the overload without a cache put in DefaultAllColumns and
        // DefaultVisibleColumns: 16 available columns, 15 shown, SocketId hidden.
        viewModel.WithColumns(Columns.All, Columns.Visible);

        // Binding the cache comes last, after the factory, row callback and columns are all in
        // place.
        viewModel.Connect(sourceCache);

        // The returned view model is already connected to sourceCache.
        return viewModel;
    }

    /// <summary>
    /// Creates a <see cref="DataGridViewModel{BosSocketModel,Guid,BosSocketModelViewModel}"/>
    /// with generated columns and generated grid factory, without binding a source cache.
    /// </summary>
    /// <returns>
    /// A ready-to-use data grid view model awaiting <see cref="DataGridViewModel{T,TKey,TRowViewModel}.Connect(DynamicData.ISourceCache{T,TKey})"/>.
    /// </returns>
    public static DataGridViewModel<BosSocketModel, Guid, BosSocketModelViewModel> CreateDataGrid()
    {
        // The default column lists are stored on the view model. DefaultVisibleColumns leaves out
        // only SocketId.
        var viewModel = new DataGridViewModel<BosSocketModel, Guid, BosSocketModelViewModel>
        {
            DefaultAllColumns = Columns.All,
            DefaultVisibleColumns = Columns.Visible
        };

        // Passes the view model's arguments straight through. The lambda captures viewModel
        // itself, so the current RowConfigurator is read on each call and a later
        // SetRowConfigurator needs no new factory.
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
        {
            return CreateGrid(
                cache,
                options,
                projectionScheduler,
                toggleCommand,
                viewModel.RowConfigurator,
                keyStringSelector,
                keyComparer);
        };

        // No cache is bound yet. Until Connect receives one, the factory has nothing to project.
        return viewModel;
    }

    /// <summary>
    /// Creates a <see cref="DataGridViewModel{BosSocketModel,Guid,BosSocketModelViewModel}"/>
    /// with generated columns and generated grid factory, without a predefined grid.
    /// </summary>
    /// <param name="sourceCache">Source cache that will be connected.</param>
    /// <param name="configureRow">Optional callback to customize each row view model instance.</param>
    /// <returns>
    /// A ready-to-use data grid view model. The underlying grid is created on subscription.
    /// </returns>
    public static DataGridViewModel<BosSocketModel, Guid, BosSocketModelViewModel> CreateDataGrid(
        ISourceCache<BosSocketModel, Guid> sourceCache,
        Action<BosSocketModelViewModel>? configureRow)
    {
        // Builds options up front with DataGridDefaults.NotificationScheduler. If that is null,
        // the fallback inside CreateDefaultRowCollectionOptions picks Scheduler.Immediate. No
        // toggle command goes into these options, so rows get one only through the wrapping in
        // CreateGrid.
        var options = CreateDefaultRowCollectionOptions(
            DataGridDefaults.NotificationScheduler,
            null,
            configureRow);

        // options is non-null here, so the factory installed by the longer overload uses these
        // options instead of any the view model passes in. Projections run on
        // RxApp.MainThreadScheduler. The key selector and comparer stay null unless the view
        // model's factory call supplies them.
        var viewModel = CreateDataGrid(
            sourceCache,
            keyStringSelector: null,
            keyComparer: null,
            options: options,
            projectionScheduler: RxApp.MainThreadScheduler,
            configureRow: configureRow);

        // The result is connected, like the one from the longer overload it comes from.
        return viewModel;
    }

    /// <summary>
    /// Creates a generated row view model for <see cref="BosSocketModel"/>.
    /// </summary>
    /// <param name="toggleGroupCommand">Optional toggle command assigned to <c>ToggleGroupCommand</c>.</param>
    /// <param name="configureRow">Optional callback to customize the generated row view model instance.</param>
    /// <returns>A configured <see cref="BosSocketModelViewModel"/> instance.</returns>
    public static BosSocketModelViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<BosSocketModelViewModel>? configureRow = null)
    {
        // Each call returns a new, separate row. The toggle command is assigned even when it is
        // null, which leaves the row without one.
        var viewModel = new BosSocketModelViewModel
        {
            ToggleGroupCommand = toggleGroupCommand,
        };

        // The callback runs last, after ToggleGroupCommand is set, so it sees the final command
        // and may replace it.
        configureRow?.Invoke(viewModel);
        // Every row factory in this class ends up calling this method when no caller factory is
        // given.
        return viewModel;
    }

    /// <summary>
    /// Column definitions declared on <see cref="BosSocketModel"/>.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Column definition for the key column.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, Guid> SocketId = new DisplayColumn<BosSocketModel, Guid, Guid>(
            memberPath: "SocketId",
            valueGetter: static model => BosSocketGridMetaData.SocketId(model))
        {
            ColumnHeader = "Id",
            BindingMember = "SocketId",
            MemberPath = "SocketId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.SocketId,
            ViewModelPropertyName = "SocketId",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = false,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>Exchange</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, ExchangeName?> Exchange = new DisplayColumn<BosSocketModel, Guid, ExchangeName?>(
            memberPath: "Exchange",
            valueGetter: static model => BosSocketGridMetaData.Exchange(model))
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
            CellSettingsFactory = static () => new ExchangeColumnSettingsViewModel(),
            CellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => ExchangeNameCellWithSettings.Create(model, settings, header, currentRow)),
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>AccountName</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, string?> AccountName = new DisplayColumn<BosSocketModel, Guid, string?>(
            memberPath: "AccountName",
            valueGetter: static model => BosSocketGridMetaData.AccountName(model))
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
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>Site</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, ExchangeSite?> Site = new DisplayColumn<BosSocketModel, Guid, ExchangeSite?>(
            memberPath: "Site",
            valueGetter: static model => BosSocketGridMetaData.Site(model))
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
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>IsOnline</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, bool?> IsOnline = new DisplayColumn<BosSocketModel, Guid, bool?>(
            memberPath: "IsOnline",
            valueGetter: static model => BosSocketGridMetaData.IsOnline(model))
        {
            ColumnHeader = "Is Online",
            BindingMember = "IsOnline",
            MemberPath = "IsOnline",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsOnline,
            ViewModelPropertyName = "IsOnline",
            ColumnIndex = 4,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>IsAuthenticated</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, bool?> IsAuthenticated = new DisplayColumn<BosSocketModel, Guid, bool?>(
            memberPath: "IsAuthenticated",
            valueGetter: static model => BosSocketGridMetaData.IsAuthenticated(model))
        {
            ColumnHeader = "Is Authenticated",
            BindingMember = "IsAuthenticated",
            MemberPath = "IsAuthenticated",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsAuthenticated,
            ViewModelPropertyName = "IsAuthenticated",
            ColumnIndex = 5,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>IsConnected</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, bool?> IsConnected = new DisplayColumn<BosSocketModel, Guid, bool?>(
            memberPath: "IsConnected",
            valueGetter: static model => BosSocketGridMetaData.IsConnected(model))
        {
            ColumnHeader = "Is Connected",
            BindingMember = "IsConnected",
            MemberPath = "IsConnected",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsConnected,
            ViewModelPropertyName = "IsConnected",
            ColumnIndex = 6,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>IsOpen</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, bool?> IsOpen = new DisplayColumn<BosSocketModel, Guid, bool?>(
            memberPath: "IsOpen",
            valueGetter: static model => BosSocketGridMetaData.IsOpen(model))
        {
            ColumnHeader = "Is Open",
            BindingMember = "IsOpen",
            MemberPath = "IsOpen",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.IsOpen,
            ViewModelPropertyName = "IsOpen",
            ColumnIndex = 7,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<bool?>,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>NumberOfSubscriptions</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, int> NumberOfSubscriptions = new DisplayColumn<BosSocketModel, Guid, int>(
            memberPath: "NumberOfSubscriptions",
            valueGetter: static model => BosSocketGridMetaData.NumberOfSubscriptions(model))
        {
            ColumnHeader = "No. Subscriptions",
            BindingMember = "NumberOfSubscriptions",
            MemberPath = "NumberOfSubscriptions",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.NumberOfSubscriptions,
            ViewModelPropertyName = "NumberOfSubscriptions",
            ColumnIndex = 8,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<int>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>MessagesInLastMinute</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, int> MessagesInLastMinute = new DisplayColumn<BosSocketModel, Guid, int>(
            memberPath: "MessagesInLastMinute",
            valueGetter: static model => BosSocketGridMetaData.MessagesInLastMinute(model))
        {
            ColumnHeader = "Messages / Min",
            BindingMember = "MessagesInLastMinute",
            MemberPath = "MessagesInLastMinute",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MessagesInLastMinute,
            ViewModelPropertyName = "MessagesInLastMinute",
            ColumnIndex = 9,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<int>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>MessageQueueCount</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, int> MessageQueueCount = new DisplayColumn<BosSocketModel, Guid, int>(
            memberPath: "MessageQueueCount",
            valueGetter: static model => BosSocketGridMetaData.MessageQueueCount(model))
        {
            ColumnHeader = "Message Queue Count",
            BindingMember = "MessageQueueCount",
            MemberPath = "MessageQueueCount",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.MessageQueueCount,
            ViewModelPropertyName = "MessageQueueCount",
            ColumnIndex = 10,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<int>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>DataPacketsInLastMinute</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, int> DataPacketsInLastMinute = new DisplayColumn<BosSocketModel, Guid, int>(
            memberPath: "DataPacketsInLastMinute",
            valueGetter: static model => BosSocketGridMetaData.DataPacketsInLastMinute(model))
        {
            ColumnHeader = "Data Packets / Min",
            BindingMember = "DataPacketsInLastMinute",
            MemberPath = "DataPacketsInLastMinute",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.DataPacketsInLastMinute,
            ViewModelPropertyName = "DataPacketsInLastMinute",
            ColumnIndex = 11,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<int>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>DataQueueCount</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, int> DataQueueCount = new DisplayColumn<BosSocketModel, Guid, int>(
            memberPath: "DataQueueCount",
            valueGetter: static model => BosSocketGridMetaData.DataQueueCount(model))
        {
            ColumnHeader = "Data Queue Count",
            BindingMember = "DataQueueCount",
            MemberPath = "DataQueueCount",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.DataQueueCount,
            ViewModelPropertyName = "DataQueueCount",
            ColumnIndex = 12,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<int>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>Name</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, string> Name = new DisplayColumn<BosSocketModel, Guid, string>(
            memberPath: "Name",
            valueGetter: static model => BosSocketGridMetaData.Name(model))
        {
            ColumnHeader = "Name",
            BindingMember = "Name",
            MemberPath = "Name",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Name,
            ViewModelPropertyName = "Name",
            ColumnIndex = 13,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>Description</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, string> Description = new DisplayColumn<BosSocketModel, Guid, string>(
            memberPath: "Description",
            valueGetter: static model => BosSocketGridMetaData.Description(model))
        {
            ColumnHeader = "Description",
            BindingMember = "Description",
            MemberPath = "Description",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Description,
            ViewModelPropertyName = "Description",
            ColumnIndex = 14,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Column definition for the <c>WsBaseUrl</c> property.
        /// </summary>
        public static readonly DisplayColumn<BosSocketModel, Guid, string> WsBaseUrl = new DisplayColumn<BosSocketModel, Guid, string>(
            memberPath: "WsBaseUrl",
            valueGetter: static model => BosSocketGridMetaData.WsBaseUrl(model))
        {
            ColumnHeader = "WsBaseUrl",
            BindingMember = "WsBaseUrl",
            MemberPath = "WsBaseUrl",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.WsBaseUrl,
            ViewModelPropertyName = "WsBaseUrl",
            ColumnIndex = 15,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            AutoCellWrapperFactory = new CellFactory(static (model, settings, header, currentRow) => BosSocketModelAutoCellViewModel.Create(model, settings, header, currentRow)),
        };

        /// <summary>
        /// Gets all generated <see cref="DisplayColumn{BosSocketModel,Guid,TValue}"/> definitions.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketModel, Guid>> All = new DisplayColumn<BosSocketModel, Guid>[]
        {
            SocketId,
            Exchange,
            AccountName,
            Site,
            IsOnline,
            IsAuthenticated,
            IsConnected,
            IsOpen,
            NumberOfSubscriptions,
            MessagesInLastMinute,
            MessageQueueCount,
            DataPacketsInLastMinute,
            DataQueueCount,
            Name,
            Description,
            WsBaseUrl
        };

        /// <summary>
        /// Gets the subset of generated columns that are visible by default.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketModel, Guid>> Visible = new DisplayColumn<BosSocketModel, Guid>[]
        {
            Exchange,
            AccountName,
            Site,
            IsOnline,
            IsAuthenticated,
            IsConnected,
            IsOpen,
            NumberOfSubscriptions,
            MessagesInLastMinute,
            MessageQueueCount,
            DataPacketsInLastMinute,
            DataQueueCount,
            Name,
            Description,
            WsBaseUrl
        };

        /// <summary>
        /// Gets generated columns that permit exporting.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketModel, Guid>> Exportable = new DisplayColumn<BosSocketModel, Guid>[]
        {
        };

        /// <summary>
        /// Gets generated columns that permit grouping.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketModel, Guid>> Groupable = new DisplayColumn<BosSocketModel, Guid>[]
        {
            Exchange,
            AccountName,
            Site,
            IsOnline,
            IsAuthenticated,
            IsConnected,
            IsOpen,
            Name,
            Description,
            WsBaseUrl
        };

        /// <summary>
        /// Gets generated columns that permit sorting.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<BosSocketModel, Guid>> Sortable = new DisplayColumn<BosSocketModel, Guid>[]
        {
            Exchange,
            AccountName,
            Site,
            IsOnline,
            IsAuthenticated,
            IsConnected,
            IsOpen,
            NumberOfSubscriptions,
            MessagesInLastMinute,
            MessageQueueCount,
            DataPacketsInLastMinute,
            DataQueueCount,
            Name,
            Description,
            WsBaseUrl
        };

        /// <summary>
        /// The key column for the model type <see cref="BosSocketModel"/>.
        /// </summary>
        public static DisplayColumn<BosSocketModel, Guid> Key => SocketId;
    }

    /// <summary>
    /// Strongly typed accessors for the generated row view model type.
    /// </summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// Each field holds the same delegate instance as its counterpart in Delegates, read when
        /// this class's static fields are initialized. Columns sets its ViewModelAccessorDelegate
        /// values from Delegates directly, so those do not depend on this outer class being
        /// initialized.
        /// </summary>
        public static readonly Func<BosSocketModelViewModel, Guid> SocketId = Delegates.SocketId;
        public static readonly Func<BosSocketModelViewModel, ExchangeName?> Exchange = Delegates.Exchange;
        public static readonly Func<BosSocketModelViewModel, string?> AccountName = Delegates.AccountName;
        public static readonly Func<BosSocketModelViewModel, ExchangeSite?> Site = Delegates.Site;
        public static readonly Func<BosSocketModelViewModel, bool?> IsOnline = Delegates.IsOnline;
        public static readonly Func<BosSocketModelViewModel, bool?> IsAuthenticated = Delegates.IsAuthenticated;
        public static readonly Func<BosSocketModelViewModel, bool?> IsConnected = Delegates.IsConnected;
        public static readonly Func<BosSocketModelViewModel, bool?> IsOpen = Delegates.IsOpen;
        /// <summary>
        /// Returns the row view model's stored count, not a count taken from the model's
        /// collection.
        /// </summary>
        public static readonly Func<BosSocketModelViewModel, int> NumberOfSubscriptions = Delegates.NumberOfSubscriptions;
        public static readonly Func<BosSocketModelViewModel, int> MessagesInLastMinute = Delegates.MessagesInLastMinute;
        public static readonly Func<BosSocketModelViewModel, int> MessageQueueCount = Delegates.MessageQueueCount;
        public static readonly Func<BosSocketModelViewModel, int> DataPacketsInLastMinute = Delegates.DataPacketsInLastMinute;
        public static readonly Func<BosSocketModelViewModel, int> DataQueueCount = Delegates.DataQueueCount;
        public static readonly Func<BosSocketModelViewModel, string>? Name = Delegates.Name;
        public static readonly Func<BosSocketModelViewModel, string>? Description = Delegates.Description;
        public static readonly Func<BosSocketModelViewModel, string>? WsBaseUrl = Delegates.WsBaseUrl;

        /// <summary>
        /// Kept in its own nested class, so its static fields are initialized separately. Reading
        /// any one of them first runs all of these initializers, which is what lets both Columns
        /// and ColumnAccessors refer to them.
        /// </summary>
        public static class Delegates
        {
            /// <summary>
            /// Each delegate is a static lambda that reads one property of the row view model, not
            /// of BosSocketModel. It therefore returns whatever value the row view model holds at
            /// the time of the call.
            /// </summary>
            public static readonly Func<BosSocketModelViewModel, Guid> SocketId = static vm => vm.SocketId;
            public static readonly Func<BosSocketModelViewModel, ExchangeName?> Exchange = static vm => vm.Exchange;
            public static readonly Func<BosSocketModelViewModel, string?> AccountName = static vm => vm.AccountName;
            public static readonly Func<BosSocketModelViewModel, ExchangeSite?> Site = static vm => vm.Site;
            public static readonly Func<BosSocketModelViewModel, bool?> IsOnline = static vm => vm.IsOnline;
            public static readonly Func<BosSocketModelViewModel, bool?> IsAuthenticated = static vm => vm.IsAuthenticated;
            public static readonly Func<BosSocketModelViewModel, bool?> IsConnected = static vm => vm.IsConnected;
            public static readonly Func<BosSocketModelViewModel, bool?> IsOpen = static vm => vm.IsOpen;
            /// <summary>
            /// Reads the row view model's own NumberOfSubscriptions property. The matching getter
            /// at the top of this class computes the count from the model's Subscriptions instead.
            /// </summary>
            public static readonly Func<BosSocketModelViewModel, int> NumberOfSubscriptions = static vm => vm.NumberOfSubscriptions;
            public static readonly Func<BosSocketModelViewModel, int> MessagesInLastMinute = static vm => vm.MessagesInLastMinute;
            public static readonly Func<BosSocketModelViewModel, int> MessageQueueCount = static vm => vm.MessageQueueCount;
            public static readonly Func<BosSocketModelViewModel, int> DataPacketsInLastMinute = static vm => vm.DataPacketsInLastMinute;
            public static readonly Func<BosSocketModelViewModel, int> DataQueueCount = static vm => vm.DataQueueCount;
            public static readonly Func<BosSocketModelViewModel, string>? Name = static vm => vm.Name;
            public static readonly Func<BosSocketModelViewModel, string>? Description = static vm => vm.Description;
            public static readonly Func<BosSocketModelViewModel, string>? WsBaseUrl = static vm => vm.WsBaseUrl;
        }
    }

    /// <summary>
    /// These comparers order enum values by member text rather than by numeric value. Sorting
    /// therefore follows the names in ordinal character order.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Maps each listed member to its identifier text. The fallback covers values with no arm,
        /// such as a number cast to the enum. ToString then returns the number as text, and digits
        /// order before every uppercase letter in an ordinal comparison, so such values sort ahead
        /// of the named ones.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value) => value switch
        {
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
            MITEVEX.WebService.Models.ExchangeName.All => "All",
            _ => value.ToString() ?? string.Empty,
        };

        /// <summary>
        /// Uses the same scheme for ExchangeSite: Live and Test map to their names, and anything
        /// else maps to its ToString text.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeSite(MITEVEX.WebService.Models.ExchangeSite value) => value switch
        {
            MITEVEX.WebService.Models.ExchangeSite.Live => "Live",
            MITEVEX.WebService.Models.ExchangeSite.Test => "Test",
            _ => value.ToString() ?? string.Empty,
        };

        /// <summary>
        /// Orders null before any value and treats two nulls as equal. It then compares member text
        /// with string.CompareOrdinal, which compares UTF-16 code units without culture rules.
        /// Example: All against None compares 'A' (65) with 'N' (78) and gives a negative result,
        /// so All sorts first. A name that begins with a lowercase letter sorts after every name
        /// that begins with an uppercase one.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(MITEVEX.WebService.Models.ExchangeName? left, MITEVEX.WebService.Models.ExchangeName? right)
        {
            // Nulls are handled first because reading left.Value or right.Value on a null nullable
            // would throw.
            if (left is null)
            {
                return right is null ? 0 : -1;
            }

            // left is known to be non-null here, so a null right sorts before it.
            if (right is null)
            {
                return 1;
            }

            // Both sides go through the same text mapping, so values outside the switch are
            // compared by their ToString text as well.
            string leftText = GetEnumText_SW_WebService_Models_ExchangeName(left.Value);
            string rightText = GetEnumText_SW_WebService_Models_ExchangeName(right.Value);
            // Only the sign of the result matters. CompareOrdinal may return any negative or
            // positive number, not just -1 and 1.
            return string.CompareOrdinal(leftText, rightText);
        }

        /// <summary>
        /// Follows the same rules as the ExchangeName comparer. Example: Live against Test compares
        /// 'L' (76) with 'T' (84), so Live sorts before Test, and a null Site sorts before both.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeSite_(MITEVEX.WebService.Models.ExchangeSite? left, MITEVEX.WebService.Models.ExchangeSite? right)
        {
            // Same null-first order as above, so a missing site sorts before both named sites.
            if (left is null)
            {
                return right is null ? 0 : -1;
            }

            if (right is null)
            {
                return 1;
            }

            // The text mapping gives Live and Test their own names, so their order is decided by
            // the first character.
            string leftText = GetEnumText_SW_WebService_Models_ExchangeSite(left.Value);
            string rightText = GetEnumText_SW_WebService_Models_ExchangeSite(right.Value);
            return string.CompareOrdinal(leftText, rightText);
        }
    }

    /// <summary>
    /// These aggregators produce a group's combined enum value: the shared value when every row
    /// agrees, otherwise null.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Walks the values once and stops at the first mismatch. Examples: [None, None] returns
        /// None. [None, All, None] returns null on reaching All, without reading the third value.
        /// An empty sequence returns null.
        /// </summary>
        public static MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<MITEVEX.WebService.Models.ExchangeName?> values)
        {
            // first starts as null, so an empty input falls through the loop and returns null.
            MITEVEX.WebService.Models.ExchangeName? first = null;
            // hasFirst is needed because first may be a real null. Testing first == null could not
            // tell "nothing read yet" apart from "the first value was null".
            var hasFirst = false;
            // The sequence is enumerated only once, and possibly only in part.
            foreach (var value in values)
            {
                if (!hasFirst)
                {
                    // The first element, null or not, becomes the value that every later element
                    // is checked against.
                    first = value;
                    hasFirst = true;
                    continue;
                }

                // EqualityComparer<T?>.Default treats two nulls as equal and a null as different
                // from any value. So [null, null] gives null by agreement, while [null, None]
                // gives null by mismatch.
                if (!EqualityComparer<MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(first, value))
                {
                    // A mismatch ends the loop at once, so the remaining values are not read.
                    return null;
                }
            }

            // Reached when every value matched the first, or when the sequence was empty. A null
            // result can therefore mean mixed values, no values or all-null values; callers cannot
            // tell these apart.
            return first;
        }

        /// <summary>
        /// Same logic as the ExchangeName aggregator. Examples: [Live, Live] returns Live. [Live,
        /// Test] returns null at the second value. [null, Live] returns null, because a nullable
        /// null does not equal Live.
        /// </summary>
        public static MITEVEX.WebService.Models.ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(IEnumerable<MITEVEX.WebService.Models.ExchangeSite?> values)
        {
            // Starts as null so that an empty group yields null.
            MITEVEX.WebService.Models.ExchangeSite? first = null;
            var hasFirst = false;
            // Values are read in the order the caller supplies, but the result does not depend on
            // that order.
            foreach (var value in values)
            {
                // The flag, not a null test, marks that the first value has been read, because
                // that value may itself be null.
                if (!hasFirst)
                {
                    first = value;
                    hasFirst = true;
                    continue;
                }

                // Compares with the nullable-aware default comparer, so null and a site value
                // count as different.
                if (!EqualityComparer<MITEVEX.WebService.Models.ExchangeSite?>.Default.Equals(first, value))
                {
                    // Any disagreement within the group makes the aggregate null.
                    return null;
                }
            }

            // Returns the agreed site, or null for an empty group or a group with only null
            // values.
            return first;
        }
    }
}
