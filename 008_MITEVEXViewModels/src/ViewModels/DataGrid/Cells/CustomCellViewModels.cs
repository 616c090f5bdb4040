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
/// Grid cell holding a single ExchangeName? taken from the column value, not from the row.
/// </summary>
public sealed class ExchangeNameCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.WebService.Models.ExchangeName?>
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

	private ExchangeNameCellWithSettings(MITEVEX.WebService.Models.ExchangeName? value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	/// <summary>
	/// Same parameters as every Create in this file, so all cell types share one factory shape.
	/// </summary>
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A null value casts to a null ExchangeName?. A boxed value of any other type throws
		// InvalidCastException.
		return new ExchangeNameCellWithSettings((MITEVEX.WebService.Models.ExchangeName?)value, settings, sentiment);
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
/// Grid cell whose value is a whole SWBalanceDTOViewModel row.
/// </summary>
public sealed class SWBalanceDTOAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.Balances.SWBalanceDTOViewModel>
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

	private SWBalanceDTOAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Balances.SWBalanceDTOViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via SWBalanceDTOViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new SWBalanceDTOAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Balances.SWBalanceDTOViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell holding plain text from the column value.
/// </summary>
public sealed class StringCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<string>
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

	private StringCellWithSettings(string value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A null value gives a null string cell. A non-string value throws InvalidCastException
		// rather than being turned into text.
		return new StringCellWithSettings((string)value, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole BillingDepositViewModel row.
/// </summary>
public sealed class BillingDepositAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.Billing.BillingDepositViewModel>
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

	private BillingDepositAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Billing.BillingDepositViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via BillingDepositViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new BillingDepositAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Billing.BillingDepositViewModel)row, settings, sentiment);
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

/// <summary>
/// Grid cell whose value is a whole CoinGeckoMarketCoinViewModel row.
/// </summary>
public sealed class CoinGeckoMarketCoinAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.CustomBalances.CoinGeckoMarketCoinViewModel>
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

	private CoinGeckoMarketCoinAutoCellViewModel(MITEVEX.ViewModels.ViewModels.CustomBalances.CoinGeckoMarketCoinViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via CoinGeckoMarketCoinViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new CoinGeckoMarketCoinAutoCellViewModel((MITEVEX.ViewModels.ViewModels.CustomBalances.CoinGeckoMarketCoinViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell whose value is a whole CustomBalanceEditorRowViewModel row.
/// </summary>
public sealed class CustomBalanceEditorRowAutoCellViewModel : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.ViewModels.ViewModels.CustomBalances.CustomBalanceEditorRowViewModel>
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

	private CustomBalanceEditorRowAutoCellViewModel(MITEVEX.ViewModels.ViewModels.CustomBalances.CustomBalanceEditorRowViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via CustomBalanceEditorRowViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// Casts the row, not the value argument. A row of another type throws
		// InvalidCastException.
		return new CustomBalanceEditorRowAutoCellViewModel((MITEVEX.ViewModels.ViewModels.CustomBalances.CustomBalanceEditorRowViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Grid cell holding a DeleteActionValue taken from the column value, not from the row.
/// </summary>
public sealed class DeleteActionValueCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<DeleteActionValue>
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

	private DeleteActionValueCellWithSettings(DeleteActionValue value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A value of any type other than DeleteActionValue throws InvalidCastException.
		return new DeleteActionValueCellWithSettings((DeleteActionValue)value, settings, sentiment);
	}
}

/// <summary>
/// Grid cell holding an EditableCurrencyValue taken from the column value.
/// </summary>
public sealed class EditableCurrencyValueCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<EditableCurrencyValue>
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

	private EditableCurrencyValueCellWithSettings(EditableCurrencyValue value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A value of any type other than EditableCurrencyValue throws InvalidCastException.
		return new EditableCurrencyValueCellWithSettings((EditableCurrencyValue)value, settings, sentiment);
	}
}

/// <summary>
/// Grid cell holding an EditableTextValue taken from the column value.
/// </summary>
public sealed class EditableTextValueCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<EditableTextValue>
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

	private EditableTextValueCellWithSettings(EditableTextValue value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A value of any type other than EditableTextValue throws InvalidCastException.
		return new EditableTextValueCellWithSettings((EditableTextValue)value, settings, sentiment);
	}
}

/// <summary>
/// Grid cell holding a SymbolDisplayValue taken from the column value.
/// </summary>
public sealed class SymbolDisplayValueCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<SymbolDisplayValue>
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

	private SymbolDisplayValueCellWithSettings(SymbolDisplayValue value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A value of any type other than SymbolDisplayValue throws InvalidCastException.
		return new SymbolDisplayValueCellWithSettings((SymbolDisplayValue)value, settings, sentiment);
	}
}

/// <summary>
/// Grid cell holding a SymbolValue taken from the column value.
/// </summary>
public sealed class SymbolValueCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<SymbolValue>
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

	private SymbolValueCellWithSettings(SymbolValue value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A value of any type other than SymbolValue throws InvalidCastException.
		return new SymbolValueCellWithSettings((SymbolValue)value, settings, sentiment);
	}
}

/// <summary>
/// Grid cell holding an UnderlyingDisplayStringValue taken from the column value.
/// </summary>
public sealed class UnderlyingDisplayStringValueCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<UnderlyingDisplayStringValue>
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

	private UnderlyingDisplayStringValueCellWithSettings(UnderlyingDisplayStringValue value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A value of any type other than UnderlyingDisplayStringValue throws InvalidCastException.
		return new UnderlyingDisplayStringValueCellWithSettings((UnderlyingDisplayStringValue)value, settings, sentiment);
	}
}
