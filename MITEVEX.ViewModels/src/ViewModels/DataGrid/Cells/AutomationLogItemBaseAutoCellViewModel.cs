/*
 * Turns a whole automation log row into a grid cell. The grid calls Create with the row and its
 * column header. Create takes the sentiment from the header once, then passes it and the row, cast
 * to the log item base type, to the private constructor. Both flags return true, so the cell can
 * be recycled and follows property changes on the wrapped row.
 */
using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
#nullable disable
/// <summary>
/// Grid cell whose value is a whole AutomationLogItemBaseViewModel row.
/// </summary>
public sealed class AutomationLogItemBaseAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.Automations.Feedback.AutomationLogItemBaseViewModel>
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
	/// Private, so Create is the only way to build one, and each instance gets its sentiment from
	/// the header first.
	/// </summary>
	private AutomationLogItemBaseAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Automations.Feedback.AutomationLogItemBaseViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via AutomationLogItemBaseViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// This runs before the cast, so a null columnHeader throws before a row of the wrong type
		// can raise InvalidCastException.
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row to the base log item type, so any row deriving from
		// AutomationLogItemBaseViewModel is accepted.
		return new AutomationLogItemBaseAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Automations.Feedback.AutomationLogItemBaseViewModel)row, settings, sentiment);
	}
}
