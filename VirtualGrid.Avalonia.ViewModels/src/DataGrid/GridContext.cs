/*
 * Bundles the window, grid, row, column header, column settings and cell objects that a grid
 * element is bound to, so one object can describe where that element sits.
 */
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid;

public class GridContext(
    object windowContext,
    DataGridViewModel gridContext,
    IRowViewModel rowContext,
    ColumnHeaderViewModel columnContext,
    StandardColumnSettingsViewModel columnSettings,
    object cellContext)
{
    public object WindowContext { get; } = windowContext;

    public DataGridViewModel DataGridContext { get; set; } = gridContext;

    public IRowViewModel RowContext { get; set; } = rowContext;

    public ColumnHeaderViewModel ColumnContext { get; set; } = columnContext;

    public StandardColumnSettingsViewModel ColumnSettings { get; set; } = columnSettings;

    public object CellContext { get; set; } = cellContext;


    /// <summary>
    /// A null row marks a column header rather than a body cell, and RepresentsCell is simply the
    /// negation.
    /// </summary>
    public bool RepresentsColumnHeader => RowContext == null;

    public bool RepresentsCell => !RepresentsColumnHeader;
}
