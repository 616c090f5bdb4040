/*
 * Header model for the completed-orders table. It keeps the grid it was built for and creates a
 * ClearCompletedOrdersViewModel over that grid's order source and data grid.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using VirtualGrid.Avalonia.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public partial class CompletedOrdersTableHeaderViewModel : ViewModelBase
{
    [ObservableProperty]
    private ClearCompletedOrdersViewModel? _clearCompletedOrders;
    public OrdersGridViewModel OrdersGrid { get; }

    public CompletedOrdersTableHeaderViewModel(OrdersGridViewModel ordersGrid)
    {
        OrdersGrid = ordersGrid;
        ClearCompletedOrders = new(ordersGrid.Source , ordersGrid.DataGrid);
    }
}
