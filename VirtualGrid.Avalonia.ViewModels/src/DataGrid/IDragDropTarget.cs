namespace VirtualGrid.Avalonia.ViewModels.DataGrid
{
    /// <summary>
    /// Both calls receive the drop group, so a target can accept or refuse items by group before
    /// the drop and during it.
    /// </summary>
    public interface IDragDropTarget
    {
        /// <summary>
        /// Does the target allow the object to be dragged to it
        /// </summary>
        /// <param name="dropGroup"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        bool CanDrop(string dropGroup, object item);

        /// <summary>
        /// Performs the drop event, and return if the drop was successful
        /// </summary>
        /// <param name="dropGroup"></param>
        /// <param name="item"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        bool DoDrop(string dropGroup, object item, int index);
    }
}
