using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
#nullable disable
/// <summary>
/// Grid cell whose value is a whole AlgoLogEntryDTOViewModel row.
/// </summary>
public sealed class AlgoLogEntryDTOAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.Algos.AlgoLogEntryDTOViewModel>
{
	/// <summary>
	/// True lets the grid reuse this cell for another row instead of building a new one.
	/// </summary>
	public sealed override bool SupportsRecycling
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// True so the cell picks up live updates from the wrapped row.
	/// </summary>
	protected override bool UsesValuePropertyNotifications
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Private, so Create is the only way to build one, and every instance gets its sentiment from
	/// the header first.
	/// </summary>
	private AlgoLogEntryDTOAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Algos.AlgoLogEntryDTOViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via AlgoLogEntryDTOViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// Sentiment is taken once from the column header for this row and handed to the
		// constructor. A null columnHeader throws here, before any cast.
		var sentiment = columnHeader.CalculateSentiment(row);
		// The cell wraps the row itself, cast to AlgoLogEntryDTOViewModel, not a per-column value.
		// A row of any other type throws InvalidCastException here, after the sentiment has
		// already been computed.
		return new AlgoLogEntryDTOAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Algos.AlgoLogEntryDTOViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole UIAlgoRepresentationViewModel row.
/// </summary>
public sealed class UIAlgoRepresentationAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel>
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

	private UIAlgoRepresentationAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIAlgoRepresentationViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new UIAlgoRepresentationAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel)row, settings, sentiment);
	}
}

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

	private AutomationLogItemBaseAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Automations.Feedback.AutomationLogItemBaseViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via AutomationLogItemBaseViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row to the base log item type, so any row deriving from
		// AutomationLogItemBaseViewModel is accepted.
		return new AutomationLogItemBaseAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Automations.Feedback.AutomationLogItemBaseViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole UIAutomationRepresentationViewModel row.
/// </summary>
public sealed class UIAutomationRepresentationAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel>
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

	private UIAutomationRepresentationAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIAutomationRepresentationViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new UIAutomationRepresentationAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole UIBotFillViewModel row.
/// </summary>
public sealed class UIBotFillAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel>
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

	private UIBotFillAutoCellViewModel(MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIBotFillViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new UIBotFillAutoCellViewModel((MITEVEX.ViewModels.ViewModels.BotsProto.UIBotFillViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole UIBotLogEntryViewModel row.
/// </summary>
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

	private UIBotLogEntryAutoCellViewModel(MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIBotLogEntryViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new UIBotLogEntryAutoCellViewModel((MITEVEX.ViewModels.ViewModels.BotsProto.UIBotLogEntryViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole UIBotOrderViewModel row.
/// </summary>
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

	private UIBotOrderAutoCellViewModel(MITEVEX.ViewModels.ViewModels.BotsProto.UIBotOrderViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIBotOrderViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new UIBotOrderAutoCellViewModel((MITEVEX.ViewModels.ViewModels.BotsProto.UIBotOrderViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole UIBotRepresentationViewModel row.
/// </summary>
public sealed class UIBotRepresentationAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel>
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

	private UIBotRepresentationAutoCellViewModel(MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIBotRepresentationViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new UIBotRepresentationAutoCellViewModel((MITEVEX.ViewModels.ViewModels.BotsProto.UIBotRepresentationViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole UIBotTradeFeedbackViewModel row.
/// </summary>
public sealed class UIBotTradeFeedbackAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.BotsProto.UIBotTradeFeedbackViewModel>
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

	private UIBotTradeFeedbackAutoCellViewModel(MITEVEX.ViewModels.ViewModels.BotsProto.UIBotTradeFeedbackViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via UIBotTradeFeedbackViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new UIBotTradeFeedbackAutoCellViewModel((MITEVEX.ViewModels.ViewModels.BotsProto.UIBotTradeFeedbackViewModel)row, settings, sentiment);
	}
}

