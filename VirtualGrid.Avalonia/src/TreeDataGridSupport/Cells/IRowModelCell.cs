namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

/// <summary>
/// A cell that knows the row model it shows.
/// </summary>
public interface IRowModelCell
{
    object? RowModel { get; }
}
