/*
 * Describes how HttpsConnectivityTargetRow records appear in a virtualized grid, and builds the
 * objects that show them. The private static accessors read one row field each, and the
 * descriptors in Columns call them to get cell values. The factory methods then build options, a
 * VirtualGrid and a DataGridViewModel from those descriptors. A typical path starts at
 * CreateDataGrid(sourceCache, configureRow), which passes default options to the full
 * CreateDataGrid. That method takes the view model from the parameterless overload, replaces its
 * GridFactory, sets the row configurator and columns, and connects the source. When the factory
 * runs, CreateGrid merges the row settings into the options and keys the grid by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using DynamicData;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;


namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth
{
    /// <summary>
    /// Static metadata and factory holder; it has no instance state, and everything shared lives in
    /// static readonly descriptor and delegate fields.
    /// </summary>
    [VirtualGridMetadata(typeof(HttpsConnectivityTargetRow), GenerateViewModel = true)]
    public class HttpsConnectivityTargetGridMetaData
    {
        /// <summary>
        /// Id is the key column; CreateGrid also keys rows by item.Id and Columns.Key returns the
        /// Id descriptor, so these three must stay in agreement if the key changes.
        /// </summary>
        [KeyColumn]
        [GridColumn("Id", AllowGroup = false, VisibleByDefault = false)]
        private static string Id(HttpsConnectivityTargetRow row) => row.Id;

        /// <summary>
        /// Order is the only int column; its descriptor below is also the only one with Aggregate
        /// false and no Aggregation delegate.
        /// </summary>
        [GridColumn("#", AllowGroup = false, VisibleByDefault = true)]
        private static int Order(HttpsConnectivityTargetRow row) => row.Order;

        /// <summary>
        /// Like the others here, this accessor returns the row property unchanged, so a null string
        /// on the row reaches the cell as null.
        /// </summary>
        [GridColumn("Target", AllowGroup = false, VisibleByDefault = true)]
        private static string Target(HttpsConnectivityTargetRow row) => row.Target;

        [GridColumn("Category", AllowGroup = false, VisibleByDefault = true)]
        private static string Category(HttpsConnectivityTargetRow row) => row.Category;

        [GridColumn("Endpoint", AllowGroup = false, VisibleByDefault = true)]
        private static string Endpoint(HttpsConnectivityTargetRow row) => row.Endpoint;

        [GridColumn("Outcome", AllowGroup = false, VisibleByDefault = true)]
        private static string Outcome(HttpsConnectivityTargetRow row) => row.Outcome;

        [GridColumn("Detail", AllowGroup = false, VisibleByDefault = true)]
        private static string Detail(HttpsConnectivityTargetRow row) => row.Detail;

        /// <summary>
        /// The header text has a space while the member name does not; the descriptor keeps the
        /// same split between ColumnHeader and the binding names.
        /// </summary>
        [GridColumn("Evidence Time", AllowGroup = false, VisibleByDefault = true)]
        private static string EvidenceTime(HttpsConnectivityTargetRow row) => row.EvidenceTime;
        /// <summary>
        /// Returns the generated row collection options with the row constructor and optional scheduling delegates configured.
        /// </summary>
        /// <remarks>
        /// Uses the shared DataGrid notification scheduler when one has been configured, otherwise falls back to <see cref="Scheduler.Immediate"/>.
        /// </remarks>
        /// <param name="notificationScheduler">Optional scheduler used for row-collection and cache notifications.</param>
        /// <param name="toggleGroupCommand">Optional command assigned to each generated row view model.</param>
        /// <param name="configureRow">Optional callback used to initialize or customize each generated row view model.</param>
        /// <param name="pageSize">Virtualized page size.</param>
        /// <param name="maxTrackedPages">Maximum tracked page count.</param>
        public static VirtualizingRowCollectionOptions<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel> CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<HttpsConnectivityTargetRowViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
        {
            // The factory lambda ignores its projection argument, so every row view model is built
            // the same way. Each one gets the same toggleGroupCommand instance, and configureRow
            // runs once per created view model. Option properties not set here keep the option
            // type's own defaults.
            return new VirtualizingRowCollectionOptions<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel>
            {
                PageSize = pageSize,
                MaxTrackedPages = maxTrackedPages,
                NotificationScheduler = notificationScheduler ?? VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
                RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
            };
        }

        /// <summary>
        /// Returns the generated default row collection options.
        /// </summary>
        /// <remarks>
        /// Uses the shared DataGrid notification scheduler when one has been configured, otherwise falls back to <see cref="Scheduler.Immediate"/>.
        /// </remarks>
        public static VirtualizingRowCollectionOptions<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel> DefaultRowCollectionOptions =>
            CreateDefaultRowCollectionOptions();

        /// <summary>
        /// Creates a VirtualGrid for <see cref="HttpsConnectivityTargetRow"/> with the columns and row view model
        /// configured by the generated metadata.
        /// </summary>
        /// <param name="sourceCache">Source cache to project.</param>
        /// <param name="options">
        /// Optional options. When omitted, generated default options are used.
        /// When toggleGroupCommand or configureRow is also supplied, the row factory of the options is wrapped to apply them.
        /// </param>
        /// <param name="projectionScheduler">
        /// Scheduler used for row projection.
        /// </param>
        /// <param name="toggleGroupCommand">
        /// Optional grouping command assigned to each generated row view model that has none.
        /// </param>
        /// <param name="configureRow">
        /// Optional callback used to initialize or customize each generated row view model.
        /// </param>
        /// <param name="keyStringSelector">
        /// Optional selector used to create stable grid keys.
        /// </param>
        /// <param name="keyComparer">
        /// Optional key string equality comparer.
        /// </param>
        /// <returns>Configured VirtualGrid.</returns>
        public static VirtualGrid<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel> CreateGrid(
            ISourceCache<HttpsConnectivityTargetRow, string> sourceCache,
            VirtualizingRowCollectionOptions<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<HttpsConnectivityTargetRowViewModel>? configureRow = null,
            Func<string, string>? keyStringSelector = null,
            IEqualityComparer<string>? keyComparer = null)
        {
            // Checked first so a null cache fails before any options or grid are built.
            if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

            // With no options, the defaults already carry toggleGroupCommand and configureRow, so
            // the wrapping block below is skipped; for example, CreateGrid(cache, null, null, cmd,
            // cfg) gives each row cmd and calls cfg once.
            var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

            // Only reached when the caller supplied options and extra row settings. A new options
            // object is built, so the caller's instance is never changed. The listed properties
            // are copied over, and only RowViewModelFactory is replaced with a wrapper around the
            // caller's factory.
            if (options != null && (toggleGroupCommand != null || configureRow != null))
            {
                effectiveOptions = new VirtualizingRowCollectionOptions<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel>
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
                        // The caller's factory runs first, so whatever it sets is in place before
                        // the command check and configureRow; configureRow can therefore override
                        // it.
                        var vm = options.RowViewModelFactory(projection);

                        // The supplied command only fills an empty slot; a command already set by
                        // the caller's factory is kept.
                        if (toggleGroupCommand != null && vm.ToggleGroupCommand is null)
                            vm.ToggleGroupCommand = toggleGroupCommand;

                        // configureRow runs on every view model, whether or not the command was
                        // assigned.
                        configureRow?.Invoke(vm);
                        return vm;
                    }
                };
            }

            // The key selector reads Id, matching the key column; projectionScheduler,
            // keyStringSelector and keyComparer are passed through as given, including null.
            var grid = new VirtualGrid<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel>(
                sourceCache,
                item => item.Id,
                projectionScheduler,
                effectiveOptions,
                keyStringSelector,
                keyComparer);

            // All eight columns, including the hidden Id, are registered on the grid; which of
            // them are shown by default comes from the Visible list given to the
            // DataGridViewModel.
            grid.SetDisplayColumns(Columns.All);

            return grid;
        }

        /// <summary>
        /// Creates a Avalonia DataGridViewModel for <see cref="HttpsConnectivityTargetRow"/> that can
        /// be attached directly to a VirtualGrid DataGridControl.
        /// </summary>
        /// <param name="sourceCache">Source cache to display.</param>
        /// <param name="configureRow">
        /// Optional callback used to initialize or customize each generated row view model.
        /// </param>
        /// <returns>DataGrid view model ready to bind to DataGridControl.</returns>
        public static DataGridViewModel<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel> CreateDataGrid(
            ISourceCache<HttpsConnectivityTargetRow, string> sourceCache,
            VirtualizingRowCollectionOptions<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<HttpsConnectivityTargetRowViewModel>? configureRow = null,
            Func<string, string>? keyStringSelector = null,
            IEqualityComparer<string>? keyComparer = null)
        {
            // Checked before the view model is created so nothing is set up for a null cache.
            if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));

            // The parameterless overload sets up the defaults and the GridFactory. This overload
            // then applies the supplied options, scheduler and keying to the GridFactory, and adds
            // the row configurator, the columns and the source.
            var dataGridViewModel = CreateDataGrid();
            // Replaces the GridFactory from the parameterless overload. Values captured from this
            // call win over the factory's arguments through ??: if options is null, the options
            // the view model passes in are used. The toggle command always comes from the factory
            // argument. RowConfigurator is read when the factory runs, not when this lambda is
            // made.
            dataGridViewModel.GridFactory = (cache, toggleCommand, gridOptions, gridScheduler, gridKeySelector, gridKeyComparer) =>
                CreateGrid(
                    cache,
                    options ?? gridOptions,
                    projectionScheduler ?? gridScheduler,
                    toggleCommand,
                    dataGridViewModel.RowConfigurator,
                    keyStringSelector ?? gridKeySelector,
                    keyComparer ?? gridKeyComparer);

            // Since the factory lambda reads RowConfigurator at call time, setting it after the
            // lambda still reaches every grid the factory builds later.
            dataGridViewModel.SetRowConfigurator(configureRow);
            // Columns.All includes Id while Columns.Visible leaves it out, so Id can be shown but
            // starts hidden.
            dataGridViewModel.WithColumns(Columns.All, Columns.Visible);
            // Connect comes last, after the factory, the row configurator and the columns are all
            // in place on the view model.
            dataGridViewModel.Connect(sourceCache);

            return dataGridViewModel;
        }

        /// <summary>
        /// Creates a Avalonia DataGridViewModel for <see cref="HttpsConnectivityTargetRow"/> that can
        /// be attached directly to a VirtualGrid DataGridControl.
        /// </summary>
        public static DataGridViewModel<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel> CreateDataGrid()
        {
            // Base setup shared by both overloads with parameters; it sets default column lists
            // and a factory but does not connect any source.
            var viewModel = new DataGridViewModel<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel>();
            viewModel.DefaultAllColumns = Columns.All;
            viewModel.DefaultVisibleColumns = Columns.Visible;

            // The factory's argument order (cache, toggle command, options, scheduler, key
            // selector, comparer) differs from CreateGrid's, which takes options and scheduler
            // before the command; the lambda maps them by position. RowConfigurator is read from
            // the view model on each call.
            viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
                CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);

            return viewModel;
        }

        /// <summary>
        /// Creates a Avalonia DataGridViewModel for <see cref="HttpsConnectivityTargetRow"/> that can
        /// be attached directly to a VirtualGrid DataGridControl.
        /// </summary>
        /// <param name="sourceCache">Source cache to display.</param>
        /// <param name="configureRow">
        /// Optional callback used to initialize or customize each generated row view model.
        /// </param>
        /// <returns>DataGrid view model ready to bind to DataGridControl.</returns>
        public static DataGridViewModel<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel> CreateDataGrid(
            ISourceCache<HttpsConnectivityTargetRow, string> sourceCache,
            Action<HttpsConnectivityTargetRowViewModel> configureRow)
        {
            // Builds the same values the defaults would use: shared notification scheduler, no
            // toggle command, this configureRow, page size 60 and 3 tracked pages. If the shared
            // scheduler is null, CreateDefaultRowCollectionOptions still falls back to
            // Scheduler.Immediate.
            var options = CreateDefaultRowCollectionOptions(
                VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,
                null,
                configureRow,
                60,
                3);

            // Projection runs on the ReactiveUI main-thread scheduler. The key selector and
            // comparer stay null, so the full overload's ?? falls through to whatever the view
            // model passes into GridFactory.
            return CreateDataGrid(
                sourceCache,
                options,
                ReactiveUI.RxApp.MainThreadScheduler,
                configureRow);
        }

        /// <summary>
        /// Creates a <see cref="HttpsConnectivityTargetRowViewModel"/> with a toggle group command and optional configuration.
        /// </summary>
        public static HttpsConnectivityTargetRowViewModel CreateRowViewModel(
            ICommand? toggleGroupCommand = null,
            Action<HttpsConnectivityTargetRowViewModel>? configureRow = null)
        {
            // The command may be null; a row view model built here without one has no toggle
            // command unless configureRow sets it.
            var vm = new HttpsConnectivityTargetRowViewModel
            {
                ToggleGroupCommand = toggleGroupCommand
            };

            // configureRow runs after the command is assigned, so it sees the command and may
            // replace it.
            configureRow?.Invoke(vm);
            return vm;
        }

        /// <summary>
        /// Column descriptors generated from the metadata properties.
        /// Descriptors expose grid behavior, while ViewModelAccessorDelegate exposes the typed row-view-model property delegate for custom indexes and commands.
        /// </summary>
        public static class Columns
        {
            /// <summary>
            /// The valueGetter reads from the HttpsConnectivityTargetRow model through the private
            /// accessor. ViewModelAccessorDelegate reads the same field from the row view model
            /// instead. ColumnIndex 0 matches Id's position in All, and each descriptor's
            /// ColumnIndex follows that list's order.
            /// </summary>
            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, string> Id =
                new DisplayColumn<HttpsConnectivityTargetRow, string, string>(
                    memberPath: "Id",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.Id(model))
                {
                    ColumnHeader = "Id",
                    BindingMember = "Id",
                    MemberPath = "Id",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Id,
                    ViewModelPropertyName = "Id",
                    ColumnIndex = 0,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            /// <summary>
            /// The value type is int here, so this descriptor is typed DisplayColumn of row, string
            /// key and int. It sets no Aggregation delegate, as Aggregate is false.
            /// </summary>
            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, int> Order =
                new DisplayColumn<HttpsConnectivityTargetRow, string, int>(
                    memberPath: "Order",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.Order(model))
                {
                    ColumnHeader = "#",
                    BindingMember = "Order",
                    MemberPath = "Order",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Order,
                    ViewModelPropertyName = "Order",
                    ColumnIndex = 1,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = false,
                    IsEnum = false,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            /// <summary>
            /// From here on each descriptor follows the Id pattern: string value, sortable, not
            /// groupable, not exportable, aggregated with AggregationHelpers.Aggregate, and cells
            /// created by HttpsConnectivityTargetRowAutoCellViewModel.Create.
            /// </summary>
            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, string> Target =
                new DisplayColumn<HttpsConnectivityTargetRow, string, string>(
                    memberPath: "Target",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.Target(model))
                {
                    ColumnHeader = "Target",
                    BindingMember = "Target",
                    MemberPath = "Target",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Target,
                    ViewModelPropertyName = "Target",
                    ColumnIndex = 2,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, string> Category =
                new DisplayColumn<HttpsConnectivityTargetRow, string, string>(
                    memberPath: "Category",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.Category(model))
                {
                    ColumnHeader = "Category",
                    BindingMember = "Category",
                    MemberPath = "Category",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Category,
                    ViewModelPropertyName = "Category",
                    ColumnIndex = 3,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, string> Endpoint =
                new DisplayColumn<HttpsConnectivityTargetRow, string, string>(
                    memberPath: "Endpoint",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.Endpoint(model))
                {
                    ColumnHeader = "Endpoint",
                    BindingMember = "Endpoint",
                    MemberPath = "Endpoint",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Endpoint,
                    ViewModelPropertyName = "Endpoint",
                    ColumnIndex = 4,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, string> Outcome =
                new DisplayColumn<HttpsConnectivityTargetRow, string, string>(
                    memberPath: "Outcome",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.Outcome(model))
                {
                    ColumnHeader = "Outcome",
                    BindingMember = "Outcome",
                    MemberPath = "Outcome",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Outcome,
                    ViewModelPropertyName = "Outcome",
                    ColumnIndex = 5,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, string> Detail =
                new DisplayColumn<HttpsConnectivityTargetRow, string, string>(
                    memberPath: "Detail",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.Detail(model))
                {
                    ColumnHeader = "Detail",
                    BindingMember = "Detail",
                    MemberPath = "Detail",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.Detail,
                    ViewModelPropertyName = "Detail",
                    ColumnIndex = 6,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            /// <summary>
            /// Only ColumnHeader uses the spaced display text; BindingMember, MemberPath and
            /// ViewModelPropertyName all use the member name, as the bindings resolve by that name.
            /// </summary>
            public static readonly DisplayColumn<HttpsConnectivityTargetRow, string, string> EvidenceTime =
                new DisplayColumn<HttpsConnectivityTargetRow, string, string>(
                    memberPath: "EvidenceTime",
                    valueGetter: model => HttpsConnectivityTargetGridMetaData.EvidenceTime(model))
                {
                    ColumnHeader = "Evidence Time",
                    BindingMember = "EvidenceTime",
                    MemberPath = "EvidenceTime",
                    ViewModelAccessorDelegate = ColumnAccessors.Delegates.EvidenceTime,
                    ViewModelPropertyName = "EvidenceTime",
                    ColumnIndex = 7,
                    AllowGroupBy = false,
                    AllowSortBy = true,
                    CanBeHidden = true,
                    CanBeShown = true,
                    Exportable = false,
                    Aggregate = true,
                    IsEnum = false,
                    Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate,
                    AutoCellWrapperFactory = new Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>(HttpsConnectivityTargetRowAutoCellViewModel.Create),
                }
                ;

            /// <summary>
            /// Static field initializers run in textual order, so these lists must stay below the
            /// eight descriptors; moved above them, they would capture null entries.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<HttpsConnectivityTargetRow, string>> All =
                new global::System.Collections.Generic.List<DisplayColumn<HttpsConnectivityTargetRow, string>>
                {
                    Id, Order, Target, Category, Endpoint, Outcome, Detail, EvidenceTime
                };

            /// <summary>
            /// Seven columns: every descriptor except Id, matching VisibleByDefault = false on the
            /// Id accessor.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<HttpsConnectivityTargetRow, string>> Visible =
                new global::System.Collections.Generic.List<DisplayColumn<HttpsConnectivityTargetRow, string>>
                {
                    Order, Target, Category, Endpoint, Outcome, Detail, EvidenceTime
                };

            /// <summary>
            /// Empty because every descriptor above sets Exportable = false; a descriptor flipped
            /// to true would also need adding here.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<HttpsConnectivityTargetRow, string>> Exportable =
                new global::System.Collections.Generic.List<DisplayColumn<HttpsConnectivityTargetRow, string>>
                {
                }
                ;

            /// <summary>
            /// Lists all eight because every descriptor sets AllowSortBy = true.
            /// </summary>
            public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<HttpsConnectivityTargetRow, string>> Sortable =
                new global::System.Collections.Generic.List<DisplayColumn<HttpsConnectivityTargetRow, string>>
                {
                    Id, Order, Target, Category, Endpoint, Outcome, Detail, EvidenceTime
                };

            /// <summary>
            /// A property rather than a field, so it always returns the current Id descriptor and
            /// does not depend on field initialization order.
            /// </summary>
            public static DisplayColumn<HttpsConnectivityTargetRow, string> Key => Id;
        }
        /// <summary>
        /// Typed row-view-model property delegates generated from metadata columns.
        /// Use these from a configureRow callback when a property is not exposed as a ready grid column, such as positional indexes.
        /// </summary>
        public static class ColumnAccessors
        {
            /// <summary>
            /// These fields copy the Delegates fields, so each one is the same delegate instance
            /// the descriptors hold in ViewModelAccessorDelegate, and reference comparisons between
            /// them succeed.
            /// </summary>
            public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Id = Delegates.Id;
            public static readonly Func<HttpsConnectivityTargetRowViewModel, int> Order = Delegates.Order;
            public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Target = Delegates.Target;
            public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Category = Delegates.Category;
            public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Endpoint = Delegates.Endpoint;
            public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Outcome = Delegates.Outcome;
            public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Detail = Delegates.Detail;
            public static readonly Func<HttpsConnectivityTargetRowViewModel, string> EvidenceTime = Delegates.EvidenceTime;

            /// <summary>
            /// Each lambda reads a property of the row view model rather than the model, and is
            /// created once when this nested class is first used.
            /// </summary>
            public static class Delegates
            {
                public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Id = vm => vm.Id;
                public static readonly Func<HttpsConnectivityTargetRowViewModel, int> Order = vm => vm.Order;
                public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Target = vm => vm.Target;
                public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Category = vm => vm.Category;
                public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Endpoint = vm => vm.Endpoint;
                public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Outcome = vm => vm.Outcome;
                public static readonly Func<HttpsConnectivityTargetRowViewModel, string> Detail = vm => vm.Detail;
                public static readonly Func<HttpsConnectivityTargetRowViewModel, string> EvidenceTime = vm => vm.EvidenceTime;
            }
        }
    }
}
