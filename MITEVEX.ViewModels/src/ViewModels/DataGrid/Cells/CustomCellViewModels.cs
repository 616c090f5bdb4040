/*
 * Grid cell view models, one sealed class per displayed value type, all built the same way. Each
 * static Create receives the untyped cell value, the column settings, the column header and the
 * row. It asks the header for the row's sentiment, casts the value to the cell's type argument,
 * and hands value, settings and sentiment to a private constructor that forwards them to the
 * CellViewModel base. Every class returns true from both SupportsRecycling and
 * UsesValuePropertyNotifications. BillingDepositAutoCellViewModel differs in one way: it takes its
 * value from the row rather than from the value argument.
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
/// The type argument is nullable, so a row that yields null for this column still produces a cell,
/// holding a null exchange name.
/// </summary>
public sealed class ExchangeNameCellWithSettings : VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<MITEVEX.WebService.Models.ExchangeName?>
{
	/// <summary>
	/// Constant true for every instance; as a sealed override it cannot be redefined, and the class
	/// is sealed as well.
	/// </summary>
	public sealed override bool SupportsRecycling
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Constant true, handed to the base class, which decides how value notifications are wired;
	/// nothing in this class depends on it.
	/// </summary>
	protected override bool UsesValuePropertyNotifications
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Private, so instances come only from Create, which supplies the sentiment already computed
	/// from the row.
	/// </summary>
	private ExchangeNameCellWithSettings(MITEVEX.WebService.Models.ExchangeName? value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// Sentiment comes from the header and the whole row, not from the value, and is computed
		// once per Create call before the cell exists.
		var sentiment = columnHeader.CalculateSentiment(row);
		// A null value casts to null; a non-null object of any other type throws
		// InvalidCastException before a cell is built.
		return new ExchangeNameCellWithSettings((MITEVEX.WebService.Models.ExchangeName?)value, settings, sentiment);
	}
}

/// <summary>
/// Holds a plain string; it follows the same recycling and notification settings as the other cells
/// here.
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

	/// <summary>
	/// Only reachable through Create, which passes the sentiment it computes from the row.
	/// </summary>
	private StringCellWithSettings(string value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// The header is consulted before the cast, so an InvalidCastException on the value is
		// raised after CalculateSentiment has already run.
		var sentiment = columnHeader.CalculateSentiment(row);
		// The string cast accepts null and yields a null cell value; any non-string value, such as
		// a boxed number, throws InvalidCastException.
		return new StringCellWithSettings((string)value, settings, sentiment);
	}
}

/// <summary>
/// The cell's type argument is the row's own view model type, not a column value type.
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

	/// <summary>
	/// Receives the row object as its value, so the cell refers to the row itself.
	/// </summary>
	private BillingDepositAutoCellViewModel(MITEVEX.ViewModels.ViewModels.Billing.BillingDepositViewModel value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}
	// Create via BillingDepositViewModel row
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// Sentiment is computed from the same row that becomes the cell value.
		var sentiment = columnHeader.CalculateSentiment(row);
		// The value argument is never read; a row that is not a BillingDepositViewModel throws
		// InvalidCastException here, so this factory fits only grids whose rows are of that type.
		return new BillingDepositAutoCellViewModel((MITEVEX.ViewModels.ViewModels.Billing.BillingDepositViewModel)row, settings, sentiment);
	}
}

/// <summary>
/// Wraps a DeleteActionValue taken directly from the column value.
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

	/// <summary>
	/// Forwards the value, the settings and the precomputed sentiment to the base constructor
	/// unchanged.
	/// </summary>
	private DeleteActionValueCellWithSettings(DeleteActionValue value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment) : base(value, settings, sentiment)
	{
	}

	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		// Same order as the other factories: header sentiment first, then the value cast.
		var sentiment = columnHeader.CalculateSentiment(row);
		// The value must already be a DeleteActionValue; no conversion from other types is
		// attempted.
		return new DeleteActionValueCellWithSettings((DeleteActionValue)value, settings, sentiment);
	}
}

/// <summary>
/// Wraps an EditableCurrencyValue taken from the column value, cast directly with no conversion.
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

	/// <summary>
	/// Signature matches the other factories, so all of them share one method shape taking value,
	/// settings, header and row.
	/// </summary>
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A value of another type throws InvalidCastException instead of being converted.
		return new EditableCurrencyValueCellWithSettings((EditableCurrencyValue)value, settings, sentiment);
	}
}

/// <summary>
/// Wraps an EditableTextValue from the column value.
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
		// The row is used only to compute sentiment; the cell value comes from the value argument.
		var sentiment = columnHeader.CalculateSentiment(row);
		// The cast applies no conversion, so the value must already be an EditableTextValue.
		return new EditableTextValueCellWithSettings((EditableTextValue)value, settings, sentiment);
	}
}

/// <summary>
/// Wraps a SymbolDisplayValue; it is a separate class from SymbolValueCellWithSettings because each
/// class is bound to exactly one value type.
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
		// Sentiment depends on the header and the row, so two cells on the same row can differ
		// only through their column headers.
		var sentiment = columnHeader.CalculateSentiment(row);
		// A SymbolValue passed here throws InvalidCastException unless it is also a
		// SymbolDisplayValue.
		return new SymbolDisplayValueCellWithSettings((SymbolDisplayValue)value, settings, sentiment);
	}
}

/// <summary>
/// Wraps a SymbolValue from the column value.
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
		// Computed once here and passed to the constructor.
		var sentiment = columnHeader.CalculateSentiment(row);
		// The cast accepts only a SymbolValue, or a type that converts to it through a reference
		// or unboxing conversion.
		return new SymbolValueCellWithSettings((SymbolValue)value, settings, sentiment);
	}
}

/// <summary>
/// Wraps an UnderlyingDisplayStringValue, not a plain string, so StringCellWithSettings cannot
/// stand in for it.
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

	/// <summary>
	/// Same factory shape as the rest: compute sentiment from the header and row, cast the value,
	/// then construct the cell.
	/// </summary>
	public static VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(object value, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings, VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader, VirtualGrid.Common.IRowViewModel row)
	{
		var sentiment = columnHeader.CalculateSentiment(row);
		// A plain string value throws InvalidCastException here; the column must supply an
		// UnderlyingDisplayStringValue.
		return new UnderlyingDisplayStringValueCellWithSettings((UnderlyingDisplayStringValue)value, settings, sentiment);
	}
}
