using System;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

/// <summary>
/// Binds a Column Type instance to a runtime row model instance for custom TreeDataGrid cells.
/// </summary>
public interface ICustomCell
{
    Type ColumnType { get; }

    ICustomColumnType ColumnTypeInstance { get; }

    Type RowType { get; }

    object RowModel { get; }

    string RecycleKey { get; }

    /// <summary>
    /// The ":Group" suffix keeps group cells apart from value cells of the same column.
    /// </summary>
    string GroupRecycleKey => RecycleKey + ":Group";
}
