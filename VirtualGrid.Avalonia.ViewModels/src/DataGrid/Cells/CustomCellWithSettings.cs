/*
 * Chooses which cell view model a column and row should get, and decides whether an existing cell
 * may be updated in place. Creation and update both go through SelectWrapper, which yields the
 * value to show, an optional factory and a reuse key. A new cell stores that key, and a later
 * update is allowed only if SelectWrapper returns the same key object again. On group rows,
 * ResolvePresentationValue may first swap the value for the row's group value.
 */
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Common;
using System;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;

public static class CustomCellWithSettings
{
	/// <summary>
	/// Sentinel keys compared by reference, so a cell built as a group fallback is never updated in
	/// place as a plain object fallback, or the reverse.
	/// </summary>
	private static readonly object GroupFallbackReuseKey = new();
	private static readonly object ObjectFallbackReuseKey = new();

	private readonly record struct WrapperSelection(
		object? Value,
		Func<object?, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>? Factory,
		object ReuseKey);

	/// <summary>
	/// When no factory is selected, an ObjectCellViewModel is built with the column's sentiment for
	/// this row.
	/// </summary>
	public static CellViewModelBase CreateConcreteCellData(
		object? value,
		StandardColumnSettingsViewModel settings,
		ColumnHeaderViewModel columnContext,
		IRowViewModel rowContext)
	{
		var gridSettings = columnContext.DataGrid?.Settings;
		var selection = SelectWrapper(value, columnContext, rowContext);
		var cellData = selection.Factory is null
			? new ObjectCellViewModel(selection.Value, settings, columnContext.CalculateSentiment(rowContext))
			: selection.Factory(selection.Value, settings, columnContext, rowContext);

		cellData.GridSettings = gridSettings;
		cellData.ReuseKey = selection.ReuseKey;
		return cellData;
	}

	internal static bool TryUpdateConcreteCellData(
		CellViewModelBase cell,
		object? value,
		StandardColumnSettingsViewModel settings,
		ColumnHeaderViewModel columnContext,
		IRowViewModel rowContext)
	{
		var selection = SelectWrapper(value, columnContext, rowContext);
		// A false result tells the caller that the cell cannot be reused and a new one must be
		// created.
		if (!ReferenceEquals(cell.ReuseKey, selection.ReuseKey) || !cell.CanUpdate(selection.Value))
		{
			return false;
		}

		cell.GridSettings = columnContext.DataGrid?.Settings;
		cell.Update(selection.Value, settings, columnContext.CalculateSentiment(rowContext));
		return true;
	}

	private static WrapperSelection SelectWrapper(
		object? value,
		ColumnHeaderViewModel columnContext,
		IRowViewModel rowContext)
	{
		var isGroup = rowContext.IsGroup;
		// If the column sets no separate group cell type, group rows use the column's effective
		// type.
		var groupCellType = columnContext.GroupCellColumnType ?? columnContext.EffectiveColumnType;
		value = ResolvePresentationValue(value, columnContext, rowContext);

		if (columnContext.EffectiveColumnType == typeof(AutoColumn) &&
			columnContext.AutoCellWrapperFactory is not null)
		{
			if (!isGroup || groupCellType == typeof(AutoColumn))
			{
				// The auto wrapper receives the row context instead of the cell value, and the
				// factory itself serves as the reuse key.
				return new WrapperSelection(rowContext, columnContext.AutoCellWrapperFactory, columnContext.AutoCellWrapperFactory);
			}
		}

		// A group row whose group cell type is set to something other than AutoColumn skips the
		// column's own wrapper.
		var allowGroupTypedWrapper = !isGroup ||
			columnContext.GroupCellColumnType is null ||
			groupCellType == typeof(AutoColumn);
		if (columnContext.CellWrapperFactory is not null && allowGroupTypedWrapper)
		{
			return new WrapperSelection(value, columnContext.CellWrapperFactory, columnContext.CellWrapperFactory);
		}

		// Both fallbacks build the same ObjectCellViewModel and differ only in reuse key.
		if (isGroup && columnContext.IsHierarchyColumn && IsGroupFallbackType(groupCellType))
		{
			return new WrapperSelection(value, null, GroupFallbackReuseKey);
		}

		return new WrapperSelection(value, null, ObjectFallbackReuseKey);
	}

	internal static object? ResolvePresentationValue(
		object? value,
		ColumnHeaderViewModel columnContext,
		IRowViewModel rowContext)
	{
		if (rowContext.IsGroup && columnContext.SupportsMultipleGroupKeys)
		{
			var groups = columnContext.Groups;
			// GroupDepth indexes Groups; the value is replaced only if the group at that depth is
			// this very column, matched by Id, and a null GroupValue keeps the original value.
			if (groups is not null &&
				rowContext.GroupDepth >= 0 &&
				rowContext.GroupDepth < groups.Count &&
				groups[rowContext.GroupDepth] is ColumnHeaderViewModel groupHeader &&
				string.Equals(groupHeader.Id, columnContext.Id, StringComparison.Ordinal))
			{
				value = rowContext.GroupValue ?? value;
			}
		}

		return value;
	}

	private static bool IsGroupFallbackType(Type? groupCellType) =>
		groupCellType == typeof(TextColumn) ||
		groupCellType == typeof(ProgressColumn) ||
		groupCellType == typeof(DateTimeColumn) ||
		groupCellType == typeof(PercentageColumn) ||
		groupCellType == typeof(ContextMenuColumn);
}
