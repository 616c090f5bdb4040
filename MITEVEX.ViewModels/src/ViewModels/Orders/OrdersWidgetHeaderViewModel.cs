/*
 * Header for the orders widget: it creates a cancel helper bound to the given orders source and
 * grid, plus a filter view model that `Dispose` releases.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA;
using VirtualGrid.Avalonia.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Orders
{
    public partial class OrdersWidgetHeaderViewModel : ViewModelBase, IDisposable
    {
        [ObservableProperty] public partial CancelOrdersViewModel? CancelOrders { get; private set; }
        [ObservableProperty] public partial FilterDMAWidgetViewModel? FilterOn { get; private set; }

        public OrdersWidgetHeaderViewModel(OrdersDTOSource ordersSource, DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> grid, ISWFunnel swFunnel)
        {
            // Both properties are always set here, which is why `Dispose` can use the
            // null-forgiving operator.
            CancelOrders = new(ordersSource, grid, swFunnel, false);
            FilterOn = new();
        }

        public void Dispose()
        {
            FilterOn!.Dispose();
        }
    }
}
