/*
 * Header shown above the compact completed-orders widget. It holds a clear-completed model bound
 * to the given order source and grid, plus a FilterDMAWidgetViewModel that it creates itself.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.ViewModels.DMA;
using VirtualGrid.Avalonia.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public partial class CompletedOrdersWidgetHeaderViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The [ObservableProperty] attribute generates a public ClearCompleted property from this
    /// field that raises change notification.
    /// </summary>
    [ObservableProperty]
    private ClearCompletedOrdersViewModel _clearCompleted;

    [ObservableProperty]
    private FilterDMAWidgetViewModel _filterOn;

    public CompletedOrdersWidgetHeaderViewModel(MITEVEX.ViewModels.Services.OrdersDTOSource ordersSource, DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> grid)
    {
        _clearCompleted = new(ordersSource, grid);
        _filterOn = new();
    }

    /// <summary>
    /// Only the filter model is disposed here, and only when the owner of this header calls
    /// Dispose.
    /// </summary>
    public void Dispose()
    {
        FilterOn.Dispose();
    }
}
