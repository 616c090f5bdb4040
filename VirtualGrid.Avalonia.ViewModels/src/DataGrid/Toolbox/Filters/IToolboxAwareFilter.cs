/*
 * Lets a filter be told whether the toolbox is open or closed.
 */
namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters
{
    public interface IToolboxAwareFilter
    {
        void SetToolboxOpen(bool isOpen);
    }
}
