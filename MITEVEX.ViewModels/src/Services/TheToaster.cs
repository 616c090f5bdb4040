/*
 * Turns notifications from the notification service into toasts in the main window. The
 * constructor subscribes one handler per notification stream, and each handler builds either a
 * toast view model or a plain message and hands it to the toast service with a kind, a severity
 * and sometimes a string id. Order toasts take the order id and algo toasts the algo guid, and
 * that guid string is also what an algo handoff dismisses. Clicking an algo toast opens an
 * insights dialog for the session algo, and the dialog's view model is disposed once the dialog
 * completes. The subscription handles are discarded, so the handlers stay attached for as long as
 * the streams run.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Toasts;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.Services
{
    /// <summary>
    /// All the various toasts that appear in the bottom right corner of the main window.
    /// </summary>
    public class TheToaster
    {
        private readonly IToastService _toastService;
        private readonly INotificationService _notificationService;
        private readonly IExecutionAlgoManager _algoManager;
        private readonly OrdersDTOSource _ordersDTOSource;
        private readonly UIAlgoRepresentationSource _algoSource;
        private readonly DataGridConfigurationManager _dataGridConfigurationManager;
        private readonly IBufferManager _bufferManager;
        private readonly IClassificationHelper _classificationHelper;
        private readonly UIAutomationRepresentationSource _automationSource;
        private readonly ITabManager _tabManager;
        private IDiagnosticTool _diagnosticTool;
        public TheToaster(IToastService toastService, INotificationService notificationService, IExecutionAlgoManager algoManager, OrdersDTOSource ordersDTOSource, UIAlgoRepresentationSource algoSource, DataGridConfigurationManager dataGridConfigurationManager, IBufferManager bufferManager, IClassificationHelper classificationHelper, UIAutomationRepresentationSource automationSource, ITabManager tabManager, IDiagnosticTool diagnosticTool)
        {
            _toastService = toastService;
            _notificationService = notificationService;
            _algoManager = algoManager;
            _ordersDTOSource = ordersDTOSource;
            _algoSource = algoSource;
            _dataGridConfigurationManager = dataGridConfigurationManager;
            _bufferManager = bufferManager;
            _classificationHelper = classificationHelper;
            _automationSource = automationSource;
            _tabManager = tabManager;
            _diagnosticTool = diagnosticTool;

            // Command handed to every insights dialog; it only shows a not-implemented dialog and
            // logs a warning, and any exception is logged instead of rethrown so the command
            // itself does not fault.
            _createNewDMACommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () => {
                try
                {
                    await DesktopServices.WindowDialogService.Show("Not Implemented", "This feature has not been implemented. Please send a feature request.");
                    await GlobalServices.Logger.Warn("User attempted to trade DMA from the algo orders opened from AlgoInsights from the Feedback window. This has not yet been implemented - Devs Investigate");
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error_UI(e, ".ctor");
                }
            });
          
            // App feedback sent by an ApiKeyDTO gets no toast; all other app feedback is shown
            // with the false flag, so a success level appears as an info toast.
            _notificationService.OnAppFeedback.Where(x => x.Feedback.Sender is ApiKeyDTO==false).Do(x => DoSimpleToast(x.Info, false)).Subscribe();
            // Position_Instant_Singular feedback is filtered out here, so DoTradeFeedback never
            // receives it.
            _notificationService.OnTradeFeedback
                .Where(x=>x.Feedback.TradeType!=TradeType.Position_Instant_Singular)
                .Do(DoTradeFeedback).Subscribe();

            _notificationService.OnTransferFeedback.Do(x => DoSimpleToast(x.Info)).Subscribe();
            _notificationService.OnPositionModeFeedback.Do(x => DoSimpleToast(x.Info)).Subscribe();
            _notificationService.OnMarginAndLeverageFeedback.Do(x => DoSimpleToast(x.Info)).Subscribe();

            // Algo orders reach DoOrderUpdate too but are dropped there.
            _notificationService.OnOrderStateChanged.Do(DoOrderUpdate).Subscribe();

            _notificationService.OnAlgoNotification.Do(DoAlgoNotification).Subscribe();

            _notificationService.OnAutomationNotification.Do(DoAutomationNotification).Subscribe();
        }

        private void DoTradeFeedback(TradeFeedbackNotification notification)
        {
            // Bundled and concentric trades get a rich toast whose kind and severity follow the
            // view model's IsSuccessful; every other trade type falls back to the plain text
            // toast.
            switch (notification.Feedback.TradeType)
            {
                case TradeType.Position_Instant_Bundled:
                case TradeType.Concentric:
                {
                    var vm = new TradeFeedbackToastViewModel(notification);

                    var kind = vm.IsSuccessful ? ToastKind.Order : ToastKind.Error;
                    var severity = vm.IsSuccessful ? ToastSeverity.Success : ToastSeverity.Error;
                    _toastService.Show(kind, vm, severity: severity);

                    break;
                }
                default:
                    DoSimpleToast(notification.Info);
                    break;
            }
        }

        /// <summary>
        /// Click handler for algo toasts, where state is the algo guid given to Show; a state that
        /// is not a Guid, or a guid with no session algo, does nothing.
        /// </summary>
        private async Task ShowAlgoInsights(object? state)
        {
            if (state is not Guid guid ||
                !_algoManager.TryGetSessionAlgo(guid, out var sessionAlgo))
            {
                return;
            }

            // Declared outside the try so the finally block can dispose it; it stays null if
            // construction throws.
            AlgoInsightsViewModel? viewModel = null;
            try
            {
                viewModel = new AlgoInsightsViewModel(_algoManager, sessionAlgo, _ordersDTOSource, _algoSource,
                    _dataGridConfigurationManager, _bufferManager, _classificationHelper, _createNewDMACommand, _automationSource, _tabManager, _diagnosticTool);

                // Awaiting Item2 holds the method until the dialog completes, so disposal in
                // finally never runs while the dialog is still open.
                await DesktopServices.WindowDialogService.Show(viewModel,
                    new DialogSize(1110, 815)).Item2;
            }
            catch (Exception e1)
            {
                await GlobalServices.Logger.Error_UI(e1, "ShowAlgoInsights");
            }
            finally
            {
                // Disposal errors are logged separately so they cannot escape the finally block
                // out of the click handler.
                try
                {
                    viewModel?.Dispose();
                }
                catch (Exception e2)
                {
                    await GlobalServices.Logger.Error_UI(e2, "ShowAlgoInsights");
                }
            }
        }

        private void DoAutomationNotification(AutomationNotification notification)
        {
            var vm = new AutomationToastViewModel(notification.Name, notification.Message);
            // Automation toasts are shown with neither an id nor a click action.
            _toastService.Show(ToastKind.Automation, vm, severity: ToastSeverity.Barney);
        }

        private void DoAlgoNotification(AlgoNotification notification)
        {
            // A handoff shows nothing; it only removes the toast keyed by this algo's guid.
            if (notification.Type is AlgoNotificationType.Try_Handoff_Order)
            {
                _toastService.Dismiss($"{notification.AlgoInfo.AlgoGuid}"); // dismiss the finished algo notification because there might be trade feedback for the algo launching another algo below right underneath
                return;
            }

            var buysell = ExchangeUtils.GetBuySellFromOrderSide(notification.OrderSide);
            // Only Exception notifications get error severity; every other notification type is
            // shown as success.
            var isError = notification.Type is AlgoNotificationType.Exception;
            var sev = isError ? ToastSeverity.Error : ToastSeverity.Success;
            var vm = new AlgoToastViewModel(notification);
            // The guid is passed twice: as the state object given to ShowAlgoInsights on click,
            // and as the string id that a later handoff dismisses.
            _toastService.Show(ToastKind.Algo, vm, state => ShowAlgoInsights(state), notification.AlgoInfo.AlgoGuid, $"{notification.AlgoInfo.AlgoGuid}", sev);
        }

        private void DoOrderUpdate(OrderUpdateNotification notification)
        {
            // Algo orders are skipped here.
            if (notification.IsAlgoOrder)
            {
                return;
            }

            var vm = new OrderToastViewModel(SymbolDisplayValue.From(notification.Symbol, null, null), notification.FilledPercentage,
                notification.OrderState,
                notification.OrderType, notification.OrderSide);

            // Severity is success for every order state, including ones that are not fills.
            var sev = ToastSeverity.Success;
            // The id is the order id as text, so every update for one order carries the same id.
            _toastService.Show(ToastKind.Order, vm, severity: sev, id: $"{notification.OrderId}");
        }

        private void DoSimpleToast(NotificationInfo info, bool doSuccessInsteadOfInfo = true)
        {
            try
            {
                // Debug and any level not listed produce no toast.
                switch (info.Severity)
                {
                    // Success becomes an info toast only when the caller passes false, which only
                    // app feedback does.
                    case LoggerLevel.Success:
                        if (doSuccessInsteadOfInfo) // don't want to just directly say dirty for successful transfers as balances are not refreshed automatically, but require requests.
                        {
                            _toastService.Success(info.Description);
                        }
                        else
                        {
                            _toastService.Info(info.Description);
                        }

                        break;
                    case LoggerLevel.Warning:
                        _toastService.Warning(info.Description);
                        break;
                    case LoggerLevel.Error:
                        _toastService.Error(info.Description);
                        break;
                    case LoggerLevel.Debug:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Logged without app feedback: feedback comes back here as a toast, so a failing
                // toast would call itself without end.
                GlobalServices.Logger.Error(e, nameof(DoSimpleToast));
            }
        }

        #region DMA

        private readonly ICommand _createNewDMACommand;

        #endregion DMA
    }
}
