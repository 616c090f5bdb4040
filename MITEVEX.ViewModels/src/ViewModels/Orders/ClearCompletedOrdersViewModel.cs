/*
 * Marks orders shown in a grid as cleared from completed orders, either the rows the user selected
 * or every data row the grid holds. Both commands build a list of SWOrderDTO, pass it to the order
 * source's MarkAsClearedFromCompletedOrders and log any exception instead of letting it escape.
 */
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using MITEVEX.Models.DTO.Private;
using VirtualGrid.Avalonia.ViewModels;
using MITEVEX.Utilities;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public partial class ClearCompletedOrdersViewModel : ViewModelBase
{
    private readonly OrdersDTOSource _ordersSource;
    private DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> _grid;

    public ClearCompletedOrdersViewModel(OrdersDTOSource ordersSource, DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> grid)
    {
        _ordersSource = ordersSource;
        _grid = grid;
    }

    [RelayCommand]
    private async Task ClearSelected()
    {
        // A null SelectedRows or any other failure is logged and swallowed, so the command never
        // faults.
        try
        {
            // ToList copies the selection before the await, so selection changes during the call
            // don't alter what is cleared; only childItems from the result are passed on.
            var x = await _grid.SelectedRows!.ToList().GetChildItemsForAction(_grid.Grid.GetDescendantRows);
            _ordersSource.MarkAsClearedFromCompletedOrders(x.childItems);
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error_UI(exception, "ClearSelected");            
        }       
    }
    
    [RelayCommand]
    private async Task ClearAll()
    {
        try
        {
            // Only data rows count, and OfType drops any row that isn't an SWOrderDTO.
            var rows = _grid.Grid.ReadRows(r => r.Where(x => x.IsDataRow).ToList())
                .Select(x => x.Row)
                .OfType<SWOrderDTO>()
                .ToList();

            // An empty grid yields an empty list, which is still passed on.
            _ordersSource.MarkAsClearedFromCompletedOrders(rows);
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error_UI(exception, "ClearAll");
        }       
    }
   
}
