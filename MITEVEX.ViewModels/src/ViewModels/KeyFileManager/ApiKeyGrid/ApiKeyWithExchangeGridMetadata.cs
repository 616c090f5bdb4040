/*
 * Defines the API-key grid for ApiKeyWithExchange rows. The rows' values come from private static
 * getters, one per column, marked by the attributes on them, and the nested Columns class wraps
 * each getter in a DisplayColumn that carries its header, index, sort, group, hide and aggregation
 * settings. Group rows are summarised by AggregateLoadUnload and AggregateLoadingStatus for the
 * two load-status columns and by EnumAggregators for the exchange name and site. EnumComparers
 * orders the enum columns by member name. The factory methods build row options, a VirtualGrid
 * keyed on UniqueId, and a DataGridViewModel whose GridFactory calls back into CreateGrid, which
 * applies the toggle command and row configurator to each row as it is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using BoolColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.BoolColumn;
using CellFactory = System.Func<object, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel, VirtualGrid.Common.IRowViewModel, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase>;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;

/// <summary>
/// Ties this metadata class to ApiKeyWithExchange. Each private getter below holds one column's
/// value logic, and the DisplayColumn of the same name in Columns calls it through its valueGetter,
/// so a change to a getter changes that column's cells, sorting and grouping input.
/// </summary>
[VirtualGridMetadata(typeof(ApiKeyWithExchange), GenerateViewModel = true)]
public class ApiKeyWithExchangeGridMetadata
{
    /// <summary>
    /// Marks UniqueId as the row key. CreateGrid keys the VirtualGrid on the same property and
    /// Columns.Key points at this column. Because it is hidden by default and neither sortable nor
    /// groupable, it appears in All but not in Visible, Sortable or Groupable.
    /// </summary>
    [KeyColumn]
    [GridColumn("UniqueId", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static string UniqueId(ApiKeyWithExchange m) => m.UniqueId;

    /// <summary>
    /// Exchange uses its own column type and settings view model. Its DisplayColumn adds a settings
    /// factory and an ExchangeNameCellWithSettings cell wrapper, and group rows use the
    /// exchange-name aggregator, which keeps a value only when every row in the group has the same
    /// exchange.
    /// </summary>
    [GridColumn("Exchange", AllowGroup = true, ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    private static ExchangeName? ExchangeName(ApiKeyWithExchange m) => m.ExchangeName;

    /// <summary>
    /// Account can't be hidden. It is sortable but not groupable, and its DisplayColumn uses the
    /// general AggregationHelpers.Aggregate for group rows.
    /// </summary>
    [GridColumn("Account", CanBeHidden = false)]
    private static string Account(ApiKeyWithExchange m) => m.Account;
    
    /// <summary>
    /// A calculated column. Group rows take their value from Aggregators.BoolAllTrueAggregator,
    /// named here by type and method, and render with AutoColumn, not the BoolColumn used for
    /// ordinary rows.
    /// </summary>
    [GridCalculatedColumn("Valid", ColumnType = typeof(BoolColumn), AllowGroup = true, AggregatorType = typeof(Aggregators), AggregatorMethodName = "BoolAllTrueAggregator", CanBeHidden = false, GroupCellColumnType = typeof(AutoColumn))]
    private static bool? ApiKeyIsValid(ApiKeyWithExchange m) => m.ApiKeyIsValid;

    /// <summary>
    /// Returns the same text for every row, so the cell's content doesn't depend on the row's data.
    /// With Aggregate = false, its DisplayColumn sets no Aggregation and group rows get no value
    /// for it.
    /// </summary>
    [GridColumn("Edit", ColumnType = typeof(AutoColumn), Aggregate = false, CanBeHidden = false)]
    private static string Edit(ApiKeyWithExchange c) => "Edit";

    /// <summary>
    /// Reads LoadedStatus, the same property the hidden LoadStatus column reads further down. The
    /// two columns differ in cell type and group aggregation: this one uses AggregateLoadUnload,
    /// where Error wins only if it is the first distinct value left after the None, Queued and
    /// Loading checks.
    /// </summary>
    [GridCalculatedColumn("Load / Unload", ColumnType = typeof(AutoColumn), AllowGroup = true, AggregatorType = typeof(ApiKeyWithExchangeGridMetadata), AggregatorMethodName = "AggregateLoadUnload", CanBeHidden = false, GroupCellColumnType = typeof(AutoColumn))]
    private static SWExchangeLoadingStatus? LoadUnload(ApiKeyWithExchange m) => m.LoadedStatus;

    /// <summary>
    /// Hidden by default but groupable. A group row shows a site only when all of its rows share
    /// it, and shows null otherwise.
    /// </summary>
    [GridColumn("Site", AllowGroup = true, VisibleByDefault = false)]
    private static ExchangeSite? ExchangeSite(ApiKeyWithExchange m) => m.ExchangeSite;

    /// <summary>
    /// Null when the row has no ApiKey. The other ApiKey-backed getters below (Expiry, UserId,
    /// Name, Created) follow the same rule.
    /// </summary>
    [GridColumn("Description", AllowGroup = true, VisibleByDefault = false)]
    private static string? Description(ApiKeyWithExchange m) => m.ApiKey?.Description;

    /// <summary>
    /// Splits the stored tag text on '|', so "a|b" gives ["a", "b"]. Null, empty or whitespace-only
    /// text gives an empty array, never null and never one blank tag. Split keeps empty entries, so
    /// "a||b" gives three items with an empty middle one.
    /// </summary>
    [GridColumn("Tags", ColumnType = typeof(TagsColumn), AllowGroup = true)]
    private static IEnumerable<string> Tags(ApiKeyWithExchange m) => string.IsNullOrWhiteSpace(m.Tags) ? Array.Empty<string>() : m.Tags.Split('|');

    /// <summary>
    /// Shown by default and sortable but not groupable. Groups use the general aggregation helper.
    /// </summary>
    [GridColumn("Permissions")]
    private static string? Permissions(ApiKeyWithExchange m) => m.Permissions;

    /// <summary>
    /// Shown by default like Permissions, with the same sort, group and aggregation settings.
    /// </summary>
    [GridColumn("Validation Result")]
    private static string? ValidationResult(ApiKeyWithExchange m) => m.ValidationResult;

    /// <summary>
    /// Expiry, UserId, Name and Created are all hidden by default, and each is null for rows
    /// without an ApiKey.
    /// </summary>
    [GridColumn("Expiry", VisibleByDefault = false)]
    private static DateTime? Expiry(ApiKeyWithExchange m) => m.ApiKey?.Expiry;

    [GridColumn("User ID", VisibleByDefault = false)]
    private static long? UserId(ApiKeyWithExchange m) => m.ApiKey?.UserID;

    [GridColumn("Name", VisibleByDefault = false)]
    private static string? Name(ApiKeyWithExchange m) => m.ApiKey?.Name;    

    [GridColumn("Created", VisibleByDefault = false)]
    private static DateTime? Created(ApiKeyWithExchange m) => m.ApiKey?.Created;    

    /// <summary>
    /// Ordinary rows render as BoolColumn while group rows render as TextColumn. The column is
    /// groupable, so rows can be split into true, false and null groups.
    /// </summary>
    [GridColumn("Last Loaded", ColumnType = typeof(BoolColumn), AllowGroup = true, GroupCellColumnType = typeof(TextColumn))]
    private static bool? LastLoaded(ApiKeyWithExchange m) => m.LastLoaded;

    /// <summary>
    /// Same source value as Load / Unload, but group rows use AggregateLoadingStatus, which lets
    /// Error in any row override every other status. The column is hidden by default and has its
    /// own load-state column type.
    /// </summary>
    [GridCalculatedColumn("LoadStatus", ColumnType = typeof(SWExchangeLoadStateColumn), AllowGroup = true, AggregatorType = typeof(ApiKeyWithExchangeGridMetadata), AggregatorMethodName = "AggregateLoadingStatus", VisibleByDefault = false)]
    private static SWExchangeLoadingStatus? LoadStatus(ApiKeyWithExchange m) => m.LoadedStatus;

    /// <summary>
    /// Order and position counts are nullable, hidden by default, shown as text and not aggregated
    /// for group rows.
    /// </summary>
    [GridColumn("Order Count", ColumnType = typeof(TextColumn), VisibleByDefault = false)]
    private static int? OpenOrders(ApiKeyWithExchange m) => m.OpenOrders;

    [GridColumn("Position Count", ColumnType = typeof(TextColumn), VisibleByDefault = false)]
    private static int? OpenPositions(ApiKeyWithExchange m) => m.OpenPositions;

    /// <summary>
    /// Hidden by default, shown through AutoColumn, and not aggregated, so group rows never combine
    /// several rows' error messages.
    /// </summary>
    [GridColumn("Error", ColumnType = typeof(AutoColumn), Aggregate = false, VisibleByDefault = false)]
    private static string? LoadErrorMessage(ApiKeyWithExchange m) => m.LoadErrorMessage;
 

    /// <summary>
    /// Summarises a group's load statuses by priority. Any None makes the group None; otherwise any
    /// Queued gives Queued; otherwise any Loading gives Loading; otherwise the first distinct value
    /// in input order is returned. For example, [Done, Loading, Done] gives Loading, [Done,
    /// PartiallyLoaded] gives Done, and [null, Done] gives null. Null or empty input gives null.
    /// Any exception is logged once under this method's name and becomes a null group value.
    /// </summary>
    public static SWExchangeLoadingStatus? AggregateLoadUnload(IEnumerable<SWExchangeLoadingStatus?> values)
    {
        try
        {
            // values is enumerated here and again by Distinct, so the sequence must give the same
            // items each time it is read.
            if (values == null || !values.Any()) return null;
            // Distinct keeps first-seen order. That order decides the fallback result when no
            // priority status is present: [PartiallyLoaded, Done] returns PartiallyLoaded, while
            // [Done, PartiallyLoaded] returns Done.
            var list = values.Distinct().ToList();
            
            // The order of these three checks is the priority. None beats Queued, which beats
            // Loading, wherever each appears in the input, so [Loading, Queued, None] gives None.
            if (list.Contains(SWExchangeLoadingStatus.None)) return SWExchangeLoadingStatus.None;
            if (list.Contains(SWExchangeLoadingStatus.Queued)) return SWExchangeLoadingStatus.Queued;
            if (list.Contains(SWExchangeLoadingStatus.Loading)) return SWExchangeLoadingStatus.Loading;
            
            // Reached only when None, Queued and Loading are all absent. The list can't be empty
            // here, because empty input returned above. The result is the first distinct value,
            // which may be null, Error, Done or any other status.
            return list.Count >= 1 ? list.First() : null;
        }
        catch (Exception ex)
        {
            // Logs the message once, not on every aggregation pass, and then gives the grid a null
            // group value instead of letting the exception reach it.
            GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(AggregateLoadUnload));
            return null;
        }
    }
    
    /// <summary>
    /// Same as AggregateLoadUnload except that an Error in any row makes the whole group Error
    /// first. For example, [Queued, Error] gives Error here, while the Load / Unload column shows
    /// Queued for the same rows. Null or empty input gives null, and exceptions are logged once and
    /// become null.
    /// </summary>
    public static SWExchangeLoadingStatus? AggregateLoadingStatus(IEnumerable<SWExchangeLoadingStatus?> values)
    {
        try
        {
            if (values == null || !values.Any()) return null;
            // Checked before delegating so that Error outranks even None. AggregateLoadUnload
            // alone would return None for [None, Error].
            if (values.Any(x => x == SWExchangeLoadingStatus.Error)) return SWExchangeLoadingStatus.Error;

            // Everything without an Error goes through the same None, Queued, Loading priority as
            // the Load / Unload column, so for error-free groups the two columns agree.
            return AggregateLoadUnload(values);
        }
        catch (Exception ex)
        {
            // Logged under this method's own name. Exceptions raised inside the delegated call are
            // caught and logged by AggregateLoadUnload itself and come back as null, not here.
            GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(AggregateLoadingStatus));
            return null;
        }
    }

    /// <summary>
    /// Builds row options with 60-row pages and up to 3 tracked pages unless the arguments say
    /// otherwise. The notification scheduler falls back from the argument to
    /// DataGridDefaults.NotificationScheduler and then to Scheduler.Immediate, so it is never null.
    /// The row factory ignores the projection it receives and builds a fresh view model on each
    /// call through CreateRowViewModel, using the toggle command and configurator captured here.
    /// </summary>
    public static VirtualizingRowCollectionOptions<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null, ICommand? toggleGroupCommand = null, 
        Action<ApiKeyWithExchangeViewModel>? configureRow = null, int pageSize = 60, int maxTrackedPages = 3)
    {
        return new VirtualizingRowCollectionOptions<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    /// <summary>
    /// An expression-bodied property, so each read builds a new options object with the defaults
    /// above. Changing one instance doesn't affect later reads.
    /// </summary>
    public static VirtualizingRowCollectionOptions<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds a VirtualGrid over sourceCache, keyed on UniqueId, with all twenty columns set for
    /// display. A null sourceCache throws ArgumentNullException before anything is built. Without
    /// options, the defaults are used, with the toggle command and configurator passed to
    /// CreateRowViewModel. With options but neither extra, the options are used as given. With
    /// options plus a toggle command or configurator, a new options object is built whose row
    /// factory wraps the supplied one.
    /// </summary>
    public static VirtualGrid<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> CreateGrid(
        ISourceCache<ApiKeyWithExchange, string> sourceCache,
        VirtualizingRowCollectionOptions<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<ApiKeyWithExchangeViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // When options is null, these defaults already carry the toggle command and configurator,
        // and the copy below doesn't run.
        var rowOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // Runs only for caller-supplied options plus at least one extra. Building a new object
        // leaves the caller's options unmodified, so one options instance can serve several grids
        // without picking up this grid's configurator or command.
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            rowOptions = new VirtualizingRowCollectionOptions<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel>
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
                    // The caller's own factory builds the row first, so whatever setup it does is
                    // done before the extras below are applied.
                    var row = options.RowViewModelFactory(projection);

                    // A command already set by the caller's factory takes precedence. The passed
                    // command only fills a null slot.
                    if (toggleGroupCommand is not null && row.ToggleGroupCommand is null)
                    {
                        row.ToggleGroupCommand = toggleGroupCommand;
                    }

                    // The configurator runs last, after the command is settled, so it sees the
                    // final row and can still change its command.
                    configureRow?.Invoke(row);

                    return row;
                }
            };
        }
        

        // The key selector here must agree with the UniqueId key column and Columns.Key. The
        // projection scheduler, key string selector and key comparer are passed through as given,
        // null included.
        var grid = new VirtualGrid<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel>(
            sourceCache,
            item => item.UniqueId,
            projectionScheduler,
            rowOptions,
            keyStringSelector,
            keyComparer);

        // Sets the full list of twenty columns for display. CreateDataGrid supplies the visible
        // subset separately through WithColumns.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Builds a connected DataGridViewModel. Its grid factory prefers this call's options,
    /// projection scheduler, key selector and comparer over the values the view model passes in at
    /// build time, and uses the view model's value for each one left null. The factory reads
    /// viewModel.RowConfigurator each time it runs, not when it is assigned, so grids it builds get
    /// the configurator set further down. The order is: factory, configurator, columns, then
    /// Connect.
    /// </summary>
    public static DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> CreateDataGrid(
        ISourceCache<ApiKeyWithExchange, string> sourceCache,
        VirtualizingRowCollectionOptions<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<ApiKeyWithExchangeViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        // Checked first so that a null cache fails here, before any view model is created.
        if (sourceCache is null)
            throw new ArgumentNullException(nameof(sourceCache));
        // Starts from the parameterless overload for its default column lists, then replaces the
        // GridFactory that overload set.
        var viewModel = CreateDataGrid();
        // options ?? gridOptions means caller options, when given, override whatever options the
        // view model supplies. The toggle command always comes from the view model, and the row
        // configurator is read from it when a grid is built.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridScheduler, gridKeySelector, gridKeyComparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? gridScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? gridKeySelector, keyComparer ?? gridKeyComparer);
        
        // Set ahead of Connect, so the configurator is in place for any grid the factory builds
        // from then on.
        viewModel.SetRowConfigurator(configureRow);
        // Passes the full column list and the nine default-visible columns to the view model.
        viewModel.WithColumns(Columns.All, Columns.Visible);
        // Connects the same cache that was null-checked above. Grids built later through the
        // factory use the cache the view model passes to it.
        viewModel.Connect(sourceCache);
        
        return viewModel;
    }
    
    /// <summary>
    /// Builds an unconnected view model with the default column lists and a GridFactory that passes
    /// every build argument straight to CreateGrid. The row configurator is read from the view
    /// model each time a grid is built, so setting it later still reaches new grids.
    /// </summary>
    public static DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel>  CreateDataGrid()
    {
        var viewModel =  new DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel>();
        
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);
    
        return viewModel;
    }
    
    /// <summary>
    /// Convenience overload. The notification scheduler comes from DataGridDefaults, and the
    /// default options fall back to Scheduler.Immediate when that is null. Projections run on
    /// RxApp.MainThreadScheduler, and key selector and comparer are left to the view model.
    /// </summary>
    public static DataGridViewModel<ApiKeyWithExchange, string, ApiKeyWithExchangeViewModel> CreateDataGrid(ISourceCache<ApiKeyWithExchange, string> sourceCache,  Action<ApiKeyWithExchangeViewModel>? configureRow)
    {
        var options = CreateDefaultRowCollectionOptions(DataGridDefaults.NotificationScheduler);
        return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow);
    }

    /// <summary>
    /// Builds one row view model with its toggle command set to the passed value, null included,
    /// and then runs the configurator, so a configurator can replace the command or set anything
    /// else on the row. The default options' row factory calls this for every row.
    /// </summary>
    public static ApiKeyWithExchangeViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<ApiKeyWithExchangeViewModel>? configureRow = null)
    {
        var vm = new ApiKeyWithExchangeViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };

        if (configureRow is not null)
        {
            configureRow(vm);
        }

        return vm;
    }

    /// <summary>Column definitions generated from [GridColumn] and [GridCalculatedColumn] attributes.</summary>
    public static class Columns
    {
            /// <summary>
            /// ColumnIndex values run from 0 to 19 in the same order as the All list below. Each
            /// value getter calls the private getter of the same name in the outer class, and each
            /// view model accessor reads the row view model's property of the same name, so header,
            /// binding member and property name must stay in step when a column is renamed.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> UniqueId = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "UniqueId",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.UniqueId(model))
                    {
                        ColumnHeader = @"UniqueId",
                        BindingMember = @"UniqueId",
                        MemberPath = @"UniqueId",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.UniqueId,
                        ViewModelPropertyName = @"UniqueId",
                        ColumnIndex = 0,
                        AllowGroupBy = false,
                        AllowSortBy = false,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Enum columns set IsEnum and an EnumComparer, which sorts by member name, not numeric
            /// value. This column also gets a new ExchangeColumnSettingsViewModel from
            /// CellSettingsFactory on each call, and its cells are wrapped by
            /// ExchangeNameCellWithSettings.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, ExchangeName?> ExchangeName = new DisplayColumn<ApiKeyWithExchange, string, ExchangeName?>(
                        memberPath: "ExchangeName",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.ExchangeName(model))
                    {
                        ColumnHeader = @"Exchange",
                        BindingMember = @"ExchangeName",
                        MemberPath = @"ExchangeName",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.ExchangeName,
                        ViewModelPropertyName = @"ExchangeName",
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
                        CellWrapperFactory = new CellFactory(ExchangeNameCellWithSettings.Create),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// CanBeHidden is false here, matching the attribute. It is sortable and not groupable,
            /// and groups use the general aggregation helper.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> Account = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "Account",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Account(model))
                    {
                        ColumnHeader = @"Account",
                        BindingMember = @"Account",
                        MemberPath = @"Account",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Account,
                        ViewModelPropertyName = @"Account",
                        ColumnIndex = 2,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = false,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Aggregation is the BoolAllTrueAggregator named in the attribute, and
            /// GroupCellColumnType switches group rows to AutoColumn.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, bool?> ApiKeyIsValid = new DisplayColumn<ApiKeyWithExchange, string, bool?>(
                        memberPath: "ApiKeyIsValid",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.ApiKeyIsValid(model))
                    {
                        ColumnHeader = @"Valid",
                        BindingMember = @"ApiKeyIsValid",
                        MemberPath = @"ApiKeyIsValid",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.ApiKeyIsValid,
                        ViewModelPropertyName = @"ApiKeyIsValid",
                        ColumnIndex = 3,
                        AllowGroupBy = true,
                        AllowSortBy = true,
                        CanBeHidden = false,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = Aggregators.BoolAllTrueAggregator,
                        ColumnType = typeof(BoolColumn),
                        GroupCellColumnType = typeof(AutoColumn),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Aggregate is false and no Aggregation is set. The same AutoCellViewModel factory
            /// serves as both CellWrapperFactory and AutoCellWrapperFactory.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> Edit = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "Edit",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Edit(model))
                    {
                        ColumnHeader = @"Edit",
                        BindingMember = @"Edit",
                        MemberPath = @"Edit",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Edit,
                        ViewModelPropertyName = @"Edit",
                        ColumnIndex = 4,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = false,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        ColumnType = typeof(AutoColumn),
                        CellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Aggregation points at AggregateLoadUnload above, so group rows follow its None,
            /// Queued, Loading priority. Sorting uses the loading-status name comparer.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, SWExchangeLoadingStatus?> LoadUnload = new DisplayColumn<ApiKeyWithExchange, string, SWExchangeLoadingStatus?>(
                        memberPath: "LoadUnload",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.LoadUnload(model))
                    {
                        ColumnHeader = @"Load / Unload",
                        BindingMember = @"LoadUnload",
                        MemberPath = @"LoadUnload",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.LoadUnload,
                        ViewModelPropertyName = @"LoadUnload",
                        ColumnIndex = 5,
                        AllowGroupBy = true,
                        AllowSortBy = true,
                        CanBeHidden = false,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = true,
                        EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_SWExchangeLoadingStatus_,
                        Aggregation = AggregateLoadUnload,
                        ColumnType = typeof(AutoColumn),
                        GroupCellColumnType = typeof(AutoColumn),
                        CellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Groups use the exchange-site aggregator, which gives the shared site or null.
            /// Sorting is by site name, so Live comes before Test.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, ExchangeSite?> ExchangeSite = new DisplayColumn<ApiKeyWithExchange, string, ExchangeSite?>(
                        memberPath: "ExchangeSite",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.ExchangeSite(model))
                    {
                        ColumnHeader = @"Site",
                        BindingMember = @"ExchangeSite",
                        MemberPath = @"ExchangeSite",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.ExchangeSite,
                        ViewModelPropertyName = @"ExchangeSite",
                        ColumnIndex = 6,
                        AllowGroupBy = true,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = true,
                        EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeSite_,
                        Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeSite_,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Groupable and sortable, with the general aggregation helper. Rows without an ApiKey
            /// have a null description.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> Description = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "Description",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Description(model))
                    {
                        ColumnHeader = @"Description",
                        BindingMember = @"Description",
                        MemberPath = @"Description",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Description,
                        ViewModelPropertyName = @"Description",
                        ColumnIndex = 7,
                        AllowGroupBy = true,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Groupable and sortable but with no aggregation. Its value is the sequence from the
            /// Tags getter, which is never null.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, IEnumerable<string>> Tags = new DisplayColumn<ApiKeyWithExchange, string, IEnumerable<string>>(
                        memberPath: "Tags",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Tags(model))
                    {
                        ColumnHeader = @"Tags",
                        BindingMember = @"Tags",
                        MemberPath = @"Tags",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Tags,
                        ViewModelPropertyName = @"Tags",
                        ColumnIndex = 8,
                        AllowGroupBy = true,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        ColumnType = typeof(TagsColumn),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Sortable, not groupable, with the general aggregation helper for group rows.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> Permissions = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "Permissions",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Permissions(model))
                    {
                        ColumnHeader = @"Permissions",
                        BindingMember = @"Permissions",
                        MemberPath = @"Permissions",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Permissions,
                        ViewModelPropertyName = @"Permissions",
                        ColumnIndex = 9,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Same settings as Permissions: sortable, not groupable, with general aggregation.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> ValidationResult = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "ValidationResult",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.ValidationResult(model))
                    {
                        ColumnHeader = @"Validation Result",
                        BindingMember = @"ValidationResult",
                        MemberPath = @"ValidationResult",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.ValidationResult,
                        ViewModelPropertyName = @"ValidationResult",
                        ColumnIndex = 10,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// No aggregation, so group rows show no expiry. Null for rows without an ApiKey.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, DateTime?> Expiry = new DisplayColumn<ApiKeyWithExchange, string, DateTime?>(
                        memberPath: "Expiry",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Expiry(model))
                    {
                        ColumnHeader = @"Expiry",
                        BindingMember = @"Expiry",
                        MemberPath = @"Expiry",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Expiry,
                        ViewModelPropertyName = @"Expiry",
                        ColumnIndex = 11,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// No aggregation. Null for rows without an ApiKey.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, long?> UserId = new DisplayColumn<ApiKeyWithExchange, string, long?>(
                        memberPath: "UserId",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.UserId(model))
                    {
                        ColumnHeader = @"User ID",
                        BindingMember = @"UserId",
                        MemberPath = @"UserId",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.UserId,
                        ViewModelPropertyName = @"UserId",
                        ColumnIndex = 12,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Unlike the neighbouring ApiKey-backed columns, Name keeps Aggregate = true and uses
            /// the general aggregation helper.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> Name = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "Name",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Name(model))
                    {
                        ColumnHeader = @"Name",
                        BindingMember = @"Name",
                        MemberPath = @"Name",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Name,
                        ViewModelPropertyName = @"Name",
                        ColumnIndex = 13,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// No aggregation. Null for rows without an ApiKey.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, DateTime?> Created = new DisplayColumn<ApiKeyWithExchange, string, DateTime?>(
                        memberPath: "Created",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.Created(model))
                    {
                        ColumnHeader = @"Created",
                        BindingMember = @"Created",
                        MemberPath = @"Created",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.Created,
                        ViewModelPropertyName = @"Created",
                        ColumnIndex = 14,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Group rows use the general AggregationHelpers.Aggregate, unlike ApiKeyIsValid, which
            /// uses the all-true aggregator, and they render as TextColumn.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, bool?> LastLoaded = new DisplayColumn<ApiKeyWithExchange, string, bool?>(
                        memberPath: "LastLoaded",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.LastLoaded(model))
                    {
                        ColumnHeader = @"Last Loaded",
                        BindingMember = @"LastLoaded",
                        MemberPath = @"LastLoaded",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.LastLoaded,
                        ViewModelPropertyName = @"LastLoaded",
                        ColumnIndex = 15,
                        AllowGroupBy = true,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = false,
                        Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                        ColumnType = typeof(BoolColumn),
                        GroupCellColumnType = typeof(TextColumn),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Aggregation is AggregateLoadingStatus, so an Error in any row marks the whole group.
            /// Sorting uses the same loading-status name comparer as Load / Unload.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, SWExchangeLoadingStatus?> LoadStatus = new DisplayColumn<ApiKeyWithExchange, string, SWExchangeLoadingStatus?>(
                        memberPath: "LoadStatus",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.LoadStatus(model))
                    {
                        ColumnHeader = @"LoadStatus",
                        BindingMember = @"LoadStatus",
                        MemberPath = @"LoadStatus",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.LoadStatus,
                        ViewModelPropertyName = @"LoadStatus",
                        ColumnIndex = 16,
                        AllowGroupBy = true,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                  Aggregate = true,
                        IsEnum = true,
                        EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_SWExchangeLoadingStatus_,
                        Aggregation = AggregateLoadingStatus,
                        ColumnType = typeof(SWExchangeLoadStateColumn),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Shown as text with no aggregation. OpenPositions below uses the same settings.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, int?> OpenOrders = new DisplayColumn<ApiKeyWithExchange, string, int?>(
                        memberPath: "OpenOrders",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.OpenOrders(model))
                    {
                        ColumnHeader = @"Order Count",
                        BindingMember = @"OpenOrders",
                        MemberPath = @"OpenOrders",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.OpenOrders,
                        ViewModelPropertyName = @"OpenOrders",
                        ColumnIndex = 17,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        ColumnType = typeof(TextColumn),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            public static readonly DisplayColumn<ApiKeyWithExchange, string, int?> OpenPositions = new DisplayColumn<ApiKeyWithExchange, string, int?>(
                        memberPath: "OpenPositions",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.OpenPositions(model))
                    {
                        ColumnHeader = @"Position Count",
                        BindingMember = @"OpenPositions",
                        MemberPath = @"OpenPositions",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.OpenPositions,
                        ViewModelPropertyName = @"OpenPositions",
                        ColumnIndex = 18,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        ColumnType = typeof(TextColumn),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };
            /// <summary>
            /// Last column, at index 19. AutoColumn with no aggregation, hidden by default.
            /// </summary>
            public static readonly DisplayColumn<ApiKeyWithExchange, string, string> LoadErrorMessage = new DisplayColumn<ApiKeyWithExchange, string, string>(
                        memberPath: "LoadErrorMessage",
                        valueGetter: model => ApiKeyWithExchangeGridMetadata.LoadErrorMessage(model))
                    {
                        ColumnHeader = @"Error",
                        BindingMember = @"LoadErrorMessage",
                        MemberPath = @"LoadErrorMessage",
                        ViewModelAccessorDelegate = ApiKeyWithExchangeGridMetadata.ColumnAccessors.Delegates.LoadErrorMessage,
                        ViewModelPropertyName = @"LoadErrorMessage",
                        ColumnIndex = 19,
                        AllowGroupBy = false,
                        AllowSortBy = true,
                        CanBeHidden = true,
                        CanBeShown = true,
                        Exportable = false,
                                   Aggregate = false,
                        IsEnum = false,
                        ColumnType = typeof(AutoColumn),
                        CellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create),
                        AutoCellWrapperFactory = new CellFactory(ApiKeyWithExchangeAutoCellViewModel.Create)
                    };

        /// <summary>
        /// These lists read the column fields above, which static initialisation fills in
        /// declaration order. Declaring the lists above the columns would fill them with nulls. Key
        /// below is initialised after them for the same reason.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<ApiKeyWithExchange, string>> All = new DisplayColumn<ApiKeyWithExchange, string>[] { UniqueId, ExchangeName, Account, ApiKeyIsValid, Edit, LoadUnload, ExchangeSite, Description, Tags, Permissions, ValidationResult, Expiry, UserId, Name, Created, LastLoaded, LoadStatus, OpenOrders, OpenPositions, LoadErrorMessage };
        /// <summary>
        /// The nine columns whose attributes don't set VisibleByDefault = false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<ApiKeyWithExchange, string>> Visible = new DisplayColumn<ApiKeyWithExchange, string>[] { ExchangeName, Account, ApiKeyIsValid, Edit, LoadUnload, Tags, Permissions, ValidationResult, LastLoaded };
        /// <summary>
        /// Empty because every column has Exportable = false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<ApiKeyWithExchange, string>> Exportable = Array.Empty<DisplayColumn<ApiKeyWithExchange, string>>();
        /// <summary>
        /// The eight columns with AllowGroupBy = true.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<ApiKeyWithExchange, string>> Groupable = new DisplayColumn<ApiKeyWithExchange, string>[] { ExchangeName, ApiKeyIsValid, LoadUnload, ExchangeSite, Description, Tags, LastLoaded, LoadStatus };
        /// <summary>
        /// Every column except UniqueId, the only column with AllowSortBy = false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<ApiKeyWithExchange, string>> Sortable = new DisplayColumn<ApiKeyWithExchange, string>[] { ExchangeName, Account, ApiKeyIsValid, Edit, LoadUnload, ExchangeSite, Description, Tags, Permissions, ValidationResult, Expiry, UserId, Name, Created, LastLoaded, LoadStatus, OpenOrders, OpenPositions, LoadErrorMessage };

        /// <summary>
        /// The key column, matching the item =&gt; item.UniqueId selector that CreateGrid passes to
        /// VirtualGrid.
        /// </summary>
        public static DisplayColumn<ApiKeyWithExchange, string> Key { get; } = UniqueId;
    }

    /// <summary>View model property accessors to support dependency tracking.</summary>
    public static class ColumnAccessors
    {
        /// <summary>
        /// Each field points to the same delegate instance as its counterpart in Delegates, so code
        /// can use either class and get the same reader.
        /// </summary>
        public static readonly Func<ApiKeyWithExchangeViewModel, string> UniqueId = Delegates.UniqueId;
        public static readonly Func<ApiKeyWithExchangeViewModel, ExchangeName?> ExchangeName = Delegates.ExchangeName;
        public static readonly Func<ApiKeyWithExchangeViewModel, string> Account = Delegates.Account;
        public static readonly Func<ApiKeyWithExchangeViewModel, bool?> ApiKeyIsValid = Delegates.ApiKeyIsValid;
        public static readonly Func<ApiKeyWithExchangeViewModel, string> Edit = Delegates.Edit;
        public static readonly Func<ApiKeyWithExchangeViewModel, SWExchangeLoadingStatus?> LoadUnload = Delegates.LoadUnload;
        public static readonly Func<ApiKeyWithExchangeViewModel, ExchangeSite?> ExchangeSite = Delegates.ExchangeSite;
        public static readonly Func<ApiKeyWithExchangeViewModel, string> Description = Delegates.Description;
        public static readonly Func<ApiKeyWithExchangeViewModel, IEnumerable<string>> Tags = Delegates.Tags;
        public static readonly Func<ApiKeyWithExchangeViewModel, string> Permissions = Delegates.Permissions;
        public static readonly Func<ApiKeyWithExchangeViewModel, string> ValidationResult = Delegates.ValidationResult;
        public static readonly Func<ApiKeyWithExchangeViewModel, DateTime?> Expiry = Delegates.Expiry;
        public static readonly Func<ApiKeyWithExchangeViewModel, long?> UserId = Delegates.UserId;
        public static readonly Func<ApiKeyWithExchangeViewModel, string> Name = Delegates.Name;
        public static readonly Func<ApiKeyWithExchangeViewModel, DateTime?> Created = Delegates.Created;
        public static readonly Func<ApiKeyWithExchangeViewModel, bool?> LastLoaded = Delegates.LastLoaded;
        public static readonly Func<ApiKeyWithExchangeViewModel, SWExchangeLoadingStatus?> LoadStatus = Delegates.LoadStatus;
        public static readonly Func<ApiKeyWithExchangeViewModel, int?> OpenOrders = Delegates.OpenOrders;
        public static readonly Func<ApiKeyWithExchangeViewModel, int?> OpenPositions = Delegates.OpenPositions;
        public static readonly Func<ApiKeyWithExchangeViewModel, string?> LoadErrorMessage = Delegates.LoadErrorMessage;


        /// <summary>
        /// Property readers on the row view model. The DisplayColumn entries use these as
        /// ViewModelAccessorDelegate, so a property rename on ApiKeyWithExchangeViewModel must be
        /// made here too.
        /// </summary>
        public static class Delegates
        {
            /// <summary>
            /// The key reader, matching the UniqueId key column.
            /// </summary>
            public static readonly Func<ApiKeyWithExchangeViewModel, string> UniqueId = vm => vm.UniqueId;
            public static readonly Func<ApiKeyWithExchangeViewModel, ExchangeName?> ExchangeName = vm => vm.ExchangeName;
            public static readonly Func<ApiKeyWithExchangeViewModel, string> Account = vm => vm.Account;
            public static readonly Func<ApiKeyWithExchangeViewModel, bool?> ApiKeyIsValid = vm => vm.ApiKeyIsValid;
            public static readonly Func<ApiKeyWithExchangeViewModel, string> Edit = vm => vm.Edit;
            /// <summary>
            /// LoadUnload and LoadStatus read separate view model properties, even though both
            /// columns come from the same model value.
            /// </summary>
            public static readonly Func<ApiKeyWithExchangeViewModel, SWExchangeLoadingStatus?> LoadUnload = vm => vm.LoadUnload;
            public static readonly Func<ApiKeyWithExchangeViewModel, ExchangeSite?> ExchangeSite = vm => vm.ExchangeSite;
            public static readonly Func<ApiKeyWithExchangeViewModel, string> Description = vm => vm.Description;
            public static readonly Func<ApiKeyWithExchangeViewModel, IEnumerable<string>> Tags = vm => vm.Tags;
            public static readonly Func<ApiKeyWithExchangeViewModel, string> Permissions = vm => vm.Permissions;
            public static readonly Func<ApiKeyWithExchangeViewModel, string> ValidationResult = vm => vm.ValidationResult;
            public static readonly Func<ApiKeyWithExchangeViewModel, DateTime?> Expiry = vm => vm.Expiry;
            public static readonly Func<ApiKeyWithExchangeViewModel, long?> UserId = vm => vm.UserId;
            public static readonly Func<ApiKeyWithExchangeViewModel, string> Name = vm => vm.Name;
            public static readonly Func<ApiKeyWithExchangeViewModel, DateTime?> Created = vm => vm.Created;
            public static readonly Func<ApiKeyWithExchangeViewModel, bool?> LastLoaded = vm => vm.LastLoaded;
            public static readonly Func<ApiKeyWithExchangeViewModel, SWExchangeLoadingStatus?> LoadStatus = vm => vm.LoadStatus;
            public static readonly Func<ApiKeyWithExchangeViewModel, int?> OpenOrders = vm => vm.OpenOrders;
            public static readonly Func<ApiKeyWithExchangeViewModel, int?> OpenPositions = vm => vm.OpenPositions;
            /// <summary>
            /// Nullable string reader, matching the nullable model getter for the error message.
            /// </summary>
            public static readonly Func<ApiKeyWithExchangeViewModel, string?> LoadErrorMessage = vm => vm.LoadErrorMessage;

        }
    }
    
    /// <summary>
    /// Sort comparers for the enum columns. A null sorts before any value, two nulls compare equal,
    /// and values are compared by ordinal comparison of their member names, not their numbers.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Maps each loading status to its member name. The fallback covers values with no named
        /// member. Ordinal order of these names is Done, Error, Initialising, Loading, None,
        /// PartiallyLoaded, Queued.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_SWExchangeLoadingStatus(SWExchangeLoadingStatus value)
        {
            return value switch
            {
                SWExchangeLoadingStatus.Done => @"Done",
                SWExchangeLoadingStatus.Error => @"Error",
                SWExchangeLoadingStatus.Initialising => @"Initialising",
                SWExchangeLoadingStatus.Loading => @"Loading",
                SWExchangeLoadingStatus.None => @"None",
                SWExchangeLoadingStatus.PartiallyLoaded => @"PartiallyLoaded",
                SWExchangeLoadingStatus.Queued => @"Queued",
                _ => value.ToString() ?? string.Empty
            };
        }
        /// <summary>
        /// Ordinal comparison is case-sensitive, with uppercase before lowercase. So BitMEX sorts
        /// before Bitfinex because 'M' comes before 'f', and dYdX sorts after every name that
        /// starts with a capital.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeName(ExchangeName value)
        {
            return value switch
            {
                MITEVEX.WebService.Models.ExchangeName.All => @"All",
                MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => @"AltCoinTrader",
                MITEVEX.WebService.Models.ExchangeName.Backtesting => @"Backtesting",
                MITEVEX.WebService.Models.ExchangeName.Binance => @"Binance",
                MITEVEX.WebService.Models.ExchangeName.BitMEX => @"BitMEX",
                MITEVEX.WebService.Models.ExchangeName.Bitfinex => @"Bitfinex",
                MITEVEX.WebService.Models.ExchangeName.Bitget => @"Bitget",
                MITEVEX.WebService.Models.ExchangeName.Bybit => @"Bybit",
                MITEVEX.WebService.Models.ExchangeName.CoinGecko => @"CoinGecko",
                MITEVEX.WebService.Models.ExchangeName.Coinbase => @"Coinbase",
                MITEVEX.WebService.Models.ExchangeName.CustomBalance => @"CustomBalance",
                MITEVEX.WebService.Models.ExchangeName.Deribit => @"Deribit",
                MITEVEX.WebService.Models.ExchangeName.Etherscan => @"Etherscan",
                MITEVEX.WebService.Models.ExchangeName.FTX => @"FTX",
                MITEVEX.WebService.Models.ExchangeName.FTXUS => @"FTXUS",
                MITEVEX.WebService.Models.ExchangeName.FXCM => @"FXCM",
                MITEVEX.WebService.Models.ExchangeName.GateIO => @"GateIO",
                MITEVEX.WebService.Models.ExchangeName.HTX => @"HTX",
                MITEVEX.WebService.Models.ExchangeName.Hyperliquid => @"Hyperliquid",
                MITEVEX.WebService.Models.ExchangeName.KrakenFutures => @"KrakenFutures",
                MITEVEX.WebService.Models.ExchangeName.KrakenSpot => @"KrakenSpot",
                MITEVEX.WebService.Models.ExchangeName.Lighter => @"Lighter",
                MITEVEX.WebService.Models.ExchangeName.Luno => @"Luno",
                MITEVEX.WebService.Models.ExchangeName.None => @"None",
                MITEVEX.WebService.Models.ExchangeName.OKX => @"OKX",
                MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => @"Reserved1DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => @"Reserved2DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => @"Reserved3DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => @"Reserved4DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => @"Reserved5DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => @"Reserved6DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => @"Reserved7DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => @"Reserved8DontUse",
                MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => @"Reserved9DontUse",
                MITEVEX.WebService.Models.ExchangeName.SimExchange => @"SimExchange",
                MITEVEX.WebService.Models.ExchangeName.Trezor => @"Trezor",
                MITEVEX.WebService.Models.ExchangeName.UPbit => @"UPbit",
                MITEVEX.WebService.Models.ExchangeName.VALR => @"VALR",
                MITEVEX.WebService.Models.ExchangeName.Zerion => @"Zerion",
                MITEVEX.WebService.Models.ExchangeName.dYdX => @"dYdX",
                _ => value.ToString() ?? string.Empty
            };
        }
        /// <summary>
        /// Two named sites, so Live sorts before Test. Unnamed values fall back to their ToString
        /// text.
        /// </summary>
        private static string GetEnumText_SW_WebService_Models_ExchangeSite(ExchangeSite value)
        {
            return value switch
            {
                MITEVEX.WebService.Models.ExchangeSite.Live => @"Live",
                MITEVEX.WebService.Models.ExchangeSite.Test => @"Test",
                _ => value.ToString() ?? string.Empty
            };
        }
        /// <summary>
        /// Examples: (null, Queued) gives -1, (Queued, null) gives 1, (null, null) gives 0, and
        /// (Done, Error) gives a negative result because "Done" precedes "Error".
        /// </summary>
        public static int Compare_SW_Models_EngineModels_SWExchangeLoadingStatus_(SWExchangeLoadingStatus? left, SWExchangeLoadingStatus? right)
        {
            if (!left.HasValue)
            {
                // Both null compare equal, and a null left sorts before any value.
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                // A value on the left with a null right sorts after it, the mirror of the case
                // above.
                return 1;
            }

            // Only reached with two values, so both name lookups get a real member.
            return string.Compare(GetEnumText_SW_Models_EngineModels_SWExchangeLoadingStatus(left.Value), GetEnumText_SW_Models_EngineModels_SWExchangeLoadingStatus(right.Value), StringComparison.Ordinal);
        }
        /// <summary>
        /// Same null-first, name-ordinal rule as the loading-status comparer, applied to exchange
        /// names.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(ExchangeName? left, ExchangeName? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.Compare(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value), StringComparison.Ordinal);
        }
        /// <summary>
        /// Same rule again for exchange sites.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeSite_(ExchangeSite? left, ExchangeSite? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }

            if (!right.HasValue)
            {
                return 1;
            }

            return string.Compare(GetEnumText_SW_WebService_Models_ExchangeSite(left.Value), GetEnumText_SW_WebService_Models_ExchangeSite(right.Value), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Group summaries for enum columns: the shared value when every row agrees, and null when they
    /// differ or the group is empty.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Walks the sequence once and stops at the first mismatch. [Done, Done] gives Done and
        /// [Done, Error] gives null. A null first element is compared like any other value, so
        /// [null, null] and [null, Done] both give null.
        /// </summary>
        public static SWExchangeLoadingStatus? Aggregate_SW_Models_EngineModels_SWExchangeLoadingStatus_(IEnumerable<SWExchangeLoadingStatus?> values)
        {
            // The using declaration disposes the enumerator on every return path, early returns
            // included.
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                // Default equality for a nullable enum treats two nulls as equal and a null as
                // different from any value.
                if (!EqualityComparer<SWExchangeLoadingStatus?>.Default.Equals(first, enumerator.Current))
                {
                    return null;
                }
            }

            return first;
        }
        /// <summary>
        /// Same all-equal rule for exchange names: [Binance, Binance] gives Binance, and [Binance,
        /// Bybit] gives null.
        /// </summary>
        public static ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<ExchangeName?> values)
        {
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<ExchangeName?>.Default.Equals(first, enumerator.Current))
                {
                    return null;
                }
            }

            return first;
        }
        /// <summary>
        /// Same all-equal rule for sites: [Live, Live] gives Live, and [Live, Test] gives null.
        /// </summary>
        public static ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(IEnumerable<ExchangeSite?> values)
        {
            using var enumerator = values.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                return null;
            }

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                if (!EqualityComparer<ExchangeSite?>.Default.Equals(first, enumerator.Current))
                {
                    return null;
                }
            }

            return first;
        }
    }
}
