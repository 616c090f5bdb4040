/*
 * Describes the grid columns for AutomationLogItemBase rows and builds virtualized grids and
 * data-grid view models over a DynamicData source cache keyed by each item's LogId. Private static
 * extractor methods read one field each from the item. The nested Columns class wraps them in
 * DisplayColumn descriptors that also carry view-model accessors, enum comparers and aggregators
 * from the other nested classes. The factories are layered: CreateDefaultRowCollectionOptions
 * builds paging options whose row factory calls CreateRowViewModel, and CreateGrid merges caller
 * options with a toggle command and row configurator. The CreateDataGrid overloads install a
 * GridFactory that calls CreateGrid, then register the columns and connect the cache.
 */
namespace MITEVEX.ViewModels.ViewModels.Automations.Feedback;

using global::System;
using DynamicData;
using global::System.Reactive.Concurrency;
using global::System.Windows.Input;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using Sentiment = VirtualGrid.Common.Sentiment;

[VirtualGridMetadata(typeof(AutomationLogItemBase), GenerateViewModel = true)]
public class AutomationLogEntryDTOGridMetadata
{
    /// <summary>
    /// The key column is hidden by default and can be neither sorted nor grouped. Its value is also
    /// the cache key that CreateGrid passes to the grid, so the two must stay the same field.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static Guid LogId(AutomationLogItemBase dto) => dto.LogId;

    /// <summary>
    /// The pattern gives a year-first, zero-padded, 24-hour string to whole seconds, so fractional
    /// seconds are dropped. No time-zone conversion is applied. Because the column holds text,
    /// sorting is by this string, and year-first zero padding keeps text order in step with time
    /// order for four-digit years.
    /// </summary>
    [GridCalculatedColumn("Time")]
    private static string LogEntryUtc(AutomationLogItemBase dto) => dto.LogEntryUtc.ToString("yyyy-MM-dd HH:mm:ss");

    [GridColumn("Event Type")]
    private static AutomationLogType? AutomationLogType(AutomationLogItemBase dto) => dto.AutomationLogType;

    [GridColumn("Severity")]
    private static AutomationLogLevel? LogLevel(AutomationLogItemBase dto) => dto.LogLevel;

    /// <summary>
    /// The sentiment calculator is named here by type and method name. The Columns.Message
    /// descriptor below wires the same method directly through a lambda.
    /// </summary>
    [GridColumn("Message", SentimentCalculatorType = typeof(AutomationLogEntryDTOGridMetadata), SentimentCalculatorMethodName = nameof(LevelSentimentCalculator))]
    private static string Message(AutomationLogItemBase dto) => dto.Message;


    /// <summary>
    /// The result depends only on the row's LogLevel, and the entry text is not read. Error maps to
    /// VeryNegative and Verbose to Negative. Debug, Info, Warn, a null level and any unnamed value
    /// all reach a Neutral arm.
    /// </summary>
    public static Sentiment LevelSentimentCalculator(AutomationLogItemBase dto, string entry)
    {
        return dto.LogLevel switch
        {
            AutomationLogLevel.Verbose => Sentiment.Negative,
            AutomationLogLevel.Debug => Sentiment.Neutral,
            AutomationLogLevel.Info => Sentiment.Neutral,
            AutomationLogLevel.Warn => Sentiment.Neutral,
            AutomationLogLevel.Error => Sentiment.VeryNegative,
            _ => Sentiment.Neutral
        };
    }

    /// <summary>
    /// The defaults give pages of 60 rows with at most 3 pages tracked. The toggle command and
    /// configureRow are captured by the row factory, so every row created later gets the same two
    /// values.
    /// </summary>
    public static VirtualizingRowCollectionOptions<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<AutomationLogItemBaseViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        return new VirtualizingRowCollectionOptions<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection =>
            {
                // The projection argument is not used. The row starts with only the toggle command
                // and whatever configureRow sets on it.
                return CreateRowViewModel(toggleGroupCommand, configureRow);
            }
        };
    }

    /// <summary>
    /// This property is expression-bodied, so each read builds a fresh options object and callers
    /// never share one instance.
    /// </summary>
    public static VirtualizingRowCollectionOptions<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Three cases follow. With no options, defaults are built with the toggle command and
    /// configureRow baked in. With options but neither extra, the caller's options are used as-is.
    /// With options plus either extra, a copy is made whose row factory wraps the caller's.
    /// </summary>
    public static VirtualGrid<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> CreateGrid(
    ISourceCache<AutomationLogItemBase, Guid> sourceCache,
    VirtualizingRowCollectionOptions<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel>? options = null,
    IScheduler? projectionScheduler = null,
    ICommand? toggleGroupCommand = null,
    Action<AutomationLogItemBaseViewModel>? configureRow = null,
    Func<Guid, string>? keyStringSelector = null,
    IEqualityComparer<Guid>? keyComparer = null)
    {
        // Fails fast before any options are built or copied.
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        VirtualizingRowCollectionOptions<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> effectiveOptions =
            options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        if (options != null)
        {
            // Only the nine properties listed below are carried into the copy. The caller's
            // options object itself is not modified.
            if (toggleGroupCommand != null || configureRow != null)
            {
                effectiveOptions = new VirtualizingRowCollectionOptions<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel>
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
                        // The caller's factory runs first. The toggle command fills
                        // ToggleGroupCommand only when that factory left it null, so a command set
                        // there wins. configureRow runs last and can override anything either step
                        // set.
                        var viewModel = options.RowViewModelFactory(projection);
                        if (toggleGroupCommand != null && viewModel.ToggleGroupCommand == null)
                        {
                            viewModel.ToggleGroupCommand = toggleGroupCommand;
                        }
                        configureRow?.Invoke(viewModel);
                        return viewModel;
                    }
                };
            }
        }

        // The key selector uses item.LogId, matching the key column. A null projectionScheduler,
        // keyStringSelector or keyComparer is passed straight through to the grid.
        var grid = new VirtualGrid<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel>(
            sourceCache,
            (item) => item.LogId,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        // All five columns are displayed on the grid, including the Id column that the data-grid
        // view models leave out of their visible list.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Starts from the parameterless overload, then replaces its GridFactory with one that prefers
    /// this call's arguments over those the view model supplies when it invokes the factory. For
    /// example, a non-null options here wins over gridOptions. The toggle command always comes from
    /// the view model, since this overload takes none.
    /// </summary>
    public static DataGridViewModel<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> CreateDataGrid(
        ISourceCache<AutomationLogItemBase, Guid> sourceCache,
        VirtualizingRowCollectionOptions<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<AutomationLogItemBaseViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache == null) throw new ArgumentNullException(nameof(sourceCache));

        var viewModel = CreateDataGrid();
        // The lambda reads viewModel.RowConfigurator only when invoked. A configurator set on the
        // next line is therefore seen even though it is assigned after the factory.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridProjectionScheduler, gridKeyStringSelector, gridKeyComparer) => CreateGrid(
            cache,
            options ?? gridOptions,
            projectionScheduler ?? gridProjectionScheduler,
            toggleCommand,
            viewModel.RowConfigurator,
            keyStringSelector ?? gridKeyStringSelector,
            keyComparer ?? gridKeyComparer);
        viewModel.SetRowConfigurator(configureRow);
        viewModel.WithColumns(Columns.All, Columns.Visible);
        // Connect is called only after the factory, row configurator and column lists are set, so
        // whatever it builds sees them.
        viewModel.Connect(
            sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Sets the default all and visible column lists and a factory that forwards every argument the
    /// view model supplies unchanged. RowConfigurator is read through the captured viewModel at
    /// call time, not copied now.
    /// </summary>
    public static DataGridViewModel<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel>();
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) => CreateGrid(
            cache,
            options,
            projectionScheduler,
            toggleCommand,
            viewModel.RowConfigurator,
            keyStringSelector,
            keyComparer);
        return viewModel;
    }

    /// <summary>
    /// Convenience overload: builds default options with DataGridDefaults.NotificationScheduler and
    /// projects on RxApp.MainThreadScheduler. If the default scheduler is null, the fallback chain
    /// in CreateDefaultRowCollectionOptions picks Scheduler.Immediate. configureRow is passed both
    /// into the options' row factory and to the view model as its row configurator.
    /// </summary>
    public static DataGridViewModel<AutomationLogItemBase, Guid, AutomationLogItemBaseViewModel> CreateDataGrid(
        ISourceCache<AutomationLogItemBase, Guid> sourceCache,
        Action<AutomationLogItemBaseViewModel>? configureRow)
    {
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler,
            configureRow: configureRow);

        return CreateDataGrid(
            sourceCache,
            options,
            projectionScheduler: RxApp.MainThreadScheduler,
            configureRow: configureRow);
    }

    /// <summary>
    /// Builds one row view model with the given toggle command, which may be null, then lets
    /// configureRow adjust it before it is returned.
    /// </summary>
    public static AutomationLogItemBaseViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<AutomationLogItemBaseViewModel>? configureRow = null)
    {
        var viewModel = new AutomationLogItemBaseViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };
        configureRow?.Invoke(viewModel);
        return viewModel;
    }


    /// <summary>
    /// Each descriptor pairs a model extractor with a view-model accessor, a header and flags.
    /// ColumnIndex runs 0 to 4 in the same order as the All list. No column is groupable or
    /// exportable, and LogId is the only one that is neither sortable nor aggregated.
    /// </summary>
    public static class Columns
    {
        public static readonly DisplayColumn<AutomationLogItemBase, Guid, Guid> LogId = new(
            "LogId",
            model => AutomationLogEntryDTOGridMetadata.LogId(model))
        {
            ColumnHeader = "Id",
            BindingMember = "LogId",
            MemberPath = "LogId",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LogId,
            ViewModelPropertyName = "LogId",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = false,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,

            AutoCellWrapperFactory = AutomationLogItemBaseAutoCellViewModel.Create
        };

        /// <summary>
        /// The value type is string, so sorting and aggregation for this column work on the
        /// formatted text, not on the underlying timestamp.
        /// </summary>
        public static readonly DisplayColumn<AutomationLogItemBase, Guid, string> LogEntryUtc = new(
            "LogEntryUtc",
            model => AutomationLogEntryDTOGridMetadata.LogEntryUtc(model))
        {
            ColumnHeader = "Time",
            BindingMember = "LogEntryUtc",
            MemberPath = "LogEntryUtc",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LogEntryUtc,
            ViewModelPropertyName = "LogEntryUtc",
            ColumnIndex = 1,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,

            Aggregation = AggregationHelpers.Aggregate,
            AutoCellWrapperFactory = AutomationLogItemBaseAutoCellViewModel.Create
        };

        /// <summary>
        /// For enum columns, EnumComparer orders values by their name text rather than their
        /// numeric value. Aggregation yields the shared value, or null when values differ.
        /// </summary>
        public static readonly DisplayColumn<AutomationLogItemBase, Guid, AutomationLogType?> AutomationLogType = new(
            "AutomationLogType",
            model => AutomationLogEntryDTOGridMetadata.AutomationLogType(model))
        {
            ColumnHeader = "Event Type",
            BindingMember = "AutomationLogType",
            MemberPath = "AutomationLogType",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.AutomationLogType,
            ViewModelPropertyName = "AutomationLogType",
            ColumnIndex = 2,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,

            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Automations_AutomationLogType_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Automations_AutomationLogType_,
            AutoCellWrapperFactory = AutomationLogItemBaseAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<AutomationLogItemBase, Guid, AutomationLogLevel?> LogLevel = new(
            "LogLevel",
            model => AutomationLogEntryDTOGridMetadata.LogLevel(model))
        {
            ColumnHeader = "Severity",
            BindingMember = "LogLevel",
            MemberPath = "LogLevel",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.LogLevel,
            ViewModelPropertyName = "LogLevel",
            ColumnIndex = 3,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,

            EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_Automations_AutomationLogLevel_,
            Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_Automations_AutomationLogLevel_,
            AutoCellWrapperFactory = AutomationLogItemBaseAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<AutomationLogItemBase, Guid, string> Message = new(
            "Message",
            model => AutomationLogEntryDTOGridMetadata.Message(model))
        {
            ColumnHeader = "Message",
            BindingMember = "Message",
            MemberPath = "Message",
            ViewModelAccessorDelegate = ColumnAccessors.Delegates.Message,
            ViewModelPropertyName = "Message",
            ColumnIndex = 4,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,

            Aggregation = AggregationHelpers.Aggregate,
            SentimentCalculator = (column, projection, value) => LevelSentimentCalculator(projection.Row, value),
            AutoCellWrapperFactory = AutomationLogItemBaseAutoCellViewModel.Create
        };

        /// <summary>
        /// Key is an alias for the LogId descriptor, the same instance, not a copy.
        /// </summary>
        public static DisplayColumn<AutomationLogItemBase, Guid> Key => LogId;

        /// <summary>
        /// Static field initializers run in textual order, so these lists must stay below the five
        /// descriptor fields or they would capture nulls.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<AutomationLogItemBase, Guid>> All = new DisplayColumn<AutomationLogItemBase, Guid>[]
        {
            LogId,
            LogEntryUtc,
            AutomationLogType,
            LogLevel,
            Message
        };

        /// <summary>
        /// Leaves out LogId, matching VisibleByDefault = false on the Id column above.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<AutomationLogItemBase, Guid>> Visible = new DisplayColumn<AutomationLogItemBase, Guid>[]
        {
            LogEntryUtc,
            AutomationLogType,
            LogLevel,
            Message
        };

        /// <summary>
        /// Empty, consistent with Exportable = false on every descriptor.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<AutomationLogItemBase, Guid>> Exportable = new DisplayColumn<AutomationLogItemBase, Guid>[]
        {
        };

        /// <summary>
        /// Holds exactly the four descriptors with AllowSortBy = true.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<AutomationLogItemBase, Guid>> Sortable = new DisplayColumn<AutomationLogItemBase, Guid>[]
        {
            LogEntryUtc,
            AutomationLogType,
            LogLevel,
            Message
        };

    }


    /// <summary>
    /// These accessors read from the row view model rather than the model. Each outer field holds
    /// the same delegate instance as its counterpart in Delegates.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<AutomationLogItemBaseViewModel, Guid> LogId = Delegates.LogId;
        public static readonly Func<AutomationLogItemBaseViewModel, string> LogEntryUtc = Delegates.LogEntryUtc;
        public static readonly Func<AutomationLogItemBaseViewModel, AutomationLogType?> AutomationLogType = Delegates.AutomationLogType;
        public static readonly Func<AutomationLogItemBaseViewModel, AutomationLogLevel?> LogLevel = Delegates.LogLevel;
        public static readonly Func<AutomationLogItemBaseViewModel, string> Message = Delegates.Message;

        public static class Delegates
        {
            public static readonly Func<AutomationLogItemBaseViewModel, Guid> LogId = (vm) => vm.LogId;
            public static readonly Func<AutomationLogItemBaseViewModel, string> LogEntryUtc = (vm) => vm.LogEntryUtc;
            public static readonly Func<AutomationLogItemBaseViewModel, AutomationLogType?> AutomationLogType = (vm) => vm.AutomationLogType;
            public static readonly Func<AutomationLogItemBaseViewModel, AutomationLogLevel?> LogLevel = (vm) => vm.LogLevel;
            public static readonly Func<AutomationLogItemBaseViewModel, string> Message = (vm) => vm.Message;

        }

    }


    /// <summary>
    /// Comparisons go through each member's name: named members map to their own name, and any
    /// other value falls back to ToString. Ordering is ordinal on those strings, so
    /// AutomationLogLevel sorts alphabetically as Debug, Error, Info, Verbose, Warn, not by
    /// severity. For example, comparing Error with Warn gives a negative result because the text
    /// "Error" comes before "Warn".
    /// </summary>
    private static class EnumComparers
    {
        private static string GetEnumText_SW_Models_EngineModels_Automations_AutomationLogLevel(AutomationLogLevel value)
        {
            return value switch
            {
                AutomationLogLevel.Debug => "Debug",
                AutomationLogLevel.Error => "Error",
                AutomationLogLevel.Info => "Info",
                AutomationLogLevel.Verbose => "Verbose",
                AutomationLogLevel.Warn => "Warn",
                _ => value.ToString() ?? string.Empty
            };
        }

        private static string GetEnumText_SW_Models_EngineModels_Automations_AutomationLogType(AutomationLogType value)
        {
            return value switch
            {
                global::MITEVEX.Models.EngineModels.Automations.AutomationLogType.ActionWorker => "ActionWorker",
                global::MITEVEX.Models.EngineModels.Automations.AutomationLogType.AutomationWorker => "AutomationWorker",
                global::MITEVEX.Models.EngineModels.Automations.AutomationLogType.ConditionWorker => "ConditionWorker",
                global::MITEVEX.Models.EngineModels.Automations.AutomationLogType.NotificationWorker => "NotificationWorker",
                _ => value.ToString() ?? string.Empty
            };
        }


        /// <summary>
        /// A null sorts before any value, and two nulls compare equal. For example, (null, Info)
        /// gives -1 and (Info, null) gives 1.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_Automations_AutomationLogLevel_(AutomationLogLevel? left, AutomationLogLevel? right)
        {
            if (left is null)
            {
                return right is null ? 0 : -1;
            }

            if (right is null)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Automations_AutomationLogLevel(left.Value), GetEnumText_SW_Models_EngineModels_Automations_AutomationLogLevel(right.Value));
        }

        /// <summary>
        /// Same null-first rule as the level comparer, then an ordinal comparison of the worker
        /// type names. For example, ActionWorker sorts before NotificationWorker.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_Automations_AutomationLogType_(AutomationLogType? left, AutomationLogType? right)
        {
            if (left is null)
            {
                return right is null ? 0 : -1;
            }

            if (right is null)
            {
                return 1;
            }

            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Automations_AutomationLogType(left.Value), GetEnumText_SW_Models_EngineModels_Automations_AutomationLogType(right.Value));
        }

    }


    /// <summary>
    /// An aggregate is the single value shared by every input, or null otherwise. For example,
    /// [Error, Error] gives Error, [Error, Warn] gives null, [Error, null] gives null and an empty
    /// sequence gives null.
    /// </summary>
    private static class EnumAggregators
    {
        public static AutomationLogLevel? Aggregate_SW_Models_EngineModels_Automations_AutomationLogLevel_(IEnumerable<AutomationLogLevel?> values)
        {
            using var e = values.GetEnumerator();
            // An empty input has no common value, so null is returned.
            if (!e.MoveNext())
            {
                return default;
            }

            var first = e.Current;
            while (e.MoveNext())
            {
                // Stops at the first value that differs from the first element, without reading
                // the rest of the sequence.
                if (!EqualityComparer<AutomationLogLevel?>.Default.Equals(first, e.Current))
                {
                    return default;
                }
            }

            return first;
        }

        public static AutomationLogType? Aggregate_SW_Models_EngineModels_Automations_AutomationLogType_(IEnumerable<AutomationLogType?> values)
        {
            // Same rule as the level aggregator: null for empty input or any mismatch, otherwise
            // the one shared AutomationLogType value.
            using var e = values.GetEnumerator();
            if (!e.MoveNext())
            {
                return default;
            }

            var first = e.Current;
            while (e.MoveNext())
            {
                if (!EqualityComparer<AutomationLogType?>.Default.Equals(first, e.Current))
                {
                    return default;
                }
            }

            return first;
        }

    }

}
