/*
 * Marks a view model that exposes a VirtualGrid data grid view model.
 */
using VirtualGrid.Avalonia.ViewModels;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public interface IHasDataGrid
{
    DataGridViewModel DataGrid { get; }
}
