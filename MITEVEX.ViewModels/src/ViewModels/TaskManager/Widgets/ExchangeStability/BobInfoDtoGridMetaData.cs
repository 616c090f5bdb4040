/*
 * Describes how BobInfoDTO records, which carry an exchange, a site and stability flags with their
 * change timestamps, are shown in a virtualized grid. Private static selectors read one value per
 * column from a DTO. The Columns class wraps each selector in a DisplayColumn with its header,
 * index, sort, group and aggregate settings, then groups them into All, Visible, Exportable and
 * Sortable lists. ColumnAccessors read the same values from BobInfoDTOViewModel rows, and the
 * private comparers and aggregators sort and collapse the two enum columns. The factory methods
 * build row collection options, a VirtualGrid over a DynamicData source cache keyed by Id, and
 * DataGridViewModel instances whose GridFactory calls back into CreateGrid.
 */
using System;
using System.Windows.Input;
using MITEVEX.Models.DTO.Public;
using MITEVEX.WebService.Models;
using VirtualGrid.Common;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using BoolColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.BoolColumn;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability
{
	/// <summary>
	/// Metadata for BobInfoDTO
	/// </summary>
	[VirtualGridMetadata(typeof(BobInfoDTO), GenerateViewModel = true)]
	public class BobInfoDTOGridMetaData
	{
		/// <summary>
		/// Id is the row key: Columns.Key returns the Id column, and CreateGrid keys the cache by
		/// item.Id, so these three must keep reading the same value. It cannot be sorted and is
		/// hidden by default, so it is left out of the Visible and Sortable lists.
		/// </summary>
		[KeyColumn]
		[GridColumn("Id", AllowSort = false, VisibleByDefault = false)]
		private static int Id(BobInfoDTO dto) => dto.Id;

		/// <summary>
		/// The column type and settings type named here are repeated in Columns.ExchangeName, which
		/// also supplies the settings factory and the cell wrapper that uses them.
		/// </summary>
		[GridColumn("Exchange", ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
		private static ExchangeName? ExchangeName(BobInfoDTO dto) => dto.ExchangeName;

		/// <summary>
		/// Hidden by default, which is why Columns.Visible lists every column except Id and Site.
		/// </summary>
		[GridColumn("Site", VisibleByDefault = false)]
		private static ExchangeSite? Site(BobInfoDTO dto) => dto.ExchangeSite;

		/// <summary>
		/// Cells show as a bool column, but group header cells use a text column, because a group's
		/// aggregate can be null when its rows disagree.
		/// </summary>
		[GridColumn("Public Data Is Stable", ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
		private static bool? PublicDataIsStable(BobInfoDTO dto) => dto.PublicDataIsStable;

		/// <summary>
		/// Same bool cell and text group-cell pairing as the column above, here for the REST flag.
		/// </summary>
		[GridColumn("Public Rest Data Is Stable", ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
		private static bool? PublicRestDataIsStable(BobInfoDTO dto) => dto.PublicRestDataIsStable;

		/// <summary>
		/// Same bool cell and text group-cell pairing, here for the socket flag.
		/// </summary>
		[GridColumn("Public Socket Data Is Stable", ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
		private static bool? PublicSocketDataIsStable(BobInfoDTO dto) => dto.PublicSocketDataIsStable;

		/// <summary>
		/// Timestamps can be sorted, but their column definitions set Aggregate to false, so they
		/// are not folded into a group value.
		/// </summary>
		[GridColumn("Rest Timestamp", AllowSort = true)]
		private static DateTime? PublicRestDataStabilityChangedUTC(BobInfoDTO dto) => dto.PublicRestDataStabilityChangedUTC;

		/// <summary>
		/// Socket counterpart of the REST timestamp above, with the same sort and aggregate
		/// settings.
		/// </summary>
		[GridColumn("Socket Timestamp", AllowSort = true)]
		private static DateTime? PublicSocketDataStabilityChangedUTC(BobInfoDTO dto) => dto.PublicSocketDataStabilityChangedUTC;

		#region Column Definitions

		/// <summary>
		/// Each definition repeats the header, visibility and sort choices from the attributes
		/// above, so a change to one must be mirrored in the other. ColumnIndex runs from 0 to 7 in
		/// the same order as the All list. All, Visible, Exportable and Sortable are static
		/// initializers that read the column fields, and C# runs them in text order, so they must
		/// stay below the columns or they would capture nulls. Every column sets Exportable to
		/// false, so the Exportable list is empty; Sortable holds every column with AllowSortBy
		/// true, which is all but Id.
		/// </summary>
		public static class Columns
		{
			/// <summary>Id column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, int> Id = new(
				"Id",
				model => BobInfoDTOGridMetaData.Id(model))
			{
				ColumnHeader = "Id",
				BindingMember = "Id",
				MemberPath = "Id",
				ViewModelAccessorDelegate = ColumnAccessors.Id,
				ViewModelPropertyName = "Id",
				ColumnIndex = 0,
				AllowGroupBy = false,
				AllowSortBy = false,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = false,
				IsEnum = false,
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,
			};

			/// <summary>ExchangeName column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, ExchangeName?> ExchangeName = new(
				"ExchangeName",
				model => BobInfoDTOGridMetaData.ExchangeName(model))
			{
				ColumnHeader = "Exchange",
				BindingMember = "ExchangeName",
				MemberPath = "ExchangeName",
				ViewModelAccessorDelegate = ColumnAccessors.ExchangeName,
				ViewModelPropertyName = "ExchangeName",
				ColumnIndex = 1,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = true,
				IsEnum = true,
				EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeName_,
				Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeName_,
				ColumnType = typeof(ExchangeColumn),
				CellSettingsType = typeof(ExchangeColumnSettingsViewModel),
				CellSettingsFactory = () => new ExchangeColumnSettingsViewModel(),
				CellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.ExchangeNameCellWithSettings.Create,
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,

			};

			/// <summary>Site column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, ExchangeSite?> Site = new(
				"Site",
				model => BobInfoDTOGridMetaData.Site(model))
			{
				ColumnHeader = "Site",
				BindingMember = "Site",
				MemberPath = "Site",
				ViewModelAccessorDelegate = ColumnAccessors.Site,
				ViewModelPropertyName = "Site",
				ColumnIndex = 2,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = true,
				IsEnum = true,
				EnumComparer = EnumComparers.Compare_SW_WebService_Models_ExchangeSite_,
				Aggregation = EnumAggregators.Aggregate_SW_WebService_Models_ExchangeSite_,
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,

			};

			/// <summary>PublicDataIsStable column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, bool?> PublicDataIsStable = new(
				"PublicDataIsStable",
				model => BobInfoDTOGridMetaData.PublicDataIsStable(model))
			{
				ColumnHeader = "Public Data Is Stable",
				BindingMember = "PublicDataIsStable",
				MemberPath = "PublicDataIsStable",
				ViewModelAccessorDelegate = ColumnAccessors.PublicDataIsStable,
				ViewModelPropertyName = "PublicDataIsStable",
				ColumnIndex = 3,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = true,
				IsEnum = false,
				Aggregation = AggregationHelpers.Aggregate<bool?>,
				ColumnType = typeof(BoolColumn),
				GroupCellColumnType = typeof(TextColumn),
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,

			};

			/// <summary>PublicRestDataIsStable column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, bool?> PublicRestDataIsStable = new(
				"PublicRestDataIsStable",
				model => BobInfoDTOGridMetaData.PublicRestDataIsStable(model))
			{
				ColumnHeader = "Public Rest Data Is Stable",
				BindingMember = "PublicRestDataIsStable",
				MemberPath = "PublicRestDataIsStable",
				ViewModelAccessorDelegate = ColumnAccessors.PublicRestDataIsStable,
				ViewModelPropertyName = "PublicRestDataIsStable",
				ColumnIndex = 4,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = true,
				IsEnum = false,
				Aggregation = AggregationHelpers.Aggregate<bool?>,
				ColumnType = typeof(BoolColumn),
				GroupCellColumnType = typeof(TextColumn),
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,

			};

			/// <summary>PublicSocketDataIsStable column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, bool?> PublicSocketDataIsStable = new(
				"PublicSocketDataIsStable",
				model => BobInfoDTOGridMetaData.PublicSocketDataIsStable(model))
			{
				ColumnHeader = "Public Socket Data Is Stable",
				BindingMember = "PublicSocketDataIsStable",
				MemberPath = "PublicSocketDataIsStable",
				ViewModelAccessorDelegate = ColumnAccessors.PublicSocketDataIsStable,
				ViewModelPropertyName = "PublicSocketDataIsStable",
				ColumnIndex = 5,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = true,
				IsEnum = false,
				Aggregation = AggregationHelpers.Aggregate<bool?>,
				ColumnType = typeof(BoolColumn),
				GroupCellColumnType = typeof(TextColumn),
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,

			};

			/// <summary>PublicRestDataStabilityChangedUTC column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, DateTime?> PublicRestDataStabilityChangedUTC = new(
				"PublicRestDataStabilityChangedUTC",
				model => BobInfoDTOGridMetaData.PublicRestDataStabilityChangedUTC(model))
			{
				ColumnHeader = "Rest Timestamp",
				BindingMember = "PublicRestDataStabilityChangedUTC",
				MemberPath = "PublicRestDataStabilityChangedUTC",
				ViewModelAccessorDelegate = ColumnAccessors.PublicRestDataStabilityChangedUTC,
				ViewModelPropertyName = "PublicRestDataStabilityChangedUTC",
				ColumnIndex = 6,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = false,
				IsEnum = false,
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,

			};

			/// <summary>PublicSocketDataStabilityChangedUTC column definition</summary>
			public static readonly DisplayColumn<BobInfoDTO, int, DateTime?> PublicSocketDataStabilityChangedUTC = new(
				"PublicSocketDataStabilityChangedUTC",
				model => BobInfoDTOGridMetaData.PublicSocketDataStabilityChangedUTC(model))
			{
				ColumnHeader = "Socket Timestamp",
				BindingMember = "PublicSocketDataStabilityChangedUTC",
				MemberPath = "PublicSocketDataStabilityChangedUTC",
				ViewModelAccessorDelegate = ColumnAccessors.PublicSocketDataStabilityChangedUTC,
				ViewModelPropertyName = "PublicSocketDataStabilityChangedUTC",
				ColumnIndex = 7,
				AllowGroupBy = false,
				AllowSortBy = true,
				CanBeHidden = true,
				CanBeShown = true,
				Exportable = false,
				Aggregate = false,
				IsEnum = false,
				AutoCellWrapperFactory = MITEVEX.ViewModels.ViewModels.DataGrid.Cells.BobInfoDTOAutoCellViewModel.Create,

			};

			/// <summary>All columns in declaration order</summary>
			public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<BobInfoDTO, int>> All = new DisplayColumn<BobInfoDTO, int>[]
			{
				Id, ExchangeName, Site, PublicDataIsStable, PublicRestDataIsStable, PublicSocketDataIsStable, PublicRestDataStabilityChangedUTC, PublicSocketDataStabilityChangedUTC
			};

			/// <summary>Columns visible by default</summary>
			public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<BobInfoDTO, int>> Visible = new DisplayColumn<BobInfoDTO, int>[]
			{
				ExchangeName, PublicDataIsStable, PublicRestDataIsStable, PublicSocketDataIsStable, PublicRestDataStabilityChangedUTC, PublicSocketDataStabilityChangedUTC
			};

			/// <summary>Columns that can be exported</summary>
			public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<BobInfoDTO, int>> Exportable = new DisplayColumn<BobInfoDTO, int>[]
			{
}; // None

			/// <summary>Columns that can be sorted</summary>
			public static readonly global::System.Collections.Generic.IReadOnlyList<DisplayColumn<BobInfoDTO, int>> Sortable = new DisplayColumn<BobInfoDTO, int>[]
			{
				ExchangeName, Site, PublicDataIsStable, PublicRestDataIsStable, PublicSocketDataIsStable, PublicRestDataStabilityChangedUTC, PublicSocketDataStabilityChangedUTC
			};

			/// <summary>
			/// Key column definition (used for row identity)
			/// </summary>
			public static DisplayColumn<BobInfoDTO, int> Key => Id;
		}

		#endregion

		#region Type-safe Accessors

		/// <summary>
		/// Typed readers over row view models rather than DTOs; each column's
		/// ViewModelAccessorDelegate points at one of these fields.
		/// </summary>
		public static class ColumnAccessors
		{
			/// <summary>
			/// These fields hold the same delegate instances as Delegates, so both names can be
			/// used interchangeably.
			/// </summary>
			public static readonly Func<BobInfoDTOViewModel, int> Id = Delegates.Id;
			public static readonly Func<BobInfoDTOViewModel, ExchangeName?> ExchangeName = Delegates.ExchangeName;
			public static readonly Func<BobInfoDTOViewModel, ExchangeSite?> Site = Delegates.Site;
			public static readonly Func<BobInfoDTOViewModel, bool?> PublicDataIsStable = Delegates.PublicDataIsStable;
			public static readonly Func<BobInfoDTOViewModel, bool?> PublicRestDataIsStable = Delegates.PublicRestDataIsStable;
			public static readonly Func<BobInfoDTOViewModel, bool?> PublicSocketDataIsStable = Delegates.PublicSocketDataIsStable;
			public static readonly Func<BobInfoDTOViewModel, DateTime?> PublicRestDataStabilityChangedUTC = Delegates.PublicRestDataStabilityChangedUTC;
			public static readonly Func<BobInfoDTOViewModel, DateTime?> PublicSocketDataStabilityChangedUTC = Delegates.PublicSocketDataStabilityChangedUTC;

			/// <summary>
			/// Each lambda reads the view model property with the same name as the column's
			/// ViewModelPropertyName.
			/// </summary>
			public static class Delegates
			{
				public static readonly Func<BobInfoDTOViewModel, int> Id = vm => vm.Id;
				public static readonly Func<BobInfoDTOViewModel, ExchangeName?> ExchangeName = vm => vm.ExchangeName;
				public static readonly Func<BobInfoDTOViewModel, ExchangeSite?> Site = vm => vm.Site;
				public static readonly Func<BobInfoDTOViewModel, bool?> PublicDataIsStable = vm => vm.PublicDataIsStable;
				public static readonly Func<BobInfoDTOViewModel, bool?> PublicRestDataIsStable = vm => vm.PublicRestDataIsStable;
				public static readonly Func<BobInfoDTOViewModel, bool?> PublicSocketDataIsStable = vm => vm.PublicSocketDataIsStable;
				public static readonly Func<BobInfoDTOViewModel, DateTime?> PublicRestDataStabilityChangedUTC = vm => vm.PublicRestDataStabilityChangedUTC;
				public static readonly Func<BobInfoDTOViewModel, DateTime?> PublicSocketDataStabilityChangedUTC = vm => vm.PublicSocketDataStabilityChangedUTC;
			}
		}

		#endregion

		#region Enum Comparers and Aggregators

		/// <summary>
		/// Sorts nullable enum columns by the display text of each value, not by its underlying
		/// number.
		/// </summary>
		private static class EnumComparers
		{
			/// <summary>
			/// Each named ExchangeName value maps to its own name; any other value, such as an
			/// integer cast to the enum, falls back to ToString.
			/// </summary>
			private static string GetEnumText_SW_WebService_Models_ExchangeName(ExchangeName value) => value switch
			{
				MITEVEX.WebService.Models.ExchangeName.None => "None",
				MITEVEX.WebService.Models.ExchangeName.BitMEX => "BitMEX",
				MITEVEX.WebService.Models.ExchangeName.Deribit => "Deribit",
				MITEVEX.WebService.Models.ExchangeName.Luno => "Luno",
				MITEVEX.WebService.Models.ExchangeName.OKX => "OKX",
				MITEVEX.WebService.Models.ExchangeName.VALR => "VALR",
				MITEVEX.WebService.Models.ExchangeName.Bybit => "Bybit",
				MITEVEX.WebService.Models.ExchangeName.Binance => "Binance",
				MITEVEX.WebService.Models.ExchangeName.Trezor => "Trezor",
				MITEVEX.WebService.Models.ExchangeName.Etherscan => "Etherscan",
				MITEVEX.WebService.Models.ExchangeName.FTX => "FTX",
				MITEVEX.WebService.Models.ExchangeName.CustomBalance => "CustomBalance",
				MITEVEX.WebService.Models.ExchangeName.Bitfinex => "Bitfinex",
				MITEVEX.WebService.Models.ExchangeName.FXCM => "FXCM",
				MITEVEX.WebService.Models.ExchangeName.HTX => "HTX",
				MITEVEX.WebService.Models.ExchangeName.CoinGecko => "CoinGecko",
				MITEVEX.WebService.Models.ExchangeName.Zerion => "Zerion",
				MITEVEX.WebService.Models.ExchangeName.dYdX => "dYdX",
				MITEVEX.WebService.Models.ExchangeName.AltCoinTrader => "AltCoinTrader",
				MITEVEX.WebService.Models.ExchangeName.KrakenSpot => "KrakenSpot",
				MITEVEX.WebService.Models.ExchangeName.KrakenFutures => "KrakenFutures",
				MITEVEX.WebService.Models.ExchangeName.FTXUS => "FTXUS",
				MITEVEX.WebService.Models.ExchangeName.Backtesting => "Backtesting",
				MITEVEX.WebService.Models.ExchangeName.SimExchange => "SimExchange",
				MITEVEX.WebService.Models.ExchangeName.Bitget => "Bitget",
				MITEVEX.WebService.Models.ExchangeName.Coinbase => "Coinbase",
				MITEVEX.WebService.Models.ExchangeName.GateIO => "GateIO",
				MITEVEX.WebService.Models.ExchangeName.UPbit => "UPbit",
				MITEVEX.WebService.Models.ExchangeName.Hyperliquid => "Hyperliquid",
				MITEVEX.WebService.Models.ExchangeName.Lighter => "Lighter",
				MITEVEX.WebService.Models.ExchangeName.Reserved1DontUse => "Reserved1DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved2DontUse => "Reserved2DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved3DontUse => "Reserved3DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved4DontUse => "Reserved4DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved5DontUse => "Reserved5DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved6DontUse => "Reserved6DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved7DontUse => "Reserved7DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved8DontUse => "Reserved8DontUse",
				MITEVEX.WebService.Models.ExchangeName.Reserved9DontUse => "Reserved9DontUse",
				MITEVEX.WebService.Models.ExchangeName.All => "All",
				_ => value.ToString()
			};
			/// <summary>
			/// Only Live and Test have their own case; any other value falls back to ToString.
			/// </summary>
			private static string GetEnumText_SW_WebService_Models_ExchangeSite(ExchangeSite value) => value switch
			{
				ExchangeSite.Live => "Live",
				ExchangeSite.Test => "Test",
				_ => value.ToString()
			};

			/// <summary>
			/// Nulls sort before every value and two nulls are equal. For example, null against
			/// Binance gives -1, and Binance against null gives 1. Otherwise the two names are
			/// compared by their text.
			/// </summary>
			public static int Compare_SW_WebService_Models_ExchangeName_(ExchangeName? left, ExchangeName? right)
			{
				// When left is null, the result is decided by whether right is also null.
				if (!left.HasValue)
					return right.HasValue ? -1 : 0;
				// Left has a value here, so a null right always sorts before it.
				if (!right.HasValue)
					return 1;

				// Ordinal comparison is case-sensitive, so every uppercase initial comes before
				// any lowercase one. "Binance" sorts before "BitMEX" because 'n' is below 't', and
				// "Zerion" sorts before "dYdX" because 'Z' (0x5A) is below 'd' (0x64). The value
				// returned is a difference of characters or lengths, not just -1 or 1, so callers
				// should rely only on its sign.
				return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeName(left.Value), GetEnumText_SW_WebService_Models_ExchangeName(right.Value));
			}
			/// <summary>
			/// Same null-first rule as the exchange comparer; for values, "Live" sorts before
			/// "Test".
			/// </summary>
			public static int Compare_SW_WebService_Models_ExchangeSite_(ExchangeSite? left, ExchangeSite? right)
			{
				if (!left.HasValue)
					return right.HasValue ? -1 : 0;
				if (!right.HasValue)
					return 1;

				// Case-sensitive text comparison, so, as above, only the sign of the result
				// carries meaning.
				return string.CompareOrdinal(GetEnumText_SW_WebService_Models_ExchangeSite(left.Value), GetEnumText_SW_WebService_Models_ExchangeSite(right.Value));
			}
		}

		/// <summary>
		/// Collapses a group of enum values to one value when they all agree, and to null
		/// otherwise.
		/// </summary>
		private static class EnumAggregators
		{
			/// <summary>
			/// Examples: [Bybit, Bybit] gives Bybit, [Bybit, OKX] gives null, [null, OKX] gives
			/// null, and an empty group gives null. A null result therefore cannot tell an empty
			/// group, a mixed group and an all-null group apart.
			/// </summary>
			public static ExchangeName? Aggregate_SW_WebService_Models_ExchangeName_(global::System.Collections.Generic.IEnumerable<ExchangeName?> values)
			{
				// A single pass over the values, so a lazy sequence is enumerated only once; the
				// using declaration disposes the enumerator on every return path.
				using var enumerator = values.GetEnumerator();
				// An empty group has no common value.
				if (!enumerator.MoveNext())
					return null;

				// Each later value is compared against the first one.
				var first = enumerator.Current;
				// The loop stops at the first mismatch, so the rest of the group is not read.
				while (enumerator.MoveNext())
				{
					// The default comparer for a nullable enum treats two nulls as equal, so a
					// group of nulls aggregates to null.
					if (!global::System.Collections.Generic.EqualityComparer<ExchangeName?>.Default.Equals(first, enumerator.Current))
						return null;
				}

				// Every value matched the first, which may itself be null.
				return first;
			}
			/// <summary>
			/// Same single-pass rule as the exchange aggregator: for example, [Live, Live] gives
			/// Live and [Live, Test] gives null.
			/// </summary>
			public static ExchangeSite? Aggregate_SW_WebService_Models_ExchangeSite_(global::System.Collections.Generic.IEnumerable<ExchangeSite?> values)
			{
				// Disposed on every return path, including the early return on a mismatch.
				using var enumerator = values.GetEnumerator();
				// An empty group yields null, as for exchanges.
				if (!enumerator.MoveNext())
					return null;

				// Later values are checked against this one.
				var first = enumerator.Current;
				// Stops reading at the first value that differs.
				while (enumerator.MoveNext())
				{
					// Null equals null here, so nulls count as agreeing with each other.
					if (!global::System.Collections.Generic.EqualityComparer<ExchangeSite?>.Default.Equals(first, enumerator.Current))
						return null;
				}

				// All values matched, so the shared value is returned.
				return first;
			}
		}

		#endregion

		#region Factory Methods

		/// <summary>
		/// Creates default per-row collection options tuned for virtualization performance.
		/// </summary>
		public static VirtualizingRowCollectionOptions<BobInfoDTO, int, BobInfoDTOViewModel> CreateDefaultRowCollectionOptions(
			global::System.Reactive.Concurrency.IScheduler? notificationScheduler = null,
			ICommand? toggleGroupCommand = null,
			Action<BobInfoDTOViewModel>? configureRow = null,
			int pageSize = 60,
			int maxTrackedPages = 3)
		{
			// The notification scheduler is chosen in order: the argument, then
			// DataGridDefaults.NotificationScheduler, then Scheduler.Immediate, so it is never
			// left null. The row factory ignores the projection and builds a fresh view model for
			// each call, carrying the given toggle command and configure callback.
			var options = new VirtualizingRowCollectionOptions<BobInfoDTO, int, BobInfoDTOViewModel>
			{
				PageSize = pageSize,
				MaxTrackedPages = maxTrackedPages,
				NotificationScheduler = notificationScheduler
					?? VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler
					?? global::System.Reactive.Concurrency.Scheduler.Immediate,
				RowViewModelFactory = (VirtualGrid.Common.RowPresentation<BobInfoDTO, int> projection) => CreateRowViewModel(toggleGroupCommand, configureRow)
			};
			// A new options object is built on each call, and the DefaultRowCollectionOptions
			// property calls this again on each read, so callers never share one options instance.
			return options;
		}

		/// <summary>
		/// Default row collection options.
		/// </summary>
		public static VirtualizingRowCollectionOptions<BobInfoDTO, int, BobInfoDTOViewModel> DefaultRowCollectionOptions
			=> CreateDefaultRowCollectionOptions();

		/// <summary>
		/// Creates a VirtualGrid for BobInfoDTO from a source cache
		/// </summary>
		public static VirtualGrid.Common.VirtualGrid<BobInfoDTO, int, BobInfoDTOViewModel> CreateGrid(
			DynamicData.ISourceCache<BobInfoDTO, int> sourceCache,
			VirtualizingRowCollectionOptions<BobInfoDTO, int, BobInfoDTOViewModel>? options = null,
			global::System.Reactive.Concurrency.IScheduler? projectionScheduler = null,
			ICommand? toggleGroupCommand = null,
			Action<BobInfoDTOViewModel>? configureRow = null,
			Func<int, string>? keyStringSelector = null,
			global::System.Collections.Generic.IEqualityComparer<int>? keyComparer = null)
		{
			// Validate inputs
			if (sourceCache == null)
				throw new ArgumentNullException(nameof(sourceCache));

			// With no caller options, the command and configure callback go straight into the
			// default row factory, so no wrapping is needed.
			var baseOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);
			// The caller's options are used as they are unless the branch below replaces them.
			var finalOptions = baseOptions;

			// Caller options combined with a command or callback are rebuilt instead of changed,
			// so the caller's object keeps its own factory. Only the properties listed below are
			// copied, so a setting added to the options must be copied here as well or it is lost
			// when this branch runs.
			if (options is not null
				&& (toggleGroupCommand is not null || configureRow is not null))
			{
				// Copies the caller's paging, concurrency, diagnostics, scheduler, placeholder and
				// hydrator settings, then replaces the row factory with a wrapper around the
				// caller's one.
				finalOptions = new VirtualGrid.Common.VirtualizingRowCollectionOptions<BobInfoDTO, int, BobInfoDTOViewModel>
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
					RowViewModelFactory = (VirtualGrid.Common.RowPresentation<BobInfoDTO, int> projection) =>
					{
						// The caller's factory runs first, so this wrapper decorates the view
						// model it returns.
						var vm = options.RowViewModelFactory(projection);
						// A command already set by the caller's factory is kept; the given command
						// only fills a null one.
						if (toggleGroupCommand is not null && vm.ToggleGroupCommand is null)
							vm.ToggleGroupCommand = toggleGroupCommand;
						// The callback runs last, so it sees the final command and may override
						// anything set before it.
						configureRow?.Invoke(vm);
						// The same view model instance is returned, decorated in place.
						return vm;
					}
				};
			}

			// Rows are keyed by item.Id, matching the key column. The projection scheduler, key
			// string selector and key comparer are passed through as given, and any of them may be
			// null.
			var grid = new VirtualGrid.Common.VirtualGrid<BobInfoDTO, int, BobInfoDTOViewModel>(
				sourceCache,
				item => item.Id,
				projectionScheduler,
				finalOptions,
				keyStringSelector,
				keyComparer);

			// Set column definitions
			grid.SetDisplayColumns(Columns.All);

			// The grid gets every column, including the hidden Id; visibility is left to the view
			// model's column lists.
			return grid;
		}

	/// <summary>
	/// Creates a DataGridViewModel from a source cache.
	/// Sets up factory, columns, row configurator, and connects to cache.
	/// </summary>
	public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.BobInfoDTO, int, MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.BobInfoDTOViewModel> CreateDataGrid(
			DynamicData.ISourceCache<BobInfoDTO, int> sourceCache,
			VirtualizingRowCollectionOptions<BobInfoDTO, int, BobInfoDTOViewModel>? options = null,
			global::System.Reactive.Concurrency.IScheduler? projectionScheduler = null,
		Action<BobInfoDTOViewModel>? configureRow = null,
			Func<int, string>? keyStringSelector = null,
			global::System.Collections.Generic.IEqualityComparer<int>? keyComparer = null)
		{
			// This check runs before the view model is built, so a null cache throws without
			// creating anything.
			if (sourceCache == null)
				throw new ArgumentNullException(nameof(sourceCache));

			// The grid factory set below reads viewModel.RowConfigurator each time it runs, not
			// when it is assigned. So the configurator set on the next line still reaches any
			// grid the view model builds after this point.
			var viewModel = CreateDataGrid();
			// A null configureRow is passed through too, so the view model may be left with no
			// configurator.
			viewModel.SetRowConfigurator(configureRow);
			// This replaces the factory set by the parameterless CreateDataGrid. Values fixed at
			// this call win over the ones the view model passes in: when options was given, opts
			// is ignored, and the scheduler, key selector and comparer fall back to the passed-in
			// ones only when their own argument is null.
			viewModel.GridFactory = (cache, toggleCmd, opts, projScheduler, keySelector, comparer) =>
				CreateGrid(cache, options ?? opts, projectionScheduler ?? projScheduler, toggleGroupCommand: toggleCmd, configureRow: viewModel.RowConfigurator, keyStringSelector: keyStringSelector ?? keySelector, keyComparer: keyComparer ?? comparer);
			// Every column is registered, with all but Id and Site visible.
			viewModel.WithColumns(Columns.All, Columns.Visible);
			// The view model is connected to the cache only after the factory, configurator and
			// columns above are in place.
			viewModel.Connect(sourceCache);

			// The returned view model is already connected to sourceCache.
			return viewModel;
		}

		/// <summary>
		/// Creates a DataGridViewModel with no data source.
		/// Sets up factory and columns only.
		/// </summary>
		public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.BobInfoDTO, int, MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.BobInfoDTOViewModel> CreateDataGrid()
		{
			// This overload never sets a row configurator, so the factory below passes whatever
			// RowConfigurator holds when it runs, which may be null.
			var viewModel = new VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.BobInfoDTO, int, MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.BobInfoDTOViewModel>();

			// Set column properties
			viewModel.DefaultAllColumns = Columns.All;
			// The default visible set leaves out Id and Site.
			viewModel.DefaultVisibleColumns = Columns.Visible;

			// Set up factory for grid creation
			viewModel.GridFactory = (sourceCache, toggleCmd, opts, projScheduler, keySelector, comparer) =>
				CreateGrid(sourceCache, opts, projScheduler, toggleGroupCommand: toggleCmd, configureRow: viewModel.RowConfigurator, keyStringSelector: keySelector, keyComparer: comparer);

			// No cache is connected yet; a later Connect call can use the factory set above.
			return viewModel;
		}

		/// <summary>
		/// Creates a DataGridViewModel from a source cache with row configuration.
		/// Sets up factory, columns, row configurator, and connects to cache.
		/// </summary>
		public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Public.BobInfoDTO, int, MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability.BobInfoDTOViewModel> CreateDataGrid(
			DynamicData.ISourceCache<BobInfoDTO, int> sourceCache,
			Action<BobInfoDTOViewModel> configureRow)
		{
			// Passes the default scheduler explicitly; if it is null, the fallback chain ends at
			// Scheduler.Immediate. Because configureRow goes into these options and is passed on
			// again below, CreateGrid later takes its wrapping branch with both set.
			var options = CreateDefaultRowCollectionOptions(
				notificationScheduler: VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,
				configureRow: configureRow);
			// Projection runs on ReactiveUI's main-thread scheduler, and the same configureRow
			// also becomes the view model's row configurator.
			return CreateDataGrid(sourceCache, options, ReactiveUI.RxApp.MainThreadScheduler, configureRow);
		}

		#endregion

		#region Row Configuration Helpers

		/// <summary>
		/// Creates a new row view model with optional configuration and command wiring.
		/// </summary>
		public static BobInfoDTOViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<BobInfoDTOViewModel>? configureRow = null)
		{
			// The command is set before the callback runs, so the callback can read or replace it.
			var vm = new BobInfoDTOViewModel
			{
				ToggleGroupCommand = toggleGroupCommand
			};
			// With no callback, the view model is returned with only its command set.
			configureRow?.Invoke(vm);
			// A new instance is returned on each call; nothing is cached or shared between rows.
			return vm;
		}

		#endregion
	}
}
