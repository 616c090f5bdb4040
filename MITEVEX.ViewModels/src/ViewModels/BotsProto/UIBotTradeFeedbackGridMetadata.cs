/*
 * Describes how trade feedback records keyed by Guid are shown in a virtualized data grid, and
 * builds those grids. The attributed static methods map a record to its four column values, and
 * the Columns class wraps the same methods as display column descriptors with fixed indexes and
 * flags. CreateDataGrid builds a DataGridViewModel whose GridFactory calls CreateGrid, and
 * CreateGrid wraps the source cache in a VirtualGrid that shows every column. Row view models come
 * from CreateRowViewModel, or from a caller's factory wrapped so a toggle-group command and a row
 * configurator can still be applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ReactiveUI;
using DynamicData;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels;
using MITEVEX.Models;
using MITEVEX.ViewModels.Models;
namespace MITEVEX.ViewModels.ViewModels.BotsProto;
/// <summary>
/// Metadata for the UIBotTradeFeedback view model.
/// </summary>
[VirtualGridMetadata(typeof(UIBotTradeFeedback), GenerateViewModel = true)]
public class UIBotTradeFeedbackGridMetadata
{
    /// <summary>
    /// Key column: the record's Guid identifies each row, and Columns.Key returns this column. It
    /// is hidden by default and can be neither sorted nor grouped.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    static Guid Id(UIBotTradeFeedback feedback) => feedback.Id;

    /// <summary>
    /// Calculated text column. The fixed-width, year-first format means sorting the strings orders
    /// rows by time, but only to the second: fractions are dropped, so two records in the same
    /// second get equal text.
    /// </summary>
    [GridCalculatedColumn("Time (UTC)", AllowSort = true, ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.TextColumn))]
    static string DateTime(UIBotTradeFeedback feedback) => feedback.DateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Leg is the only column declared groupable here, which matches Columns.Groupable.
    /// </summary>
    [GridColumn("Leg", AllowSort = true, AllowGroup = true, ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.TextColumn))]
    static string LegName(UIBotTradeFeedback feedback) => feedback.LegName;

    /// <summary>
    /// Free-text feedback column. It can be sorted but not grouped.
    /// </summary>
    [GridColumn("Feedback", ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.TextColumn))]
    static string TradeFeedback(UIBotTradeFeedback feedback) => feedback.TradeFeedback;

    /// <summary>
    /// Builds paging options in which every row view model is a fresh UIBotTradeFeedbackViewModel
    /// from CreateRowViewModel, carrying the given toggle command and configurator. By default
    /// pages hold 60 rows and up to 3 pages are tracked.
    /// </summary>
    public static VirtualizingRowCollectionOptions<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<UIBotTradeFeedbackViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        return new VirtualizingRowCollectionOptions<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    /// <summary>
    /// Returns new options on every read, with new default settings and no command or configurator.
    /// Nothing is cached or shared between callers.
    /// </summary>
    public static VirtualizingRowCollectionOptions<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> DefaultRowCollectionOptions =>
        CreateDefaultRowCollectionOptions();

    public static VirtualGrid<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> CreateGrid(
        ISourceCache<UIBotTradeFeedback, Guid> sourceCache,
        VirtualizingRowCollectionOptions<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<UIBotTradeFeedbackViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // Without caller options, the defaults are built with the command and configurator already
        // inside their row factory, so nothing more needs wrapping.
        var baseOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow, pageSize: 60, maxTrackedPages: 3);
        if (options is not null)
        {
            // Caller options are used unchanged unless a command or configurator must be layered
            // onto their row factory. In that case a copy is made rather than the caller's
            // instance being changed.
            if (toggleGroupCommand is not null || configureRow is not null)
            {
                // Only the properties listed here are copied from the caller's options, and
                // RowViewModelFactory is replaced by the wrapper below.
                baseOptions = new VirtualizingRowCollectionOptions<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel>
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
                        // The caller's factory runs first. The command is assigned only if that
                        // factory left ToggleGroupCommand null, so a command the factory set is
                        // kept. The configurator runs last and can override both.
                        var viewModel = options.RowViewModelFactory(projection);
                        if (toggleGroupCommand is not null && viewModel.ToggleGroupCommand is null)
                        {
                            viewModel.ToggleGroupCommand = toggleGroupCommand;
                        }

                        configureRow?.Invoke(viewModel);
                        return viewModel;
                    }
                };
            }
        }

        // Rows are keyed by item.Id, which matches the key column. The projection scheduler, key
        // string selector and comparer may all be null here and are passed through as they are.
        var grid = new VirtualGrid<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel>(
            sourceCache,
            static item => item.Id,
            projectionScheduler,
            baseOptions,
            keyStringSelector,
            keyComparer);
        // The grid shows all four columns, including the hidden-by-default Id.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// The arguments given here take precedence over the ones the view model later passes to
    /// GridFactory. Each one falls back to the factory-call value only when it is null.
    /// </summary>
    public static DataGridViewModel<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> CreateDataGrid(
        ISourceCache<UIBotTradeFeedback, Guid> sourceCache,
        VirtualizingRowCollectionOptions<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<UIBotTradeFeedbackViewModel>? configureRow = null,
        Func<Guid, string>? keyStringSelector = null,
        IEqualityComparer<Guid>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        var gridViewModel = CreateDataGrid();
        // Replaces the pass-through factory set by the parameterless overload. RowConfigurator is
        // read each time the factory runs, not captured now, so a configurator set later still
        // reaches new grids.
        gridViewModel.GridFactory = (cache, toggleCommand, factoryOptions, scheduler, keySelector, comparer)
            => CreateGrid(cache, options ?? factoryOptions, projectionScheduler ?? scheduler, toggleCommand, gridViewModel.RowConfigurator, keyStringSelector ?? keySelector, keyComparer ?? comparer);
        // The configurator is set before Connect, so any grid that Connect builds through
        // GridFactory already sees it.
        gridViewModel.SetRowConfigurator(configureRow);
        gridViewModel.WithColumns(Columns.All, Columns.Visible);
        gridViewModel.Connect(sourceCache);
        return gridViewModel;
    }

    /// <summary>
    /// Builds an unconnected view model with no cache. Its factory forwards every argument
    /// unchanged, taking the row configurator from the view model when the factory is called.
    /// </summary>
    public static DataGridViewModel<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel>();
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        viewModel.GridFactory = (cache, toggleCommand, options, scheduler, keySelector, comparer)
            => CreateGrid(cache, options, scheduler, toggleCommand, viewModel.RowConfigurator, keySelector, comparer);

        return viewModel;
    }

    /// <summary>
    /// Convenience overload: default paging options carrying the configurator, with projections
    /// scheduled on RxApp.MainThreadScheduler.
    /// </summary>
    public static DataGridViewModel<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> CreateDataGrid(
        ISourceCache<UIBotTradeFeedback, Guid> sourceCache,
        Action<UIBotTradeFeedbackViewModel> configureRow)
    {
        // If DataGridDefaults.NotificationScheduler is null, CreateDefaultRowCollectionOptions
        // falls back to Scheduler.Immediate.
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler,
            configureRow: configureRow,
            pageSize: 60,
            maxTrackedPages: 3);

        return CreateDataGrid(
            sourceCache,
            options,
            RxApp.MainThreadScheduler,
            configureRow: configureRow);
    }

    /// <summary>
    /// The command is assigned even when it is null. The configurator runs after that, so it sees
    /// the command and can replace it.
    /// </summary>
    public static UIBotTradeFeedbackViewModel CreateRowViewModel(
        ICommand? toggleGroupCommand = null,
        Action<UIBotTradeFeedbackViewModel>? configureRow = null)
    {
        var viewModel = new UIBotTradeFeedbackViewModel();
        viewModel.ToggleGroupCommand = toggleGroupCommand;
        if (configureRow is not null)
        {
            configureRow(viewModel);
        }

        return viewModel;
    }

    /// <summary>
    /// Column descriptors. Each ColumnIndex, from 0 to 3, matches the column's position in All.
    /// Every column has CanBeHidden, CanBeShown and Exportable set to false.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// The model accessor reads the record through the Id method above, while
        /// ViewModelAccessorDelegate reads the same value from the row view model.
        /// </summary>
        public static readonly DisplayColumn<UIBotTradeFeedback, Guid, Guid> Id = new DisplayColumn<UIBotTradeFeedback, Guid, Guid>(
            "Id",
            static model => UIBotTradeFeedbackGridMetadata.Id(model))
        {
            ColumnHeader = "Id", BindingMember = "Id", MemberPath = "Id", ViewModelAccessorDelegate = ColumnAccessors.Delegates.Id, ViewModelPropertyName = "Id", ColumnIndex = 0, AllowGroupBy = false, AllowSortBy = false, CanBeHidden = false, CanBeShown = false, Exportable = false, Aggregate = false, IsEnum = false, AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotTradeFeedbackAutoCellViewModel.Create
        };

        /// <summary>
        /// Header and sort flag match the Time (UTC) attribute. Aggregate is enabled with
        /// AggregationHelpers.Aggregate, as it is for the other text columns.
        /// </summary>
        public static readonly DisplayColumn<UIBotTradeFeedback, Guid, string> DateTime = new DisplayColumn<UIBotTradeFeedback, Guid, string>(
            "DateTime",
            static model => UIBotTradeFeedbackGridMetadata.DateTime(model))
        {
            ColumnHeader = "Time (UTC)", BindingMember = "DateTime", MemberPath = "DateTime", ViewModelAccessorDelegate = ColumnAccessors.Delegates.DateTime, ViewModelPropertyName = "DateTime", ColumnIndex = 1, AllowGroupBy = false, AllowSortBy = true, CanBeHidden = false, CanBeShown = false, Exportable = false, Aggregate = true, IsEnum = false, Aggregation = AggregationHelpers.Aggregate, ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.TextColumn), AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotTradeFeedbackAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<UIBotTradeFeedback, Guid, string> LegName = new DisplayColumn<UIBotTradeFeedback, Guid, string>(
            "LegName",
            static model => UIBotTradeFeedbackGridMetadata.LegName(model))
        {
            ColumnHeader = "Leg", BindingMember = "LegName", MemberPath = "LegName", ViewModelAccessorDelegate = ColumnAccessors.Delegates.LegName, ViewModelPropertyName = "LegName", ColumnIndex = 2, AllowGroupBy = true, AllowSortBy = true, CanBeHidden = false, CanBeShown = false, Exportable = false, Aggregate = true, IsEnum = false, Aggregation = AggregationHelpers.Aggregate, ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.TextColumn), AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotTradeFeedbackAutoCellViewModel.Create
        };

        public static readonly DisplayColumn<UIBotTradeFeedback, Guid, string> TradeFeedback = new DisplayColumn<UIBotTradeFeedback, Guid, string>(
            "TradeFeedback",
            static model => UIBotTradeFeedbackGridMetadata.TradeFeedback(model))
        {
            ColumnHeader = "Feedback", BindingMember = "TradeFeedback", MemberPath = "TradeFeedback", ViewModelAccessorDelegate = ColumnAccessors.Delegates.TradeFeedback, ViewModelPropertyName = "TradeFeedback", ColumnIndex = 3, AllowGroupBy = false, AllowSortBy = true, CanBeHidden = false, CanBeShown = false, Exportable = false, Aggregate = true, IsEnum = false, Aggregation = AggregationHelpers.Aggregate, ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.TextColumn), AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.UIBotTradeFeedbackAutoCellViewModel.Create
        };

        /// <summary>
        /// Same order as ColumnIndex, and the list passed to SetDisplayColumns and WithColumns.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotTradeFeedback, Guid>> All =
            new DisplayColumn<UIBotTradeFeedback, Guid>[] { Id, DateTime, LegName, TradeFeedback };

        /// <summary>
        /// Default visible set: every column except Id, which matches Id's VisibleByDefault =
        /// false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotTradeFeedback, Guid>> Visible =
            new DisplayColumn<UIBotTradeFeedback, Guid>[] { DateTime, LegName, TradeFeedback };

        /// <summary>
        /// Empty, consistent with Exportable = false on every column.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotTradeFeedback, Guid>> Exportable =
            Array.Empty<DisplayColumn<UIBotTradeFeedback, Guid>>();

        /// <summary>
        /// Only LegName, the one column with AllowGroupBy = true.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotTradeFeedback, Guid>> Groupable =
            new DisplayColumn<UIBotTradeFeedback, Guid>[] { LegName };

        /// <summary>
        /// Every column except Id, matching the AllowSortBy flags.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<UIBotTradeFeedback, Guid>> Sortable =
            new DisplayColumn<UIBotTradeFeedback, Guid>[] { DateTime, LegName, TradeFeedback };

        public static DisplayColumn<UIBotTradeFeedback, Guid> Key => Id;

    }

    /// <summary>
    /// Accessors that read column values from the row view model rather than from the record. The
    /// top-level fields refer to the same delegate instances held in Delegates.
    /// </summary>
    public static class ColumnAccessors
    {
        public static class Delegates
        {
            public static readonly Func<UIBotTradeFeedbackViewModel, Guid> Id = static (UIBotTradeFeedbackViewModel vm) => vm.Id;

            public static readonly Func<UIBotTradeFeedbackViewModel, string> DateTime = static (UIBotTradeFeedbackViewModel vm) => vm.DateTime;

            public static readonly Func<UIBotTradeFeedbackViewModel, string> LegName = static (UIBotTradeFeedbackViewModel vm) => vm.LegName;

            public static readonly Func<UIBotTradeFeedbackViewModel, string> TradeFeedback = static (UIBotTradeFeedbackViewModel vm) => vm.TradeFeedback;

        }

        public static readonly Func<UIBotTradeFeedbackViewModel, Guid> Id = Delegates.Id;

        public static readonly Func<UIBotTradeFeedbackViewModel, string> DateTime = Delegates.DateTime;

        public static readonly Func<UIBotTradeFeedbackViewModel, string> LegName = Delegates.LegName;

        public static readonly Func<UIBotTradeFeedbackViewModel, string> TradeFeedback = Delegates.TradeFeedback;
    }
}
