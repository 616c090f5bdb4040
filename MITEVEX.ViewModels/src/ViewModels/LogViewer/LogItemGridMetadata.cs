/*
 * Describes how log entries of type LogItemViewModel, keyed by Guid, appear in a virtualized data
 * grid, and builds the grids and data grid view models that show them. Private static column
 * methods read each cell value from a log entry, and the Columns class wraps them as DisplayColumn
 * instances carrying header, index, width, cell type, sort comparer and aggregation, grouped into
 * All, Visible, Exportable and Sortable lists. CreateDefaultRowCollectionOptions sets paging and
 * scheduling, and CreateGrid merges caller options with a toggle command and row configurator
 * before building the VirtualGrid. The CreateDataGrid overloads install CreateGrid as a
 * DataGridViewModel's GridFactory, so the view model builds grids on demand with these columns.
 */
using System.Collections.Generic;
using DynamicData;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ReactiveUI;
using System;
using System.Reactive.Concurrency;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.LogViewer;

/// <summary>
/// Binds these column definitions to LogItemViewModel rows, with LogItemViewModelViewModel as the
/// row view model type used throughout the factory methods below.
/// </summary>
[VirtualGridMetadata(typeof(LogItemViewModel), GenerateViewModel = true)]
public class LogItemGridMetadata
{
    /// <summary>
    /// The Guid key column identifies each row in the cache and grid; it is hidden by default and
    /// cannot be sorted or grouped, which the Id entry in Columns mirrors.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static Guid Id(LogItemViewModel log) => log.Id;

    /// <summary>
    /// The empty-header, 14-wide indicator column reads the same Severity value as the Severity
    /// column below; only its header, width and cell type differ.
    /// </summary>
    [GridColumn("", ColumnWidth = "14", ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.SeverityColumn))]
    private static global::MITEVEX.Models.Logging.LoggerLevel? SeverityIndicator(LogItemViewModel log) => log.Severity;

    [GridColumn("Severity")]
    private static global::MITEVEX.Models.Logging.LoggerLevel? Severity(LogItemViewModel log) => log.Severity;

    [GridColumn("TimeStamp", ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.TimeOnlyColumn))]
    private static DateTime TimeStamp(LogItemViewModel log) => log.TimeStamp;

    /// <summary>
    /// The star width lets the message column take the remaining row width; the cell value pairs
    /// the display text with the underlying message, in that order.
    /// </summary>
    [GridColumn("Message", ColumnWidth = "*", ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.TrimmedStringColumn))]
    private static global::MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue Message(LogItemViewModel log) =>
        new global::MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue(log.DisplayMessage, log.Message);

    /// <summary>
    /// Builds fresh options on each call with fixed focus radius and concurrent page loads of 2;
    /// each row view model the factory creates gets the given toggle command and then the
    /// configurator.
    /// </summary>
    public static VirtualizingRowCollectionOptions<LogItemViewModel, Guid, LogItemViewModelViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<LogItemViewModelViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // The notification scheduler falls back in order: the argument, then
        // DataGridDefaults.NotificationScheduler, then Scheduler.Immediate, which runs
        // notifications inline on the calling thread.
        return new VirtualizingRowCollectionOptions<LogItemViewModel, Guid, LogItemViewModelViewModel>
        {
            PageSize = pageSize,
            FocusPageRadius = 2,
            MaxConcurrentPageLoads = 2,
            MaxTrackedPages = maxTrackedPages,
            DiagnosticsSink = null,
            NotificationScheduler = notificationScheduler
                                  ?? DataGridDefaults.NotificationScheduler
                                  ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    /// <summary>
    /// Each read builds a new options instance with all defaults, so changes to one returned object
    /// do not affect the next read.
    /// </summary>
    public static VirtualizingRowCollectionOptions<LogItemViewModel, Guid, LogItemViewModelViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds a grid over the cache, keyed by each projection's Id, and shows all five columns;
    /// null options, schedulers, selectors and comparers are passed through or replaced by the
    /// defaults below.
    /// </summary>
    public static VirtualGrid<LogItemViewModel, Guid, LogItemViewModelViewModel> CreateGrid(
        ISourceCache<LogItemViewModel, Guid> sourceCache,
        VirtualizingRowCollectionOptions<LogItemViewModel, Guid, LogItemViewModelViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<LogItemViewModelViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        // Only the cache is required; every other argument may be null.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        // When no options are given, the toggle command and configurator are built straight into
        // default options with page size 60 and three tracked pages.
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(
            notificationScheduler: null,
            toggleGroupCommand: toggleGroupCommand,
            configureRow: configureRow,
            pageSize: 60,
            maxTrackedPages: 3);

        // With caller options and neither extra argument, the options are used as given; with
        // either one, a copy is made so the caller's object is left unchanged.
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            // Copies every setting from the caller's options except RowViewModelFactory, which is
            // replaced by a wrapper around the caller's factory.
            effectiveOptions = new VirtualizingRowCollectionOptions<LogItemViewModel, Guid, LogItemViewModelViewModel>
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
                    // The caller's factory runs first; the toggle command fills in only a missing
                    // command, so one the factory already set is kept, and the configurator runs
                    // last on every row.
                    var rowViewModel = options.RowViewModelFactory(projection);
                    if (toggleGroupCommand != null && rowViewModel.ToggleGroupCommand == null)
                        rowViewModel.ToggleGroupCommand = toggleGroupCommand;
                    configureRow?.Invoke(rowViewModel);
                    return rowViewModel;
                }
            };
        }

        // The key selector reads Id from each projection, matching the Guid key of the source
        // cache.
        var grid = new VirtualGrid<LogItemViewModel, Guid, LogItemViewModelViewModel>(sourceCache,
            projection => projection.Id,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        // Uses All, which includes the hidden Id column; visibility is decided by each column's
        // settings, not by this list.
        grid.SetDisplayColumns(LogItemGridMetadata.Columns.All);
        return grid;
    }

    /// <summary>
    /// Wires the data grid view model to the cache: arguments given here take precedence over those
    /// the view model later passes to its GridFactory.
    /// </summary>
    public static DataGridViewModel<LogItemViewModel, Guid, LogItemViewModelViewModel> CreateDataGrid(
        ISourceCache<LogItemViewModel, Guid> sourceCache,
        VirtualizingRowCollectionOptions<LogItemViewModel, Guid, LogItemViewModelViewModel>? options =null,
        IScheduler? projectionScheduler = null,
        Action<LogItemViewModelViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));
        // Starts from the parameterless overload for its default column lists; its GridFactory is
        // then replaced.
        var viewModel = CreateDataGrid();
        // Set before the factory so CreateGrid can read viewModel.RowConfigurator, which the
        // lambda reads each time it runs rather than capturing it now.
        viewModel.SetRowConfigurator(configureRow);
        // Each argument uses this method's value when not null and otherwise the value supplied by
        // the view model at build time; for example, null options here let factoryOptions through.
        viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeySelector, factoryKeyComparer) =>
            CreateGrid(cache, options ?? factoryOptions, projectionScheduler ?? factoryScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? factoryKeySelector, keyComparer ?? factoryKeyComparer);
        // Columns and the factory are in place before the view model is connected to the cache.
        viewModel.WithColumns(LogItemGridMetadata.Columns.All, LogItemGridMetadata.Columns.Visible);
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Builds an unconnected view model whose GridFactory passes all its arguments to CreateGrid
    /// unchanged, plus the view model's current row configurator.
    /// </summary>
    public static DataGridViewModel<LogItemViewModel, Guid, LogItemViewModelViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<LogItemViewModel, Guid, LogItemViewModelViewModel>();
        viewModel.DefaultAllColumns = LogItemGridMetadata.Columns.All;
        viewModel.DefaultVisibleColumns = LogItemGridMetadata.Columns.Visible;
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);
        return viewModel;
    }

    /// <summary>
    /// Builds default options with the shared notification scheduler and projects on the ReactiveUI
    /// main thread scheduler; the toggle command comes from the view model at grid build time.
    /// </summary>
    public static DataGridViewModel<LogItemViewModel, Guid, LogItemViewModelViewModel> CreateDataGrid(
        ISourceCache<LogItemViewModel, Guid> sourceCache,
        global::System.Action<LogItemViewModelViewModel> configureRow)
    {
        // The configurator is passed to the data grid view model below, which applies it to each
        // row through the grid factory.
        var rowCollectionOptions = CreateDefaultRowCollectionOptions(
            notificationScheduler: VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,
            toggleGroupCommand: null,
            configureRow: null,
            pageSize: 60,
            maxTrackedPages: 3);
        // Resolves to the six-parameter CreateDataGrid overload, leaving key selector and comparer
        // null.
        return CreateDataGrid(sourceCache,
            rowCollectionOptions,
            ReactiveUI.RxApp.MainThreadScheduler,
            configureRow);
    }

    /// <summary>
    /// The toggle command is set before the configurator runs, so a configurator can still replace
    /// it.
    /// </summary>
    public static LogItemViewModelViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, global::System.Action<LogItemViewModelViewModel>? configureRow = null)
    {
        var rowViewModel = new LogItemViewModelViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };
        configureRow?.Invoke(rowViewModel);
        return rowViewModel;
    }

    /// <summary>
    /// Accessors that read column values from a row view model, whereas the Columns entries read
    /// from the LogItemViewModel model; the outer fields hold the same delegate instances as the
    /// nested Delegates class.
    /// </summary>
    public static class ColumnAccessors
    {
        public static class Delegates
        {
            public static readonly Func<LogItemViewModelViewModel, Guid> Id = vm => vm.Id;
            public static readonly Func<LogItemViewModelViewModel, global::MITEVEX.Models.Logging.LoggerLevel?> SeverityIndicator = vm => vm.SeverityIndicator;
            public static readonly Func<LogItemViewModelViewModel, global::MITEVEX.Models.Logging.LoggerLevel?> Severity = vm => vm.Severity;
            public static readonly Func<LogItemViewModelViewModel, DateTime> TimeStamp = vm => vm.TimeStamp;
            public static readonly Func<LogItemViewModelViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue> Message = vm => vm.Message;
        }

        public static readonly Func<LogItemViewModelViewModel, Guid> Id = Delegates.Id;
        public static readonly Func<LogItemViewModelViewModel, global::MITEVEX.Models.Logging.LoggerLevel?> SeverityIndicator = Delegates.SeverityIndicator;
        public static readonly Func<LogItemViewModelViewModel, global::MITEVEX.Models.Logging.LoggerLevel?> Severity = Delegates.Severity;
        public static readonly Func<LogItemViewModelViewModel, DateTime> TimeStamp = Delegates.TimeStamp;
        public static readonly Func<LogItemViewModelViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue> Message = Delegates.Message;
    }

    /// <summary>
    /// Orders severities by the ordinal order of their names, not their numeric values: Debug,
    /// Error, Info, Warn.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// A null sorts before any value and two nulls are equal; for example, Error against Info
        /// compares "Error" with "Info" and returns a negative number because E comes before I.
        /// </summary>
        public static int Compare_SW_Models_Logging_LoggerLevel_(global::MITEVEX.Models.Logging.LoggerLevel? left, global::MITEVEX.Models.Logging.LoggerLevel? right)
        {
            if (!left.HasValue) return !right.HasValue ? 0 : -1;
            if (!right.HasValue) return 1;

            return string.CompareOrdinal(GetEnumText_SW_Models_Logging_LoggerLevel(left.Value), GetEnumText_SW_Models_Logging_LoggerLevel(right.Value));
        }

        /// <summary>
        /// Values outside the four named cases use the enum's ToString text, so they still sort by
        /// name.
        /// </summary>
        private static string GetEnumText_SW_Models_Logging_LoggerLevel(global::MITEVEX.Models.Logging.LoggerLevel value)
        {
            return value switch
            {
                global::MITEVEX.Models.Logging.LoggerLevel.Debug => "Debug",
                global::MITEVEX.Models.Logging.LoggerLevel.Error => "Error",
                global::MITEVEX.Models.Logging.LoggerLevel.Info => "Info",
                global::MITEVEX.Models.Logging.LoggerLevel.Warn => "Warn",
                _ => value.ToString() ?? string.Empty
            };
        }
    }

    /// <summary>
    /// Reduces a group of severities to one value: the shared value when all are equal, otherwise
    /// null.
    /// </summary>
    private static class EnumAggregators
    {
        /// <summary>
        /// Empty input returns null; Info, Info gives Info; Info, Warn gives null and stops at the
        /// first mismatch; null, Info also gives null because null differs from Info.
        /// </summary>
        public static global::MITEVEX.Models.Logging.LoggerLevel? Aggregate_SW_Models_Logging_LoggerLevel_(IEnumerable<global::MITEVEX.Models.Logging.LoggerLevel?> values)
        {
            global::MITEVEX.Models.Logging.LoggerLevel? current = null;
            var hasCurrent = false;
            var hasConflict = false;

            foreach (var value in values)
            {
                if (!hasCurrent)
                {
                    current = value;
                    hasCurrent = true;
                    continue;
                }

                if (!EqualityComparer<global::MITEVEX.Models.Logging.LoggerLevel?>.Default.Equals(current, value))
                {
                    hasConflict = true;
                    break;
                }
            }

            return hasConflict ? null : current;
        }
    }

    /// <summary>
    /// Each column's model selector calls the matching private column method above, and ColumnIndex
    /// 0 to 4 follows the order of the All list.
    /// </summary>
    public static class Columns
    {
        public static readonly DisplayColumn<LogItemViewModel, Guid, Guid> Id = new DisplayColumn<LogItemViewModel, Guid, Guid>(
    "Id",
    model => LogItemGridMetadata.Id(model))
    {
        ColumnHeader = "Id",
        BindingMember = "Id",
        MemberPath = "Id",
        ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.ColumnAccessors.Delegates.Id,
        ViewModelPropertyName = "Id",
        ColumnIndex = 0,
        AllowGroupBy = false,
        AllowSortBy = false,
        CanBeHidden = true,
        CanBeShown = true,
        Exportable = false,
        Aggregate = false,
        IsEnum = false,
        AutoCellWrapperFactory = global::MITEVEX.ViewModels.ViewModels.DataGrid.Cells.LogItemViewModelAutoCellViewModel.Create
    };
        /// <summary>
        /// Sorts with the name-order comparer and aggregates with the shared-value aggregator;
        /// grouping is off.
        /// </summary>
        public static readonly DisplayColumn<LogItemViewModel, Guid, global::MITEVEX.Models.Logging.LoggerLevel?> SeverityIndicator = new DisplayColumn<LogItemViewModel, Guid, global::MITEVEX.Models.Logging.LoggerLevel?>(
    "SeverityIndicator",
    model => LogItemGridMetadata.SeverityIndicator(model))
    {
        ColumnHeader = "",
        BindingMember = "SeverityIndicator",
        MemberPath = "SeverityIndicator",
        ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.ColumnAccessors.Delegates.SeverityIndicator,
        ViewModelPropertyName = "SeverityIndicator",
        ColumnIndex = 1,
        AllowGroupBy = false,
        AllowSortBy = true,
        CanBeHidden = true,
        CanBeShown = true,
        Exportable = false,
        Aggregate = true,
        IsEnum = true,
        EnumComparer = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.EnumComparers.Compare_SW_Models_Logging_LoggerLevel_,
        ColumnWidth = GridLength.Parse("14"),
        Aggregation = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.EnumAggregators.Aggregate_SW_Models_Logging_LoggerLevel_,
        ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.SeverityColumn),
        AutoCellWrapperFactory = global::MITEVEX.ViewModels.ViewModels.DataGrid.Cells.LogItemViewModelAutoCellViewModel.Create
    };
        /// <summary>
        /// Same comparer and aggregator as the indicator column, but with the standard header,
        /// default width and cell type.
        /// </summary>
        public static readonly DisplayColumn<LogItemViewModel, Guid, global::MITEVEX.Models.Logging.LoggerLevel?> Severity = new DisplayColumn<LogItemViewModel, Guid, global::MITEVEX.Models.Logging.LoggerLevel?>(
    "Severity",
    model => LogItemGridMetadata.Severity(model))
    {
        ColumnHeader = "Severity",
        BindingMember = "Severity",
        MemberPath = "Severity",
        ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.ColumnAccessors.Delegates.Severity,
        ViewModelPropertyName = "Severity",
        ColumnIndex = 2,
        AllowGroupBy = false,
        AllowSortBy = true,
        CanBeHidden = true,
        CanBeShown = true,
        Exportable = false,
        Aggregate = true,
        IsEnum = true,
        EnumComparer = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.EnumComparers.Compare_SW_Models_Logging_LoggerLevel_,
        Aggregation = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.EnumAggregators.Aggregate_SW_Models_Logging_LoggerLevel_,
        AutoCellWrapperFactory = global::MITEVEX.ViewModels.ViewModels.DataGrid.Cells.LogItemViewModelAutoCellViewModel.Create
    };
        /// <summary>
        /// Sorts on the raw DateTime value; TimeOnlyColumn sets only the cell type used for
        /// display.
        /// </summary>
        public static readonly DisplayColumn<LogItemViewModel, Guid, DateTime> TimeStamp = new DisplayColumn<LogItemViewModel, Guid, DateTime>(
    "TimeStamp",
    model => LogItemGridMetadata.TimeStamp(model))
    {
        ColumnHeader = "TimeStamp",
        BindingMember = "TimeStamp",
        MemberPath = "TimeStamp",
        ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.ColumnAccessors.Delegates.TimeStamp,
        ViewModelPropertyName = "TimeStamp",
        ColumnIndex = 3,
        AllowGroupBy = false,
        AllowSortBy = true,
        CanBeHidden = true,
        CanBeShown = true,
        Exportable = false,
        Aggregate = false,
        IsEnum = false,
        ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.TimeOnlyColumn),
        AutoCellWrapperFactory = global::MITEVEX.ViewModels.ViewModels.DataGrid.Cells.LogItemViewModelAutoCellViewModel.Create
    };
        /// <summary>
        /// The only column with a cell settings view model and its own cell wrapper factory,
        /// alongside the auto cell factory all five columns share.
        /// </summary>
        public static readonly DisplayColumn<LogItemViewModel, Guid, global::MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue> Message = new DisplayColumn<LogItemViewModel, Guid, global::MITEVEX.ViewModels.VirtualDataGrid.Models.UnderlyingDisplayStringValue>(
    "Message",
    model => LogItemGridMetadata.Message(model))
    {
        ColumnHeader = "Message",
        BindingMember = "Message",
        MemberPath = "Message",
        ViewModelAccessorDelegate = global::MITEVEX.ViewModels.ViewModels.LogViewer.LogItemGridMetadata.ColumnAccessors.Delegates.Message,
        ViewModelPropertyName = "Message",
        ColumnIndex = 4,
        AllowGroupBy = false,
        AllowSortBy = true,
        CanBeHidden = true,
        CanBeShown = true,
        Exportable = false,
        Aggregate = false,
        IsEnum = false,
        ColumnWidth = GridLength.Parse("*"),
        ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.TrimmedStringColumn),
        CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel),
        CellSettingsFactory = () => new VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel(),
        CellWrapperFactory = global::MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UnderlyingDisplayStringValueCellWithSettings.Create,
        AutoCellWrapperFactory = global::MITEVEX.ViewModels.ViewModels.DataGrid.Cells.LogItemViewModelAutoCellViewModel.Create
    };

        /// <summary>
        /// The grid's full column set, in ColumnIndex order, used by CreateGrid and as the view
        /// model's DefaultAllColumns.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<LogItemViewModel, Guid>> All =
        [
            Id,
            SeverityIndicator,
            Severity,
            TimeStamp,
            Message
        ];

        /// <summary>
        /// The All list without Id, matching the Id column being hidden by default.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<LogItemViewModel, Guid>> Visible =
        [
            SeverityIndicator,
            Severity,
            TimeStamp,
            Message
        ];

        /// <summary>
        /// Empty because every column above sets Exportable to false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<LogItemViewModel, Guid>> Exportable = Array.Empty<DisplayColumn<LogItemViewModel, Guid>>();
        /// <summary>
        /// Every column with AllowSortBy set to true, which excludes only Id.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<LogItemViewModel, Guid>> Sortable =
        [
            SeverityIndicator,
            Severity,
            TimeStamp,
            Message
        ];

        /// <summary>
        /// The key column is Id, the one marked KeyColumn above.
        /// </summary>
        public static DisplayColumn<LogItemViewModel, Guid> Key => Id;
    }
}
