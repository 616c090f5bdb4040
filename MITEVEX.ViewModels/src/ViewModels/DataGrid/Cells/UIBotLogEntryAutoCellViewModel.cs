/*
 * Grid cell view model that shows a UIBotLogEntryViewModel row as its value. Create asks the
 * column header for the row's sentiment and hands the row, the column settings and that sentiment
 * to the base CellViewModel.
 */
using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
#nullable disable
public sealed class UIBotLogEntryAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel>
{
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
	/// Private constructor: the only way in is Create, which has already computed the sentiment.
	/// </summary>
	private UIBotLogEntryAutoCellViewModel(MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIBotLogEntryViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// The sentiment is taken once, when the cell is built, from the header and this row.
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casting the row directly means any other row type throws InvalidCastException.
		return new UIBotLogEntryAutoCellViewModel((MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel)row, settings, sentiment);
	}
}
