namespace VirtualGrid.Avalonia.Views.DataGrid;

/// <summary>
/// Where a <see cref="DataGridView"/> is shown; styles select on the matching pseudo-class
/// (:compact, :dialog).
/// </summary>
public enum DataGridPresentationMode
{
    Standard,
    Compact,
    Dialog,
}
