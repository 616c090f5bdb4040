/*
 * Shows historical funding-rate records, keyed by their UTC timestamp, in a virtualized data grid.
 * Three private selectors feed three column definitions: timestamp, funding rate and APR. Both
 * rate columns are colored by the sign of the row's funding rate. The CreateDataGrid overloads
 * build a DataGridViewModel, give it the default column lists, and install a GridFactory that
 * calls CreateGrid. CreateGrid builds or wraps the row-collection options, keys rows by
 * TimestampUTC and pushes Columns.All. Row view models come from CreateRowViewModel through the
 * options' RowViewModelFactory, and columns are set on the view model before the source cache is
 * connected.
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding
{
    using System;
	using global::System.Collections.Generic;
    using global::System.Reactive.Concurrency;
    using global::System.Windows.Input;
    using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
	using VirtualGrid.Avalonia.ViewModels;
	using MITEVEX.Models.DTO.Public;
	using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
	using DataGridDefaults = VirtualGrid.Avalonia.ViewModels.DataGridDefaults;
	using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
	using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
	using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
	using VirtualGrid.Common;
	using Sentiment = VirtualGrid.Common.Sentiment;
    using DynamicData;
	using ReactiveUI;
    
    /// <summary>
    /// The attribute ties this metadata to SWHistoricalFundingRateDTO. The private static selectors
    /// below are the model-side value sources that the Columns definitions wrap.
    /// </summary>
    [VirtualGridMetadata(typeof(SWHistoricalFundingRateDTO), GenerateViewModel = true)]
    public class SWHistoricalFundingRateGridMetaData
    {
        /// <summary>
        /// TimestampUTC is the row key, so each record must have a distinct timestamp. CreateGrid
        /// keys the grid by the same property.
        /// </summary>
        [KeyColumn]
        [GridColumn("Timestamp (UTC)", VisibleByDefault = true)]
        private static DateTime TimestampUTC(SWHistoricalFundingRateDTO dto) => dto.TimestampUTC;

        /// <summary>
        /// Formatted as a percentage, and its sentiment comes from FundingRateSentiment.
        /// </summary>
        [GridColumn("Funding Rate", 
            AllowSort = true,
            VisibleByDefault = true,
            Aggregate = false,
            ColumnType = typeof(PercentageColumn),
            CellSettingsType = typeof(PercentageColumnSettingsViewModel),
            SentimentCalculatorType = typeof(SWHistoricalFundingRateGridMetaData),
            SentimentCalculatorMethodName = nameof(FundingRateSentiment))]
        private static decimal FundingRate(SWHistoricalFundingRateDTO dto) => dto.FundingRate;

        /// <summary>
        /// Uses the same sentiment calculator as Funding Rate, so the APR cell is colored by the
        /// row's funding rate, not by the APR value it shows.
        /// </summary>
        [GridColumn("Funding APR",
            AllowSort = true,
            VisibleByDefault = true,
            Aggregate = false,
            ColumnType = typeof(PercentageColumn),
            CellSettingsType = typeof(PercentageColumnSettingsViewModel),
            SentimentCalculatorType = typeof(SWHistoricalFundingRateGridMetaData),
            SentimentCalculatorMethodName = nameof(FundingRateSentiment))]
        private static decimal FundingAPR(SWHistoricalFundingRateDTO dto) => dto.FundingAPR;

        /// <summary>
        /// Ignores the value argument and reads row.Row.FundingRate. A negative rate such as
        /// -0.0001 gives Bullish. Zero, a positive rate, or a null Row (which falls back to 0)
        /// gives Bearish.
        /// </summary>
        private static Sentiment FundingRateSentiment(VirtualGrid.Common.RowPresentation<SWHistoricalFundingRateDTO, DateTime> row, decimal value)
            => (row.Row?.FundingRate ?? 0) < 0 ? Sentiment.Bullish : Sentiment.Bearish;

        /// <summary>
        /// Creates the default virtualization configuration for SWHistoricalFundingRateDTO.
        /// Optionally associates a row-level command (applied to every projected row) and allows
        /// additional customization via a configureRow delegate executed once per row creation.
        /// </summary>
        public static VirtualizingRowCollectionOptions<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel> CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<SWHistoricalFundingRateDTOViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
        {
            // Defaults are 60 rows per page with at most 3 tracked pages. The notification
            // scheduler is the one passed in, else DataGridDefaults.NotificationScheduler, else
            // Scheduler.Immediate. Every other option keeps the default of
            // VirtualizingRowCollectionOptions.
            var options = new VirtualizingRowCollectionOptions<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel>
            {
                PageSize = pageSize,
                MaxTrackedPages = maxTrackedPages,
                NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
                RowViewModelFactory = projection =>
                {
                    // The projection is not used. Each call creates a fresh row view model that
                    // carries the same toggle command and runs the same configureRow delegate.
                    return SWHistoricalFundingRateGridMetaData.CreateRowViewModel(toggleGroupCommand, configureRow);
                }
            };

            return options;
        }

        /// <summary>
        /// Default options instance convenience property (page size 60).
        /// </summary>
        public static VirtualizingRowCollectionOptions<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel> DefaultRowCollectionOptions
            => CreateDefaultRowCollectionOptions();

        /// <summary>
        /// Convenience factory enabling direct consumption of generated column definitions.
        /// </summary>
        public static VirtualGrid.Common.VirtualGrid<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel> CreateGrid(
            ISourceCache<SWHistoricalFundingRateDTO, DateTime> sourceCache,
            VirtualizingRowCollectionOptions<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            ICommand? toggleGroupCommand = null,
            Action<SWHistoricalFundingRateDTOViewModel>? configureRow = null,
            Func<DateTime, string>? keyStringSelector = null,
            IEqualityComparer<DateTime>? keyComparer = null)
        {
			// Fails before any options or grid are built.
			if (sourceCache is null)
            {
                throw new ArgumentNullException(nameof(sourceCache));
            }

            // With no options supplied, the command and configureRow are built into the default
            // factory, so the wrapping branch below is skipped.
            var gridOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

            // Caller-supplied options are used as they are unless a command or configurator must
            // also be applied. In that case a new options object copies the listed settings and
            // wraps the caller's factory, and the caller's instance is not changed.
            if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
            {
                gridOptions = new VirtualizingRowCollectionOptions<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel>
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
                        // The caller's factory builds the row first. The toggle command is then
                        // filled in only if that factory left it null, so a command set by the
                        // factory wins. configureRow runs last on every row, so it can override
                        // both.
                        var rowVm = options.RowViewModelFactory(projection);
                        if (toggleGroupCommand is not null && rowVm.ToggleGroupCommand is null)
                        {
                            rowVm.ToggleGroupCommand = toggleGroupCommand;
                        }
                        configureRow?.Invoke(rowVm);
                        return rowVm;
                    }
                };
            }

            // Rows are keyed by TimestampUTC. The projection scheduler, key-string selector and
            // comparer may be null and are passed to the grid unchanged.
            var grid = new VirtualGrid.Common.VirtualGrid<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel>(
                sourceCache,
			item => item.TimestampUTC,
                projectionScheduler,
                gridOptions,
                keyStringSelector,
                keyComparer);

            // Push column definitions immediately.
            grid.SetDisplayColumns(SWHistoricalFundingRateGridMetaData.Columns.All);

            // The returned grid already holds the full column set.
            return grid;
        }

        /// <summary>
        /// Any non-null option, scheduler, selector or comparer passed to this overload overrides
        /// the one the view model hands to GridFactory. The toggle command always comes from the
        /// view model.
        /// </summary>
        public static DataGridViewModel<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel> CreateDataGrid(
            ISourceCache<SWHistoricalFundingRateDTO, DateTime> sourceCache,
            VirtualizingRowCollectionOptions<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<SWHistoricalFundingRateDTOViewModel>? configureRow = null,
            Func<DateTime, string>? keyStringSelector = null,
            IEqualityComparer<DateTime>? keyComparer = null)
        {
            if (sourceCache is null)
            {
                throw new ArgumentNullException(nameof(sourceCache));
            }

            // The parameterless overload sets the default column lists and a pass-through
            // GridFactory, which the next lines replace.
            var viewModel = SWHistoricalFundingRateGridMetaData.CreateDataGrid();
            viewModel.SetRowConfigurator(configureRow);
            // Values passed to this overload take precedence over those the view model supplies.
            viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeyStringSelector, factoryKeyComparer) =>
                CreateGrid(cache, options ?? factoryOptions, projectionScheduler ?? factoryScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? factoryKeyStringSelector, keyComparer ?? factoryKeyComparer);

            // Pre-populate ixnoren columns (allColumns and visibleColumns share same definitions for now).
            viewModel.WithColumns(SWHistoricalFundingRateGridMetaData.Columns.All, SWHistoricalFundingRateGridMetaData.Columns.Visible);

            // Connect cache last so initial column population happens before data flow.
            viewModel.Connect(sourceCache);
            // The view model is returned already connected to sourceCache.
            return viewModel;
        }

        // Convenience overload to create a DataGridViewModel directly.
        public static DataGridViewModel<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel> CreateDataGrid()
        {
            // This instance has no source cache connected. A caller using this overload has to
            // connect one before any grid is built.
            var viewModel = new DataGridViewModel<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel>();
            // The defaults use the same All and Visible lists that the cache-taking overload
            // passes to WithColumns.
            viewModel.DefaultAllColumns = SWHistoricalFundingRateGridMetaData.Columns.All;
            viewModel.DefaultVisibleColumns = SWHistoricalFundingRateGridMetaData.Columns.Visible;
            // The lambda reads viewModel.RowConfigurator each time it runs, not when it is
            // created, so it sees any configurator set later.
            viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
                CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);
            return viewModel;
        }

        /// <summary>
        /// Builds default options with the shared notification scheduler
        /// (CreateDefaultRowCollectionOptions still falls back to Scheduler.Immediate if that is
        /// null) and projects rows on RxApp.MainThreadScheduler.
        /// </summary>
        public static DataGridViewModel<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel> CreateDataGrid(
            ISourceCache<SWHistoricalFundingRateDTO, DateTime> sourceCache,
            Action<SWHistoricalFundingRateDTOViewModel>? configureRow)
        {
            var options = CreateDefaultRowCollectionOptions(notificationScheduler: DataGridDefaults.NotificationScheduler);
            return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow);
        }

         /// <summary>
        /// Factory for a default row view-model; optionally associates a parent command and allows configuration delegate.
        /// </summary>
        public static SWHistoricalFundingRateDTOViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<SWHistoricalFundingRateDTOViewModel>? configureRow = null)
        {
            // The command (null allowed) is set before configureRow runs, so the delegate can
            // replace it.
            var rowViewModel = new SWHistoricalFundingRateDTOViewModel
            {
                ToggleGroupCommand = toggleGroupCommand
            };
            configureRow?.Invoke(rowViewModel);
            return rowViewModel;
        }

        public static class Columns
        {
			/// <summary>
			/// Each definition pairs a model selector with a view-model accessor from
			/// ColumnAccessors.Delegates. ColumnIndex runs 0, 1, 2 in the same order as the All
			/// list. Static initializers run in textual order, so these fields must stay above the
			/// lists that reference them, or those lists would hold nulls.
			/// </summary>
			public static readonly DisplayColumn<SWHistoricalFundingRateDTO, DateTime, DateTime> TimestampUTC = new(
				$"TimestampUTC",
				model => SWHistoricalFundingRateGridMetaData.TimestampUTC(model))
			{
				ColumnHeader = "Timestamp (UTC)",
				BindingMember = $"TimestampUTC",
				MemberPath = $"TimestampUTC",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.TimestampUTC,
                ViewModelPropertyName = "TimestampUTC",
				ColumnIndex = 0,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = false,
				IsEnum = false,
				AutoCellWrapperFactory = SWHistoricalFundingRateDTOAutoCellViewModel.Create
			};

			/// <summary>
			/// SentimentCalculator drops its first argument and forwards the row projection and
			/// value to FundingRateSentiment. That method reads only the projection's FundingRate.
			/// </summary>
			public static readonly DisplayColumn<SWHistoricalFundingRateDTO, DateTime, decimal> FundingRate = new(
				$"FundingRate",
				model => SWHistoricalFundingRateGridMetaData.FundingRate(model))
			{
				ColumnHeader = "Funding Rate",
				BindingMember = $"FundingRate",
				MemberPath = $"FundingRate",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.FundingRate,
                ViewModelPropertyName = "FundingRate",
				ColumnIndex = 1,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = false,
				IsEnum = false,
				SentimentCalculator = (_, projection, value) => SWHistoricalFundingRateGridMetaData.FundingRateSentiment(projection, value),
				ColumnType = typeof(PercentageColumn),
				CellSettingsType = typeof(PercentageColumnSettingsViewModel),
				CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
				CellWrapperFactory = DecimalCellWithSettings.Create,
				AutoCellWrapperFactory = SWHistoricalFundingRateDTOAutoCellViewModel.Create
			};

			/// <summary>
			/// Same settings as FundingRate apart from name, header, index and accessor, including
			/// the sentiment based on the funding rate.
			/// </summary>
			public static readonly DisplayColumn<SWHistoricalFundingRateDTO, DateTime, decimal> FundingAPR = new(
				$"FundingAPR",
				model => SWHistoricalFundingRateGridMetaData.FundingAPR(model))
			{
				ColumnHeader = "Funding APR",
				BindingMember = $"FundingAPR",
				MemberPath = $"FundingAPR",
                ViewModelAccessorDelegate = ColumnAccessors.Delegates.FundingAPR,
                ViewModelPropertyName = "FundingAPR",
				ColumnIndex = 2,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = false,
				IsEnum = false,
				SentimentCalculator = (_, projection, value) => SWHistoricalFundingRateGridMetaData.FundingRateSentiment(projection, value),
				ColumnType = typeof(PercentageColumn),
				CellSettingsType = typeof(PercentageColumnSettingsViewModel),
				CellSettingsFactory = () => new PercentageColumnSettingsViewModel(),
				CellWrapperFactory = DecimalCellWithSettings.Create,
				AutoCellWrapperFactory = SWHistoricalFundingRateDTOAutoCellViewModel.Create
			};

            /// <summary>
            /// All three columns, in ColumnIndex order. CreateGrid pushes this list, and
            /// CreateDataGrid supplies it as the all-columns default.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<SWHistoricalFundingRateDTO, DateTime>> All = new DisplayColumn<SWHistoricalFundingRateDTO, DateTime>[]
            {
				Columns.TimestampUTC,
				Columns.FundingRate,
				Columns.FundingAPR
            };

            /// <summary>
            /// Matches All, since every column is VisibleByDefault.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<SWHistoricalFundingRateDTO, DateTime>> Visible = new DisplayColumn<SWHistoricalFundingRateDTO, DateTime>[]
            {
				Columns.TimestampUTC,
				Columns.FundingRate,
				Columns.FundingAPR
            };

            /// <summary>
            /// Empty, consistent with every column having Exportable = false.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<SWHistoricalFundingRateDTO, DateTime>> Exportable = new DisplayColumn<SWHistoricalFundingRateDTO, DateTime>[]
            {
            };

            /// <summary>
            /// Holds every column, matching AllowSortBy = true on each.
            /// </summary>
            public static readonly IReadOnlyList<DisplayColumn<SWHistoricalFundingRateDTO, DateTime>> Sortable = new DisplayColumn<SWHistoricalFundingRateDTO, DateTime>[]
            {
				Columns.TimestampUTC,
				Columns.FundingRate,
				Columns.FundingAPR
            };

			/// <summary>
			/// Returns the same TimestampUTC instance on each access, the column marked as the key.
			/// </summary>
			public static DisplayColumn<SWHistoricalFundingRateDTO, DateTime> Key => Columns.TimestampUTC;
        }

        /// <summary>
        /// Typed column accessor delegates for efficient cell access without reflection.
        /// </summary>
        public static class ColumnAccessors
        {
            /// <summary>
            /// These fields hold the same delegate instances as Delegates. Reading Delegates here
            /// triggers that class's initializer first, so these fields are never null.
            /// </summary>
            public static readonly global::System.Func<SWHistoricalFundingRateDTOViewModel, global::System.DateTime> TimestampUTC = Delegates.TimestampUTC;
            public static readonly global::System.Func<SWHistoricalFundingRateDTOViewModel, decimal> FundingRate = Delegates.FundingRate;
            public static readonly global::System.Func<SWHistoricalFundingRateDTOViewModel, decimal> FundingAPR = Delegates.FundingAPR;

            public static class Delegates
            {
                /// <summary>
                /// Each delegate reads the view model's property directly, which the column
                /// definitions use through ViewModelAccessorDelegate.
                /// </summary>
                public static readonly global::System.Func<SWHistoricalFundingRateDTOViewModel, global::System.DateTime> TimestampUTC = (vm) => vm.TimestampUTC;
                public static readonly global::System.Func<SWHistoricalFundingRateDTOViewModel, decimal> FundingRate = (vm) => vm.FundingRate;
                public static readonly global::System.Func<SWHistoricalFundingRateDTOViewModel, decimal> FundingAPR = (vm) => vm.FundingAPR;
            }
        }
    }
}
