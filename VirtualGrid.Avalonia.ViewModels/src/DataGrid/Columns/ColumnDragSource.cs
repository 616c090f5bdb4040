namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Columns
{
    /// <summary>
    /// indicating what the source of the drag and drop operation is
    /// </summary>
    public enum ColumnDragSource
    {
        /// <summary>
        /// The default value, meaning no drag source is set.
        /// </summary>
        None,
        ColumnHeader,
        GroupSelector,
    }
}
