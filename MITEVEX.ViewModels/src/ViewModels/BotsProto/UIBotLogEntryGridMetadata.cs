/*
 * Describes and builds a virtualized grid that shows bot log entries. Attribute-marked static
 * accessors pull the key, the formatted UTC time, the event type and the message out of each
 * UIBotLogEntry. The nested Columns class wraps those accessors in DisplayColumn objects that
 * carry header, index, sort, aggregation, sentiment and view-model accessor settings. The factory
 * methods chain together: row collection options feed CreateGrid, which builds a VirtualGrid keyed
 * by entry Id. CreateDataGrid wires CreateGrid into a DataGridViewModel's GridFactory, so every
 * grid the view model builds later gets the same columns and row configuration.
 */
using DynamicData;
using static global::VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using global::VirtualGrid.Avalonia.ViewModels;
using global::VirtualGrid.Avalonia.ViewModels.DataGrid;
using global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using global::VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using global::VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using global::VirtualGrid.Common;
using ReactiveUI;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Sentiment = VirtualGrid.Common.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
/// <summary>
/// Column metadata for UIBotLogEntry rows; the private static methods below are the per-column
/// value sources that the Columns definitions call.
/// </summary>
[VirtualGridMetadata(typeof(UIBotLogEntry), GenerateViewModel = true)]
public class UIBotLogEntryGridMetadata
{
    /// <summary>
    /// Key column, hidden by default and excluded from sort and group; CreateGrid keys rows by the
    /// same Id.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static Guid Id(UIBotLogEntry entry) => entry.Id;

    /// <summary>
    /// Calculated text column; for example 2024-03-05 14:07:09.123 becomes "2024-03-05 14:07:09".
    /// Milliseconds are dropped, and 24-hour "HH" keeps afternoon times distinct from morning ones.
    /// </summary>
    [GridCalculatedColumn("Time (UTC)", ColumnType = typeof(TextColumn))]
    private static string? DateTime(UIBotLogEntry entry)
    {
        return entry.DateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss");
    }

    [GridColumn("Event Type", ColumnType = typeof(TextColumn))]
    private static BotLogEntryType? BotLogEntryType(UIBotLogEntry entry) => entry.BotLogEntryType;

    /// <summary>
    /// The message cell's colour comes from LevelSentimentCalculator, which is passed both the row
    /// and this message text.
    /// </summary>
    [GridColumn("Message", ColumnType = typeof(TextColumn), SentimentCalculatorType = typeof(UIBotLogEntryGridMetadata), SentimentCalculatorMethodName = nameof(LevelSentimentCalculator))]
    private static string? Entry(UIBotLogEntry entry) => entry.Entry;

    /// <summary>
    /// Maps an entry to a sentiment. A null entry, and any type not matched below, gives Default.
    /// Warning gives Negative and Exception gives VeryNegative. TradeFeedback gives VeryNegative
    /// only when the message contains "order failed"; that match is case-sensitive.
    /// </summary>
    public static Sentiment LevelSentimentCalculator(UIBotLogEntry entry, string message) =>
        entry == null ? Sentiment.Default : entry.BotLogEntryType switch
        {
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.Warning => Sentiment.Negative,
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.Exception => Sentiment.VeryNegative,
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.TradeFeedback when message.Contains("order failed") => Sentiment.VeryNegative,
            _ => Sentiment.Default
        };

    /// <summary>
    /// Builds fresh row collection options. A row is built by CreateRowViewModel without reading
    /// the projection argument, so each row starts empty and gets only the toggle command and
    /// configure callback.
    /// </summary>
    public static VirtualizingRowCollectionOptions<UIBotLogEntry, Guid, UIBotLogEntryViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<UIBotLogEntryViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // The scheduler falls back in order: the argument, then the DataGridDefaults scheduler,
        // then Scheduler.Immediate, so it is never left null.
        var rowCollectionOptions = new VirtualizingRowCollectionOptions<UIBotLogEntry, Guid, UIBotLogEntryViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };

        return rowCollectionOptions;
    }

    /// <summary>
    /// Each read of this property calls the factory, so callers get a new options instance rather
    /// than a shared one.
    /// </summary>
    public static VirtualizingRowCollectionOptions<UIBotLogEntry, Guid, UIBotLogEntryViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Builds a VirtualGrid over the cache, keyed by entry Id and showing all four columns; options
    /// passed in by the caller are not changed.
    /// </summary>
    public static VirtualGrid<UIBotLogEntry, Guid, UIBotLogEntryViewModel> CreateGrid(
        ISourceCache<UIBotLogEntry, Guid> sourceCache,
        VirtualizingRowCollectionOptions<UIBotLogEntry, Guid, UIBotLogEntryViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<UIBotLogEntryViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // With no options given, the defaults take the toggle command and configure callback
        // directly; the scheduler then comes from the fallback chain.
        var resolvedOptions = options ?? CreateDefaultRowCollectionOptions(
            toggleGroupCommand: toggleGroupCommand,
            configureRow: configureRow);

        // Caller options combined with a toggle command or callback are copied field by field into
        // a new instance, so the caller's object keeps its own factory.
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            resolvedOptions = new VirtualizingRowCollectionOptions<UIBotLogEntry, Guid, UIBotLogEntryViewModel>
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
                    // The caller's own factory still builds the row first; the toggle command and
                    // callback are layered on top of its result.
                    var row = options.RowViewModelFactory(projection);

                    // A command the caller's factory already set is kept; the argument only fills
                    // an empty slot.
                    if (toggleGroupCommand is not null && row.ToggleGroupCommand is null)
                    {
                        row.ToggleGroupCommand = toggleGroupCommand;
                    }

                    // Runs after the toggle command is assigned, so the callback sees the final
                    // command.
                    configureRow?.Invoke(row);

                    return row;
                }
            };
        }

        // The key selector here must agree with the Id key column and the cache's Guid key.
        var grid = new VirtualGrid<UIBotLogEntry, Guid, UIBotLogEntryViewModel>(
            sourceCache,
            item => item.Id,
            projectionScheduler,
            resolvedOptions,
            keyStringSelector,
            keyComparer);

        // Every column is set for display, including the hidden-by-default Id column.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Convenience overload that projects on RxApp.MainThreadScheduler and passes notifications
    /// through the DataGridDefaults scheduler.
    /// </summary>
    public static DataGridViewModel<UIBotLogEntry, Guid, UIBotLogEntryViewModel> CreateDataGrid(
        ISourceCache<UIBotLogEntry, Guid> sourceCache,
        Action<UIBotLogEntryViewModel>? configureRow)
    {
        var rowCollectionOptions = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler,
            configureRow: configureRow);

        return CreateDataGrid(
            sourceCache,
            rowCollectionOptions,
            projectionScheduler: RxApp.MainThreadScheduler,
            configureRow: configureRow);
    }

    /// <summary>
    /// Builds a data grid view model connected to the cache. Arguments given here win over the
    /// values the view model later passes to GridFactory; null arguments defer to those values.
    /// </summary>
    public static DataGridViewModel<UIBotLogEntry, Guid, UIBotLogEntryViewModel> CreateDataGrid(
        ISourceCache<UIBotLogEntry, Guid> sourceCache,
        VirtualizingRowCollectionOptions<UIBotLogEntry, Guid, UIBotLogEntryViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<UIBotLogEntryViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // Starts from the parameterless overload for the column defaults, then replaces its
        // GridFactory.
        var viewModel = CreateDataGrid();
        // The lambda reads viewModel.RowConfigurator when it runs rather than when it is created,
        // so a configurator set later still reaches new rows.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridScheduler, gridKeyStringSelector, gridKeyComparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? gridScheduler, toggleCommand, viewModel.RowConfigurator,
                keyStringSelector ?? gridKeyStringSelector, keyComparer ?? gridKeyComparer);
        // Set before Connect, so a grid built during connection already sees the configurator.
        viewModel.SetRowConfigurator(configureRow);
        // Registers all columns and the visible subset, then attaches the source cache.
        viewModel.WithColumns(Columns.All, Columns.Visible)
                .Connect(sourceCache)
;
        return viewModel;
    }

    /// <summary>
    /// Bare view model with column defaults and a GridFactory that forwards every argument
    /// unchanged to CreateGrid; no cache is connected.
    /// </summary>
    public static DataGridViewModel<UIBotLogEntry, Guid, UIBotLogEntryViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<UIBotLogEntry, Guid, UIBotLogEntryViewModel>();
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);
        return viewModel;
    }
    /// <summary>
    /// DisplayColumn definitions. ColumnIndex runs 0 to 3 in the same order as All, and each
    /// binding name matches its view-model property.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Exposes the Id column as the key column in its less specific form.
        /// </summary>
        public static DisplayColumn<UIBotLogEntry, Guid> Key => Id;
        public static readonly DisplayColumn<UIBotLogEntry, Guid, Guid> Id = new DisplayColumn<UIBotLogEntry, Guid, Guid>(
            "Id",
            model => UIBotLogEntryGridMetadata.Id(model),
            true)
        {
            ColumnHeader = "Id",
            BindingMember = "Id",
            MemberPath = "Id",
            ViewModelAccessorDelegate = UIBotLogEntryGridMetadata.ColumnAccessors.Delegates.Id,
            ViewModelPropertyName = "Id",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = false,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = UIBotLogEntryAutoCellViewModel.Create
        };

        /// <summary>
        /// Text column whose values aggregate with the shared string helper; it is sortable but
        /// cannot be grouped.
        /// </summary>
        public static readonly DisplayColumn<UIBotLogEntry, Guid, string> DateTime = new DisplayColumn<UIBotLogEntry, Guid, string>(
            "DateTime",
            model => UIBotLogEntryGridMetadata.DateTime(model),
            true)
        {
            ColumnHeader = "Time (UTC)",
            BindingMember = "DateTime",
            MemberPath = "DateTime",
            ViewModelAccessorDelegate = UIBotLogEntryGridMetadata.ColumnAccessors.Delegates.DateTime,
            ViewModelPropertyName = "DateTime",
            ColumnIndex = 1,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            ColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = UIBotLogEntryAutoCellViewModel.Create
        };

        /// <summary>
        /// Enum column that sorts with the name-based comparer and aggregates through
        /// EnumAggregators rather than the string helper.
        /// </summary>
        public static readonly DisplayColumn<UIBotLogEntry, Guid, BotLogEntryType?> BotLogEntryType = new DisplayColumn<UIBotLogEntry, Guid, BotLogEntryType?>(
            "BotLogEntryType",
            model => UIBotLogEntryGridMetadata.BotLogEntryType(model),
            true)
        {
            ColumnHeader = "Event Type",
            BindingMember = "BotLogEntryType",
            MemberPath = "BotLogEntryType",
            ViewModelAccessorDelegate = UIBotLogEntryGridMetadata.ColumnAccessors.Delegates.BotLogEntryType,
            ViewModelPropertyName = "BotLogEntryType",
            ColumnIndex = 2,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = true,
            EnumComparer = UIBotLogEntryGridMetadata.EnumComparers.Compare_SW_Models_EngineModels_Algos_Bots_BotLogEntryType_,
            Aggregation = UIBotLogEntryGridMetadata.EnumAggregators.Aggregate_SW_Models_EngineModels_Algos_Bots_BotLogEntryType_,
            ColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = UIBotLogEntryAutoCellViewModel.Create
        };

        /// <summary>
        /// The sentiment delegate hands projection.Row and the cell value to
        /// LevelSentimentCalculator; its first parameter is not read.
        /// </summary>
        public static readonly DisplayColumn<UIBotLogEntry, Guid, string> Entry = new DisplayColumn<UIBotLogEntry, Guid, string>(
            "Entry",
            model => UIBotLogEntryGridMetadata.Entry(model),
            true)
        {
            ColumnHeader = "Message",
            BindingMember = "Entry",
            MemberPath = "Entry",
            ViewModelAccessorDelegate = UIBotLogEntryGridMetadata.ColumnAccessors.Delegates.Entry,
            ViewModelPropertyName = "Entry",
            ColumnIndex = 3,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = AggregationHelpers.Aggregate<string>,
            SentimentCalculator = (c, projection, value) => UIBotLogEntryGridMetadata.LevelSentimentCalculator(projection.Row, value),
            ColumnType = typeof(TextColumn),
            AutoCellWrapperFactory = UIBotLogEntryAutoCellViewModel.Create
        };

        /// <summary>
        /// Full column list in display order, which CreateGrid and CreateDataGrid use.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotLogEntry, Guid>> All = new DisplayColumn<UIBotLogEntry, Guid>[]
        {
            Id,
            DateTime,
            BotLogEntryType,
            Entry
        };

        /// <summary>
        /// Default visible set: all columns except Id.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotLogEntry, Guid>> Visible = new DisplayColumn<UIBotLogEntry, Guid>[]
        {
            DateTime,
            BotLogEntryType,
            Entry
        };

        /// <summary>
        /// Empty, which matches every column having Exportable = false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotLogEntry, Guid>> Exportable = new DisplayColumn<UIBotLogEntry, Guid>[]
        {
        };

        /// <summary>
        /// Matches the AllowSortBy flags: every column except Id.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotLogEntry, Guid>> Sortable = new DisplayColumn<UIBotLogEntry, Guid>[]
        {
            DateTime,
            BotLogEntryType,
            Entry
        };
    }

    /// <summary>
    /// Delegates that read column values back from a row view model; the outer fields are aliases
    /// of the Delegates fields.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<UIBotLogEntryViewModel, Guid> Id = Delegates.Id;
        public static readonly Func<UIBotLogEntryViewModel, string?> DateTime = Delegates.DateTime;
        public static readonly Func<UIBotLogEntryViewModel, BotLogEntryType?> BotLogEntryType = Delegates.BotLogEntryType;
        public static readonly Func<UIBotLogEntryViewModel, string?> Entry = Delegates.Entry;
        public static class Delegates
        {
            public static readonly Func<UIBotLogEntryViewModel, Guid> Id = vm => vm.Id;
            public static readonly Func<UIBotLogEntryViewModel, string?> DateTime = vm => vm.DateTime;
            public static readonly Func<UIBotLogEntryViewModel, BotLogEntryType?> BotLogEntryType = vm => vm.BotLogEntryType;
            public static readonly Func<UIBotLogEntryViewModel, string?> Entry = vm => vm.Entry;
        }
    }

    /// <summary>
    /// Sorts enum values by their names rather than by their numbers.
    /// </summary>
    private static class EnumComparers
    {
        /// <summary>
        /// Gives each known value its name; an unlisted value falls back to ToString.
        /// </summary>
        private static string GetEnumText_SW_Models_EngineModels_Algos_Bots_BotLogEntryType(MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType value) => value switch
        {
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.BotFeedback => "BotFeedback",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.BotInfo => "BotInfo",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.BotLegFeedback => "BotLegFeedback",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.Exception => "Exception",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.Info => "Info",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.NewFill => "NewFill",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.TradeFeedback => "TradeFeedback",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.UpdatedFill => "UpdatedFill",
            MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType.Warning => "Warning",
            _ => value.ToString() ?? string.Empty
        };
        /// <summary>
        /// Ordering rules: null sorts before any value and two nulls are equal. Otherwise the names
        /// compare ordinally, so Exception sorts before Info and Warning sorts last, whatever the
        /// numeric enum values are.
        /// </summary>
        public static int Compare_SW_Models_EngineModels_Algos_Bots_BotLogEntryType_(MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType? left, MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType? right)
        {
            if (!left.HasValue)
            {
                return right.HasValue ? -1 : 0;
            }
            if (!right.HasValue)
            {
                return 1;
            }
            return string.CompareOrdinal(GetEnumText_SW_Models_EngineModels_Algos_Bots_BotLogEntryType(left.Value),
                               GetEnumText_SW_Models_EngineModels_Algos_Bots_BotLogEntryType(right.Value));
        }
    }

    private static class EnumAggregators
    {
        /// <summary>
        /// Returns the shared value when every item is the same. An empty sequence or any mismatch
        /// gives null; for example Info, Info, Warning gives null.
        /// </summary>
        public static MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType? Aggregate_SW_Models_EngineModels_Algos_Bots_BotLogEntryType_(IEnumerable<MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType?> values)
        {
            using (var enumerator = values.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return default;
                }
                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    // Compares against the first item only; since equality is transitive, that is
                    // enough to prove every item equal.
                    if (!EqualityComparer<MITEVEX.Models.EngineModels.Algos.Bots.BotLogEntryType?>.Default.Equals(first, enumerator.Current))
                    {
                        // Stops at the first mismatch without reading the rest of the sequence.
                        return default;
                    }
                }
                return first;
            }
        }
    }

    /// <summary>
    /// Creates an empty row view model with the toggle command set; the configure callback runs
    /// last so it can overwrite that command.
    /// </summary>
    public static UIBotLogEntryViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<UIBotLogEntryViewModel>? configureRow = null)
    {
        var viewModel = new UIBotLogEntryViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };

        configureRow?.Invoke(viewModel);
        return viewModel;
    }


}
}
