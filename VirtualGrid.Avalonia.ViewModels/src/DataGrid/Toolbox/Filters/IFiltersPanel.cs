/*
 * Exposes a filter panel's state, a clear-all command, and a way to tell the panel whether the
 * toolbox is open.
 */
using System.Windows.Input;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters
{
    public interface IFiltersPanel
    {
        bool HasActiveFilters { get; }

        bool IsEmpty { get; }

        ICommand ClearAllCommand { get; }

        void SetToolboxOpen(bool isOpen);
    }
}
