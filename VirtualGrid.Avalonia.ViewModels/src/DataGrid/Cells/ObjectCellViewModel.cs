/*
 * Cell for a value of any type; property notifications and recycling are on only for this exact
 * class, so derived classes get neither unless they override them.
 */
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;

public class ObjectCellViewModel(object? value, StandardColumnSettingsViewModel settings, Sentiment sentiment) : CellViewModel<object?>(value, settings, sentiment)
{
	protected override bool UsesValuePropertyNotifications => GetType() == typeof(ObjectCellViewModel);

	public override bool SupportsRecycling => GetType() == typeof(ObjectCellViewModel);
}
