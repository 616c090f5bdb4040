/*
 * Creates the grid cell for a custom balance editor row. The cell's value is the editor row view
 * model itself, not one of its fields, and the column header computes the cell's sentiment from
 * that same row before the cell is built.
 */
using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
#nullable disable
public sealed class CustomBalanceEditorRowAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.CustomBalances.CustomBalanceEditorRowViewModel>
{
	/// <summary>
	/// Both flags return true for every instance, and SupportsRecycling cannot be overridden
	/// further.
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
	/// Private, so Create is the only entry point.
	/// </summary>
	private CustomBalanceEditorRowAutoCellViewModel(MITEVEX.ViewModels.ViewModels.CustomBalances.CustomBalanceEditorRowViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via CustomBalanceEditorRowViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// The value argument goes unused: the row is cast to the editor row view model and becomes
		// the cell's value, so a row of another type throws InvalidCastException.
		return new CustomBalanceEditorRowAutoCellViewModel((MITEVEX.ViewModels.ViewModels.CustomBalances.CustomBalanceEditorRowViewModel)row, settings, sentiment);
	}
}
