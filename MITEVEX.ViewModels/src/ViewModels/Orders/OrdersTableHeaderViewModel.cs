/*
 * Keeps the "auto clear on completed" toggle in step with the stored UI settings and removes
 * finished orders from the orders grid. The constructor builds the cancel helper, subscribes to
 * the toggle (writing each local change to the settings service) and to settings changes (applying
 * outside changes back to the toggle). `_settingsChangedIsRunning` stops values that arrive from
 * the settings service from being written back again. Turning the toggle on runs `ClearCompleted`,
 * which marks every non-active order row as cleared in the shared source. `Initialize` opens the
 * cache connection, and `Dispose` closes it and unregisters the settings handler.
 */
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Orders;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Orders
{
    public partial class OrdersTableHeaderViewModel : ViewModelBase, IDisposable
    {
        private readonly OrdersDTOSource _ordersSource;

        public OrdersGridViewModel OrdersGrid { get; }

        [ObservableProperty] public partial bool AutoClearOnCompleted { get; set; }
        [ObservableProperty] public partial CancelOrdersViewModel? CancelOrders { get; private set; }

        IDisposable? _disposable;
        bool _settingsChangedIsRunning;

        public OrdersTableHeaderViewModel(OrdersGridViewModel ordersGrid, ISWFunnel swFunnel)
        {
            _ordersSource = ordersGrid.Source;
            OrdersGrid = ordersGrid;
            CancelOrders = new(ordersGrid.Source, ordersGrid.DataGrid, swFunnel, true);
            AutoClearOnCompleted = DesktopServices.UISettingsService.GetUISettingsClone().AcknowledgedOrdersOnCompletion;

            this.WhenAnyValue(x => x.AutoClearOnCompleted)
                .Do(_ =>
                {
                    // While `OnSettingsChanged` is assigning the property, skip the write-back so
                    // an incoming value does not get stored again.
                    if (_settingsChangedIsRunning) return;

                    var ui = DesktopServices.UISettingsService.GetUISettingsClone();
                    ui.AcknowledgedOrdersOnCompletion = AutoClearOnCompleted;
                    DesktopServices.UISettingsService.UpdateTo(ui);

                    // Re-reads the stored value so the toggle shows what the service kept; if that
                    // differs, this assignment runs the handler once more.
                    AutoClearOnCompleted = DesktopServices.UISettingsService.GetUISettingsClone().AcknowledgedOrdersOnCompletion;

                    if (AutoClearOnCompleted)
                        ClearCompleted();
                })
                .Subscribe();

            // Applies the current settings once, because the registration above only reacts to
            // later changes.
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.MainViewModelProperty, OnSettingsChanged);
            OnSettingsChanged(DesktopServices.UISettingsService.GetUISettingsClone());
        }

        Task OnSettingsChanged(UISettingsDTO settings)
        {
            // The flag is only set for the duration of the assignment, which triggers the
            // `WhenAnyValue` handler.
            _settingsChangedIsRunning = true;
            AutoClearOnCompleted = settings.AcknowledgedOrdersOnCompletion;
            _settingsChangedIsRunning = false;
            return Task.CompletedTask;
        }

        [RelayCommand]
        void ClearCompleted()
        {
            try
            {
                // Does nothing until the grid is ready, so a toggle set during construction clears
                // nothing.
                if (!OrdersGrid.DataGrid.IsInitialized) return;

                // Keeps data rows whose order is no longer active, then only those whose row
                // object is an `SWOrderDTO`.
                List<SWOrderDTO> rows = OrdersGrid.DataGrid.Grid.ReadRows(
                            r => r.Where(x => x.IsDataRow && !x.Row.IsActive)
                                .ToList())
                        .Select(x => x.Row)
                        .OfType<SWOrderDTO>()
                        .ToList();

                _ordersSource.MarkAsClearedFromOrders(rows);
            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown, so a failing clear does not escape the
                // command or the toggle handler.
                GlobalServices.Logger.Error_UI(ex, $"ClearCompleted");
            }
        }

        public Task Initialize()
        {
            // The subscription is stored so `Dispose` can end it.
            _disposable = _ordersSource.Cache.Connect().Subscribe();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _disposable?.Dispose();
            // Unregisters by passing the same handler with the `RemoveSubscription` type.
            DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.RemoveSubscription, OnSettingsChanged);
        }
    }
}
