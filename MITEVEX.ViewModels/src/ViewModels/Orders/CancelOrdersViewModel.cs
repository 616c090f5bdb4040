/*
 * Cancels orders shown in a grid at several scopes, or all orders at once through the funnel. Each
 * command is a private async method exposed as a relay command; it picks active SWOrderDTO rows
 * from the grid and passes them to the orders source's CancelOrders, tagged as coming from the
 * cancel-orders view. A failure in any command is logged through the global UI logger with the
 * method's name and is not rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Orders
{
    public partial class CancelOrdersViewModel : ViewModelBase
    {
        private readonly OrdersDTOSource _ordersSource;
        private readonly DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> _grid;
        private readonly ISWFunnel _swFunnel;
        /// <summary>
        /// Set only in the constructor; no method in this class reads it.
        /// </summary>
        public bool AllowGlobalCancelAll { get; private set; }

        public CancelOrdersViewModel(OrdersDTOSource ordersSource, DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> grid, ISWFunnel swFunnel, bool allowGlobalCancelAll)
        {
            _ordersSource = ordersSource;
            _grid = grid;
            _swFunnel = swFunnel;
            AllowGlobalCancelAll = allowGlobalCancelAll;
        }

        [RelayCommand]
        private async Task CancelSelected()
        {
            try
            {
                // The lambda gives the helper the grid's descendant rows for a key, so the
                // selected rows resolve into child items; inactive children are filtered out
                // before cancelling.
                var (children, next) = await SWDataGridHelpers.GetChildItemsForAction<SWOrderDTO, int>(_grid.SelectedRows.ToList(), k => _grid.Grid.GetDescendantRows(k));
                var result = await _ordersSource.CancelOrders(children.Where(x => x.IsActive).ToList(), OrderCreationSource.CancelOrdersView);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(CancelSelected));
            }
        }

        [RelayCommand]
        private async Task CancelSells()
        {
            try
            {
                // ReadRows runs the filter over the grid's rows and returns the matching row
                // wrappers. Null entries, non-data rows and rows whose payload is not an
                // SWOrderDTO are skipped, as are inactive and buy orders.
                var r = _grid.Grid.ReadRows((r) =>
                        {
                            return r.Where(x => x != null && x.IsDataRow && x.Row is SWOrderDTO result && result.IsActive && result.BuySell == BuySell.Sell).ToList();
                        });
                        // The wrappers are unwrapped to their SWOrderDTO payloads here, outside
                        // the read.
                        await _ordersSource.CancelOrders(r.Select(x => x.Row).OfType<SWOrderDTO>().ToList(), OrderCreationSource.CancelOrdersView);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(CancelSells));
            }
        }

        [RelayCommand]
        private async Task CancelBuys()
        {
            try
            {
                // Same filter as CancelSells with the side set to Buy, but the projection to DTOs
                // happens inside the read.
                var r = _grid.Grid.ReadRows((r) =>
                            r.Where(x => x != null && x.IsDataRow && x.Row is SWOrderDTO result && result.IsActive && result.BuySell == BuySell.Buy).Select(x => x.Row).OfType<SWOrderDTO>().ToList()
                        );
                await _ordersSource.CancelOrders(r, OrderCreationSource.CancelOrdersView);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(CancelBuys));
            }
        }

        [RelayCommand]
        private async Task CancelAll()
        {
            try
            {
                // No side filter, so every active order row in the grid is cancelled, both buys
                // and sells.
                var r = _grid.Grid.ReadRows((r) =>
                            r.Where(x => x != null && x.IsDataRow && x.Row is SWOrderDTO result && result.IsActive).Select(x => x.Row).OfType<SWOrderDTO>().ToList()
                        );
                await _ordersSource.CancelOrders(r, OrderCreationSource.CancelOrdersView);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(CancelAll));
            }
        }

        [RelayCommand]
        private async Task GlobalCancelAll()
        {
            try
            {
                // Goes through the funnel instead of the grid, so it is not limited to the rows
                // shown.
                await _swFunnel.CancelAllOrders();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(GlobalCancelAll));
            }
        }
    }
}
