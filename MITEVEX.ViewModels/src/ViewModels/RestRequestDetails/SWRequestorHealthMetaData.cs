/*
 * Describes how RequestorHealthDTO records appear in a virtualized data grid and provides
 * factories that build those grids. Three private accessors read the DTO values for the ID, Load
 * and RPM columns, and Columns turns them into display column definitions. ColumnAccessors reads
 * the same values back from the row view model. Each CreateDataGrid overload builds a
 * DataGridViewModel whose GridFactory calls CreateGrid. CreateGrid settles the row options, either
 * defaults or a wrapping copy, then builds a VirtualGrid keyed by HttpRequestorId. Every
 * GridFactory lambda reads viewModel.RowConfigurator when it runs, not when it is assigned, so a
 * configurator set later still reaches the grids it builds.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Windows.Input;
using DynamicData;
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Common;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails;


[VirtualGridMetadata(typeof(RequestorHealthDTO), GenerateViewModel = true )]
public class SWRequestorHealthMetaData : ViewModelBase
{
    /// <summary>
    /// The key column: CreateGrid's keySelector and Columns.Key both use this string ID, so it must
    /// match the key the source cache uses.
    /// </summary>
    [KeyColumn]
    [GridColumn("ID")]
    static string HttpRequestorId(RequestorHealthDTO dto) => dto.HttpRequestorId;

    /// <summary>
    /// Load and RPM are nullable ints and pass through as null when the DTO has no value; RPM reads
    /// RequestsPerMinute.
    /// </summary>
    [GridColumn("Load")]
    static int? Load(RequestorHealthDTO dto) => dto.Load; 

    [GridColumn("RPM")]
    static int? RPM(RequestorHealthDTO dto) => dto.RequestsPerMinute;

    /// <summary>
    /// By default each page holds 60 rows and at most 3 pages are tracked. The RowViewModelFactory
    /// ignores its projection argument and makes a fresh row view model on each call, with the
    /// given command and configurator applied.
    /// </summary>
    public static VirtualizingRowCollectionOptions<RequestorHealthDTO, string, RequestorHealthDTOViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<RequestorHealthDTOViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        var options = new VirtualizingRowCollectionOptions<RequestorHealthDTO, string, RequestorHealthDTOViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };

        return options;
    }

    /// <summary>
    /// Builds a new options instance on every read, so changing one result never affects the next.
    /// </summary>
    public static VirtualizingRowCollectionOptions<RequestorHealthDTO, string, RequestorHealthDTOViewModel> DefaultRowCollectionOptions
        => CreateDefaultRowCollectionOptions();

    public static VirtualGrid<RequestorHealthDTO, string, RequestorHealthDTOViewModel> CreateGrid(
        ISourceCache<RequestorHealthDTO, string> sourceCache,
        VirtualizingRowCollectionOptions<RequestorHealthDTO, string, RequestorHealthDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<RequestorHealthDTOViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        // A null cache is rejected before any options work happens.
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        // If caller didn't supply options, build defaults with command support
        var better_options = options
            ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // If the caller supplied options but wants to inject a command/config, we must clone
        // the options so we don't mutate the caller's instance.
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            // The copy carries over only these nine settings; any other property of the caller's
            // options takes the new instance's default.
            better_options = new VirtualizingRowCollectionOptions<RequestorHealthDTO, string, RequestorHealthDTOViewModel>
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
                    // The caller's factory runs first, so any configurator it already applies runs
                    // before the injected one. For example, options from
                    // CreateDefaultRowCollectionOptions with configurator A, passed here with
                    // configurator B, run A and then B on each row.
                    var vm = options.RowViewModelFactory(projection);
                    // A command the row already has is kept; the injected command only fills a
                    // null.
                    if (toggleGroupCommand is not null && vm.ToggleGroupCommand is null)
                        vm.ToggleGroupCommand = toggleGroupCommand;
                    configureRow?.Invoke(vm);
                    return vm;
                }
            };
        }

        // The key selector must produce the same key as sourceCache, or rows and cache entries
        // will not line up.
        var better_grid = new VirtualGrid<RequestorHealthDTO, string, RequestorHealthDTOViewModel>(
            sourceCache: sourceCache,
            keySelector: item => item.HttpRequestorId,
            projectionScheduler: projectionScheduler,
            virtualizingOptions: better_options,
            keyStringSelector: keyStringSelector,
            keyComparer: keyComparer);

        // The grid starts with all three columns displayed, whatever visibility the caller's view
        // model keeps.
        better_grid.SetDisplayColumns(Columns.All);

        return better_grid;
    }


    /// <summary>
    /// Builds the base view model through the parameterless overload, then replaces its
    /// GridFactory. The arguments captured here take precedence over the ones the factory is later
    /// called with.
    /// </summary>
    public static DataGridViewModel<RequestorHealthDTO, string, RequestorHealthDTOViewModel> CreateDataGrid(
    ISourceCache<RequestorHealthDTO, string> sourceCache,
    VirtualizingRowCollectionOptions<RequestorHealthDTO, string, RequestorHealthDTOViewModel>? options = null,
    IScheduler? projectionScheduler = null,
    Action<RequestorHealthDTOViewModel>? configureRow = null,
    Func<string, string>? keyStringSelector = null,
    IEqualityComparer<string>? keyComparer = null)
    {
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

        var viewModel = CreateDataGrid();
        // Options, scheduler, key selector and comparer fall back to the factory's arguments only
        // when the captured ones are null. The toggle command always comes from the factory call.
        viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeyStringSelector, factoryKeyComparer) =>
                CreateGrid(
                    sourceCache: cache,
                    options: options ?? factoryOptions,
                    projectionScheduler: projectionScheduler ?? factoryScheduler,
                    toggleGroupCommand: toggleCommand,
                    configureRow: viewModel.RowConfigurator,
                    keyStringSelector: keyStringSelector ?? factoryKeyStringSelector,
                    keyComparer: keyComparer ?? factoryKeyComparer);
        // Runs after GridFactory is assigned, which is fine because the lambda reads
        // RowConfigurator only when invoked.
        viewModel.SetRowConfigurator(configureRow);
        viewModel.WithColumns(Columns.All, Columns.Visible);
        // Connect comes last, after the factory, row configurator and columns are all in place.
        viewModel.Connect(sourceCache);

        return viewModel;
    }

    /// <summary>
    /// Creates the view model without building a grid. Everything GridFactory receives is passed
    /// straight to CreateGrid, with the row configurator read at call time.
    /// </summary>
    public static DataGridViewModel<RequestorHealthDTO, string, RequestorHealthDTOViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<RequestorHealthDTO, string, RequestorHealthDTOViewModel>
        {
            DefaultAllColumns = Columns.All,
            DefaultVisibleColumns = Columns.Visible
        };

        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
                CreateGrid(
                    sourceCache: cache,
                    options: options,
                    projectionScheduler: projectionScheduler,
                    toggleGroupCommand: toggleCommand,
                    configureRow: viewModel.RowConfigurator,
                    keyStringSelector: keyStringSelector,
                    keyComparer: keyComparer);

        return viewModel;
    }

    /// <summary>
    /// Builds options whose row factory already applies configureRow and sends the projection work
    /// to ReactiveUI's main-thread scheduler. Because non-null options are passed, CreateGrid wraps
    /// that factory whenever it also gets a command or a non-null viewModel.RowConfigurator, and
    /// that configurator then runs after the inner one.
    /// </summary>
    public static DataGridViewModel<RequestorHealthDTO, string, RequestorHealthDTOViewModel> 
        CreateDataGrid(
            ISourceCache<RequestorHealthDTO, string> sourceCache,
            Action<RequestorHealthDTOViewModel> configureRow)
    {
        var sharedOptions = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler,
            toggleGroupCommand: null,
            configureRow: configureRow);

        return CreateDataGrid(
            sourceCache: sourceCache,
            options: sharedOptions,
            projectionScheduler: ReactiveUI.RxApp.MainThreadScheduler,
            configureRow : configureRow);
    }

    /// <summary>
    /// The command is set before configureRow runs, so the configurator can replace or clear it.
    /// </summary>
    public static RequestorHealthDTOViewModel CreateRowViewModel(
    ICommand? toggleGroupCommand = null,
    Action<RequestorHealthDTOViewModel>? configureRow = null)
    {
        var vm = new RequestorHealthDTOViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };

        configureRow?.Invoke(vm);

        return vm;
    }

    /// <summary>
    /// Each column pairs a DTO getter with the matching view model property name and accessor.
    /// ColumnIndex runs 0 to 2 in the same order as the lists below.
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// The ID column is the only one marked Aggregate and given an Aggregation function; Load
        /// and RPM are not aggregated.
        /// </summary>
        public static readonly DisplayColumn<RequestorHealthDTO, string, string>
            HttpRequestorId = new DisplayColumn<RequestorHealthDTO, string, string>
            (nameof(HttpRequestorId), model => SWRequestorHealthMetaData.HttpRequestorId(model), true) {
                ColumnHeader = "ID",
                BindingMember = nameof(RequestorHealthDTOViewModel.HttpRequestorId),
                MemberPath = nameof(RequestorHealthDTOViewModel.HttpRequestorId),
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.HttpRequestorId,
                ViewModelPropertyName = nameof(RequestorHealthDTOViewModel.HttpRequestorId),
                ColumnIndex = 0,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = true,
                IsEnum = false,
                Aggregation = AggregationHelpers.Aggregate,
                AutoCellWrapperFactory = RequestorHealthDTOAutoCellViewModel.Create
            };


        public static readonly DisplayColumn<RequestorHealthDTO, string, int?>
            Load = new DisplayColumn<RequestorHealthDTO, string, int?>
            (nameof(Load), model => SWRequestorHealthMetaData.Load(model), true) {
                ColumnHeader = "Load",
                BindingMember = nameof(RequestorHealthDTOViewModel.Load),
                MemberPath = nameof(RequestorHealthDTOViewModel.Load),
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.Load,
                ViewModelPropertyName = nameof(RequestorHealthDTOViewModel.Load),
                ColumnIndex = 1,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = RequestorHealthDTOAutoCellViewModel.Create
            };


        public static readonly DisplayColumn<RequestorHealthDTO, string, int?>
            RPM = new DisplayColumn<RequestorHealthDTO, string, int?>
            (nameof(RPM), model => SWRequestorHealthMetaData.RPM(model), true) {
                ColumnHeader = "RPM",
                BindingMember = nameof(RequestorHealthDTOViewModel.RPM),
                MemberPath = nameof(RequestorHealthDTOViewModel.RPM),
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.RPM,
                ViewModelPropertyName = nameof(RequestorHealthDTOViewModel.RPM),
                ColumnIndex = 2,
                AllowGroupBy = false,
                AllowSortBy = true,
                CanBeHidden = true,
                CanBeShown = true,
                Exportable = false,
                Aggregate = false,
                IsEnum = false,
                AutoCellWrapperFactory = RequestorHealthDTOAutoCellViewModel.Create
            };

        /// <summary>
        /// All and Visible hold the same three instances, so no column starts hidden.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<RequestorHealthDTO, string>> All = new DisplayColumn<RequestorHealthDTO, string>[]
        {
            HttpRequestorId, Load, RPM
        };

        public static readonly IReadOnlyList<DisplayColumn<RequestorHealthDTO, string>> Visible = new DisplayColumn<RequestorHealthDTO, string>[]
        {
            HttpRequestorId, Load, RPM
        };

        /// <summary>
        /// Empty, which agrees with every column here having Exportable set to false.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<RequestorHealthDTO, string>> Exportable = new DisplayColumn<RequestorHealthDTO, string>[]
        {
            
        };

        /// <summary>
        /// Every column here allows sorting, so all three appear.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<RequestorHealthDTO, string>> Sortable = new DisplayColumn<RequestorHealthDTO, string>[]
        {
            HttpRequestorId, Load, RPM
        };

        /// <summary>
        /// Refers to the same ID column instance that the lists contain, so comparing by reference
        /// finds it.
        /// </summary>
        public static DisplayColumn<RequestorHealthDTO, string> Key { get; } = HttpRequestorId;
    }

    /// <summary>
    /// The top-level fields repeat the Delegates fields. Reading Delegates from the initializers
    /// below triggers that nested class's static setup, so these fields are never left null.
    /// </summary>
    public static class ColumnAccessors
    {
        public static readonly Func<RequestorHealthDTOViewModel, string> HttpRequestorId = Delegates.HttpRequestorId;

        public static readonly Func<RequestorHealthDTOViewModel, int?> Load = Delegates.Load;

        public static readonly Func<RequestorHealthDTOViewModel, int?> RPM = Delegates.RPM;

        public static class Delegates
        {
            /// <summary>
            /// Each delegate reads one view model property with the same name as its column, and
            /// the Columns definitions use these delegates directly.
            /// </summary>
            public static readonly Func<RequestorHealthDTOViewModel, string> HttpRequestorId = vm => vm.HttpRequestorId;

            public static readonly Func<RequestorHealthDTOViewModel, int?> Load = vm => vm.Load;

            public static readonly Func<RequestorHealthDTOViewModel, int?> RPM = vm => vm.RPM;

        }
    }
}
