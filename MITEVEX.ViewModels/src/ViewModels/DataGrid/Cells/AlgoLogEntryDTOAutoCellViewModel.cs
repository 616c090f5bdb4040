/*
 * Creates the grid cell for an algo log entry row. The cell's value is the row view model itself
 * rather than one of its fields, and the column header works out the cell's sentiment from that
 * same row.
 */
using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
#nullable disable
public sealed class AlgoLogEntryDTOAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.Algos.AlgoLogEntryDTOViewModel>
{
	/// <summary>
	/// Both flags are constant true for every cell of this type, and SupportsRecycling is sealed
	/// against further overriding.
	/// </summary>
	public sealed override bool SupportsRecycling
	{
		get
		{
			return true;
		}
	}

	protected override bool UsesValuePropertyNotifications
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Private, so Create is the only way to build one.
	/// </summary>
	private AlgoLogEntryDTOAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Algos.AlgoLogEntryDTOViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via AlgoLogEntryDTOViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// The value argument is unused: the row is cast and becomes the cell's value, so a row of
		// any other type throws InvalidCastException.
		return new AlgoLogEntryDTOAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Algos.AlgoLogEntryDTOViewModel)row, settings, sentiment);
	}
}
