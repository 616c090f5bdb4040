/*
 * Describes how AlgoLogEntryDTO records appear in a virtualized data grid and builds the grid
 * objects that show them. Private static selector methods give each column its value, and the
 * nested Columns class wraps them as DisplayColumn instances with headers, indexes, sort rules,
 * aggregation and a sentiment for the Message column. CreateDefaultRowCollectionOptions and
 * CreateRowViewModel supply paging settings and per-row view models. CreateGrid joins these to a
 * source cache keyed by the entry Id, and the CreateDataGrid overloads wrap that in a
 * DataGridViewModel whose GridFactory calls back into CreateGrid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using DynamicData;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels.Algos.Execution;
using VirtualGrid.Common;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using Sentiment = VirtualGrid.Common.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.Algos;

/// <summary>
/// The attribute names the DTO type and asks for a row view model; the selector methods below are
/// the value sources the Columns fields call.
/// </summary>
[VirtualGridMetadata(typeof(AlgoLogEntryDTO), GenerateViewModel = true)]
public class AlgoLogEntryDTOGridMetadata
{
    /// <summary>
    /// Marked as the key column and hidden by default; its Guid is the same value CreateGrid uses
    /// as the cache key.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static Guid Id(AlgoLogEntryDTO dto) => dto.Id;

    /// <summary>
    /// Turns the timestamp into fixed-width text, largest unit first, so text sorting on this
    /// column also puts entries in time order.
    /// </summary>
    [GridCalculatedColumn("Time", ColumnType = typeof(TextColumn))]
    private static string DateTime(AlgoLogEntryDTO dto) => dto.DateTime.ToString("yyyy-MM-dd HH:mm:ss");

    [GridColumn("Event Type", ColumnType = typeof(TextColumn))]
    private static AlgoEventType? AlgoEventType(AlgoLogEntryDTO dto) => dto.AlgoEventType;

    /// <summary>
    /// The sentiment method is named by string, so renaming LevelSentimentCalculator without
    /// updating this attribute would break the link.
    /// </summary>
    [GridColumn("Message", ColumnType = typeof(TextColumn), SentimentCalculatorType = typeof(AlgoLogEntryDTOGridMetadata), SentimentCalculatorMethodName = "LevelSentimentCalculator")]
    private static string Entry(AlgoLogEntryDTO dto) => dto.Entry;

    /// <summary>
    /// Chooses the colour tone of a Message cell from the entry's event type, and for trade
    /// feedback also from its text.
    /// </summary>
    public static Sentiment LevelSentimentCalculator(AlgoLogEntryDTO dto, string entry)
    {
        // A null row gives Neutral instead of throwing.
        if (dto is null) return Sentiment.Neutral;
        // Only Warning (Caution) and Exception (Negative) are fixed non-neutral cases;
        // TradeFeedback is Negative only when its text contains "order failed", matched with exact
        // case, so "Order Failed" stays Neutral. Any other value, including Feedback and a null
        // event type, falls to the default and is Neutral.
        return dto.AlgoEventType switch
        {
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Debug => Sentiment.Neutral,
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Info => Sentiment.Neutral,
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.State => Sentiment.Neutral,
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Warning => Sentiment.Caution,
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Exception => Sentiment.Negative,
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.TradeFeedback => entry.Contains("order failed") ? Sentiment.Negative : Sentiment.Neutral,
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.FeedbackSnapshot => Sentiment.Neutral,
            _ => Sentiment.Neutral
        };
    }

    /// <summary>
    /// Builds paging options for the row collection: 60 rows per page and 3 tracked pages unless
    /// the caller overrides them.
    /// </summary>
    public static VirtualizingRowCollectionOptions<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<AlgoLogEntryDTOViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // The scheduler falls back from the argument to DataGridDefaults.NotificationScheduler and
        // then to Scheduler.Immediate. The row factory ignores the projection and builds a fresh
        // row view model with the given toggle command and row configurator on each call.
        return new VirtualizingRowCollectionOptions<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    /// <summary>
    /// Expression-bodied, so every read builds a new options object instead of returning a shared
    /// one.
    /// </summary>
    public static VirtualizingRowCollectionOptions<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds the virtual grid over a source cache, working out which row-collection options to use
    /// before it constructs the grid.
    /// </summary>
    public static VirtualGrid<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel> CreateGrid(
        ISourceCache<AlgoLogEntryDTO, Guid> sourceCache,
        VirtualizingRowCollectionOptions<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<AlgoLogEntryDTOViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        // The cache is required; every other argument may be null.
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        // With no options given, defaults are built around the toggle command and row
        // configurator, so they reach every row.
        var resolvedOptions = options ?? CreateDefaultRowCollectionOptions(
            notificationScheduler: null,
            toggleGroupCommand: toggleGroupCommand,
            configureRow: configureRow);

        // With caller options plus a toggle command or configurator, the listed option settings
        // are copied into a new object so the caller's instance is left as it was and only the row
        // factory is wrapped.
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            resolvedOptions = new VirtualizingRowCollectionOptions<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel>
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
                    // The caller's own factory runs first; the toggle command is set only when
                    // that factory left it null, so a command it assigned wins.
                    var viewModel = options.RowViewModelFactory(projection);
                    if (toggleGroupCommand is not null && viewModel.ToggleGroupCommand is null)
                    {
                        viewModel.ToggleGroupCommand = toggleGroupCommand;
                    }

                    // The configurator runs last and can override anything the wrapped factory
                    // set.
                    configureRow?.Invoke(viewModel);
                    return viewModel;
                }
            };
        }

        // Rows are keyed by each entry's Id, matching the Guid key type of the cache.
        var grid = new VirtualGrid<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel>(
            sourceCache,
            item => item.Id,
            projectionScheduler: projectionScheduler,
            virtualizingOptions: resolvedOptions,
            keyStringSelector: keyStringSelector,
            keyComparer: keyComparer);

        // Every column, hidden Id included, is registered with the grid; visibility is handled
        // separately.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Builds a connected grid view model in which explicit arguments take precedence over whatever
    /// the view model later passes to its GridFactory.
    /// </summary>
    public static DataGridViewModel<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel> CreateDataGrid(
        ISourceCache<AlgoLogEntryDTO, Guid> sourceCache,
        VirtualizingRowCollectionOptions<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<AlgoLogEntryDTOViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        // Starts from the parameterless overload, then replaces its GridFactory with one that
        // prefers this call's options, scheduler, key selector and comparer, falling back to the
        // factory's own arguments.
        var viewModel = CreateDataGrid();
        // The lambda captures viewModel and reads RowConfigurator each time it runs, so the
        // configurator set on the next line is the one used.
        viewModel.GridFactory = (cache, toggleCommand, factoryOptions, scheduler, selector, comparer) =>
            CreateGrid(cache, options ?? factoryOptions, projectionScheduler ?? scheduler, toggleCommand,
                viewModel.RowConfigurator, keyStringSelector ?? selector, keyComparer ?? comparer);
        viewModel.SetRowConfigurator(configureRow);
        // The factory, configurator and columns are all set before Connect, so they are in place
        // when the cache is attached.
        viewModel.WithColumns(allColumns: Columns.All, visibleColumns: Columns.Visible);
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Builds an unconnected view model whose default column lists and grid factory are set,
    /// leaving the caller to connect a cache later.
    /// </summary>
    public static DataGridViewModel<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel>();
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        // The factory forwards its arguments unchanged and takes the row configurator from the
        // view model at call time.
        viewModel.GridFactory = (cache, toggleCommand, options, scheduler, selector, comparer) =>
            CreateGrid(cache, options, scheduler, toggleCommand, viewModel.RowConfigurator, selector, comparer);
        return viewModel;
    }

    /// <summary>
    /// Convenience overload that fixes the schedulers: notifications use
    /// DataGridDefaults.NotificationScheduler, or Scheduler.Immediate when that is null, and
    /// projection uses the ReactiveUI main-thread scheduler.
    /// </summary>
    public static DataGridViewModel<AlgoLogEntryDTO, Guid, AlgoLogEntryDTOViewModel> CreateDataGrid(
        ISourceCache<AlgoLogEntryDTO, Guid> sourceCache,
        Action<AlgoLogEntryDTOViewModel>? configureRow)
    {
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler,
            toggleGroupCommand: null,
            configureRow: configureRow);

        return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow, null, null);
    }


    /// <summary>
    /// Creates one row view model; the factories above call it for each row they produce.
    /// </summary>
    public static AlgoLogEntryDTOViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<AlgoLogEntryDTOViewModel>? configureRow = null)
    {
        var viewModel = new AlgoLogEntryDTOViewModel();
        // Assigned even when null, so a row built without a command has no toggle command.
        viewModel.ToggleGroupCommand = toggleGroupCommand;
        configureRow?.Invoke(viewModel);
        return viewModel;
    }

    /// <summary>
    /// Column definitions; ColumnIndex values 0 to 3 follow the order of All.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// The Id column can be neither sorted nor grouped, matching its metadata attribute.
        /// </summary>
        public static readonly DisplayColumn<AlgoLogEntryDTO, Guid, Guid> Id =
            new DisplayColumn<AlgoLogEntryDTO, Guid, Guid>(
                "Id",
                model => AlgoLogEntryDTOGridMetadata.Id(model),
                true)
            {
                ColumnHeader = "Id",
                BindingMember = "Id",
                MemberPath = "Id",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Id,
                ViewModelPropertyName = "Id",
                ColumnIndex = 0,
                AllowGroupBy = false,
                AllowSortBy = false,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.AlgoLogEntryDTOAutoCellViewModel.Create,
            };

        /// <summary>
        /// Sorts and aggregates the formatted text, not the underlying timestamp.
        /// </summary>
        public static readonly DisplayColumn<AlgoLogEntryDTO, Guid, string> DateTime =
            new DisplayColumn<AlgoLogEntryDTO, Guid, string>(
                "DateTime",
                model => AlgoLogEntryDTOGridMetadata.DateTime(model),
                true)
            {
                ColumnHeader = "Time",
                BindingMember = "DateTime",
                MemberPath = "DateTime",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.DateTime,
                ViewModelPropertyName = "DateTime",
                ColumnIndex = 1,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                Aggregation = AggregationHelpers.Aggregate<string>,
                IsEnum = false,
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.AlgoLogEntryDTOAutoCellViewModel.Create,
            };

        /// <summary>
        /// Sorts by the enum's name text using EnumComparers and reduces a set of values to a
        /// single value, or null, with EnumAggregators.
        /// </summary>
        public static readonly DisplayColumn<AlgoLogEntryDTO, Guid, AlgoEventType?> AlgoEventType =
            new DisplayColumn<AlgoLogEntryDTO, Guid, AlgoEventType?>(
                "AlgoEventType",
                model => AlgoLogEntryDTOGridMetadata.AlgoEventType(model),
                true)
            {
                ColumnHeader = "Event Type",
                BindingMember = "AlgoEventType",
                MemberPath = "AlgoEventType",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.AlgoEventType,
                ViewModelPropertyName = "AlgoEventType",
                ColumnIndex = 2,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = true,
                EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Algos_Execution_AlgoEventType_,
                Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Algos_Execution_AlgoEventType_,
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.AlgoLogEntryDTOAutoCellViewModel.Create,
            };

        /// <summary>
        /// The only column with a sentiment; the lambda passes the row DTO and the cell text on to
        /// LevelSentimentCalculator.
        /// </summary>
        public static readonly DisplayColumn<AlgoLogEntryDTO, Guid, string> Entry =
            new DisplayColumn<AlgoLogEntryDTO, Guid, string>(
                "Entry",
                model => AlgoLogEntryDTOGridMetadata.Entry(model),
                true)
            {
                ColumnHeader = "Message",
                BindingMember = "Entry",
                MemberPath = "Entry",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Entry,
                ViewModelPropertyName = "Entry",
                ColumnIndex = 3,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                Aggregation = AggregationHelpers.Aggregate<string>,
                IsEnum = false,
                SentimentCalculator = (column, projection, value) => AlgoLogEntryDTOGridMetadata.LevelSentimentCalculator(projection.Row, value),
                ColumnType = typeof(TextColumn),
                AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.AlgoLogEntryDTOAutoCellViewModel.Create,
            };

    /// <summary>
    /// These lists read the column fields when the static fields are initialized, so they must stay
    /// below the column declarations or they would hold nulls.
    /// </summary>
    public static readonly IReadOnlyList<DisplayColumn<AlgoLogEntryDTO, Guid>> All = new DisplayColumn<AlgoLogEntryDTO, Guid>[]
        {
            Id,
            DateTime,
            AlgoEventType,
            Entry,
        };

    /// <summary>
    /// Same as All but without Id, which is hidden by default.
    /// </summary>
    public static readonly IReadOnlyList<DisplayColumn<AlgoLogEntryDTO, Guid>> Visible = new DisplayColumn<AlgoLogEntryDTO, Guid>[]
        {
            DateTime,
            AlgoEventType,
            Entry,
        };

    /// <summary>
    /// Empty, matching Exportable = false on each column.
    /// </summary>
    public static readonly IReadOnlyList<DisplayColumn<AlgoLogEntryDTO, Guid>> Exportable = new DisplayColumn<AlgoLogEntryDTO, Guid>[]
        {
        };

    /// <summary>
    /// Id is left out because its AllowSortBy is false.
    /// </summary>
    public static readonly IReadOnlyList<DisplayColumn<AlgoLogEntryDTO, Guid>> Sortable = new DisplayColumn<AlgoLogEntryDTO, Guid>[]
        {
            DateTime,
            AlgoEventType,
            Entry,
        };

        /// <summary>
        /// Initialized after Id in text order, so it always refers to the Id column.
        /// </summary>
        public static DisplayColumn<AlgoLogEntryDTO, Guid> Key { get; } = Id;
    }

    /// <summary>
    /// Read values from the row view model rather than from the DTO; each outer field holds the
    /// same delegate instance as its match in Delegates.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<AlgoLogEntryDTOViewModel, Guid> Id = Delegates.Id;

        public static readonly Func<AlgoLogEntryDTOViewModel, string> DateTime = Delegates.DateTime;

        public static readonly Func<AlgoLogEntryDTOViewModel, AlgoEventType?> AlgoEventType = Delegates.AlgoEventType;

        public static readonly Func<AlgoLogEntryDTOViewModel, string> Entry = Delegates.Entry;

        /// <summary>
        /// The Columns definitions reference these delegates directly as their
        /// ViewModelAccessorDelegate.
        /// </summary>
        public static class Delegates
        {
            public static readonly Func<AlgoLogEntryDTOViewModel, Guid> Id = vm => vm.Id;

            public static readonly Func<AlgoLogEntryDTOViewModel, string> DateTime = vm => vm.DateTime;

            public static readonly Func<AlgoLogEntryDTOViewModel, AlgoEventType?> AlgoEventType = vm => vm.AlgoEventType;

            public static readonly Func<AlgoLogEntryDTOViewModel, string> Entry = vm => vm.Entry;
        }
    }

    /// <summary>
    /// Gives the event-type column a sort order by name instead of by numeric enum value.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Maps each known value to its name; any other value falls back to ToString.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgoEventType(AlgoEventType value)
        => value switch
        {
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Debug => "Debug",
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Exception => "Exception",
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Feedback => "Feedback",
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.FeedbackSnapshot => "FeedbackSnapshot",
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Info => "Info",
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.State => "State",
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.TradeFeedback => "TradeFeedback",
            MITEVEX.Models.EngineModels.Algos.Execution.AlgoEventType.Warning => "Warning",
            _ => value.ToString() ?? string.Empty,
        };

        /// <summary>
        /// Null-safe comparison with null values sorted first.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_Algos_Execution_AlgoEventType_(AlgoEventType? left, AlgoEventType? right)
{
    // Two nulls compare as equal; a null left side sorts before any value.
    if (left is null)
    {
        return right is null ? 0 : -1;
    }

    if (right is null)
    {
        return 1;
    }

    // Ordinal text comparison, so Debug sorts before Warning because 'D' precedes 'W', whatever
    // their numeric values.
    return string.CompareOrdinal(
        GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgoEventType(left.Value),
        GetEnumText_SW_Models_EngineModels_Algos_Execution_AlgoEventType(right.Value));
}
    }

    /// <summary>
    /// Reduces a group's event types to one value for the aggregate cell.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Returns the shared value when every item is equal, otherwise null: [Info, Info] gives
        /// Info, [Info, Warning] gives null.
        /// </summary>
        public static AlgoEventType? Aggregate_SW_Models_EngineModels_Algos_Execution_AlgoEventType_(IEnumerable<AlgoEventType?> values)
{
    using var enumerator = values.GetEnumerator();
    // An empty sequence has no shared value, so the result is null.
    if (!enumerator.MoveNext())
    {
        return null;
    }

    var first = enumerator.Current;
    // Stops at the first value that differs from the first item, without reading the rest of the
    // sequence.
    while (enumerator.MoveNext())
    {
        if (!EqualityComparer<AlgoEventType?>.Default.Equals(first, enumerator.Current))
        {
            return null;
        }
    }

    return first;
}
    }
}
