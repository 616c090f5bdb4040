using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.ViewModels
{
    /// <summary>
    /// Visitor interface - prevents reflection by allowing double-dispatch.
    /// Each concrete type implements Visit() to call the correct visitor method.
    /// </summary>
    public interface IDataGridVisitor<out TResult>
    {
        TResult Visit(DataGridViewModel model);
        /// <summary>
        /// Gives the visitor the item, key and row types statically; TRow must derive from
        /// VirtualizedRowViewModel.
        /// </summary>
        TResult Visit<T, TKey, TRow>(DataGridViewModel<T, TKey, TRow> model)
            where T : class
            where TRow : global::VirtualGrid.Common.VirtualizedRowViewModel<T, TKey>;
    }
}
