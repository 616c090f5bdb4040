/*
 * Defines how UIBotOrder records are shown in a virtualized grid and builds the objects that show
 * them. Private static extractor methods pull each cell value out of an order. The Columns class
 * wraps each extractor in a DisplayColumn with its header, index, sort, group and cell settings,
 * and ColumnAccessors supplies matching getters that read the same values from a row view model.
 * The factory methods form a chain: a CreateDataGrid overload gives a DataGridViewModel a
 * GridFactory that calls CreateGrid, which settles the row collection options and builds a
 * VirtualGrid keyed by RowKey that shows every column. EnumComparers and EnumAggregators back
 * sorting and aggregation for the three enum columns.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Windows.Input;

using DynamicData;

using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using MITEVEX.WebService.Models;
using Sentiment = VirtualGrid.Common.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

/// <summary>
/// Each private static method below maps one order to one cell value. The matching field in Columns
/// calls that method as its value selector, so changing a method changes what that column shows.
/// </summary>
[VirtualGridMetadata(typeof(UIBotOrder), GenerateViewModel = true)]
public class UIBotOrderGridMetadata
{
	/// <summary>
	/// Row identity for the grid: CreateGrid keys rows by the same RowKey. VisibleByDefault = false
	/// keeps this column out of Columns.Visible while it stays in Columns.All, and sorting and
	/// grouping are turned off for it.
	/// </summary>
	[KeyColumn]
	[GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
	private static string RowKey(UIBotOrder order) => order.RowKey;

	/// <summary>
	/// Formats the time as fixed-width, zero-padded fields running from year down to second on a
	/// 24-hour clock. Because of this, two such strings compare character by character in the same
	/// order as the times they came from. No time zone conversion happens here; the value is
	/// formatted as stored.
	/// </summary>
	[GridCalculatedColumn("Time (UTC)", AllowSort = true, ColumnType = typeof(TextColumn))]
	private static string DateTime(UIBotOrder order) => order.DateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss");

	[GridColumn("Leg", AllowSort = true, AllowGroup = true)]
	private static string LegName(UIBotOrder order) => order.LegName;

	/// <summary>
	/// Reads through the order's nested Order object. The nullable result lets an order with no
	/// exchange sort before all others under EnumComparers.
	/// </summary>
	[GridColumn("Exchange", AllowSort = true, AllowGroup = true)]
	private static ExchangeName? ExchangeName(UIBotOrder order) => order.Order.ExchangeName;

	[GridColumn("Symbol (MITEVEX)", AllowSort = true, AllowGroup = true)]
	private static string SymbolSW(UIBotOrder order) => order.Order.SymbolSW;

	/// <summary>
	/// The attribute names SideSentimentCalculator by type and method name, and
	/// Columns.PositionSide wires the same method in directly as its SentimentCalculator.
	/// </summary>
	[GridColumn("Side", AllowSort = true, AllowGroup = true, SentimentCalculatorType = typeof(UIBotOrderGridMetadata), SentimentCalculatorMethodName = nameof(SideSentimentCalculator))]
	private static PositionSide? PositionSide(UIBotOrder order) => order.Order.PositionSide;

	[GridColumn("State", AllowSort = true, AllowGroup = true)]
	private static OrderState? OrderState(UIBotOrder order) => order.Order.OrderState;

	/// <summary>
	/// The decimal columns carry the High2d format both here and in the CellSettingsFactory of
	/// their Columns field. Unlike the text and enum columns, they are neither groupable nor
	/// aggregated.
	/// </summary>
	[GridColumn("Qty (exch)", AllowSort = true, Format = ColumnFormatting.High2d)]
	private static decimal? QuantityExchange(UIBotOrder order) => order.Order.QuantityExchange;

	[GridColumn("Qty Currency", AllowSort = true, AllowGroup = true)]
	private static string? QuantityExchangeUnit(UIBotOrder order) => order.Order.QuantityExchangeUnit;

	[GridColumn("Filled", AllowSort = true, Format = ColumnFormatting.High2d)]
	private static decimal? FilledQuantity(UIBotOrder order) => order.Order.FilledQuantity;

	[GridColumn("Average Price", AllowSort = true, Format = ColumnFormatting.High2d)]
	private static decimal? AveragePrice(UIBotOrder order) => order.Order.AveragePrice;

	/// <summary>
	/// Maps a side to a Sentiment: Long gives Positive and Short gives Negative. Net, None, a null
	/// side or any other value falls to Neutral. The side checked is the value passed in, which the
	/// PositionSide column supplies from its cell.
	/// </summary>
	public static Sentiment SideSentimentCalculator(UIBotOrder order, PositionSide? side)
	{
		return side switch
		{
			global::MITEVEX.Models.EngineModels.PositionSide.Long => Sentiment.Positive,
			global::MITEVEX.Models.EngineModels.PositionSide.Short => Sentiment.Negative,
			_ => Sentiment.Neutral
		};
	}

	/// <summary>
	/// Builds a new options object on every call. The defaults 60 and 3 are passed straight into
	/// PageSize and MaxTrackedPages. Any other option property keeps whatever the options type
	/// initialises it to.
	/// </summary>
	public static VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel> CreateDefaultRowCollectionOptions(
		IScheduler? notificationScheduler = null,
		ICommand? toggleGroupCommand = null,
		Action<UIBotOrderViewModel>? configureRow = null,
		int pageSize = 60,
		int maxTrackedPages = 3)
	{
		// The notification scheduler is taken from the argument, then
		// DataGridDefaults.NotificationScheduler, then Scheduler.Immediate, so it is never null.
		// The row factory ignores the projection it receives and builds a new row through
		// CreateRowViewModel on each call, using the captured toggle command and configurator.
		VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel> result = new VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel>
		{
			PageSize = pageSize,
			MaxTrackedPages = maxTrackedPages,
			NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? global::System.Reactive.Concurrency.Scheduler.Immediate,
			RowViewModelFactory = (projection) => CreateRowViewModel(toggleGroupCommand, configureRow)
		};
		return result;
	}

	/// <summary>
	/// Each read of this property calls CreateDefaultRowCollectionOptions again. Two reads
	/// therefore return two distinct objects, and a change made to one does not appear in the
	/// other.
	/// </summary>
	public static VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel> DefaultRowCollectionOptions
		=> CreateDefaultRowCollectionOptions();

	/// <summary>
	/// Settles the options first, then builds the grid, in one of three cases. With no options,
	/// defaults are built that carry the toggle command and configurator. With options plus a
	/// toggle command or configurator, a wrapped copy is made. With options alone, they are used
	/// unchanged.
	/// </summary>
	public static VirtualGrid<UIBotOrder, string, UIBotOrderViewModel> CreateGrid(
		ISourceCache<UIBotOrder, string> sourceCache,
		VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel>? options = null,
		IScheduler? projectionScheduler = null,
		ICommand? toggleGroupCommand = null,
		Action<UIBotOrderViewModel>? configureRow = null,
		Func<string, string>? keyStringSelector = null,
		IEqualityComparer<string>? keyComparer = null)
	{
		// Checked first, so a null cache fails before any options are built.
		if (sourceCache is null)
			throw new ArgumentNullException(nameof(sourceCache));

		VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel> effectiveOptions = options
			?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

		// A copy is made only when the caller supplied options and also a toggle command or
		// configurator. The caller's options object is never modified, and its own row factory
		// still runs first inside the wrapper.
		if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
		{
			// Copies the listed option properties one by one and replaces only RowViewModelFactory
			// with the wrapper below.
			effectiveOptions = new VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel>
			{
				PageSize = options.PageSize,
				FocusPageRadius = options.FocusPageRadius,
				MaxConcurrentPageLoads = options.MaxConcurrentPageLoads,
				MaxTrackedPages = options.MaxTrackedPages,
				PageHydrator = options.PageHydrator,
				PlaceholderFactory = options.PlaceholderFactory,
				DiagnosticsSink = options.DiagnosticsSink,
				TraceSink = options.TraceSink,
				NotificationScheduler = options.NotificationScheduler,
				RowViewModelFactory = (projection) =>
				{
					// The caller's factory creates the row first, so the steps below adjust
					// whatever it produced.
					UIBotOrderViewModel row = options.RowViewModelFactory(projection);
					// The command only fills an empty slot. For example, if the caller's factory
					// already set command A and toggleGroupCommand is B, the row keeps A.
					if (toggleGroupCommand is not null && row.ToggleGroupCommand is null)
						row.ToggleGroupCommand = toggleGroupCommand;
					// Runs last, after the command is settled, so the configurator sees the final
					// command and may replace it.
					configureRow?.Invoke(row);
					return row;
				}
			};
		}

		// Rows are keyed by item.RowKey, the same value the RowKey column shows.
		// projectionScheduler, keyStringSelector and keyComparer are passed through exactly as
		// given, null included.
		var grid = new VirtualGrid<UIBotOrder, string, UIBotOrderViewModel>(
			sourceCache,
			item => item.RowKey,
			projectionScheduler,
			effectiveOptions,
			keyStringSelector,
			keyComparer)
		{
		};

		// Gives the grid all eleven columns, including RowKey, which is hidden by default.
		// Columns.Visible is not applied here.
		grid.SetDisplayColumns(UIBotOrderGridMetadata.Columns.All);
		return grid;
	}

	/// <summary>
	/// Creates the view model through the parameterless overload, then replaces its GridFactory
	/// with one that prefers this call's arguments. Where an argument here is null, the factory
	/// falls back to the value it is invoked with. For example, a null options here means
	/// factoryOptions is used. The toggle command always comes from the invocation.
	/// </summary>
	public static DataGridViewModel<UIBotOrder, string, UIBotOrderViewModel> CreateDataGrid(
		ISourceCache<UIBotOrder, string> sourceCache,
		VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel>? options = null,
		IScheduler? projectionScheduler = null,
		Action<UIBotOrderViewModel>? configureRow = null,
		Func<string, string>? keyStringSelector = null,
		IEqualityComparer<string>? keyComparer = null)
	{
		if (sourceCache is null)
			throw new ArgumentNullException(nameof(sourceCache));

		DataGridViewModel<UIBotOrder, string, UIBotOrderViewModel> dataGridViewModel = CreateDataGrid();
		// dataGridViewModel is captured and RowConfigurator is read each time the factory runs,
		// not when it is assigned. Whatever RowConfigurator holds when a grid is built is what
		// CreateGrid receives, including a value set after this line.
		dataGridViewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeySelector, factoryKeyComparer) => CreateGrid(
			cache,
			options ?? factoryOptions,
			projectionScheduler ?? factoryScheduler,
			toggleCommand,
			dataGridViewModel.RowConfigurator,
			keyStringSelector ?? factoryKeySelector,
			keyComparer ?? factoryKeyComparer);

		// Runs after the factory is installed, so the configurator is in place before the view
		// model is connected.
		dataGridViewModel.SetRowConfigurator(configureRow);
		// Columns.All becomes the full column set, and Columns.Visible, which omits RowKey,
		// becomes the visible set.
		dataGridViewModel.WithColumns(
			UIBotOrderGridMetadata.Columns.All,
			UIBotOrderGridMetadata.Columns.Visible);
		// Connect is the last step, after the factory, configurator and columns have all been set
		// on the view model.
		dataGridViewModel.Connect(sourceCache);

		return dataGridViewModel;
	}

	/// <summary>
	/// Fills the column defaults and installs a GridFactory that forwards its arguments to
	/// CreateGrid unchanged. Unlike the other overloads, this one connects to no cache.
	/// </summary>
	public static DataGridViewModel<UIBotOrder, string, UIBotOrderViewModel> CreateDataGrid()
	{
		var viewModel = new DataGridViewModel<UIBotOrder, string, UIBotOrderViewModel>();
		// The defaults use the same static lists as CreateGrid and WithColumns, so every path
		// starts from the same eleven columns and ten visible ones.
		viewModel.DefaultAllColumns = UIBotOrderGridMetadata.Columns.All;
		viewModel.DefaultVisibleColumns = UIBotOrderGridMetadata.Columns.Visible;
		// viewModel is captured, so RowConfigurator is read when the factory runs rather than when
		// it is installed.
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
	/// Convenience path: default options that carry configureRow, notifications on
	/// DataGridDefaults.NotificationScheduler, and projection on ReactiveUI's main-thread
	/// scheduler. A null sourceCache is rejected by the overload called below, after the options
	/// have already been built.
	/// </summary>
	public static DataGridViewModel<UIBotOrder, string, UIBotOrderViewModel> CreateDataGrid(
		ISourceCache<UIBotOrder, string> sourceCache,
		Action<UIBotOrderViewModel> configureRow)
	{
		// If DataGridDefaults.NotificationScheduler is null here,
		// CreateDefaultRowCollectionOptions reads it again and then settles on
		// Scheduler.Immediate.
		VirtualizingRowCollectionOptions<UIBotOrder, string, UIBotOrderViewModel> options = CreateDefaultRowCollectionOptions(
			notificationScheduler: DataGridDefaults.NotificationScheduler,
			configureRow: configureRow);
		return CreateDataGrid(
			sourceCache,
			options: options,
			projectionScheduler: ReactiveUI.RxApp.MainThreadScheduler,
			configureRow: configureRow);
	}

	/// <summary>
	/// The toggle command is assigned before configureRow runs, so the configurator can read or
	/// replace it. When both arguments are null, the row is returned as constructed, with a null
	/// command.
	/// </summary>
	public static UIBotOrderViewModel CreateRowViewModel(
		ICommand? toggleGroupCommand = null,
		Action<UIBotOrderViewModel>? configureRow = null)
	{
		var row = new UIBotOrderViewModel
		{
			ToggleGroupCommand = toggleGroupCommand,
		};

		configureRow?.Invoke(row);
		return row;
	}

	/// <summary>
	/// Static fields initialise in the order written. The lists at the end must stay below the
	/// column fields they hold; moved above them, the lists would capture null entries.
	/// </summary>
	public static class Columns
	{
		/// <summary>
		/// Exposes RowKey through the base DisplayColumn type. Because Key is a property, it reads
		/// the field on each access and does not depend on field order.
		/// </summary>
		public static DisplayColumn<UIBotOrder, string> Key => RowKey;
		/// <summary>
		/// ColumnIndex values run from 0 to 10 in the same order as All. Every column sets
		/// Exportable = false, which is why the Exportable list is empty.
		/// </summary>
		public static readonly DisplayColumn<UIBotOrder, string, string> RowKey = new DisplayColumn<UIBotOrder, string, string>(
			"RowKey",
			(UIBotOrder model) => UIBotOrderGridMetadata.RowKey(model))
		{
			ColumnHeader = "Id",
			BindingMember = "RowKey",
			MemberPath = "RowKey",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.RowKey,
			ViewModelPropertyName = "RowKey",
			ColumnIndex = 0,
			AllowGroupBy = false,
			AllowSortBy = false,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = true,
			IsEnum = false,
			Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		/// <summary>
		/// Sortable but not groupable. Sorting here works on the formatted text produced by the
		/// DateTime extractor.
		/// </summary>
		public static readonly DisplayColumn<UIBotOrder, string, string> DateTime = new DisplayColumn<UIBotOrder, string, string>(
			"DateTime",
			(UIBotOrder model) => UIBotOrderGridMetadata.DateTime(model))
		{
			ColumnHeader = "Time (UTC)",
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
			IsEnum = false,
			Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
			ColumnType = typeof(TextColumn),
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		public static readonly DisplayColumn<UIBotOrder, string, string> LegName = new DisplayColumn<UIBotOrder, string, string>(
			"LegName",
			(UIBotOrder model) => UIBotOrderGridMetadata.LegName(model))
		{
			ColumnHeader = "Leg",
			BindingMember = "LegName",
			MemberPath = "LegName",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.LegName,
			ViewModelPropertyName = "LegName",
			ColumnIndex = 2,
			AllowGroupBy = true,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = true,
			IsEnum = false,
			Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		/// <summary>
		/// Each of the three enum columns sets IsEnum. It pairs a name-based EnumComparer with an
		/// aggregator that keeps a value only when every value in the group agrees.
		/// </summary>
		public static readonly DisplayColumn<UIBotOrder, string, ExchangeName?> ExchangeName = new DisplayColumn<UIBotOrder, string, ExchangeName?>(
			"ExchangeName",
			(UIBotOrder model) => UIBotOrderGridMetadata.ExchangeName(model))
		{
			ColumnHeader = "Exchange",
			BindingMember = "ExchangeName",
			MemberPath = "ExchangeName",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.ExchangeName,
			ViewModelPropertyName = "ExchangeName",
			ColumnIndex = 3,
			AllowGroupBy = true,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = true,
			IsEnum = true,
			EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
			Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		public static readonly DisplayColumn<UIBotOrder, string, string> SymbolSW = new DisplayColumn<UIBotOrder, string, string>(
			"SymbolSW",
			(UIBotOrder model) => UIBotOrderGridMetadata.SymbolSW(model))
		{
			ColumnHeader = "Symbol (MITEVEX)",
			BindingMember = "SymbolSW",
			MemberPath = "SymbolSW",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.SymbolSW,
			ViewModelPropertyName = "SymbolSW",
			ColumnIndex = 4,
			AllowGroupBy = true,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = true,
			IsEnum = false,
			Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		/// <summary>
		/// The sentiment delegate ignores its first argument and passes the projection's Row and
		/// the cell value to SideSentimentCalculator.
		/// </summary>
		public static readonly DisplayColumn<UIBotOrder, string, PositionSide?> PositionSide = new DisplayColumn<UIBotOrder, string, PositionSide?>(
			"PositionSide",
			(UIBotOrder model) => UIBotOrderGridMetadata.PositionSide(model))
		{
			ColumnHeader = "Side",
			BindingMember = "PositionSide",
			MemberPath = "PositionSide",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.PositionSide,
			ViewModelPropertyName = "PositionSide",
			ColumnIndex = 5,
			AllowGroupBy = true,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = true,
			IsEnum = true,
			EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_PositionSide_,
			Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_PositionSide_,
			SentimentCalculator = (_, projection, value) => UIBotOrderGridMetadata.SideSentimentCalculator(projection.Row, value),
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		public static readonly DisplayColumn<UIBotOrder, string, OrderState?> OrderState = new DisplayColumn<UIBotOrder, string, OrderState?>(
			"OrderState",
			(UIBotOrder model) => UIBotOrderGridMetadata.OrderState(model))
		{
			ColumnHeader = "State",
			BindingMember = "OrderState",
			MemberPath = "OrderState",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.OrderState,
			ViewModelPropertyName = "OrderState",
			ColumnIndex = 6,
			AllowGroupBy = true,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = true,
			IsEnum = true,
			EnumComparer = EnumComparers.Compare_SW_Models_EngineModels_OrderState_,
			Aggregation = EnumAggregators.Aggregate_SW_Models_EngineModels_OrderState_,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		/// <summary>
		/// Each decimal column turns Aggregate off and supplies a settings type, a factory that
		/// creates fresh High2d settings per use, and DecimalCellWithSettings as its cell wrapper.
		/// </summary>
		public static readonly DisplayColumn<UIBotOrder, string, decimal?> QuantityExchange = new DisplayColumn<UIBotOrder, string, decimal?>(
			"QuantityExchange",
			(UIBotOrder model) => UIBotOrderGridMetadata.QuantityExchange(model))
		{
			ColumnHeader = "Qty (exch)",
			BindingMember = "QuantityExchange",
			MemberPath = "QuantityExchange",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.QuantityExchange,
			ViewModelPropertyName = "QuantityExchange",
			ColumnIndex = 7,
			AllowGroupBy = false,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = false,
			IsEnum = false,
			CellSettingsType = typeof(DecimalColumnSettingsViewModel),
			CellSettingsFactory = () => new DecimalColumnSettingsViewModel { Format = ColumnFormatting.High2d },
			CellWrapperFactory = DecimalCellWithSettings.Create,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		public static readonly DisplayColumn<UIBotOrder, string, string?> QuantityExchangeUnit = new DisplayColumn<UIBotOrder, string, string?>(
			"QuantityExchangeUnit",
			(UIBotOrder model) => UIBotOrderGridMetadata.QuantityExchangeUnit(model))
		{
			ColumnHeader = "Qty Currency",
			BindingMember = "QuantityExchangeUnit",
			MemberPath = "QuantityExchangeUnit",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.QuantityExchangeUnit,
			ViewModelPropertyName = "QuantityExchangeUnit",
			ColumnIndex = 8,
			AllowGroupBy = true,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = true,
			IsEnum = false,
			Aggregation = VirtualGrid.Common.AggregationHelpers.Aggregate<string>,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		public static readonly DisplayColumn<UIBotOrder, string, decimal?> FilledQuantity = new DisplayColumn<UIBotOrder, string, decimal?>(
			"FilledQuantity",
			(UIBotOrder model) => UIBotOrderGridMetadata.FilledQuantity(model))
		{
			ColumnHeader = "Filled",
			BindingMember = "FilledQuantity",
			MemberPath = "FilledQuantity",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.FilledQuantity,
			ViewModelPropertyName = "FilledQuantity",
			ColumnIndex = 9,
			AllowGroupBy = false,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = false,
			IsEnum = false,
			CellSettingsType = typeof(DecimalColumnSettingsViewModel),
			CellSettingsFactory = () => new DecimalColumnSettingsViewModel { Format = ColumnFormatting.High2d },
			CellWrapperFactory = DecimalCellWithSettings.Create,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		public static readonly DisplayColumn<UIBotOrder, string, decimal?> AveragePrice = new DisplayColumn<UIBotOrder, string, decimal?>(
			"AveragePrice",
			(UIBotOrder model) => UIBotOrderGridMetadata.AveragePrice(model))
		{
			ColumnHeader = "Average Price",
			BindingMember = "AveragePrice",
			MemberPath = "AveragePrice",
			ViewModelAccessorDelegate = ColumnAccessors.Delegates.AveragePrice,
			ViewModelPropertyName = "AveragePrice",
			ColumnIndex = 10,
			AllowGroupBy = false,
			AllowSortBy = true,
			CanBeHidden = true,
			CanBeShown = true,
			Exportable = false,
			Aggregate = false,
			IsEnum = false,
			CellSettingsType = typeof(DecimalColumnSettingsViewModel),
			CellSettingsFactory = () => new DecimalColumnSettingsViewModel { Format = ColumnFormatting.High2d },
			CellWrapperFactory = DecimalCellWithSettings.Create,
			AutoCellWrapperFactory = UIBotOrderAutoCellViewModel.Create
		};

		/// <summary>
		/// All eleven columns in ColumnIndex order. CreateGrid and the data grid view model use
		/// this as the full set.
		/// </summary>
		public static readonly IReadOnlyList<DisplayColumn<UIBotOrder, string>> All = new DisplayColumn<UIBotOrder, string>[]
		{
			RowKey,
			DateTime,
			LegName,
			ExchangeName,
			SymbolSW,
			PositionSide,
			OrderState,
			QuantityExchange,
			QuantityExchangeUnit,
			FilledQuantity,
			AveragePrice
		};

		/// <summary>
		/// Every column except RowKey, matching that column's VisibleByDefault = false.
		/// </summary>
		public static readonly IReadOnlyList<DisplayColumn<UIBotOrder, string>> Visible = new DisplayColumn<UIBotOrder, string>[]
		{
			DateTime,
			LegName,
			ExchangeName,
			SymbolSW,
			PositionSide,
			OrderState,
			QuantityExchange,
			QuantityExchangeUnit,
			FilledQuantity,
			AveragePrice
		};

		/// <summary>
		/// Empty because no column sets Exportable to true.
		/// </summary>
		public static readonly IReadOnlyList<DisplayColumn<UIBotOrder, string>> Exportable = Array.Empty<DisplayColumn<UIBotOrder, string>>();

		/// <summary>
		/// Exactly the six columns whose AllowGroupBy is true. The key, time and decimal columns
		/// are not included.
		/// </summary>
		public static readonly IReadOnlyList<DisplayColumn<UIBotOrder, string>> Groupable = new DisplayColumn<UIBotOrder, string>[]
		{
			LegName,
			ExchangeName,
			SymbolSW,
			PositionSide,
			OrderState,
			QuantityExchangeUnit
		};

		/// <summary>
		/// Every column whose AllowSortBy is true, which is all of them except RowKey.
		/// </summary>
		public static readonly IReadOnlyList<DisplayColumn<UIBotOrder, string>> Sortable = new DisplayColumn<UIBotOrder, string>[]
		{
			DateTime,
			LegName,
			ExchangeName,
			SymbolSW,
			PositionSide,
			OrderState,
			QuantityExchange,
			QuantityExchangeUnit,
			FilledQuantity,
			AveragePrice
		};
	}

	/// <summary>
	/// The top-level fields hold the same delegate instances as Delegates. The column definitions
	/// reference Delegates directly.
	/// </summary>
	public static class ColumnAccessors
	{
		public static readonly Func<UIBotOrderViewModel, string> RowKey = ColumnAccessors.Delegates.RowKey;
		public static readonly Func<UIBotOrderViewModel, string> DateTime = ColumnAccessors.Delegates.DateTime;
		public static readonly Func<UIBotOrderViewModel, string> LegName = ColumnAccessors.Delegates.LegName;
		public static readonly Func<UIBotOrderViewModel, ExchangeName?> ExchangeName = ColumnAccessors.Delegates.ExchangeName;
		public static readonly Func<UIBotOrderViewModel, string> SymbolSW = ColumnAccessors.Delegates.SymbolSW;
		public static readonly Func<UIBotOrderViewModel, PositionSide?> PositionSide = ColumnAccessors.Delegates.PositionSide;
		public static readonly Func<UIBotOrderViewModel, OrderState?> OrderState = ColumnAccessors.Delegates.OrderState;
		public static readonly Func<UIBotOrderViewModel, decimal?> QuantityExchange = ColumnAccessors.Delegates.QuantityExchange;
		public static readonly Func<UIBotOrderViewModel, string?> QuantityExchangeUnit = ColumnAccessors.Delegates.QuantityExchangeUnit;
		public static readonly Func<UIBotOrderViewModel, decimal?> FilledQuantity = ColumnAccessors.Delegates.FilledQuantity;
		public static readonly Func<UIBotOrderViewModel, decimal?> AveragePrice = ColumnAccessors.Delegates.AveragePrice;

		/// <summary>
		/// Each getter reads the like-named property of the row view model. These are the row-side
		/// counterparts of the extractor methods that read from UIBotOrder.
		/// </summary>
		public static class Delegates
		{
			public static readonly Func<UIBotOrderViewModel, string> RowKey = (UIBotOrderViewModel vm) => vm.RowKey;
			public static readonly Func<UIBotOrderViewModel, string> DateTime = (UIBotOrderViewModel vm) => vm.DateTime;
			public static readonly Func<UIBotOrderViewModel, string> LegName = (UIBotOrderViewModel vm) => vm.LegName;
			public static readonly Func<UIBotOrderViewModel, ExchangeName?> ExchangeName = (UIBotOrderViewModel vm) => vm.ExchangeName;
			public static readonly Func<UIBotOrderViewModel, string> SymbolSW = (UIBotOrderViewModel vm) => vm.SymbolSW;
			public static readonly Func<UIBotOrderViewModel, PositionSide?> PositionSide = (UIBotOrderViewModel vm) => vm.PositionSide;
			public static readonly Func<UIBotOrderViewModel, OrderState?> OrderState = (UIBotOrderViewModel vm) => vm.OrderState;
			public static readonly Func<UIBotOrderViewModel, decimal?> QuantityExchange = (UIBotOrderViewModel vm) => vm.QuantityExchange;
			public static readonly Func<UIBotOrderViewModel, string?> QuantityExchangeUnit = (UIBotOrderViewModel vm) => vm.QuantityExchangeUnit;
			public static readonly Func<UIBotOrderViewModel, decimal?> FilledQuantity = (UIBotOrderViewModel vm) => vm.FilledQuantity;
			public static readonly Func<UIBotOrderViewModel, decimal?> AveragePrice = (UIBotOrderViewModel vm) => vm.AveragePrice;
		}
	}

	/// <summary>
	/// Orders nullable enum values by member name rather than by numeric value.
	/// </summary>
	private static class EnumComparers
	{
		/// <summary>
		/// A null ranks below any value, two nulls compare equal, and otherwise the names are
		/// compared with string.CompareOrdinal. For example, Cancelled and Cancelling first differ
		/// at the eighth character, and 'e' comes before 'i', so Cancelled sorts first.
		/// </summary>
		public static int Compare_SW_Models_EngineModels_OrderState_(OrderState? left, OrderState? right)
		{
			if (!left.HasValue)
				return !right.HasValue ? 0 : -1;
			if (!right.HasValue)
				return 1;

			return string.CompareOrdinal(
				GetEnumText_SW_Models_EngineModels_OrderState(left.Value),
				GetEnumText_SW_Models_EngineModels_OrderState(right.Value));
		}

		/// <summary>
		/// Named members return fixed text. Any other value falls back to ToString, which for a
		/// number with no named member gives its digits; digits sort before letters under ordinal
		/// comparison.
		/// </summary>
		private static string GetEnumText_SW_Models_EngineModels_OrderState(OrderState value)
		{
			return value switch
			{
				global::MITEVEX.Models.EngineModels.OrderState.Cancelled => "Cancelled",
				global::MITEVEX.Models.EngineModels.OrderState.Cancelling => "Cancelling",
				global::MITEVEX.Models.EngineModels.OrderState.Closed => "Closed",
				global::MITEVEX.Models.EngineModels.OrderState.Filled => "Filled",
				global::MITEVEX.Models.EngineModels.OrderState.Open => "Open",
				global::MITEVEX.Models.EngineModels.OrderState.PartFilled => "PartFilled",
				global::MITEVEX.Models.EngineModels.OrderState.Received => "Received",
				global::MITEVEX.Models.EngineModels.OrderState.Rejected => "Rejected",
				global::MITEVEX.Models.EngineModels.OrderState.Unknown => "Unknown",
				global::MITEVEX.Models.EngineModels.OrderState.Untriggered => "Untriggered",
				_ => value.ToString()
			};
		}

		/// <summary>
		/// Follows the same null-first, name-based scheme as the OrderState comparer, so the sides
		/// sort as Long, Net, None, Short.
		/// </summary>
		public static int Compare_SW_Models_EngineModels_PositionSide_(PositionSide? left, PositionSide? right)
		{
			if (!left.HasValue)
				return !right.HasValue ? 0 : -1;
			if (!right.HasValue)
				return 1;

			return string.CompareOrdinal(
				GetEnumText_SW_Models_EngineModels_PositionSide(left.Value),
				GetEnumText_SW_Models_EngineModels_PositionSide(right.Value));
		}

		private static string GetEnumText_SW_Models_EngineModels_PositionSide(PositionSide value)
		{
			return value switch
			{
				global::MITEVEX.Models.EngineModels.PositionSide.Long => "Long",
				global::MITEVEX.Models.EngineModels.PositionSide.Net => "Net",
				global::MITEVEX.Models.EngineModels.PositionSide.None => "None",
				global::MITEVEX.Models.EngineModels.PositionSide.Short => "Short",
				_ => value.ToString()
			};
		}

		/// <summary>
		/// Follows the same null-first, name-based scheme. Ordinal comparison is case-sensitive by
		/// character code, so dYdX, which starts in lower case, sorts after every name that starts
		/// in upper case, Zerion included.
		/// </summary>
		public static int Compare_SW_WebService_Models_ExchangeName_(ExchangeName? left, ExchangeName? right)
		{
			if (!left.HasValue)
				return !right.HasValue ? 0 : -1;
			if (!right.HasValue)
				return 1;

			return string.CompareOrdinal(
				GetEnumText_SW_WebService_Models_ExchangeName(left.Value),
				GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
		}

		/// <summary>
		/// Each listed member maps to its own name. Any other value uses ToString, as in the other
		/// enum text helpers.
		/// </summary>
		private static string GetEnumText_SW_WebService_Models_ExchangeName(ExchangeName value)
		{
			return value switch
			{
				global::MITEVEX.WebService.Models.ExchangeName.All => "All",
				global::MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => "AltCoinTrader",
				global::MITEVEX.WebService.Models.ExchangeName.Backtesting => "Backtesting",
				global::MITEVEX.WebService.Models.ExchangeName.Binance => "Binance",
				global::MITEVEX.WebService.Models.ExchangeName.BitMEX => "BitMEX",
				global::MITEVEX.WebService.Models.ExchangeName.Bitfinex => "Bitfinex",
				global::MITEVEX.WebService.Models.ExchangeName.Bitget => "Bitget",
				global::MITEVEX.WebService.Models.ExchangeName.Bybit => "Bybit",
				global::MITEVEX.WebService.Models.ExchangeName.CoinGecko => "CoinGecko",
				global::MITEVEX.WebService.Models.ExchangeName.Coinbase => "Coinbase",
				global::MITEVEX.WebService.Models.ExchangeName.CustomBalance => "CustomBalance",
				global::MITEVEX.WebService.Models.ExchangeName.Deribit => "Deribit",
				global::MITEVEX.WebService.Models.ExchangeName.Etherscan => "Etherscan",
				global::MITEVEX.WebService.Models.ExchangeName.FTX => "FTX",
				global::MITEVEX.WebService.Models.ExchangeName.FTXUS => "FTXUS",
				global::MITEVEX.WebService.Models.ExchangeName.FXCM => "FXCM",
				global::MITEVEX.WebService.Models.ExchangeName.GateIO => "GateIO",
				global::MITEVEX.WebService.Models.ExchangeName.HTX => "HTX",
				global::MITEVEX.WebService.Models.ExchangeName.Hyperliquid => "Hyperliquid",
				global::MITEVEX.WebService.Models.ExchangeName.KrakenFutures => "KrakenFutures",
				global::MITEVEX.WebService.Models.ExchangeName.KrakenSpot => "KrakenSpot",
				global::MITEVEX.WebService.Models.ExchangeName.Lighter => "Lighter",
				global::MITEVEX.WebService.Models.ExchangeName.Luno => "Luno",
				global::MITEVEX.WebService.Models.ExchangeName.None => "None",
				global::MITEVEX.WebService.Models.ExchangeName.OKX => "OKX",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => "Reserved1DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => "Reserved2DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => "Reserved3DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => "Reserved4DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => "Reserved5DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => "Reserved6DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => "Reserved7DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => "Reserved8DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => "Reserved9DontUse",
				global::MITEVEX.WebService.Models.ExchangeName.SimExchange => "SimExchange",
				global::MITEVEX.WebService.Models.ExchangeName.Trezor => "Trezor",
				global::MITEVEX.WebService.Models.ExchangeName.UPbit => "UPbit",
				global::MITEVEX.WebService.Models.ExchangeName.VALR => "VALR",
				global::MITEVEX.WebService.Models.ExchangeName.Zerion => "Zerion",
				global::MITEVEX.WebService.Models.ExchangeName.dYdX => "dYdX",
				_ => value.ToString()
			};
		}
	}

	/// <summary>
	/// Each aggregator reduces a group to one value: the shared value when every element equals the
	/// first, otherwise null.
	/// </summary>
	private static class EnumAggregators
	{
		/// <summary>
		/// A group of OrderState values gives its common state, or null when the states differ.
		/// </summary>
		public static OrderState? Aggregate_SW_Models_EngineModels_OrderState_(IEnumerable<OrderState?> values)
		{
			using IEnumerator<OrderState?> enumerator = values.GetEnumerator();
			// An empty sequence returns default, which is null for a nullable enum.
			if (!enumerator.MoveNext())
				return default;

			// The first element is the reference value; a leading null makes every outcome null.
			OrderState? first = enumerator.Current;
			while (enumerator.MoveNext())
			{
				// Stops at the first mismatch without reading further. For example, Long, Long,
				// Short gives null once the third element is read, while Long, Long gives Long. A
				// null among values compares unequal to any value and also gives null.
				if (!EqualityComparer<OrderState?>.Default.Equals(first, enumerator.Current))
					return default;
			}

			return first;
		}

		/// <summary>
		/// Applies the same rule to PositionSide, so a group that mixes Long and Short shows no
		/// side.
		/// </summary>
		public static PositionSide? Aggregate_SW_Models_EngineModels_PositionSide_(IEnumerable<PositionSide?> values)
		{
			using IEnumerator<PositionSide?> enumerator = values.GetEnumerator();
			if (!enumerator.MoveNext())
				return default;

			PositionSide? first = enumerator.Current;
			while (enumerator.MoveNext())
			{
				if (!EqualityComparer<PositionSide?>.Default.Equals(first, enumerator.Current))
					return default;
			}

			return first;
		}

		/// <summary>
		/// Applies the same rule to ExchangeName, so a group that spans several exchanges shows
		/// none.
		/// </summary>
		public static ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(IEnumerable<ExchangeName?> values)
		{
			using IEnumerator<ExchangeName?> enumerator = values.GetEnumerator();
			if (!enumerator.MoveNext())
				return default;

			ExchangeName? first = enumerator.Current;
			while (enumerator.MoveNext())
			{
				if (!EqualityComparer<ExchangeName?>.Default.Equals(first, enumerator.Current))
					return default;
			}

			return first;
		}
	}
}
