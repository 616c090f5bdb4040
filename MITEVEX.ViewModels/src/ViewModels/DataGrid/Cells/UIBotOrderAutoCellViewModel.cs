/*
 * Grid cell view model whose value is the UIBotOrderViewModel row itself. Create computes the
 * column header's sentiment for the row and passes the row, the settings and the sentiment to the
 * base CellViewModel.
 */
using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
#nullable disable
public sealed class UIBotOrderAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotOrderViewModel>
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
	/// Private, so Create is the only path and always supplies a computed sentiment.
	/// </summary>
	private UIBotOrderAutoCellViewModel(MITEVEX.ViewModels.ViewModels.BotsProto.UIBotOrderViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIBotOrderViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// Evaluated once, when the cell is created, for this row under this column header.
		var sentiment = columnHeader.CalculateSentiment(row);
		// The direct cast throws InvalidCastException if the row is not a UIBotOrderViewModel.
		return new UIBotOrderAutoCellViewModel((MITEVEX.ViewModels.ViewModels.BotsProto.UIBotOrderViewModel)row, settings, sentiment);
	}
}
