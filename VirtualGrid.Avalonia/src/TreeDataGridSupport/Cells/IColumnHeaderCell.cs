using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

/// <summary>
/// A cell that knows the header of its column.
/// </summary>
public interface IColumnHeaderCell
{
    ColumnHeaderViewModel? ColumnHeader { get; }
}
