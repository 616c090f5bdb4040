using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Windows.Input;
using DynamicData;
using ReactiveUI;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using MITEVEX.Models.DTO.System;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using BoolColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.BoolColumn;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;

[VirtualGridMetadata(typeof(BufferStatus), GenerateViewModel = true)]
public class BufferStatusGridMetaData
{
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)] private static Guid Id(BufferStatus dto) => dto.Id;

    [GridColumn("Name", ColumnType = typeof(TextColumn))] static string Name(BufferStatus dto) => dto.Name;

    [GridColumn("Configuration", ColumnType = typeof(TextColumn))] static string Configuration(BufferStatus dto) => dto.Configuration;

    [GridColumn("Length")] static int? Length(BufferStatus dto) => dto.Length;

    [GridColumn("Avg. Runtime (ms)")] static double? AvgRuntime(BufferStatus dto) => dto.AvgRuntime;

    [GridColumn("Throughput / Min")] static int? ThroughputInLastMinute(BufferStatus dto) => dto.ThroughputInLastMinute;

    [GridColumn("Percentage Used", ColumnType = typeof(ProgressColumn), SentimentCalculatorType = typeof(BufferStatusGridMetaData),
    SentimentCalculatorMethodName = nameof(LevelSentimentCalculator))]
    private static double? PercentUsed(BufferStatus dto) => dto.PercentUsed;

    [GridColumn("Discard Work", AllowSort = true, AllowGroup = true, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    private static bool? DiscardWork(BufferStatus dto) => dto.DiscardWork;

    public static VirtualGrid.Common.Sentiment LevelSentimentCalculator(BufferStatus dto, double? perentageused) 
    {
        if (dto == null) return VirtualGrid.Common.Sentiment.Error;
        if (perentageused == null) return VirtualGrid.Common.Sentiment.None;
        if (perentageused.Value < 80) return VirtualGrid.Common.Sentiment.None;
        if (perentageused.Value < 100) return VirtualGrid.Common.Sentiment.Warning;
        return VirtualGrid.Common.Sentiment.Severe;
    }

    /// <summary>
    /// Builds the default row-collection configuration for BufferStatus.
    /// </summary>
    public static VirtualizingRowCollectionOptions<BufferStatus, Guid, BufferStatusViewModel> CreateDefaultRowCollectionOptions(IScheduler? notificationScheduler = null, ICommand? toggleGroupCommand = null, Action<BufferStatusViewModel>? configureRow = null, int pageSize = 60, int maxTrackedPages = 3) => new VirtualizingRowCollectionOptions<BufferStatus, Guid, BufferStatusViewModel>
    {
        PageSize = pageSize,
        MaxTrackedPages = maxTrackedPages,
        NotificationScheduler = notificationScheduler ?? VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler ?? global::System.Reactive.Concurrency.Scheduler.Immediate,
RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
    };

    public static VirtualizingRowCollectionOptions<BufferStatus, Guid, BufferStatusViewModel> DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Creates the grid with the generated default options unless an explicit options object is supplied.
    /// Projection and row-factory customization remain injectable while the generated schema stays intact.
    /// </summary>
    public static VirtualGrid<BufferStatus, Guid, BufferStatusViewModel> CreateGrid(ISourceCache<BufferStatus, Guid> sourceCache, VirtualizingRowCollectionOptions<BufferStatus, Guid, BufferStatusViewModel>? options = null, IScheduler? projectionScheduler = null, ICommand? toggleGroupCommand = null, Action<BufferStatusViewModel>? configureRow = null, Func<Guid, string>? keyStringSelector = null, IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache == null)
            throw new ArgumentNullException(nameof(sourceCache));

        var resolvedOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            resolvedOptions = new VirtualizingRowCollectionOptions<BufferStatus, Guid, BufferStatusViewModel>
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
                    var row = options.RowViewModelFactory!(projection);
                    if (toggleGroupCommand != null && row.ToggleGroupCommand == null)
                        row.ToggleGroupCommand = toggleGroupCommand;
                    configureRow?.Invoke(row);
                    return row;
                }
            };
        }

        var grid = new VirtualGrid<BufferStatus, Guid, BufferStatusViewModel>(sourceCache, item => item.Id, projectionScheduler, resolvedOptions, keyStringSelector, keyComparer);
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <inheritdoc cref="CreateGrid(ISourceCache{BufferStatus,Guid}, VirtualizingRowCollectionOptions{BufferStatus,Guid,BufferStatusViewModel}, IScheduler?, ICommand?, global::System.Action{BufferStatusViewModel}?, global::System.Func{Guid,string}?, global::System.Collections.Generic.IEqualityComparer{Guid}?)"/>
    public static DataGridViewModel<BufferStatus, Guid, BufferStatusViewModel> CreateDataGrid(ISourceCache<BufferStatus, Guid> sourceCache, VirtualizingRowCollectionOptions<BufferStatus, Guid, BufferStatusViewModel>? options = null, IScheduler? projectionScheduler = null, Action<BufferStatusViewModel>? configureRow = null, Func<Guid, string>? keyStringSelector = null, IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache == null)
            throw new ArgumentNullException(nameof(sourceCache));

        var dataGridViewModel = CreateDataGrid();
        dataGridViewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeyStringSelector, factoryKeyComparer) =>
            CreateGrid(cache, options ?? factoryOptions, projectionScheduler ?? factoryScheduler, toggleCommand, dataGridViewModel.RowConfigurator, keyStringSelector ?? factoryKeyStringSelector, keyComparer ?? factoryKeyComparer);
        dataGridViewModel.SetRowConfigurator(configureRow);
        dataGridViewModel.WithColumns(Columns.All, Columns.Visible);
        dataGridViewModel.Connect(sourceCache);
        return dataGridViewModel;
    }

    /// <summary>
    /// Parameterless entry point that wires the generated column lists and the grid factory.
    /// </summary>
    public static DataGridViewModel<BufferStatus, Guid, BufferStatusViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<BufferStatus, Guid, BufferStatusViewModel>();
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);
        return viewModel;
    }

    public static DataGridViewModel<BufferStatus, Guid, BufferStatusViewModel> CreateDataGrid(ISourceCache<BufferStatus, Guid> sourceCache, Action<BufferStatusViewModel> configureRow)
    {
        var defaultOptions = CreateDefaultRowCollectionOptions(notificationScheduler: VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler, configureRow: configureRow);
        return CreateDataGrid(sourceCache, defaultOptions, RxApp.MainThreadScheduler, configureRow);
    }

    public static BufferStatusViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<BufferStatusViewModel>? configureRow = null)
    {
        var row = new BufferStatusViewModel { ToggleGroupCommand = toggleGroupCommand };
        configureRow?.Invoke(row);
        return row;
    }

    public static class Columns
    {
        public static readonly DisplayColumn<BufferStatus, Guid, Guid> Id = new DisplayColumn<BufferStatus, Guid, Guid>(
            "Id",
            model => BufferStatusGridMetaData.Id(model),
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
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<BufferStatus, Guid, string> Name = new DisplayColumn<BufferStatus, Guid, string>(
            "Name",
            model => BufferStatusGridMetaData.Name(model),
            true)
        {
            ColumnHeader = "Name",
            BindingMember = "Name",
            MemberPath = "Name",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Name,
            ViewModelPropertyName = "Name",

            ColumnIndex = 1,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = global::VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
            ColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<BufferStatus, Guid, string> Configuration = new DisplayColumn<BufferStatus, Guid, string>(
            "Configuration",
            model => BufferStatusGridMetaData.Configuration(model),
            true)
        {
            ColumnHeader = "Configuration",
            BindingMember = "Configuration",
            MemberPath = "Configuration",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Configuration,
            ViewModelPropertyName = "Configuration",

            ColumnIndex = 2,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = global::VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
            ColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<BufferStatus, Guid, int?> Length = new DisplayColumn<BufferStatus, Guid, int?>(
            "Length",
            model => BufferStatusGridMetaData.Length(model),
            true)
        {
            ColumnHeader = "Length",
            BindingMember = "Length",
            MemberPath = "Length",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Length,
            ViewModelPropertyName = "Length",

            ColumnIndex = 3,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<BufferStatus, Guid, double?> AvgRuntime = new DisplayColumn<BufferStatus, Guid, double?>(
            "AvgRuntime",
            model => BufferStatusGridMetaData.AvgRuntime(model),
            true)
        {
            ColumnHeader = "Avg. Runtime (ms)",
            BindingMember = "AvgRuntime",
            MemberPath = "AvgRuntime",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.AvgRuntime,
            ViewModelPropertyName = "AvgRuntime",

            ColumnIndex = 4,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<BufferStatus, Guid, int?> ThroughputInLastMinute = new DisplayColumn<BufferStatus, Guid, int?>(
            "ThroughputInLastMinute",
            model => BufferStatusGridMetaData.ThroughputInLastMinute(model),
            true)
        {
            ColumnHeader = "Throughput / Min",
            BindingMember = "ThroughputInLastMinute",
            MemberPath = "ThroughputInLastMinute",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.ThroughputInLastMinute,
            ViewModelPropertyName = "ThroughputInLastMinute",

            ColumnIndex = 5,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<BufferStatus, Guid, double?> PercentUsed = new DisplayColumn<BufferStatus, Guid, double?>(
            "PercentUsed",
            model => BufferStatusGridMetaData.PercentUsed(model),
            true)
        {
            ColumnHeader = "Percentage Used",
            BindingMember = "PercentUsed",
            MemberPath = "PercentUsed",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.PercentUsed,
            ViewModelPropertyName = "PercentUsed",
            SentimentCalculator = (c, projection, value) => BufferStatusGridMetaData.LevelSentimentCalculator(projection.Row, value),
            ColumnType = typeof(ProgressColumn),

            ColumnIndex = 6,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<BufferStatus, Guid, bool?> DiscardWork = new DisplayColumn<BufferStatus, Guid, bool?>(
            "DiscardWork",
            model => BufferStatusGridMetaData.DiscardWork(model),
            true)
        {
            ColumnHeader = "Discard Work",
            BindingMember = "DiscardWork",
            MemberPath = "DiscardWork",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.DiscardWork,
            ViewModelPropertyName = "DiscardWork",

            ColumnIndex = 7,
            AllowGroupBy = true,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = global::VirtualGrid.Common.AggregationHelpers.Aggregate<bool?>,
            ColumnType = typeof(BoolColumn),
            GroupCellColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = (Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>)BufferStatusAutoCellViewModel.Create
        };

        public static readonly IReadOnlyList<DisplayColumn<BufferStatus, Guid>> All = new DisplayColumn<BufferStatus, Guid>[] { Id, Name, Configuration, Length, AvgRuntime, ThroughputInLastMinute, PercentUsed, DiscardWork };
        public static readonly IReadOnlyList<DisplayColumn<BufferStatus, Guid>> Visible = new DisplayColumn<BufferStatus, Guid>[] { Name, Configuration, Length, AvgRuntime, ThroughputInLastMinute, PercentUsed, DiscardWork };
        public static readonly IReadOnlyList<DisplayColumn<BufferStatus, Guid>> Exportable = new DisplayColumn<BufferStatus, Guid>[0];
        public static readonly IReadOnlyList<DisplayColumn<BufferStatus, Guid>> Groupable = new DisplayColumn<BufferStatus, Guid>[] { DiscardWork };
        public static readonly IReadOnlyList<DisplayColumn<BufferStatus, Guid>> Sortable = new DisplayColumn<BufferStatus, Guid>[] { Name, Configuration, Length, AvgRuntime, ThroughputInLastMinute, PercentUsed, DiscardWork };
        public static DisplayColumn<BufferStatus, Guid> Key => Id;
    }

    /// <summary>
    /// Prebuilt accessors that axaml DataTemplates and binding code can reference directly.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<BufferStatusViewModel, Guid> Id = Delegates.Id;
        public static readonly Func<BufferStatusViewModel, string> Name = Delegates.Name;
        public static readonly Func<BufferStatusViewModel, string> Configuration = Delegates.Configuration;
        public static readonly Func<BufferStatusViewModel, int?> Length = Delegates.Length;
        public static readonly Func<BufferStatusViewModel, double?> AvgRuntime = Delegates.AvgRuntime;
        public static readonly Func<BufferStatusViewModel, int?> ThroughputInLastMinute = Delegates.ThroughputInLastMinute;
        public static readonly Func<BufferStatusViewModel, double?> PercentUsed = Delegates.PercentUsed;
        public static readonly Func<BufferStatusViewModel, bool?> DiscardWork = Delegates.DiscardWork;

        public static class Delegates
        {
            public static readonly Func<BufferStatusViewModel, Guid> Id = vm => vm.Id;
            public static readonly Func<BufferStatusViewModel, string> Name = vm => vm.Name;
            public static readonly Func<BufferStatusViewModel, string> Configuration = vm => vm.Configuration;
            public static readonly Func<BufferStatusViewModel, int?> Length = vm => vm.Length;
            public static readonly Func<BufferStatusViewModel, double?> AvgRuntime = vm => vm.AvgRuntime;
            public static readonly Func<BufferStatusViewModel, int?> ThroughputInLastMinute = vm => vm.ThroughputInLastMinute;
            public static readonly Func<BufferStatusViewModel, double?> PercentUsed = vm => vm.PercentUsed;
            public static readonly Func<BufferStatusViewModel, bool?> DiscardWork = vm => vm.DiscardWork;
        }
    }
}
