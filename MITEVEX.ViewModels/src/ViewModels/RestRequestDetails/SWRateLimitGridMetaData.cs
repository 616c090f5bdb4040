/*
 * Describes a grid of rate-limit snapshot rows and builds the objects that display it. Small
 * static methods each read one value from a RateLimitSnapshotDTO. The nested Columns class wraps
 * those methods as DisplayColumn definitions with headers, indices, sort, aggregation and cell
 * settings, and ColumnAccessors supplies the matching reads from a row view model. The
 * CreateDataGrid overloads build a DataGridViewModel whose GridFactory later calls CreateGrid,
 * which settles the row-collection options, keys rows by RateLimitModelUniqueId and installs every
 * column. The Used % column adds a computed percentage, a sentiment level and a max aggregate, and
 * the Exchange column sorts and aggregates through private enum helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Common.Sentiment;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails;

/// <summary>
/// Each static method in this class reads one value from a RateLimitSnapshotDTO and carries a
/// grid-column attribute. The Columns class further down calls these same methods from its
/// DisplayColumn lambdas, so a change to a method's result shows up in the grid.
/// </summary>
[VirtualGridMetadataAttribute(typeof(RateLimitSnapshotDTO), GenerateViewModel = true)]
public class SWRateLimitGridMetaData
{
    /// <summary>
    /// The key column is the one that CreateGrid also uses as the row identity. It is hidden by
    /// default and not sortable, and Columns.Visible and Columns.Sortable leave it out to match.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, VisibleByDefault = false)]
    static string RateLimitModelUniqueId(RateLimitSnapshotDTO dto) => dto.RateLimitModelUniqueId;

    /// <summary>
    /// Scope is turned into text with ToString, so this column sorts and displays by that text
    /// rather than by the underlying value.
    /// </summary>
    [GridColumn("Scope")]
    static string Scope(RateLimitSnapshotDTO dto) => dto.Scope.ToString();

    [GridColumn("Scope ID")]
    static string ScopeId(RateLimitSnapshotDTO dto) => dto.ScopeId;

    [GridColumn("Requestor ID")]
    static string RequestorId(RateLimitSnapshotDTO dto) => dto.RequestorId;

    [GridColumn("Topic")]
    static string Topic(RateLimitSnapshotDTO dto) => dto.Topic;

    /// <summary>
    /// The Exchange column uses a custom column type and settings view model. In
    /// Columns.ExchangeName this is matched by the enum comparer and the enum aggregator further
    /// down.
    /// </summary>
    [GridColumn("Exchange", ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    static ExchangeName? ExchangeName(RateLimitSnapshotDTO dto) => dto.ExchangeName;

    /// <summary>
    /// Aggregate = false here matches the TimeStampUTC DisplayColumn, which also sets no
    /// Aggregation delegate.
    /// </summary>
    [GridColumn("TimeStamp", Aggregate = false)]
    static DateTime? TimeStampUTC(RateLimitSnapshotDTO dto) => dto.TimeStampUTC;

    [GridColumn("Limit", Aggregate = false)]
    static int? Limit(RateLimitSnapshotDTO dto) => dto.Limit;

    [GridColumn("Used", Aggregate = false)]
    static int? Used(RateLimitSnapshotDTO dto) => dto.Used;

    [GridColumn("Available")]
    static int? Available(RateLimitSnapshotDTO dto) => dto.Available;

    [GridColumn("Queued Messages", Aggregate = false)]
    static int? NumberOfMessagesInQueue(RateLimitSnapshotDTO dto) => dto.NumberOfMessagesInQueue;

    /// <summary>
    /// A calculated column with no backing DTO field. Both its sentiment and its aggregate are
    /// served by static methods of this same class, which are named through nameof so that renaming
    /// them keeps the attribute in step.
    /// </summary>
    [GridCalculatedColumn("Used %",
      AllowSort = true,
      SentimentCalculatorType = typeof(SWRateLimitGridMetaData),
      SentimentCalculatorMethodName = nameof(LevelSentimentCalculator),
      ColumnType = typeof(ProgressColumn),
      AggregatorType = typeof(SWRateLimitGridMetaData),
      AggregatorMethodName = nameof(Aggregate)
      )]
    static decimal? UsedPercentage(RateLimitSnapshotDTO dto)
    {
        // Guards the decimal division on the next line, which would throw DivideByZeroException
        // for a zero limit. A zero limit is shown as 0 % rather than as an empty cell. A null
        // Limit does not equal 0, so it falls through to the next line.
        if (dto.Limit == 0) return 0;
        // The cast to decimal avoids integer division: Used 45 and Limit 60 give 45 / 60 = 0.75,
        // times 100 = 75, whereas int division would give 0. If Used or Limit is null the lifted
        // arithmetic yields null. Used above Limit gives more than 100, for example 66 / 60 → 110.
        return (dto.Used / (decimal)dto.Limit) * 100;
    }

    /// <summary>
    /// Maps a Used % value to a sentiment band. Below 80 is Neutral, from 80 up to but not
    /// including 100 is Bearish, and 100 or more is VeryBearish. For example, 75 → Neutral, 80 →
    /// Bearish, 99.9 → Bearish and 110 → VeryBearish. The checks run in ascending order, so each
    /// test only needs an upper bound.
    /// </summary>
    public static Sentiment LevelSentimentCalculator(RateLimitSnapshotDTO dto, decimal? perentageused)
    {
        // A missing row reads as Neutral, while a row with no computed percentage reads as
        // Unknown. The two cases are kept apart.
        if (dto == null)
            return Sentiment.Neutral;

        if (perentageused == null)
            return Sentiment.Unknown;

        if (perentageused.Value < 80)
            return Sentiment.Neutral;

        if (perentageused.Value < 100)
            return Sentiment.Bearish;

        return Sentiment.VeryBearish;
    }

    /// <summary>
    /// Aggregates the Used % cells of a group as their largest non-null value. For example, {40,
    /// null, 95} → 95. This means a group shows its most loaded member.
    /// </summary>
    public static decimal? Aggregate(IEnumerable<decimal?> dtos)
    {
        try
        {
            // Max over the projected non-nullable decimals throws on an empty sequence. Returning
            // null first covers both a null input and an input made only of nulls, for example
            // {null, null} → null.
            if (dtos == null || !dtos.Any(x => x.HasValue))
                return null;
            return dtos.Where(x => x.HasValue).Select(x=>x.Value).Max();
        }
        catch (Exception e)
        {
            // Any exception is reported through the global logger's once-only error call, keyed by
            // the method name. The group then shows no aggregate instead of failing the grid.
            GlobalServices.Logger.LogErrorMessageOnce(e.Message,"Aggregate");
            return null;
        }
    }

    /// <summary>
    /// Builds fresh paging options for a grid of these rows. By default a page holds 60 rows and 3
    /// pages are tracked. Every call returns a new instance, so callers may change the result
    /// without affecting anyone else.
    /// </summary>
    public static VirtualizingRowCollectionOptions<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> CreateDefaultRowCollectionOptions(
        IScheduler notificationScheduler = null,
        ICommand toggleGroupCommand = null,
        Action<RateLimitSnapshotDTOViewModel> configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        var options = new VirtualizingRowCollectionOptions<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };

        return options;
    }

    /// <summary>
    /// An expression-bodied property, so each read calls CreateDefaultRowCollectionOptions and
    /// returns a new options object rather than a shared one.
    /// </summary>
    public static VirtualizingRowCollectionOptions<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds the virtual grid over a DynamicData source cache keyed by string. Null options,
    /// scheduler, key selector or comparer are passed through as given, except options, which fall
    /// back to defaults that already include the toggle command and row configurator.
    /// </summary>
    public static VirtualGrid<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> CreateGrid(
        DynamicData.ISourceCache<RateLimitSnapshotDTO, string> sourceCache,
        VirtualizingRowCollectionOptions<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> options = null,
        IScheduler projectionScheduler = null,
        ICommand toggleGroupCommand = null,
        Action<RateLimitSnapshotDTOViewModel> configureRow = null,
        Func<string, string> keyStringSelector = null,
        global::System.Collections.Generic.IEqualityComparer<string> keyComparer = null)
    {
        // The source cache is the only required argument; every other argument may be null.
        if (sourceCache == null)
            throw new ArgumentNullException(nameof(sourceCache));

        // When no options are passed, the defaults are built with the toggle command and the
        // configurator already wired in, so the wrapping below is not needed.
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // Wrapping is needed only when the caller supplied options and also a toggle command or a
        // configurator. With options but neither extra, the caller's options are used unchanged.
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            // Clone-and-wrap the factory so the caller's options aren't mutated.
            effectiveOptions = new VirtualizingRowCollectionOptions<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel>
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
                    // The caller's own factory runs first and decides how the row view model is
                    // built. The steps below only add to what it returns.
                    var vm = options.RowViewModelFactory(projection);
                    // A command the caller's factory already set is kept. The toggle command
                    // passed here only fills an empty slot.
                    if (toggleGroupCommand != null && vm.ToggleGroupCommand == null)
                        vm.ToggleGroupCommand = toggleGroupCommand;
                    // The configurator runs last, so it sees the row with its command already set
                    // and can override anything before the row is returned.
                    configureRow?.Invoke(vm);
                    return vm;
                }
            };
        }

        // Rows are identified by RateLimitModelUniqueId, the same value the hidden Id key column
        // shows.
        var grid = new VirtualGrid<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel>(
            sourceCache,
            item => item.RateLimitModelUniqueId,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        // Installs all twelve columns, including the hidden Id column. Which of them are shown is
        // left to the data-grid view model's visible set.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Builds a data-grid view model and connects it to the cache straight away. Arguments passed
    /// to this overload override the ones the framework later supplies to GridFactory; any argument
    /// left null falls back to the framework's value.
    /// </summary>
    public static DataGridViewModel<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> CreateDataGrid(
        DynamicData.ISourceCache<RateLimitSnapshotDTO, string> sourceCache,
        VirtualizingRowCollectionOptions<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> options = null,
        IScheduler projectionScheduler = null,
        Action<RateLimitSnapshotDTOViewModel> configureRow = null,
        Func<string, string> keyStringSelector = null,
        global::System.Collections.Generic.IEqualityComparer<string> keyComparer = null)
    {
        if (sourceCache == null)
            throw new ArgumentNullException(nameof(sourceCache));

        // Starts from the parameterless overload for the default column sets, then replaces its
        // GridFactory with one that honours this overload's arguments.
        var viewModel = CreateDataGrid();
        // Arguments given here take precedence over the values the framework passes to the factory.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridProjectionScheduler, gridKeyStringSelector, gridKeyComparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? gridProjectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? gridKeyStringSelector, keyComparer ?? gridKeyComparer);
        // The factory reads viewModel.RowConfigurator each time it runs rather than capturing it
        // when assigned. Setting the configurator after installing the factory therefore still
        // reaches every grid the factory builds.
        viewModel.SetRowConfigurator(configureRow);
        viewModel.WithColumns(Columns.All, Columns.Visible);
        // Connect comes last, after the factory, the configurator and the columns are in place, so
        // the data-grid view model has its full setup when it receives the cache.
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Builds an unconnected data-grid view model with default columns. Its factory passes the
    /// framework's arguments straight through to CreateGrid and reads the row configurator from the
    /// view model when it is invoked.
    /// </summary>
    public static DataGridViewModel<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> CreateDataGrid()
    {
        // The defaults record all twelve columns and the eleven visible ones, which leaves out the
        // Id key column.
        var viewModel = new DataGridViewModel<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel>
        {
            DefaultAllColumns = Columns.All,
            DefaultVisibleColumns = Columns.Visible
        };
        // The viewModel variable is captured by the lambda, so the factory always sees the
        // configurator currently set on this same instance.
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);
        return viewModel;
    }

    public static DataGridViewModel<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> CreateDataGrid(
        DynamicData.ISourceCache<RateLimitSnapshotDTO, string> sourceCache,
        Action<RateLimitSnapshotDTOViewModel> configureRow)
    {
        // Default options with the grid-wide notification scheduler. If that scheduler is null,
        // CreateDefaultRowCollectionOptions falls back to Scheduler.Immediate.
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler);

        // Projection runs on ReactiveUI's main-thread scheduler. The key selector and comparer are
        // passed as null, which lets the framework's values apply through the factory fallback.
        return CreateDataGrid(
            sourceCache: sourceCache,
            options: options,
            projectionScheduler: ReactiveUI.RxApp.MainThreadScheduler,
            configureRow: configureRow,
            keyStringSelector: null,
            keyComparer: null);
    }

    /// <summary>
    /// Creates one row view model. Both arguments are optional, and a null configurator leaves the
    /// row with only the toggle command set.
    /// </summary>
    public static RateLimitSnapshotDTOViewModel CreateRowViewModel(
        ICommand toggleGroupCommand = null,
        Action<RateLimitSnapshotDTOViewModel> configureRow = null)
    {
        var viewModel = new RateLimitSnapshotDTOViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };

        // The configurator runs after the toggle command is assigned, so it can read or replace
        // that command.
        configureRow?.Invoke(viewModel);
        return viewModel;
    }

    /// <summary>
    /// Column definitions for the grid. Each DisplayColumn pairs a DTO-reading lambda with the
    /// matching view-model accessor and property name. ColumnIndex runs from 0 to 11 in declaration
    /// order. Static fields initialise in textual order, so the list fields at the end must stay
    /// below the columns they contain; otherwise those lists would hold nulls.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Index 0, the key column. It is not sortable, matching its attribute, and Exportable is
        /// false like every column here.
        /// </summary>
        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> RateLimitModelUniqueId = new DisplayColumn<RateLimitSnapshotDTO, string, string>("RateLimitModelUniqueId", model => SWRateLimitGridMetaData.RateLimitModelUniqueId(model))
       {
            ColumnHeader = @"Id",
            BindingMember = @"RateLimitModelUniqueId",
            MemberPath = @"RateLimitModelUniqueId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.RateLimitModelUniqueId,
            ViewModelPropertyName = @"RateLimitModelUniqueId",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = false,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> Scope = new DisplayColumn<RateLimitSnapshotDTO, string, string>("Scope", model => SWRateLimitGridMetaData.Scope(model))
       {
            ColumnHeader = @"Scope",
            BindingMember = @"Scope",
            MemberPath = @"Scope",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Scope,
            ViewModelPropertyName = @"Scope",
            ColumnIndex = 1,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> ScopeId = new DisplayColumn<RateLimitSnapshotDTO, string, string>("ScopeId", model => SWRateLimitGridMetaData.ScopeId(model))
       {
            ColumnHeader = @"Scope ID",
            BindingMember = @"ScopeId",
            MemberPath = @"ScopeId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ScopeId,
            ViewModelPropertyName = @"ScopeId",
            ColumnIndex = 2,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> RequestorId = new DisplayColumn<RateLimitSnapshotDTO, string, string>("RequestorId", model => SWRateLimitGridMetaData.RequestorId(model))
       {
            ColumnHeader = @"Requestor ID",
            BindingMember = @"RequestorId",
            MemberPath = @"RequestorId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.RequestorId,
            ViewModelPropertyName = @"RequestorId",
            ColumnIndex = 3,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> Topic = new DisplayColumn<RateLimitSnapshotDTO, string, string>("Topic", model => SWRateLimitGridMetaData.Topic(model))
       {
            ColumnHeader = @"Topic",
            BindingMember = @"Topic",
            MemberPath = @"Topic",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Topic,
            ViewModelPropertyName = @"Topic",
            ColumnIndex = 4,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// The only enum column. It sorts with the private ordinal name comparer and aggregates to
        /// the group's shared exchange, or to null when the members differ. Its cells use the
        /// exchange-specific wrapper and settings types.
        /// </summary>
        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, ExchangeName?> ExchangeName = new DisplayColumn<RateLimitSnapshotDTO, string, ExchangeName?>("ExchangeName", model => SWRateLimitGridMetaData.ExchangeName(model))
       {
            ColumnHeader = @"Exchange",
            BindingMember = @"ExchangeName",
            MemberPath = @"ExchangeName",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeName,
            ViewModelPropertyName = @"ExchangeName",
            ColumnIndex = 5,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = true,
            IsEnum = true,
            EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
            Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_,
            ColumnType = typeof(MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.ExchangeColumn),
            CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel),
            CellSettingsFactory = () => new MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel(),
            CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.ExchangeNameCellWithSettings.Create,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Index 6. Timestamp, Limit, Used, Available and Queued Messages set Aggregate = false and
        /// give no Aggregation delegate.
        /// </summary>
        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, DateTime?> TimeStampUTC = new DisplayColumn<RateLimitSnapshotDTO, string, DateTime?>("TimeStampUTC", model => SWRateLimitGridMetaData.TimeStampUTC(model))
       {
            ColumnHeader = @"TimeStamp",
            BindingMember = @"TimeStampUTC",
            MemberPath = @"TimeStampUTC",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.TimeStampUTC,
            ViewModelPropertyName = @"TimeStampUTC",
            ColumnIndex = 6,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> Limit = new DisplayColumn<RateLimitSnapshotDTO, string, int?>("Limit", model => SWRateLimitGridMetaData.Limit(model))
       {
            ColumnHeader = @"Limit",
            BindingMember = @"Limit",
            MemberPath = @"Limit",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Limit,
            ViewModelPropertyName = @"Limit",
            ColumnIndex = 7,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> Used = new DisplayColumn<RateLimitSnapshotDTO, string, int?>("Used", model => SWRateLimitGridMetaData.Used(model))
       {
            ColumnHeader = @"Used",
            BindingMember = @"Used",
            MemberPath = @"Used",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Used,
            ViewModelPropertyName = @"Used",
            ColumnIndex = 8,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> Available = new DisplayColumn<RateLimitSnapshotDTO, string, int?>("Available", model => SWRateLimitGridMetaData.Available(model))
       {
            ColumnHeader = @"Available",
            BindingMember = @"Available",
            MemberPath = @"Available",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Available,
            ViewModelPropertyName = @"Available",
            ColumnIndex = 9,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> NumberOfMessagesInQueue = new DisplayColumn<RateLimitSnapshotDTO, string, int?>("NumberOfMessagesInQueue", model => SWRateLimitGridMetaData.NumberOfMessagesInQueue(model))
       {
            ColumnHeader = @"Queued Messages",
            BindingMember = @"NumberOfMessagesInQueue",
            MemberPath = @"NumberOfMessagesInQueue",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.NumberOfMessagesInQueue,
            ViewModelPropertyName = @"NumberOfMessagesInQueue",
            ColumnIndex = 10,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };

        /// <summary>
        /// Index 11, the computed Used % column. It is drawn as a progress column with decimal cell
        /// settings and aggregated by taking the maximum.
        /// </summary>
        public static readonly DisplayColumn<RateLimitSnapshotDTO, string, decimal?> UsedPercentage = new DisplayColumn<RateLimitSnapshotDTO, string, decimal?>("UsedPercentage", model => SWRateLimitGridMetaData.UsedPercentage(model))
       {
            ColumnHeader = @"Used %",
            BindingMember = @"UsedPercentage",
            MemberPath = @"UsedPercentage",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.UsedPercentage,
            ViewModelPropertyName = @"UsedPercentage",
            ColumnIndex = 11,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true, 
            CanBeShown = true, 
            Exportable = false, 
            Aggregate = true,
            IsEnum = false,
            Aggregation = SWRateLimitGridMetaData.Aggregate,
            SentimentCalculator = (column, projection, value) =>
                SWRateLimitGridMetaData.LevelSentimentCalculator(projection.Row, value),
            ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.ProgressColumn),
            CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel),
            CellSettingsFactory = () => new VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.DecimalColumnSettingsViewModel(),
            CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.RateLimitSnapshotDTOAutoCellViewModel.Create,
        };


        /// <summary>
        /// All twelve columns, listed in ColumnIndex order. CreateGrid installs this list, and the
        /// data-grid view models use it as DefaultAllColumns.
        /// </summary>
        public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>> All = new VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>[]
        {
             RateLimitModelUniqueId,
             Scope,
             ScopeId,
             RequestorId,
             Topic,
             ExchangeName,
             TimeStampUTC,
             Limit,
             Used,
             Available,
             NumberOfMessagesInQueue,
             UsedPercentage,
        };

        /// <summary>
        /// The eleven columns shown by default, which are every column except the Id key column.
        /// </summary>
        public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>> Visible = new VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>[]
        {
            Scope,
            ScopeId,
            RequestorId,
            Topic,
            ExchangeName,
            TimeStampUTC,
            Limit,
            Used,
            Available,
            NumberOfMessagesInQueue,
            UsedPercentage,
        };

        /// <summary>
        /// Empty, which agrees with every column above setting Exportable = false.
        /// </summary>
        public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>> Exportable = new VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>[]
        {
        };

        /// <summary>
        /// The same eleven columns as Visible, which are exactly the columns with AllowSortBy =
        /// true.
        /// </summary>
        public static readonly IReadOnlyList<VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>> Sortable = new VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string>[]
        {
             Scope,
             ScopeId,
             RequestorId,
             Topic,
             ExchangeName,
             TimeStampUTC,
             Limit,
             Used,
             Available,
             NumberOfMessagesInQueue,
             UsedPercentage,
        };

        /// <summary>
        /// Returns the Id column. Because this is a property rather than a field, it reads the
        /// already-initialised field on each access.
        /// </summary>
        public static VirtualGrid.Common.DisplayColumn<RateLimitSnapshotDTO, string> Key => RateLimitModelUniqueId;
    }

    /// <summary>
    /// Reads each column's value from a row view model rather than from the DTO. These top-level
    /// fields only alias the delegates in the nested Delegates class.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<RateLimitSnapshotDTOViewModel, string> RateLimitModelUniqueId = ColumnAccessors.Delegates.RateLimitModelUniqueId;
        public static readonly Func<RateLimitSnapshotDTOViewModel, string> Scope = ColumnAccessors.Delegates.Scope;
        public static readonly Func<RateLimitSnapshotDTOViewModel, string> ScopeId = ColumnAccessors.Delegates.ScopeId;
        public static readonly Func<RateLimitSnapshotDTOViewModel, string> RequestorId = ColumnAccessors.Delegates.RequestorId;
        public static readonly Func<RateLimitSnapshotDTOViewModel, string> Topic = ColumnAccessors.Delegates.Topic;
        public static readonly Func<RateLimitSnapshotDTOViewModel, ExchangeName?> ExchangeName = ColumnAccessors.Delegates.ExchangeName;
        public static readonly Func<RateLimitSnapshotDTOViewModel, DateTime?> TimeStampUTC = ColumnAccessors.Delegates.TimeStampUTC;
        public static readonly Func<RateLimitSnapshotDTOViewModel, int?> Limit = ColumnAccessors.Delegates.Limit;
        public static readonly Func<RateLimitSnapshotDTOViewModel, int?> Used = ColumnAccessors.Delegates.Used;
        public static readonly Func<RateLimitSnapshotDTOViewModel, int?> Available = ColumnAccessors.Delegates.Available;
        public static readonly Func<RateLimitSnapshotDTOViewModel, int?> NumberOfMessagesInQueue = ColumnAccessors.Delegates.NumberOfMessagesInQueue;
        public static readonly Func<RateLimitSnapshotDTOViewModel, decimal?> UsedPercentage = ColumnAccessors.Delegates.UsedPercentage;

        /// <summary>
        /// Held in a separate nested class with its own static initialisation. This ensures the
        /// delegates exist when Columns and the alias fields above read them.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<RateLimitSnapshotDTOViewModel, string> RateLimitModelUniqueId = vm => vm.RateLimitModelUniqueId;
            public static readonly Func<RateLimitSnapshotDTOViewModel, string> Scope = vm => vm.Scope;
            public static readonly Func<RateLimitSnapshotDTOViewModel, string> ScopeId = vm => vm.ScopeId;
            public static readonly Func<RateLimitSnapshotDTOViewModel, string> RequestorId = vm => vm.RequestorId;
            public static readonly Func<RateLimitSnapshotDTOViewModel, string> Topic = vm => vm.Topic;
            public static readonly Func<RateLimitSnapshotDTOViewModel, ExchangeName?> ExchangeName = vm => vm.ExchangeName;
            public static readonly Func<RateLimitSnapshotDTOViewModel, DateTime?> TimeStampUTC = vm => vm.TimeStampUTC;
            public static readonly Func<RateLimitSnapshotDTOViewModel, int?> Limit = vm => vm.Limit;
            public static readonly Func<RateLimitSnapshotDTOViewModel, int?> Used = vm => vm.Used;
            public static readonly Func<RateLimitSnapshotDTOViewModel, int?> Available = vm => vm.Available;
            public static readonly Func<RateLimitSnapshotDTOViewModel, int?> NumberOfMessagesInQueue = vm => vm.NumberOfMessagesInQueue;
            public static readonly Func<RateLimitSnapshotDTOViewModel, decimal?> UsedPercentage = vm => vm.UsedPercentage;
        }
    }
    /// <summary>
    /// Supports sorting of the Exchange column by exchange name rather than by the enum's numeric
    /// value.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Turns each listed ExchangeName member into the text of its own name. Any value not
        /// listed falls back to ToString, so unnamed numeric values still produce text to compare.
        /// </summary>
        static string GetEnumText_SW_WebService_Models_ExchangeName(MITEVEX.WebService.Models.ExchangeName value) => value switch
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
        /// Orders nullable exchanges. Null sorts before any value and two nulls compare equal;
        /// values are otherwise compared by the ordinal order of their names.
        /// </summary>
        public static int Compare_SW_WebService_Models_ExchangeName_(MITEVEX.WebService.Models.ExchangeName? left, MITEVEX.WebService.Models.ExchangeName? right)
        {
            // Null on the left returns -1 against a value and 0 against another null. This keeps
            // the ordering consistent for a sort.
            if (!left.HasValue)
                return right.HasValue ? -1 : 0;

            if (!right.HasValue)
                return 1;

            // Ordinal comparison sorts by character code, so uppercase letters come before
            // lowercase ones. For example, "BitMEX" sorts before "Bitfinex" because 'M' (77) is
            // below 'f' (102), and "dYdX" sorts after "Zerion" because 'd' (100) is above 'Z'
            // (90).
            return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
        }
    }

    /// <summary>
    /// Supports aggregation of the Exchange column. A group shows an exchange only when all of its
    /// members agree on it.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Returns the single value shared by every element, or null otherwise. For example,
        /// [Binance, Binance] → Binance, while [Binance, OKX] → null. The sequence itself must not
        /// be null, since GetEnumerator is called on it directly.
        /// </summary>
        public static MITEVEX.WebService.Models.ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(global::System.Collections.Generic.IEnumerable<MITEVEX.WebService.Models.ExchangeName?> values)
        {
            using var enumerator = values.GetEnumerator();
            // An empty group has no shared value and yields null.
            if (!enumerator.MoveNext())
                return null;

            var first = enumerator.Current;
            while (enumerator.MoveNext())
            {
                // Compares each later element with the first one and stops at the first
                // difference. Null counts as a value here, so [null, null] → null, while [Binance,
                // null] also → null because the two differ.
                if (!global::System.Collections.Generic.EqualityComparer<MITEVEX.WebService.Models.ExchangeName?>.Default.Equals(first, enumerator.Current))
                    return null;
            }

            // Reached only when every element equals the first, which includes a group with a
            // single element.
            return first;
        }
    }
}
