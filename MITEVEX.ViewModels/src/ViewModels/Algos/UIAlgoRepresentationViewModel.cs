/*
 * Backs one row of the algo grid, which may be a single execution algo or a group row, and turns
 * the row's projected column values into bindable properties, display flags and commands.
 * ApplyPresentationCore copies each projected column into a property, and the Observe methods
 * expose those properties as streams. The constructor combines some of those streams into state
 * flags, action flags, the unacknowledged failed-order count and the enabled state of
 * ActionCommand. The commands and context-menu items act on this row's session algo or on the
 * session algos under the grid selection, handing the work to the grid's algo provider, the
 * execution algo manager, dialogs and notifications. SetServices must run before any of this has
 * an effect, because until then AlgoGridViewModel and the service fields are null and the guards
 * return early.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using ReactiveUI.Binding.Observables;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Algos;
using MITEVEX.Utilities.Buffers;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Algos;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Common;
using Environment = System.Environment;
using ReactiveCommand = ReactiveUI.ReactiveCommand;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public sealed partial class UIAlgoRepresentationViewModel
    : VirtualizedRowViewModel<UIAlgoRepresentation, Guid>, IMenuItemsProvider
{
    //Algo Manager dependency
    private IExecutionAlgoManager? _executionAlgoManager;
    /// <summary>
    /// The orders source, the configuration manager, the buffer manager and the classification
    /// helper are filled only by SetServices. They are all required before the Details menu item
    /// will build its insights view. The configuration manager is also checked by
    /// MoveToAutomations.
    /// </summary>
    private OrdersDTOSource? _ordersDtoSource;
    private DataGridConfigurationManager? _dataGridConfigurationManager;
    private IBufferManager? _bufferManager;
    private IClassificationHelper? _classificationHelper;
    /// <summary>
    /// GotToAutomationCommand needs this provider to find the automation that created the algo.
    /// MoveToAutomations passes it on with a null-forgiving operator, and the Details view receives
    /// it without a null check.
    /// </summary>
    private UIAutomationRepresentationSource? _automationProvider;
    /// <summary>
    /// GotToAutomationCommand uses the tab manager to open and find the automations document. It is
    /// also handed to the Details view.
    /// </summary>
    private ITabManager? _tabManager;
    /// <summary>
    /// SendLogs calls RunFullDiagnostic on this tool before sending. It is not null-checked there,
    /// so SendLogs depends on SetServices having run first.
    /// </summary>
    private IDiagnosticTool? _diagnosticTool;

    /// <summary>
    /// These flags are computed in the constructor from state, history, unfilled status and the
    /// action text.
    /// </summary>
    [ObservableProperty] private bool _isStateNotRunning;
    /// <summary>
    /// This flag and IsStateUnfilledOrders split ERROR and DISRUPTED on the unfilled value, so they
    /// can never both be true. For example, ERROR with unfilled true sets only
    /// IsStateUnfilledOrders.
    /// </summary>
    [ObservableProperty] private bool _isStateErrorOrDisrupted;
    [ObservableProperty] private bool _isStateUnfilledOrders;
    [ObservableProperty] private bool _isStateRunning;
    [ObservableProperty] private bool _isStateReady;
    /// <summary>
    /// Each action flag follows ActionText alone. Loading and null match none of the five groups,
    /// so a row whose action is Loading has all five action flags false.
    /// </summary>
    [ObservableProperty] private bool _isActionStart;
    [ObservableProperty] private bool _isActionStopOrLoadError;
    [ObservableProperty] private bool _isActionCancelOrdersOrSendLogs;
    [ObservableProperty] private bool _isActionArchiveOrLoadOrDelete;
    [ObservableProperty] private bool _isActionNoneOrUnknown;
    /// <summary>
    /// Failed minus acknowledged, recomputed whenever either count changes.
    /// </summary>
    [ObservableProperty] private int? _numberOfUnacknowledgedFailedOrders;

    /// <summary>
    /// This stays null until SetServices runs, which is why callers check it despite the
    /// non-nullable type.
    /// </summary>
    public AlgoGridViewModel AlgoGridViewModel { get; private set; }

    /// <summary>
    /// False when the row has no session algo.
    /// </summary>
    public bool CreatedByAutomation =>
        Row?.SessionAlgo is not null &&
        Row.SessionAlgo.GetAlgoInfo().CreationSource.ContainsOrderActionSource(OrderCreationSource.Automation);

    /// <summary>
    /// The constructor first wires three pipelines over this instance's own properties: the state
    /// flags, the action flags and the unacknowledged count. It also builds the canCommand stream
    /// that enables ActionCommand. Then it creates the commands. The properties these pipelines
    /// read are set only in ApplyPresentationCore, so the flags move when a new projection is
    /// applied.
    /// </summary>
    public UIAlgoRepresentationViewModel()
    {
        // Combine the three streams so any change triggers the state computation
        ObserveIsHistorical()
            .CombineLatest(ObserveLastKnownState(), ObserveHadUnfilledOrders(),
                (h, s, q) => (hist: h, state: s, unfilled: q))
            .Do(x =>
            {
                // A null IsHistorical or HadUnfilledOrders counts as false, so a row whose
                // projection has not filled these columns yet is treated as live with no unfilled
                // orders.
                bool hist = x.hist ?? false;
                bool unfilled = x.unfilled ?? false;

                // ---- OR logic ----
                IsStateNotRunning =
                    x.state == AlgorithmState.NEW && hist ||
                    x.state == AlgorithmState.START ||
                    (x.state == AlgorithmState.READY && hist) ||
                    x.state == AlgorithmState.STOPPING;

                // Error/Disrupted only shown when unfilled === false
                IsStateErrorOrDisrupted =
                    (x.state is AlgorithmState.ERROR or AlgorithmState.DISRUPTED) && !unfilled;

                // Unfilled Orders only when unfilled is true
                IsStateUnfilledOrders =
                    (x.state is AlgorithmState.RUNNING or AlgorithmState.ERROR or AlgorithmState.DISRUPTED)
                    && unfilled;

                // RUNNING on a historical row sets none of NotRunning, Running or Ready, although
                // it can still set IsStateUnfilledOrders when unfilled is true. A null state
                // leaves every state flag false.
                IsStateRunning =
                    x.state == AlgorithmState.RUNNING && !hist;

                // For READY the history value decides between this flag and IsStateNotRunning, so
                // exactly one of the two is true.
                IsStateReady =
                    x.state == AlgorithmState.READY && !hist;
            })
            .Subscribe();

        // This pipeline is separate from the state flags and reacts only to ActionText. A null
        // ActionText leaves all five action flags false.
        ObserveActionText()
            .Do(x =>
            {
                IsActionArchiveOrLoadOrDelete =
                    x == AlgoButtonText.Archive || x == AlgoButtonText.Load ||
                    x == AlgoButtonText.ArchiveAndDelete;
                IsActionStopOrLoadError =
                    x == AlgoButtonText.Stop || x == AlgoButtonText.LoadError;
                IsActionStart =
                    x == AlgoButtonText.Start;
                IsActionCancelOrdersOrSendLogs =
                    x == AlgoButtonText.CancelOrders || x == AlgoButtonText.SendLogs;
                IsActionNoneOrUnknown =
                    x == AlgoButtonText.None || x == AlgoButtonText.Unknown;
            })
            .Subscribe();

        // The command is enabled unless the action is None, Loading, LoadError or Unknown. A null
        // ActionText passes every "is not" test, so it enables the command and then reaches the
        // default branch of the switch.
        var canCommand = ObserveActionText()
            .Select(c => ActionText is not AlgoButtonText.None and not AlgoButtonText.Loading
                and not AlgoButtonText.LoadError and not AlgoButtonText.Unknown);

        // Null counts become 0 before subtracting. For example, 5 failed and 2 acknowledged give
        // 3. Two nulls give 0 rather than null, and 1 failed with 2 acknowledged gives -1.
        ObserveNumberOfFailedOrders()
            .CombineLatest(ObserveNumberOfAcknowledgedFailedOrders(),
                (failed, acknowledged) => (failed, acknowledged))
            .Select(x => (x.failed ?? 0) - (x.acknowledged ?? 0))
            .Do(x => { NumberOfUnacknowledgedFailedOrders = x; })
            .Subscribe();

        // The row's main action button runs through this command. It first resolves the target
        // algos and then dispatches on ActionText. Every exception inside, including the manager
        // guard's throw and the aggregated failures from concurrent starts or stops, reaches the
        // single catch at the end and is logged rather than rethrown.
        ActionCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // Before SetServices runs there is no manager. This throw is logged by the catch
                // below.
                if (_executionAlgoManager is null)
                {
                    throw new Exception("Execution algo manager not set. Call Set Services first.");
                }

                // Unlike the manager check above, this early return logs nothing.
                if (AlgoGridViewModel is null)
                {
                    return;
                }

                // A group row acts on every descendant of the current grid selection that has a
                // session algo. A plain row acts only on itself. A plain row with no session algo
                // yields null.
                var selectedAlgos = IsGroup
                    ? (await SWDataGridHelpers
                        .GetChildItemsForAction(
                            AlgoGridViewModel.DataGrid.SelectedRows.ToList(),
                            x => AlgoGridViewModel.DataGrid.Grid.GetDescendantRows(x)))
                    .Item1
                    .Where(x => x.SessionAlgo is not null)
                    .ToList()
                    : Row?.SessionAlgo is not null
                        ? new List<UIAlgoRepresentation> { Row }
                        : null;

                // This covers both null and empty. The log names this row's AlgoGuid even when the
                // selection came from a group.
                if (selectedAlgos is not { Count: > 0 })
                {
                    await GlobalServices.Logger.LogErrorMessageOnce($"Algo {AlgoGuid} is not a session algo.");
                    return;
                }

                // ActionText is read when the command runs, not when it was enabled. A change in
                // between dispatches the action that is current at execution time.
                switch (ActionText)
                {
                    // Archive hands over session algos rather than rows. ArchiveAlgos then skips
                    // any algo that is running, with one dialog per skipped algo.
                    case AlgoButtonText.Archive:
                        await ArchiveAlgos(selectedAlgos.Select(x => x.SessionAlgo!).ToList());
                        break;
                    // ArchiveAndDelete is passed on to the grid's algo provider together with the
                    // manager. No running-state check is made here.
                    case AlgoButtonText.ArchiveAndDelete:
                        await ArchiveAndDeleteAlgos(selectedAlgos.Select(x => x.SessionAlgo!).ToList());
                        break;
                    case AlgoButtonText.Start:
                        // Item1 is the sleep setting and Item3 is the AC line status, matching the
                        // parameters IsRiskState expects.
                        var acLineStatus = await DesktopServices.SleepHelper.ComputerIsSetToSleep();
                        var riskState = IsRiskState(acLineStatus.Item1, acLineStatus.Item3);
                        // ConfirmRiskIfNeeded returns true without showing anything when there is
                        // no risk. A false result means the user declined one of the two dialogs,
                        // so nothing starts.
                        var startResult = await ConfirmRiskIfNeeded(riskState, true);
                        if (startResult == false)
                        {
                            break;
                        }
                        // The risk has already been confirmed once for the whole selection at this
                        // point, so no further dialog appears inside the loop.
                        var startTasks = new List<Task>();
                        foreach (var x in selectedAlgos)
                        {
                            // selectedAlgos was already filtered to rows with a session algo, and
                            // a plain row is added only when it has one, so this check always
                            // passes in practice.
                            if (x.SessionAlgo is not null)
                            {
                                if (riskState)
                                {
                                    // Each algo gets its own sleep-risk notification before it is
                                    // started, so a group start produces one warning per algo.
                                    ReportSleepRiskStart(x.ExchangeName, x.AlgoName, x.AccountName);
                                }
                                // All starts are launched before any is awaited, so they run
                                // concurrently. Task.WhenAll waits for every start to finish, even
                                // when some fail.
                                startTasks.Add(x.SessionAlgo.Start());
                            }
                        }

                        // Start failures come out of this await and go to the outer catch, which
                        // logs them. An algo that did start is not stopped again when another one
                        // fails.
                        await Task.WhenAll(startTasks).WithAggregatedExceptions();
                        break;
                    // Stop works like Start: every selected algo is stopped concurrently with the
                    // USER reason. Stop shows no risk or confirmation dialog.
                    case AlgoButtonText.Stop:
                        var stopTasks = new List<Task>();
                        foreach (var x in selectedAlgos)
                        {
                            if (x.SessionAlgo is not null)
                            {
                                stopTasks.Add(x.SessionAlgo.Stop(AlgorithmStopReason.USER));
                            }
                        }

                        await Task.WhenAll(stopTasks).WithAggregatedExceptions();
                        break;
                    // canCommand disables the command for LoadError. This case is reached only if
                    // ActionText changes to LoadError between enabling and execution, and then
                    // nothing happens.
                    case AlgoButtonText.LoadError:
                        break;
                    case AlgoButtonText.Load:
                        // The key service comes from the grid's algo provider and supplies the key
                        // file manager, the lookup source and the preload service used below.
                        var apiKeyService = AlgoGridViewModel.AlgoProvider.ApiKeyWithExchangeSource;
                        // Keys are looked up only after the key file is unlocked. If unlocking
                        // does not succeed, no lookup, notification or load happens.
                        var keysLoaded = await KeyLoaderHelper.EnsureKeyFileUnlocked(apiKeyService.KeyFileManager);
                        if (!keysLoaded)
                        {
                            break;
                        }

                        // Keys are collected first and loaded together once the loop ends, not one
                        // per algo.
                        var keys = new List<ApiKeyDTO>();
                        foreach (var x in selectedAlgos)
                        {
                            // A missing key is reported for that algo only. The loop continues, so
                            // the other selected algos still contribute their keys.
                            var apiKeyDto = KeyLoaderHelper.TryGetApiKeyDto(apiKeyService, x.ApiKeyUniqueId,
                                x.ApiKeyWithExchange);
                            if (apiKeyDto is not null)
                            {
                                keys.Add(apiKeyDto);
                            }
                            else
                            {
                                await GlobalServices.Logger.Error($"Could not find Api Key associated with algo: {x.ExchangeName} {x.AlgoName}");
                                // The error is logged and also pushed as a manual notification
                                // under the algo's exchange, so the user sees which account's key
                                // is missing.
                                DesktopServices.NotificationService.PushManualNotification(LoggerLevel.ERROR,
                                    x.ExchangeName,
                                    "Could not find Api Key for Algo",
                                    $"Could not find Key for account: {x.AccountName} associated with algo: {x.ExchangeName} {x.AlgoName}. Did you change Api Key files?",
                                    DateTime.Now);
                            }
                        }

                        // Distinct relies on ApiKeyDTO equality to collapse keys shared by several
                        // selected algos. Algos whose key lookup failed are already excluded from
                        // this list.
                        await KeyLoaderHelper.LoadKeysWithChecks(keys.Distinct().ToList(),
                            apiKeyService.ApiKeyPreLoadService, apiKeyService.KeyFileManager);
                        // Loading happens even when some algos' keys were not found, using only
                        // the keys that were.
                        break;
                    case AlgoButtonText.CancelOrders:
                        // Cancels run one algo at a time. Each result refreshes that row's
                        // HadUnfilledOrders, which feeds the state flags computed in this
                        // constructor.
                        foreach (var x in selectedAlgos)
                        {
                            if (x.SessionAlgo is not null)
                            {
                                // The cancel call returns fresh algo info. The row's flag is
                                // therefore taken from the state after cancelling, before the next
                                // algo is processed.
                                var algoInfo = await x.SessionAlgo.CancelAllOpenOrdersForAlgoInTerminalStateAndReturnAlgoInfo();
                                x.UpdateHadUnfilledOrders(algoInfo.HadUnfilledOrders);
                            }
                        }

                        break;
                    case AlgoButtonText.SendLogs:
                        // Sending logs works on a single row. A group row showing SendLogs does
                        // nothing here.
                        if (!IsGroup)
                        {
                            await SendLogs();
                        }

                        break;
                    // This branch is reached by any value without a case, such as None, Loading,
                    // Unknown or null, when the command runs anyway.
                    default:
                        await GlobalServices.Logger.Warn($"Unknown button action {ActionText}");
                        break;
                }
            }
            catch (Exception e)
            {
                // This catch logs through Error, while the other commands use Error_UI with a
                // source name.
                await GlobalServices.Logger.Error(e);
            }
        }, canCommand);

        // The latest feedback object is shown in the generic details dialog, titled with the algo
        // name. Errors are logged with the constructor name as their source, because the lambda is
        // created there.
        FeedbackCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // A row without a session algo or feedback shows no dialog.
                var feedbackDto = Row.SessionAlgo?.GetFeedbackBase();
                if (feedbackDto is not null)
                {
                    await ContextMenuHelpers.ShowDetailsDialog(feedbackDto, $"{AlgoName} Latest Feedback");
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, ".ctor");
            }
        });

        // Info uses the same generic details dialog as feedback, but shows the algo info object.
        // Like feedback, it reads Row directly and logs any failure.
        InfoCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // A row without a session algo shows no dialog.
                var algoInfo = Row.SessionAlgo?.GetAlgoInfo();
                if (algoInfo is not null)
                {
                    await ContextMenuHelpers.ShowDetailsDialog(algoInfo, $"{AlgoName} Info");
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, ".ctor");
            }
        });

        // This command shows the full feedback in a resizable window and lets the user acknowledge
        // failed orders, and stopping is also offered when the algo was running. It logs failures
        // under the constructor name.
        ViewErrorsCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // Historical rows and rows without a session algo have no live feedback to review,
                // so the command exits.
                if (Row?.SessionAlgo is null || Row.IsHistorical)
                {
                    return;
                }

                // Info, parameters and the creation-time account instrument are read up front,
                // though only the info and the instrument are used in the dialog below. The
                // instrument may be null, in which case the title's symbol slot stays blank.
                var algoInfo = Row.SessionAlgo.GetAlgoInfo();
                var paramsBase = Row.SessionAlgo.GetParamsBase();
                var accountInstrument = Row.SessionAlgo.GetAccountInstrumentAtCreation();

                var algoFeedback = new AlgoFeedbackViewModel(Row.SessionAlgo, false);
                var algoState = algoInfo.State;
                // The algo state is read once, before the dialog opens. The buttons and the later
                // Stop decision both use that snapshot, even if the algo changes state while the
                // dialog is open.
                var exitStateTask = algoState == AlgorithmState.RUNNING;
                // With a RUNNING snapshot the buttons read Stop Algo and Acknowledge & Continue.
                // Otherwise YesText is Acknowledge and NoText is null. The window opens at 600 by
                // 400 and cannot shrink below 300 by 200.
                var feedbackDialogConfig = new WindowDialogConfig
                {
                    Title = $"Full Feedback - {algoInfo.AlgoName} - {accountInstrument?.SymbolExchange}",
                    Content = algoFeedback,
                    YesText = exitStateTask ? "Stop Algo" : "Acknowledge",
                    NoText = exitStateTask ? "Acknowledge & Continue" : null,
                    InitialSize = new DialogSize(600, 400),
                    MinimumSize = new DialogSize(300, 200)
                };

                var feedbackResult = await DesktopServices.WindowDialogService.ShowDialog(feedbackDialogConfig);

                // Either button acknowledges the failed orders. Closing the dialog any other way
                // acknowledges nothing. When the snapshot was RUNNING, Yes also stops the algo
                // before acknowledging.
                if (feedbackResult is DialogResult.Yes or DialogResult.No)
                {
                    // When the snapshot was not RUNNING, Yes only acknowledges.
                    if (feedbackResult == DialogResult.Yes && exitStateTask)
                    {
                        await Row.SessionAlgo!.Stop(AlgorithmStopReason.USER);
                    }

                    // Acknowledgement runs after any stop. If Stop throws, control jumps to the
                    // catch and the failed orders stay unacknowledged.
                    await Row.SessionAlgo!.AcknowledgeFailedAlgoOrders();
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, ".ctor");
            }
        });

        // This command opens the automations tab and selects the automation that created this
        // algo. A missing row, algo, provider or tab manager ends silently, whereas a missing
        // automation shows a dialog.
        GotToAutomationCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                if (Row?.SessionAlgo is null || _automationProvider is null || _tabManager is null)
                {
                    return;
                }

                // The automation is looked up by this algo's guid. If none is found, the user is
                // told and no tab is opened.
                if (!_automationProvider.AutomationManager.TryGetAutomationWorkerFromAlgoGuid(
                        Row.SessionAlgo.GetAlgoGuid(), out IAutomationWorker? automation))
                {
                    await DesktopServices.WindowDialogService.ShowDialog("No Automation Found",
                        "The automation that created this algo could not be found.", "OK");
                    return;
                }

                // The tab is created first if needed, so FindTab can locate the automations
                // document.
                _tabManager.SelectOrCreateTab(typeof(AutomationsDocumentViewModel));
                // If FindTab returns something other than an automations document, or one whose
                // Content is null, the tab still opens but no row is selected.
                var doc = _tabManager.FindTab(doc => doc is AutomationsDocumentViewModel);

                if (doc is AutomationsDocumentViewModel automationsDoc && automationsDoc.Content is not null)
                {
                    // The latest automation model is fetched only after the tab exists. Its Id is
                    // the key used to find the row in the automations grid.
                    var automationModel = await automation.GetLatestAutomationModel();
                    // The automation row is matched by the id of its latest model. If no row
                    // matches, the tab still opens and the selection stays as it was.
                    var row = automationsDoc.Content.AutomationGrid.DataGrid.Rows.FirstOrDefault(row =>
                        row.Row?.AutomationId == automationModel.Id);
                    if (row is not null)
                    {
                        automationsDoc.Content.AutomationGrid.DataGrid.SelectSingle(row);
                    }
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, ".ctor");
            }
        });
    }

    /// <summary>
    /// The notification includes the account only when one is given. The log line never includes
    /// it.
    /// </summary>
    internal static void ReportSleepRiskStart(ExchangeName exchangeName, ExecutionAlgoName? algoExecutionName, string? accountName)
    {
        // Only null selects the shorter message. A non-null account name is always included.
        var message = accountName is null
            ? $"Algo: {exchangeName} {algoExecutionName} was started in sleep-risk mode."
            : $"Algo: {exchangeName} {algoExecutionName} for account: {accountName} was started in sleep-risk mode.";

        // The notification is raised at WARNING level and carries the exchange name passed in.
        DesktopServices.NotificationService.PushManualNotification(
            LoggerLevel.WARNING,
            exchangeName,
            "Algo started in Sleep-risk Mode",
            message,
            DateTime.Now);

        // Warn is not awaited because this method is synchronous. It returns before the log write
        // finishes.
        GlobalServices.Logger.Warn($"Algo: {exchangeName} {algoExecutionName} was started in Sleep-risk Mode.");
    }


    /// <summary>
    /// A null sleep setting counts as not set to sleep. Running on battery alone is enough to count
    /// as risk.
    /// </summary>
    internal static bool IsRiskState(bool? isSetToSleep, ACLineStatus acLineStatus)
    {
        // Worked cases: (null, AC power) gives false, (false, Battery) gives true, and (true, any
        // status) gives true.
        return isSetToSleep == true || acLineStatus == ACLineStatus.Battery;
    }

    /// <summary>
    /// Starting an algo under risk takes two consecutive Yes answers. Any other result from either
    /// dialog aborts. When there is no risk, or the call is not a start, it returns true at once.
    /// </summary>
    internal static async Task<bool> ConfirmRiskIfNeeded(bool isRisk, bool isStartingAlgo)
    {
        // In this class the only caller passes true for isStartingAlgo, so here only the risk
        // value decides whether any dialog appears.
        if (!isRisk || !isStartingAlgo) return true;

        // First modal
        var firstVm = new SleepSettingsDialogViewModel();
        // The first dialog hosts the sleep-settings view model and offers Accept Risk and Continue
        // or Cancel.
        var firstResult = await DesktopServices.WindowDialogService.ShowDialog(
            "Power and Sleep Settings Detected",
            firstVm,
            "Accept Risk and Continue",
            "Cancel"
        );

        // Cancel, closing the window or any other result counts as declining, and the second
        // dialog is never shown.
        if (firstResult != DialogResult.Yes)
            return false;

        // Second modal
        var secondVm = new SleepSettingsFinalConfirmationDialogViewModel();
        // The second dialog asks for a final confirmation with Start Process or Cancel. Both
        // dialogs must return Yes.
        var secondResult = await DesktopServices.WindowDialogService.ShowDialog(
            "Continue Despite Sleep Risk?",
            secondVm,
            "Start Process",
            "Cancel"
        );

        if (secondResult != DialogResult.Yes)
            return false;

        return true;
    }

    /// <summary>
    /// The full diagnostic runs before the algo logs are sent. The result's LogsSent value is
    /// copied to the row whether the send succeeded or not.
    /// </summary>
    private async Task SendLogs()
    {
        try
        {
            if (Row.SessionAlgo is null)
            {
                return;
            }

            // The dialog view model collects the user's description, which is read back as
            // UserText after the dialog closes.
            var inputBox = new SendLogsDialogViewModel(null, "Algo");
            var result = await DesktopServices.WindowDialogService.ShowDialog("Report an Issue", inputBox,
                "Send to Developers", "Cancel", new DialogSize(450, 550));
            // Any result other than Yes sends nothing and runs no diagnostic.
            if (result == DialogResult.Yes)
            {
                // Needs SetServices to have supplied the diagnostic tool.
                await _diagnosticTool!.RunFullDiagnostic();
                // The text the user typed goes with the logs. The diagnostic run has finished by
                // the time this call starts.
                var sendLogsFeedback = await Row.SessionAlgo.SendAlgoLogs(inputBox.UserText!);

                // Schedule onto the ReactiveUI main thread to avoid UI-thread issues.
                RxApp.MainThreadScheduler.Schedule(() => { Row.LogsSent = sendLogsFeedback.AlgoInfo.LogsSent; });

                // The user gets a dialog either way. The failure dialog includes the error message
                // returned with the feedback.
                if (sendLogsFeedback.Success)
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Successfully Sent",
                        "Algo cache sent successfully", "OK");
                }
                else
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Failed to Send",
                        $"Report failed to send: {sendLogsFeedback.ErrorMessage}. Please send an email to support@algodesk.example",
                        "OK");
                }
            }
        }
        catch (Exception e)
        {
            // Any exception from the dialogs, the diagnostic or the send is logged under this
            // method's name, and nothing is rethrown.
            await GlobalServices.Logger.Error_UI(e, nameof(SendLogs));
        }
    }

    /// <summary>
    /// The menu is rebuilt each time it is requested, so its items follow the selection, the
    /// signed-in user and this row's running flag at that moment. An empty list comes back when the
    /// grid is not yet set or building fails.
    /// </summary>
    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
    {
        try
        {
            if (AlgoGridViewModel is null)
            {
                return Array.Empty<IMenuItemViewModel>();
            }

            // Single-row items appear only when exactly one non-group row is selected. The other
            // items act on the whole selection.
            var cellTap = AlgoGridViewModel.DataGrid.SelectedRows.Count == 1 &&
                          !AlgoGridViewModel.DataGrid.SelectedRows[0].IsGroup;
            // A missing signed-in user is treated like a guest, which later hides Send Algo Cache.
            var user = DesktopServices.Credentials.SignedInUser;
            var isGuest = user is null || user.IsGuest();

            // The list is typed as MenuItemViewModel, which is why the trade items below are
            // filtered with OfType before they are added.
            var menu = new List<MenuItemViewModel>();

            if (cellTap)
            {
                // The first single-row items are Details and Trade DMA. Trade DMA passes this
                // row's symbol as the parameter of the grid's instrument command.
                menu.AddRange(new []
                {
                    new MenuItemViewModel
                    {
                        Header = "Details",
                        IconResourceName = "iconInformation",
                        Command = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
                        {
                            // The details view model is disposed in the finally block once Show
                            // completes, whether it returned or threw. Dispose errors are logged
                            // separately so they cannot hide the first error.
                            AlgoInsightsViewModel? insightsViewModel = null;
                            try
                            {
                                try
                                {
                                    // The details view needs every service from SetServices and
                                    // the grid's instrument command. If any of them is missing,
                                    // nothing is shown.
                                    if (AlgoGridViewModel.RequestInstrumentCommand is null
                                        || Row.SessionAlgo is null
                                        || _executionAlgoManager is null
                                        || _ordersDtoSource is null
                                        || _dataGridConfigurationManager is null
                                        || _bufferManager is null
                                        || _classificationHelper is null)
                                    {
                                        return;
                                    }

                                    // The insights view gets the checked services, this row's
                                    // session algo and the grid's algo provider. The automation
                                    // provider, the tab manager and the diagnostic tool are passed
                                    // as they are, without a check.
                                    insightsViewModel = new AlgoInsightsViewModel(_executionAlgoManager,
                                        Row.SessionAlgo, _ordersDtoSource, AlgoGridViewModel.AlgoProvider,
                                        _dataGridConfigurationManager, _bufferManager, _classificationHelper,
                                        AlgoGridViewModel.RequestInstrumentCommand, _automationProvider,
                                        _tabManager, _diagnosticTool);
                                    // The awaited Show call completes before the finally block
                                    // disposes the view model, at a size of 1110 by 815.
                                    await DesktopServices.WindowDialogService.Show($"{AlgoName} Details",
                                        insightsViewModel, new DialogSize(1110, 815));
                                }
                                catch (Exception e)
                                {
                                    await GlobalServices.Logger.Error_UI(e, nameof(BuildMenuItems));
                                }
                            }
                            finally
                            {
                                try
                                {
                                    // The view model is null when the guard returned early or
                                    // construction threw, and then there is nothing to dispose.
                                    insightsViewModel?.Dispose();
                                }
                                catch (Exception e)
                                {
                                    await GlobalServices.Logger.Error_UI(e, nameof(BuildMenuItems));
                                }
                            }
                        })
                    },
                    new MenuItemViewModel
                    {
                        Header = "Trade DMA",
                        IconResourceName = "iconDmaOutline",
                        Command = AlgoGridViewModel.RequestInstrumentCommand,
                        CommandParameter = SymbolSW,
                    },
                });
                // These trade items come from the grid's instrument link provider and use this
                // row's display symbol. Any item that is not a MenuItemViewModel is dropped by
                // OfType.
                menu.AddRange(ContextMenuHelpers
                    .GetTradeInstrumentMenuItems(AlgoGridViewModel, AlgoGridViewModel.InstrumentLinkMenuProvider,
                        SymbolDisplay)
                    .OfType<MenuItemViewModel>());
            }

            // Remove is offered only when every descendant of every selected row is already a
            // favourite. All is true on an empty sequence, so with nothing selected the item reads
            // "Remove".
            var showRemoveFav = AlgoGridViewModel.DataGrid.SelectedRows
                .All(x => AlgoGridViewModel.DataGrid.Grid.GetDescendantRows(x.EffectiveKey)
                    .All(xx => DesktopServices.FavouriteInstrumentsService.IsFavourite(xx.InstrumentHashCode)));
            // Traced: if every descendant of every selected row is a favourite, the item is Remove
            // Favorite(s) with the outline icon. If even one is not, it becomes Add Favorite(s).
            menu.Add(new MenuItemViewModel
            {
                Header = showRemoveFav ? "Remove Favorite(s)" : "Add Favorite(s)",
                IconResourceName = showRemoveFav ? "iconFavoritesOutline" : "iconFavoritesFilled",
                Command = CreateCommandForSelectedAlgos(showRemoveFav ? RemoveFavourites : AddFavourites)
            });
            // The favourite item has just been added, so the count is at least one and this
            // separator is always added.
            if (menu.Count > 0)
            {
                menu.Add(MenuItemViewModel.Separator);
            }

            if (cellTap)
            {
                menu.AddRange(new []
                {
                    new MenuItemViewModel
                    {
                        // Latest Feedback and Latest Info reuse the row's FeedbackCommand and
                        // InfoCommand, so they behave exactly like the row's own buttons.
                        Header = "Latest Feedback",
                        IconResourceName = "iconMegaphoneOutline",
                        Command = FeedbackCommand
                    },
                    new MenuItemViewModel
                    {
                        Header = "Latest Info",
                        IconResourceName = "iconInformation",
                        Command = InfoCommand
                    },
                    new MenuItemViewModel
                    {
                        Header = "Parameters",
                        IconResourceName = "iconParametersOutline",
                        Command = ReactiveCommand.CreateFromTask(async () =>
                        {
                            try
                            {
                                var algoParams = Row.SessionAlgo?.GetParamsBase();
                                if (algoParams is not null)
                                {
                                    // The factory picks the parameters view model for the algo's
                                    // parameter object. It is shown in a modal dialog titled
                                    // Parameters.
                                    var parametersVM = AlgoParametersViewModelBase.Create(algoParams);
                                    await DesktopServices.WindowDialogService.ShowDialog("Parameters", parametersVM);
                                    // The parameters view model is disposed only after the dialog
                                    // has closed.
                                    parametersVM.Dispose();
                                }
                            }
                            catch (Exception e)
                            {
                                await GlobalServices.Logger.Error_UI(e, nameof(BuildMenuItems));
                            }
                        })
                    },
                    MenuItemViewModel.Separator
                });
            }

            menu.AddRange(new []
            {
                new MenuItemViewModel
                {
                    // Archive and Delete always appear, and they act on the whole selection
                    // through the row-to-algo overload.
                    Header = "Archive", IconResourceName = "iconBroom",
                    Command = CreateCommandForSelectedAlgos(ArchiveAlgos)
                },
                new MenuItemViewModel
                {
                    Header = "Delete", IconResourceName = "iconDeleteBin",
                    Command = CreateCommandForSelectedAlgos(ArchiveAndDeleteAlgos)
                }
            });
            // Guests and users who are not signed in do not get the option to send the algo cache.
            if (cellTap && !isGuest)
            {
                // This item runs the same SendLogs as the action button, including the report
                // dialog and the diagnostic.
                menu.AddRange(new []
                {
                    new MenuItemViewModel
                    {
                        Header = "Send Algo Cache",
                        IconResourceName = "iconAlertOutline",
                        Command = ReactiveCommand.CreateFromTask(async () => await SendLogs())
                    },
                    MenuItemViewModel.Separator
                });
            }

            // The item is offered based on this row's state, but the command acts on the whole
            // selection. HaltAndSweep checks each algo again.
            if (IsStateRunning)
            {
                // The stop reason here is the market-remainder one, unlike the USER reason the
                // Stop button uses.
                menu.Add(new MenuItemViewModel
                {
                    Header = "Halt & Sweep - Remaining at Market",
                    IconResourceName = "iconBroomWithStars",
                    Command = CreateCommandForSelectedAlgos(HaltAndSweep)
                });
            }

            menu.AddRange(new []
            {
                new MenuItemViewModel
                {
                    // The two plain clone items work on every selected algo. False clones the full
                    // quantity and true clones the remaining quantity.
                    Header = "Clone - Full Qty", IconResourceName = "iconCopy",
                    Command = CreateCommandForSelectedAlgos(CloneFull)
                },
                new MenuItemViewModel
                {
                    Header = "Clone - Remaining", IconResourceName = "iconCopy",
                    Command = CreateCommandForSelectedAlgos(CloneRemaining)
                },
            });
            if (cellTap)
            {
                menu.AddRange(new []
                {
                    new MenuItemViewModel
                    {
                        // Clone & Edit is limited to a single selected row, because CloneAndEdit
                        // uses this row's own algo rather than the selection.
                        Header = "Clone & Edit - Full Qty",
                        IconResourceName = "iconEditOutline",
                        Command = ReactiveCommand.CreateFromTask(async () => { await CloneAndEdit(false); })
                    },
                    new MenuItemViewModel
                    {
                        Header = "Clone & Edit - Remaining",
                        IconResourceName = "iconEditOutline",
                        Command = ReactiveCommand.CreateFromTask(async () => { await CloneAndEdit(true); })
                    }
                });
            }

            // Move to Automations always comes last, after a separator, and works on the rows
            // rather than their session algos.
            menu.AddRange([MenuItemViewModel.Separator, new MenuItemViewModel
            {
                Header = "Move to Automations", IconResourceName = "iconAutomations",
                Command = CreateCommandForSelectedAlgos(MoveToAutomations)
            }]);

            // The list is returned as IEnumerable of the interface type, so callers see only
            // IMenuItemViewModel.
            return menu;
        }
        catch (Exception e)
        {
            // BuildMenuItems is synchronous, so the log call is not awaited. An empty menu is
            // returned instead of throwing.
            GlobalServices.Logger.Error_UI(e, nameof(BuildMenuItems));
            return Array.Empty<IMenuItemViewModel>();
        }
    }

    /// <summary>
    /// The selection is read when the command executes, not when the menu is built. Rows without a
    /// session algo are dropped and the rows themselves are passed on.
    /// </summary>
    private ICommand CreateCommandForSelectedAlgos(Func<List<UIAlgoRepresentation>, Task> task)
    {
        // The selection is expanded through the grid's descendant rows, so a selected group
        // contributes all its children that have a session algo. Both guards return without
        // logging, and only exceptions from gathering the rows or running the task are logged.
        return ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
        {
            if (_executionAlgoManager is null || AlgoGridViewModel is null)
            {
                return;
            }

            try
            {
                var selectedAlgos = (await SWDataGridHelpers.GetChildItemsForAction(
                        AlgoGridViewModel.DataGrid.SelectedRows.ToList(),
                        x => AlgoGridViewModel.DataGrid.Grid.GetDescendantRows(x)))
                    .Item1
                    .Where(x => x.SessionAlgo is not null)
                    .ToList();
                // An empty selection still calls the task, with an empty list. The loop-based
                // targets then do nothing.
                await task(selectedAlgos);
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, nameof(CreateCommandForSelectedAlgos));
            }
        });
    }

    /// <summary>
    /// This overload does the same selection filtering but passes the session algos rather than the
    /// rows.
    /// </summary>
    private ICommand CreateCommandForSelectedAlgos(Func<List<ISessionAlgo>, Task> task)
    {
        // The algo-list targets are Archive, Delete, Halt & Sweep, both plain clones and the
        // favourite actions.
        return ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
        {
            if (_executionAlgoManager is null || AlgoGridViewModel is null)
            {
                return;
            }

            try
            {
                var selectedAlgos = (await SWDataGridHelpers.GetChildItemsForAction(
                        AlgoGridViewModel.DataGrid.SelectedRows.ToList(),
                        x => AlgoGridViewModel.DataGrid.Grid.GetDescendantRows(x)))
                    .Item1
                    .Where(x => x.SessionAlgo is not null)
                    .Select(x => x.SessionAlgo!)
                    .ToList();
                await task(selectedAlgos);
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, nameof(CreateCommandForSelectedAlgos));
            }
        });
    }

    /// <summary>
    /// Algos are archived one at a time. A running algo is skipped with its own dialog, so a
    /// selection with several running algos shows several dialogs.
    /// </summary>
    private async Task ArchiveAlgos(List<ISessionAlgo> algos)
    {
        // When this is reached from ActionCommand the manager has already been checked, so this
        // guard matters only for the menu path.
        if (_executionAlgoManager is null)
        {
            return;
        }

        foreach (var algo in algos)
        {
            // Each algo's state is read at its own turn in the loop. A state change made by an
            // earlier await is therefore seen by the later algos.
            if (algo.GetAlgoInfo().State != AlgorithmState.RUNNING)
            {
                // Archives are awaited one by one. If one throws, the loop ends, the remaining
                // algos are not archived, and the exception reaches the caller's catch.
                await _executionAlgoManager!.ArchiveAlgo(algo);
            }
            else
            {
                await DesktopServices.WindowDialogService.ShowDialog("Algo Is Running",
                    $"Cannot archive algo {Environment.NewLine}{algo.GetAlgoInfo().AlgoGuid}{Environment.NewLine}because it is running.",
                    "OK");
            }
        }
    }

    /// <summary>
    /// Because it accepts any sequence, this method also fits the list-based command overload. The
    /// grid's provider does the work with the shared manager.
    /// </summary>
    private async Task ArchiveAndDeleteAlgos(IEnumerable<ISessionAlgo> algos)
    {
        if (_executionAlgoManager is null || AlgoGridViewModel is null)
        {
            return;
        }

        await AlgoGridViewModel.AlgoProvider.ArchiveAndDeleteAlgos(algos, _executionAlgoManager);
    }

    /// <summary>
    /// Only running algos are stopped, with the market-remainder reason. Any other algo gets its
    /// own dialog and is left as it is.
    /// </summary>
    private async Task HaltAndSweep(List<ISessionAlgo> algos)
    {
        // Like ArchiveAlgos, each algo's state is checked at its own turn. The stops run one after
        // another, not concurrently as in the Stop button.
        if (_executionAlgoManager is null)
        {
            return;
        }

        foreach (var algo in algos)
        {
            if (algo.GetAlgoInfo().State == AlgorithmState.RUNNING)
            {
                await algo.Stop(AlgorithmStopReason.USER_CLOSED_RUNNING_ALGO_MARKET_REMAINDER);
            }
            else
            {
                await DesktopServices.WindowDialogService.ShowDialog("Algo Not Running",
                    $"Cannot halt and sweep algo {Environment.NewLine}{algo.GetAlgoInfo().AlgoGuid}{Environment.NewLine}because it is not running.",
                    "OK");
            }
        }
    }

    /// <summary>
    /// CloneFull and CloneRemaining differ only in the flag they pass. Neither one needs the
    /// execution algo manager.
    /// </summary>
    private async Task CloneFull(List<ISessionAlgo> algos)
    {
        if (AlgoGridViewModel is null)
        {
            return;
        }

        // false clones the full quantity.
        await AlgoGridViewModel.AlgoProvider.TryCloneAlgos(algos, false);
    }

    private async Task CloneRemaining(List<ISessionAlgo> algos)
    {
        if (AlgoGridViewModel is null)
        {
            return;
        }

        // true clones only the remaining quantity.
        await AlgoGridViewModel.AlgoProvider.TryCloneAlgos(algos, true);
    }

    /// <summary>
    /// The method takes rows rather than session algos, so the row overload of
    /// CreateCommandForSelectedAlgos is the one used.
    /// </summary>
    private async Task MoveToAutomations(List<UIAlgoRepresentation> algos)
    {
        try
        {
            // All three dependencies are checked before moving. The automation provider is assumed
            // to have been set by SetServices in the same call.
            if (_dataGridConfigurationManager is null || AlgoGridViewModel is null || _executionAlgoManager is null)
            {
                return;
            }

            await AlgoGridViewModel.AlgoProvider.MoveToAutomations(algos,
                _automationProvider!, _executionAlgoManager);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(MoveToAutomations));
        }
    }

    /// <summary>
    /// This acts on this row alone, not the selection. A missing algo or grid shows "Algo Not
    /// Found" instead of failing silently.
    /// </summary>
    private async Task CloneAndEdit(bool isRemainingQty)
    {
        try
        {
            // Unlike the other guards, this one tells the user why nothing happened.
            if (Row.SessionAlgo is null || AlgoGridViewModel is null)
            {
                await DesktopServices.WindowDialogService.ShowDialog("Algo Not Found",
                    "Failed to clone algo.", "OK");
                return;
            }

            await AlgoGridViewModel.AlgoProvider.CloneAndEdit(Row.SessionAlgo, isRemainingQty);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(CloneAndEdit));
        }
    }

    /// <summary>
    /// The grid view model does the favouriting. Returning Task.CompletedTask keeps the command
    /// pipeline uniform when the grid is absent.
    /// </summary>
    private Task AddFavourites(List<ISessionAlgo> algos)
    {
        if (AlgoGridViewModel is null)
        {
            return Task.CompletedTask;
        }

        return AlgoGridViewModel.AddFavourites(algos);
    }

    private Task RemoveFavourites(List<ISessionAlgo> algos)
    {
        if (AlgoGridViewModel is null)
        {
            return Task.CompletedTask;
        }

        return AlgoGridViewModel.RemoveFavourites(algos);
    }

    /// <summary>
    /// These command properties are get-only and are assigned once in the constructor, so bindings
    /// always see the same instances.
    /// </summary>
    public ICommand ActionCommand { get; }
    public ICommand FeedbackCommand { get; }
    public ICommand InfoCommand { get; }
    public ICommand ViewErrorsCommand { get; }
    public ICommand GotToAutomationCommand { get; }

    /// <summary>
    /// Call this before any command or menu item has an effect. Until then the guards return early,
    /// and the action command logs an error. The execution algo manager always comes from the
    /// grid's AlgoProvider.
    /// </summary>
    public void SetServices(AlgoGridViewModel algoGridViewModel, OrdersDTOSource dtoSource,
        DataGridConfigurationManager dataGridConfigurationManager, IBufferManager bufferManager,
        IClassificationHelper classificationHelper,
        UIAutomationRepresentationSource automationProvider,
        ITabManager tabManager,
        IDiagnosticTool diagnosticTool)
    {
        // A second call replaces every service. The existing commands and menu items pick up the
        // new values, because they read the fields when they run.
        AlgoGridViewModel = algoGridViewModel;
        _tabManager = tabManager;
        _ordersDtoSource = dtoSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _bufferManager = bufferManager;
        _classificationHelper = classificationHelper;
        _automationProvider = automationProvider;
        // The manager is read from the provider once, at call time. A later change to the
        // provider's manager is not seen by this row until SetServices runs again.
        _executionAlgoManager = algoGridViewModel.AlgoProvider.ExecutionAlgoManager;
        _diagnosticTool = diagnosticTool;
    }

    /// <summary>
    /// Each of these properties is set only by ApplyPresentationCore and is read through the
    /// matching Observe method below.
    /// </summary>
    public Guid AlgoGuid { get; private set; }
    public ExchangeName? Exchange { get; private set; }
    public string? AccountName { get; private set; }
    public SymbolValue SymbolSW { get; private set; }
    public SymbolValue SymbolExchange { get; private set; }
    public SymbolDisplayValue SymbolDisplay { get; private set; }
    public InstrumentKind? InstrumentKind { get; private set; }
    public ExecutionAlgoName? AlgoName { get; private set; }
    public OrderSide? OrderSide { get; private set; }
    public CurrencyValue TotalOrderVolume { get; private set; }
    public CurrencyValue TotalOrderVolumeUser { get; private set; }
    public CurrencyValue VolumePlaced { get; private set; }
    public CurrencyValue FilledQuantity { get; private set; }
    public CurrencyValue FilledQuantityUser { get; private set; }
    public CurrencyValue AverageExecutionPrice { get; private set; }
    public decimal? FilledPercentage { get; private set; }
    public AlgorithmState? LastKnownState { get; private set; }
    public string? DisplayState { get; private set; }
    public AlgoButtonText? ActionText { get; private set; }
    public DateTime? StartTime { get; private set; }
    public DateTime? EndTime { get; private set; }
    public bool? Archived { get; private set; }
    public CurrencyValue ArrivalPrice { get; private set; }
    public CurrencyValueWeighted ArrivalSlippageBps { get; private set; }
    public CurrencyValue SweepPrice { get; private set; }
    public CurrencyValueWeighted SweepSlippageBps { get; private set; }
    public CurrencyValue MarketVWAP { get; private set; }
    public CurrencyValueWeighted VwapSlippageBps { get; private set; }
    public CurrencyValue MarketTWAP { get; private set; }
    public CurrencyValueWeighted TwapSlippageBps { get; private set; }
    public CurrencyValue ExchangeFeesUser { get; private set; }
    public CurrencyValueWeighted ExchangeFeesBps { get; private set; }
    public decimal? MakerPercentage { get; private set; }
    public decimal? ParticipationRate { get; private set; }
    public string? BaseCurrency { get; private set; }
    public string? SWDisplayBaseCurrency { get; private set; }
    public string? QuoteCurrency { get; private set; }
    public string? ExchangeCurrency { get; private set; }
    public AlgorithmStopReason? StopReason { get; private set; }
    public string? ApiKeyUniqueId { get; private set; }
    public bool? IsHistorical { get; private set; }
    public bool? HadUnfilledOrders { get; private set; }
    public DateTime? CreationTime { get; private set; }
    public int? NumberOfOpenOrders { get; private set; }
    public int? NumberOfFailedOrders { get; private set; }
    public int? NumberOfAcknowledgedFailedOrders { get; private set; }
    public bool? HedgeMode { get; private set; }
    public decimal? LeverageInCurrentMarginMode { get; private set; }
    /// <summary>
    /// Menu is a plain int column, with no null case unlike most of the others.
    /// </summary>
    public int Menu { get; private set; }


    /// <summary>
    /// Every Observe method wraps one property, read through the getter on the instance that raised
    /// the change.
    /// </summary>
    private IObservable<T> ObserveProperty<T>(string propertyName, Func<UIAlgoRepresentationViewModel, T> getter)
    {
        // The cast lets every getter read typed properties from the object that raised the change.
        return new PropertyObservable<T>(this, propertyName,
            source => getter((UIAlgoRepresentationViewModel)source), true);
    }

    public IObservable<Guid> ObserveAlgoGuid()
    {
        return ObserveProperty<Guid>(nameof(AlgoGuid), x => x.AlgoGuid);
    }

    public IObservable<ExchangeName?> ObserveExchange()
    {
        return ObserveProperty<ExchangeName?>(nameof(Exchange), x => x.Exchange);
    }

    public IObservable<string?> ObserveAccountName()
    {
        return ObserveProperty<string?>(nameof(AccountName), x => x.AccountName);
    }

    public IObservable<SymbolValue> ObserveSymbolSW()
    {
        return ObserveProperty<SymbolValue>(nameof(SymbolSW), x => x.SymbolSW);
    }

    public IObservable<SymbolValue> ObserveSymbolExchange()
    {
        return ObserveProperty<SymbolValue>(nameof(SymbolExchange), x => x.SymbolExchange);
    }

    public IObservable<SymbolDisplayValue> ObserveSymbolDisplay()
    {
        return ObserveProperty<SymbolDisplayValue>(nameof(SymbolDisplay), x => x.SymbolDisplay);
    }

    public IObservable<InstrumentKind?> ObserveInstrumentKind()
    {
        return ObserveProperty<InstrumentKind?>(nameof(InstrumentKind), x => x.InstrumentKind);
    }

    public IObservable<ExecutionAlgoName?> ObserveAlgoName()
    {
        return ObserveProperty<ExecutionAlgoName?>(nameof(AlgoName), x => x.AlgoName);
    }

    public IObservable<OrderSide?> ObserveOrderSide()
    {
        return ObserveProperty<OrderSide?>(nameof(OrderSide), x => x.OrderSide);
    }

    public IObservable<CurrencyValue> ObserveTotalOrderVolume()
    {
        return ObserveProperty<CurrencyValue>(nameof(TotalOrderVolume), x => x.TotalOrderVolume);
    }

    public IObservable<CurrencyValue> ObserveTotalOrderVolumeUser()
    {
        return ObserveProperty<CurrencyValue>(nameof(TotalOrderVolumeUser), x => x.TotalOrderVolumeUser);
    }

    public IObservable<CurrencyValue> ObserveVolumePlaced()
    {
        return ObserveProperty<CurrencyValue>(nameof(VolumePlaced), x => x.VolumePlaced);
    }

    public IObservable<CurrencyValue> ObserveFilledQuantity()
    {
        return ObserveProperty<CurrencyValue>(nameof(FilledQuantity), x => x.FilledQuantity);
    }

    public IObservable<CurrencyValue> ObserveFilledQuantityUser()
    {
        return ObserveProperty<CurrencyValue>(nameof(FilledQuantityUser), x => x.FilledQuantityUser);
    }

    public IObservable<CurrencyValue> ObserveAverageExecutionPrice()
    {
        return ObserveProperty<CurrencyValue>(nameof(AverageExecutionPrice), x => x.AverageExecutionPrice);
    }

    public IObservable<decimal?> ObserveFilledPercentage()
    {
        return ObserveProperty<decimal?>(nameof(FilledPercentage), x => x.FilledPercentage);
    }

    /// <summary>
    /// The state-flag pipeline in the constructor is built on this stream, together with
    /// IsHistorical and HadUnfilledOrders.
    /// </summary>
    public IObservable<AlgorithmState?> ObserveLastKnownState()
    {
        return ObserveProperty<AlgorithmState?>(nameof(LastKnownState), x => x.LastKnownState);
    }

    public IObservable<string?> ObserveDisplayState()
    {
        return ObserveProperty<string?>(nameof(DisplayState), x => x.DisplayState);
    }

    /// <summary>
    /// The constructor subscribes to this stream twice, once for the action flags and once for
    /// canCommand.
    /// </summary>
    public IObservable<AlgoButtonText?> ObserveActionText()
    {
        return ObserveProperty<AlgoButtonText?>(nameof(ActionText), x => x.ActionText);
    }

    public IObservable<DateTime?> ObserveStartTime()
    {
        return ObserveProperty<DateTime?>(nameof(StartTime), x => x.StartTime);
    }

    public IObservable<DateTime?> ObserveEndTime()
    {
        return ObserveProperty<DateTime?>(nameof(EndTime), x => x.EndTime);
    }

    public IObservable<bool?> ObserveArchived()
    {
        return ObserveProperty<bool?>(nameof(Archived), x => x.Archived);
    }

    public IObservable<CurrencyValue> ObserveArrivalPrice()
    {
        return ObserveProperty<CurrencyValue>(nameof(ArrivalPrice), x => x.ArrivalPrice);
    }

    public IObservable<CurrencyValueWeighted> ObserveArrivalSlippageBps()
    {
        return ObserveProperty<CurrencyValueWeighted>(nameof(ArrivalSlippageBps), x => x.ArrivalSlippageBps);
    }

    public IObservable<CurrencyValue> ObserveSweepPrice()
    {
        return ObserveProperty<CurrencyValue>(nameof(SweepPrice), x => x.SweepPrice);
    }

    public IObservable<CurrencyValueWeighted> ObserveSweepSlippageBps()
    {
        return ObserveProperty<CurrencyValueWeighted>(nameof(SweepSlippageBps), x => x.SweepSlippageBps);
    }

    public IObservable<CurrencyValue> ObserveMarketVWAP()
    {
        return ObserveProperty<CurrencyValue>(nameof(MarketVWAP), x => x.MarketVWAP);
    }

    public IObservable<CurrencyValueWeighted> ObserveVwapSlippageBps()
    {
        return ObserveProperty<CurrencyValueWeighted>(nameof(VwapSlippageBps), x => x.VwapSlippageBps);
    }

    public IObservable<CurrencyValue> ObserveMarketTWAP()
    {
        return ObserveProperty<CurrencyValue>(nameof(MarketTWAP), x => x.MarketTWAP);
    }

    public IObservable<CurrencyValueWeighted> ObserveTwapSlippageBps()
    {
        return ObserveProperty<CurrencyValueWeighted>(nameof(TwapSlippageBps), x => x.TwapSlippageBps);
    }

    public IObservable<CurrencyValue> ObserveExchangeFeesUser()
    {
        return ObserveProperty<CurrencyValue>(nameof(ExchangeFeesUser), x => x.ExchangeFeesUser);
    }

    public IObservable<CurrencyValueWeighted> ObserveExchangeFeesBps()
    {
        return ObserveProperty<CurrencyValueWeighted>(nameof(ExchangeFeesBps), x => x.ExchangeFeesBps);
    }

    public IObservable<decimal?> ObserveMakerPercentage()
    {
        return ObserveProperty<decimal?>(nameof(MakerPercentage), x => x.MakerPercentage);
    }

    public IObservable<decimal?> ObserveParticipationRate()
    {
        return ObserveProperty<decimal?>(nameof(ParticipationRate), x => x.ParticipationRate);
    }

    public IObservable<string?> ObserveBaseCurrency()
    {
        return ObserveProperty<string?>(nameof(BaseCurrency), x => x.BaseCurrency);
    }

    public IObservable<string?> ObserveSWDisplayBaseCurrency()
    {
        return ObserveProperty<string?>(nameof(SWDisplayBaseCurrency), x => x.SWDisplayBaseCurrency);
    }

    public IObservable<string?> ObserveQuoteCurrency()
    {
        return ObserveProperty<string?>(nameof(QuoteCurrency), x => x.QuoteCurrency);
    }

    public IObservable<string?> ObserveExchangeCurrency()
    {
        return ObserveProperty<string?>(nameof(ExchangeCurrency), x => x.ExchangeCurrency);
    }

    public IObservable<AlgorithmStopReason?> ObserveStopReason()
    {
        return ObserveProperty<AlgorithmStopReason?>(nameof(StopReason), x => x.StopReason);
    }

    public IObservable<string?> ObserveApiKeyUniqueId()
    {
        return ObserveProperty<string?>(nameof(ApiKeyUniqueId), x => x.ApiKeyUniqueId);
    }

    /// <summary>
    /// A null value from this stream is treated as not historical by the state flags.
    /// </summary>
    public IObservable<bool?> ObserveIsHistorical()
    {
        return ObserveProperty<bool?>(nameof(IsHistorical), x => x.IsHistorical);
    }

    /// <summary>
    /// Besides projections, CancelOrders also changes this value by refreshing the row after each
    /// cancel.
    /// </summary>
    public IObservable<bool?> ObserveHadUnfilledOrders()
    {
        return ObserveProperty<bool?>(nameof(HadUnfilledOrders), x => x.HadUnfilledOrders);
    }

    public IObservable<DateTime?> ObserveCreationTime()
    {
        return ObserveProperty<DateTime?>(nameof(CreationTime), x => x.CreationTime);
    }

    public IObservable<int?> ObserveNumberOfOpenOrders()
    {
        return ObserveProperty<int?>(nameof(NumberOfOpenOrders), x => x.NumberOfOpenOrders);
    }

    /// <summary>
    /// Failed and acknowledged counts are combined, so a change to either one recomputes the
    /// unacknowledged count.
    /// </summary>
    public IObservable<int?> ObserveNumberOfFailedOrders()
    {
        return ObserveProperty<int?>(nameof(NumberOfFailedOrders), x => x.NumberOfFailedOrders);
    }

    public IObservable<int?> ObserveNumberOfAcknowledgedFailedOrders()
    {
        return ObserveProperty<int?>(nameof(NumberOfAcknowledgedFailedOrders), x => x.NumberOfAcknowledgedFailedOrders);
    }

    public IObservable<bool?> ObserveHedgeMode()
    {
        return ObserveProperty<bool?>(nameof(HedgeMode), x => x.HedgeMode);
    }

    public IObservable<decimal?> ObserveLeverageInCurrentMarginMode()
    {
        return ObserveProperty<decimal?>(nameof(LeverageInCurrentMarginMode), x => x.LeverageInCurrentMarginMode);
    }

    public IObservable<int> ObserveMenu()
    {
        return ObserveProperty<int>(nameof(Menu), x => x.Menu);
    }


    /// <summary>
    /// The base class applies the projection first. Each column's projected value then replaces the
    /// matching property, so the observers above see the new row values.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<UIAlgoRepresentation, Guid> projection,
        bool replacedInstance)
    {
        // The base call runs first, so Row and the rest of the base-class state are current before
        // the typed properties are updated.
        base.ApplyPresentationCore(projection, replacedInstance);
        // Properties are assigned one by one in declaration order. If each assignment notifies its
        // observers, the state flags are recomputed after LastKnownState here and again after
        // IsHistorical and HadUnfilledOrders further down, passing through a mix of new state and
        // old history in between.
        AlgoGuid = projection.GetProjectedValue(__AlgoGuidColumn);
        Exchange = projection.GetProjectedValue(__ExchangeColumn);
        AccountName = projection.GetProjectedValue(__AccountNameColumn);
        SymbolSW = projection.GetProjectedValue(__SymbolSWColumn);
        SymbolExchange = projection.GetProjectedValue(__SymbolExchangeColumn);
        SymbolDisplay = projection.GetProjectedValue(__SymbolDisplayColumn);
        InstrumentKind = projection.GetProjectedValue(__InstrumentKindColumn);
        AlgoName = projection.GetProjectedValue(__AlgoNameColumn);
        OrderSide = projection.GetProjectedValue(__OrderSideColumn);
        TotalOrderVolume = projection.GetProjectedValue(__TotalOrderVolumeColumn);
        TotalOrderVolumeUser = projection.GetProjectedValue(__TotalOrderVolumeUserColumn);
        VolumePlaced = projection.GetProjectedValue(__VolumePlacedColumn);
        FilledQuantity = projection.GetProjectedValue(__FilledQuantityColumn);
        FilledQuantityUser = projection.GetProjectedValue(__FilledQuantityUserColumn);
        AverageExecutionPrice = projection.GetProjectedValue(__AverageExecutionPriceColumn);
        FilledPercentage = projection.GetProjectedValue(__FilledPercentageColumn);
        LastKnownState = projection.GetProjectedValue(__LastKnownStateColumn);
        DisplayState = projection.GetProjectedValue(__DisplayStateColumn);
        // ActionText drives both the action flags and whether ActionCommand is enabled.
        ActionText = projection.GetProjectedValue(__ActionTextColumn);
        StartTime = projection.GetProjectedValue(__StartTimeColumn);
        EndTime = projection.GetProjectedValue(__EndTimeColumn);
        Archived = projection.GetProjectedValue(__ArchivedColumn);
        ArrivalPrice = projection.GetProjectedValue(__ArrivalPriceColumn);
        ArrivalSlippageBps = projection.GetProjectedValue(__ArrivalSlippageBpsColumn);
        SweepPrice = projection.GetProjectedValue(__SweepPriceColumn);
        SweepSlippageBps = projection.GetProjectedValue(__SweepSlippageBpsColumn);
        MarketVWAP = projection.GetProjectedValue(__MarketVWAPColumn);
        VwapSlippageBps = projection.GetProjectedValue(__VwapSlippageBpsColumn);
        MarketTWAP = projection.GetProjectedValue(__MarketTWAPColumn);
        TwapSlippageBps = projection.GetProjectedValue(__TwapSlippageBpsColumn);
        ExchangeFeesUser = projection.GetProjectedValue(__ExchangeFeesUserColumn);
        ExchangeFeesBps = projection.GetProjectedValue(__ExchangeFeesBpsColumn);
        MakerPercentage = projection.GetProjectedValue(__MakerPercentageColumn);
        ParticipationRate = projection.GetProjectedValue(__ParticipationRateColumn);
        BaseCurrency = projection.GetProjectedValue(__BaseCurrencyColumn);
        SWDisplayBaseCurrency = projection.GetProjectedValue(__SWDisplayBaseCurrencyColumn);
        QuoteCurrency = projection.GetProjectedValue(__QuoteCurrencyColumn);
        ExchangeCurrency = projection.GetProjectedValue(__ExchangeCurrencyColumn);
        StopReason = projection.GetProjectedValue(__StopReasonColumn);
        ApiKeyUniqueId = projection.GetProjectedValue(__ApiKeyUniqueIdColumn);
        // History and unfilled status are applied after LastKnownState, so the final flag values
        // reflect all three only once both lines have run.
        IsHistorical = projection.GetProjectedValue(__IsHistoricalColumn);
        HadUnfilledOrders = projection.GetProjectedValue(__HadUnfilledOrdersColumn);
        CreationTime = projection.GetProjectedValue(__CreationTimeColumn);
        NumberOfOpenOrders = projection.GetProjectedValue(__NumberOfOpenOrdersColumn);
        // Failed and acknowledged counts are set on consecutive lines, and the unacknowledged
        // count is settled once both are applied.
        NumberOfFailedOrders = projection.GetProjectedValue(__NumberOfFailedOrdersColumn);
        NumberOfAcknowledgedFailedOrders = projection.GetProjectedValue(__NumberOfAcknowledgedFailedOrdersColumn);
        HedgeMode = projection.GetProjectedValue(__HedgeModeColumn);
        LeverageInCurrentMarginMode = projection.GetProjectedValue(__LeverageInCurrentMarginModeColumn);
        // Menu is the last column applied. Nothing in this class observes it.
        Menu = projection.GetProjectedValue(__MenuColumn);
    }

    /// <summary>
    /// Column descriptors are shared static instances taken from the grid metadata, so every row
    /// projects through the same columns.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, Guid> __AlgoGuidColumn =
        UIAlgoRepresentationGridMetadata.Columns.AlgoGuid;

    /// <summary>
    /// Every column field's value type matches the property it fills, so each GetProjectedValue
    /// call returns that property's type.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, ExchangeName?> __ExchangeColumn =
        UIAlgoRepresentationGridMetadata.Columns.Exchange;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, string?> __AccountNameColumn =
        UIAlgoRepresentationGridMetadata.Columns.AccountName;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, SymbolValue> __SymbolSWColumn =
        UIAlgoRepresentationGridMetadata.Columns.SymbolSW;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, SymbolValue> __SymbolExchangeColumn =
        UIAlgoRepresentationGridMetadata.Columns.SymbolExchange;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, SymbolDisplayValue> __SymbolDisplayColumn =
        UIAlgoRepresentationGridMetadata.Columns.SymbolDisplay;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, InstrumentKind?> __InstrumentKindColumn =
        UIAlgoRepresentationGridMetadata.Columns.InstrumentKind;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, ExecutionAlgoName?> __AlgoNameColumn =
        UIAlgoRepresentationGridMetadata.Columns.AlgoName;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, OrderSide?> __OrderSideColumn =
        UIAlgoRepresentationGridMetadata.Columns.OrderSide;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __TotalOrderVolumeColumn =
        UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolume;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __TotalOrderVolumeUserColumn =
        UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __VolumePlacedColumn =
        UIAlgoRepresentationGridMetadata.Columns.VolumePlaced;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __FilledQuantityColumn =
        UIAlgoRepresentationGridMetadata.Columns.FilledQuantity;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __FilledQuantityUserColumn =
        UIAlgoRepresentationGridMetadata.Columns.FilledQuantityUser;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __AverageExecutionPriceColumn =
        UIAlgoRepresentationGridMetadata.Columns.AverageExecutionPrice;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, decimal?> __FilledPercentageColumn =
        UIAlgoRepresentationGridMetadata.Columns.FilledPercentage;

    /// <summary>
    /// This column feeds LastKnownState, which the state flags and the menu's running check depend
    /// on.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, AlgorithmState?> __LastKnownStateColumn =
        UIAlgoRepresentationGridMetadata.Columns.LastKnownState;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, string?> __DisplayStateColumn =
        UIAlgoRepresentationGridMetadata.Columns.DisplayState;

    /// <summary>
    /// This column feeds ActionText, the value ActionCommand dispatches on when it runs.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, AlgoButtonText?> __ActionTextColumn =
        UIAlgoRepresentationGridMetadata.Columns.ActionText;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, DateTime?> __StartTimeColumn =
        UIAlgoRepresentationGridMetadata.Columns.StartTime;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, DateTime?> __EndTimeColumn =
        UIAlgoRepresentationGridMetadata.Columns.EndTime;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, bool?> __ArchivedColumn =
        UIAlgoRepresentationGridMetadata.Columns.Archived;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __ArrivalPriceColumn =
        UIAlgoRepresentationGridMetadata.Columns.ArrivalPrice;

    /// <summary>
    /// The slippage and fee basis-point columns are weighted currency values, unlike the plain
    /// price columns next to them.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted>
        __ArrivalSlippageBpsColumn = UIAlgoRepresentationGridMetadata.Columns.ArrivalSlippageBps;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __SweepPriceColumn =
        UIAlgoRepresentationGridMetadata.Columns.SweepPrice;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted>
        __SweepSlippageBpsColumn = UIAlgoRepresentationGridMetadata.Columns.SweepSlippageBps;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __MarketVWAPColumn =
        UIAlgoRepresentationGridMetadata.Columns.MarketVWAP;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted> __VwapSlippageBpsColumn =
        UIAlgoRepresentationGridMetadata.Columns.VwapSlippageBps;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __MarketTWAPColumn =
        UIAlgoRepresentationGridMetadata.Columns.MarketTWAP;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted>
        __TwapSlippageBpsColumn = UIAlgoRepresentationGridMetadata.Columns.TwapSlippageBps;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValue> __ExchangeFeesUserColumn =
        UIAlgoRepresentationGridMetadata.Columns.ExchangeFeesUser;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, CurrencyValueWeighted> __ExchangeFeesBpsColumn =
        UIAlgoRepresentationGridMetadata.Columns.ExchangeFeesBps;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, decimal?> __MakerPercentageColumn =
        UIAlgoRepresentationGridMetadata.Columns.MakerPercentage;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, decimal?> __ParticipationRateColumn =
        UIAlgoRepresentationGridMetadata.Columns.ParticipationRate;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, string?> __BaseCurrencyColumn =
        UIAlgoRepresentationGridMetadata.Columns.BaseCurrency;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, string?> __SWDisplayBaseCurrencyColumn =
        UIAlgoRepresentationGridMetadata.Columns.SWDisplayBaseCurrency;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, string?> __QuoteCurrencyColumn =
        UIAlgoRepresentationGridMetadata.Columns.QuoteCurrency;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, string?> __ExchangeCurrencyColumn =
        UIAlgoRepresentationGridMetadata.Columns.ExchangeCurrency;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, AlgorithmStopReason?> __StopReasonColumn =
        UIAlgoRepresentationGridMetadata.Columns.StopReason;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, string?> __ApiKeyUniqueIdColumn =
        UIAlgoRepresentationGridMetadata.Columns.ApiKeyUniqueId;

    /// <summary>
    /// This column and the HadUnfilledOrders column below supply the nullable booleans that the
    /// state flags treat as false when null.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, bool?> __IsHistoricalColumn =
        UIAlgoRepresentationGridMetadata.Columns.IsHistorical;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, bool?> __HadUnfilledOrdersColumn =
        UIAlgoRepresentationGridMetadata.Columns.HadUnfilledOrders;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, DateTime?> __CreationTimeColumn =
        UIAlgoRepresentationGridMetadata.Columns.CreationTime;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, int?> __NumberOfOpenOrdersColumn =
        UIAlgoRepresentationGridMetadata.Columns.NumberOfOpenOrders;

    /// <summary>
    /// This column and the acknowledged-count column feed the subtraction behind
    /// NumberOfUnacknowledgedFailedOrders.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, int?> __NumberOfFailedOrdersColumn =
        UIAlgoRepresentationGridMetadata.Columns.NumberOfFailedOrders;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, int?>
        __NumberOfAcknowledgedFailedOrdersColumn = UIAlgoRepresentationGridMetadata.Columns
            .NumberOfAcknowledgedFailedOrders;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, bool?> __HedgeModeColumn =
        UIAlgoRepresentationGridMetadata.Columns.HedgeMode;

    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, decimal?>
        __LeverageInCurrentMarginModeColumn = UIAlgoRepresentationGridMetadata.Columns
            .LeverageInCurrentMarginMode;

    /// <summary>
    /// Menu is the last descriptor and the only non-nullable int column.
    /// </summary>
    private static readonly DisplayColumn<UIAlgoRepresentation, Guid, int> __MenuColumn =
        UIAlgoRepresentationGridMetadata.Columns.Menu;
}
