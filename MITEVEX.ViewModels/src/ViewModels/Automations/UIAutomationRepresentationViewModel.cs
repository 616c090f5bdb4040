/*
 * Backs one row of the automations grid. It holds the row's displayed values, turns the current
 * action-button value into a set of flags and command enablement, and builds the row's context
 * menu. The constructor wires every command and observable, but the commands act only after
 * SetServices has supplied the grid view model and configuration manager, since each checks those
 * references and returns early while they are null. Action, edit, clone and delete work is
 * forwarded to the grid's AutomationProvider or its AutomationManager, keyed by AutomationId or
 * the row's AutomationWorker. BuildMenuItems returns either a Delete-only menu for the selection
 * or the full menu for this row, depending on what the grid has selected.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dialogs;
using MITEVEX.WebService.Models;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Common;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.Automations
{
    using ReactiveUI;
    [Projectable]
    public sealed partial class UIAutomationRepresentationViewModel : VirtualizedRowViewModel<UIAutomationRepresentation, Guid>, IMenuItemsProvider
    {
        #region Fields

        /// <summary>
        /// Grid view model passed in by SetServices; supplies the AutomationProvider, the selection
        /// and the grid used by the commands. It stays null until SetServices runs, and every
        /// command checks it before acting.
        /// </summary>
        private AutomationGridViewModel? _automationGridViewModel;
        /// <summary>
        /// Only checked for null, in ShowDetailsCommand; while it is null the details dialog does
        /// not open.
        /// </summary>
        private DataGridConfigurationManager? _dataGridConfigurationManager;

        private bool _isActionEnableOrRunActions;
        private bool _isActionDisableOrError;
        private bool _isActionResume;
        private bool _isActionLoadAccountsOrDelete;
        private bool _isActionNoneOrLoading;
        private bool _isLoading;

        #endregion

        #region Constructors

        public UIAutomationRepresentationViewModel()
        {
            // Opens this automation's details in a modal window sized 1110 by 815 and titled with
            // Name. It returns without doing anything if services, the worker or the configuration
            // manager are missing, or if the row's AutomationId is Guid.Empty.
            ShowDetailsCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    if (_automationGridViewModel?.AutomationProvider is null || Row?.AutomationWorker is null || _dataGridConfigurationManager is null || Row.AutomationId == Guid.Empty)
                        return;

                    // A new details view model is created for each dialog and disposed only after
                    // the awaited dialog task completes.
                    var automationViewModel = new AutomationViewModel(_automationGridViewModel.AutomationProvider, Row.AutomationId, Row.AutomationWorker, false);

                    await DesktopServices.WindowDialogService.ShowDialog(
                        new WindowDialogConfig() { Title = Name, Content = automationViewModel, InitialSize = new DialogSize(1110, 815) });

                    automationViewModel.Dispose();
                }
                catch (Exception ex)
                {
                    // Failures are logged through Error_UI instead of propagating out of the
                    // command.
                    await GlobalServices.Logger.Error_UI(ex);
                }
            });

            // Enablement shared by the two Run Actions menu commands. It is false while the button
            // value is LoadAccounts, Loading or Delete, and true for any other value, including
            // null. It is observed on the main-thread scheduler so that CanExecute changes reach
            // the UI thread.
            CanRunActions = ObserveButtonActionText()
                .ObserveOn(RxApp.MainThreadScheduler!)
                .Select(x => x is not (
                    AutomationActionButtonValue.LoadAccounts or
                    AutomationActionButtonValue.Loading or
                    AutomationActionButtonValue.Delete));

            // Runs whatever action the button currently shows, so one command covers Enable,
            // Suspend, Resume and the rest. It is enabled only for the six values listed below;
            // None, Loading, Error and null disable it. For example, a value of Suspend passes
            // Suspend to RunAction.
            ActionButtonCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // The HasValue check guards the read of ButtonActionText.Value below. The value is
                // read at execution time, not taken from the observable.
                if (_automationGridViewModel?.AutomationProvider is null || !ButtonActionText.HasValue || Row?.AutomationWorker is null)
                    return;

                await _automationGridViewModel.AutomationProvider.RunAction(ButtonActionText.Value, AutomationId, Row.AutomationWorker, Name);
            }, ObserveButtonActionText()
                    .ObserveOn(RxApp.MainThreadScheduler!)
                    .Select(x => x is
                        AutomationActionButtonValue.LoadAccounts or
                        AutomationActionButtonValue.Delete or
                        AutomationActionButtonValue.Resume or
                        AutomationActionButtonValue.Enable or
                        AutomationActionButtonValue.Suspend or
                        AutomationActionButtonValue.RunActions));

            // Opens the editor on the worker itself, passing false as the second argument, unlike
            // CloneAndEditCommand. It is disabled for Error, LoadAccounts, Loading and Delete.
            EditCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (_automationGridViewModel?.AutomationProvider is null || Row?.AutomationWorker is null)
                    return;

                // Read-only mode depends on State being Error, independently of the button value
                // that gates this command.
                var openReadOnlyMode = State == AutomationState.Error;

                await _automationGridViewModel.AutomationProvider.Edit(Row.AutomationWorker, false, openReadOnlyMode);

            }, ObserveButtonActionText()
                    .ObserveOn(RxApp.MainThreadScheduler!)
                    .Select(x => x is not (
                        AutomationActionButtonValue.Error or
                        AutomationActionButtonValue.LoadAccounts or
                        AutomationActionButtonValue.Loading or
                        AutomationActionButtonValue.Delete)));

            // Same as EditCommand, but it passes true to Edit and stays enabled when the button
            // value is Delete.
            CloneAndEditCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (_automationGridViewModel?.AutomationProvider is null || Row?.AutomationWorker is null)
                    return;

                var openReadOnlyMode = State == AutomationState.Error;

                await _automationGridViewModel.AutomationProvider.Edit(Row.AutomationWorker, true, openReadOnlyMode);

            }, ObserveButtonActionText()
                    .ObserveOn(RxApp.MainThreadScheduler!)
                    .Select(x => x is not (
                        AutomationActionButtonValue.Error or
                        AutomationActionButtonValue.LoadAccounts or
                        AutomationActionButtonValue.Loading)));

            // Removes only this row's automation, by AutomationId, with no confirmation and no
            // enablement condition. The multi-selection delete is built separately in
            // BuildMenuItems.
            DeleteCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (_automationGridViewModel?.AutomationProvider.AutomationManager is not null)
                    await _automationGridViewModel.AutomationProvider.AutomationManager.TryStopAndRemoveAutomation(AutomationId);

            });

            // IsLoading is true while State is null or Loading, so a row that has no state yet
            // counts as loading.
            ObserveState()
                .Select(x => x is null || x is AutomationState.Loading)
                .BindTo(this, x => x.IsLoading);

            // Recomputes the five visual flags for each button value. The groups share no member,
            // so at most one flag is true. A null value, or one not listed, leaves all five false.
            // For example, Suspend sets only IsActionDisableOrError.
            ObserveButtonActionText().Do(x =>
            {
                IsActionLoadAccountsOrDelete = x is AutomationActionButtonValue.LoadAccounts or AutomationActionButtonValue.Delete;
                IsActionDisableOrError = x is AutomationActionButtonValue.Suspend or AutomationActionButtonValue.Error;
                IsActionEnableOrRunActions = x is AutomationActionButtonValue.Enable or AutomationActionButtonValue.RunActions;
                IsActionResume = x is AutomationActionButtonValue.Resume;
                IsActionNoneOrLoading = x is AutomationActionButtonValue.None or AutomationActionButtonValue.Loading;

            }).Subscribe();
        }

        #endregion

        #region Computed Properties

        /// <summary>
        /// Only used to gate the Run Actions and Run Actions &amp; Mark as Complete menu commands.
        /// </summary>
        private IObservable<bool> CanRunActions { get; }

        #endregion

        #region Properties

        [ObservableProperty]
        public partial bool IsActionEnableOrRunActions { get; set; }

        [ObservableProperty]
        public partial bool IsActionDisableOrError { get; set; }

        [ObservableProperty]
        public partial bool IsActionResume { get; set; }

        [ObservableProperty]
        public partial bool IsActionLoadAccountsOrDelete { get; set; }

        [ObservableProperty]
        public partial bool IsActionNoneOrLoading { get; set; }

        /// <summary>
        /// Set from the ObserveState binding in the constructor.
        /// </summary>
        [ObservableProperty]
        public partial bool IsLoading { get; set; }
        #endregion

        #region Commands

        /// <summary>
        /// Only ActionButtonCommand is public; the other commands are reached through the menu
        /// items that BuildMenuItems creates.
        /// </summary>
        public ICommand ActionButtonCommand { get; }
        private ICommand EditCommand { get; }
        private ICommand CloneAndEditCommand { get; }
        private ICommand DeleteCommand { get; }
        private ICommand ShowDetailsCommand { get; }

        #endregion

        /// <summary>
        /// Builds a command that applies the given task to the workers of the grid's selected rows.
        /// The selection is passed to SWDataGridHelpers together with the grid's GetDescendantRows,
        /// so selected rows can be expanded to their descendants. Errors are logged rather than
        /// thrown.
        /// </summary>
        private ICommand CreateCommandForSelectedAlgos(Func<List<IAutomationWorker>, Task> task)
        {
            return ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    if (_automationGridViewModel?.AutomationProvider.AutomationManager is not null)
                    {
                        var expanded = await SWDataGridHelpers.GetChildItemsForAction(_automationGridViewModel.DataGrid.SelectedRows.ToList(), _automationGridViewModel.DataGrid.Grid.GetDescendantRows);
                        // Only Item1 of the helper's result is used. Rows without a worker are
                        // dropped before the list is built and handed to the task.
                        await task([.. expanded.Item1.Where(x => x.AutomationWorker is not null).Select(x => x.AutomationWorker!)]);
                    }
                }
                catch (Exception ex)
                {
                    await GlobalServices.Logger.Error_UI(ex);
                }
            });
        }

        /// <summary>
        /// Deletes the workers one at a time. Each item has its own try/catch, so a failure is
        /// logged and the loop continues with the next worker. The ID comes from each worker's
        /// latest model, not from this row's AutomationId.
        /// </summary>
        private async Task DeleteAutomations(List<IAutomationWorker> automations)
        {
            foreach (var item in automations)
            {
                try
                {
                    if (_automationGridViewModel?.AutomationProvider.AutomationManager is not null)
                    {
                        var automationModel = await item.GetLatestAutomationModel();
                        await _automationGridViewModel.AutomationProvider.AutomationManager.TryStopAndRemoveAutomation(automationModel.Id);
                    }
                }
                catch (Exception ex)
                {
                    await GlobalServices.Logger.Error_UI(ex);
                }
            }
        }

        #region Service Injection

        /// <summary>
        /// The constructor does not receive these services, so the commands stay inert until this
        /// is called. Calling it again replaces both references.
        /// </summary>
        public void SetServices(AutomationGridViewModel automationGridViewModel, DataGridConfigurationManager dataGridConfigurationManager)
        {
            _automationGridViewModel = automationGridViewModel;
            _dataGridConfigurationManager = dataGridConfigurationManager;
        }

        #endregion

        #region Projected Properties

        /// <summary>
        /// The row's projected values all have private setters, so only code in this partial class
        /// can assign them.
        /// </summary>
        [Projectable]
        public partial Guid AutomationId { get; private set; }

        [Projectable]
        public partial string Name { get; private set; }

        [Projectable]
        public partial string ConditionHeaderText { get; private set; }

        [Projectable]
        public partial IEnumerable<(DateTime, decimal)> SparkLineValues { get; private set; }

        [Projectable]
        public partial string ActionHeaderText { get; private set; }

        [Projectable]
        public partial string AlertHeaderText { get; private set; }

        /// <summary>
        /// Nullable. Null disables ActionButtonCommand, enables the Run Actions items and clears
        /// every IsAction flag.
        /// </summary>
        [Projectable]
        public partial AutomationActionButtonValue? ButtonActionText { get; private set; }

        [Projectable]
        public partial int Menu { get; private set; }

        /// <summary>
        /// Null or Loading makes IsLoading true; Error opens Edit and Clone &amp; Edit in read-only
        /// mode.
        /// </summary>
        [Projectable]
        public partial AutomationState? State { get; private set; }

        [Projectable]
        public partial string Description { get; private set; }

        [Projectable]
        public partial string ConditionSubText { get; private set; }

        [Projectable]
        public partial string ConditionBaseCurrency { get; private set; }

        [Projectable]
        public partial bool? OnlyTimeConditions { get; private set; }

        [Projectable]
        public partial string ActionSubText { get; private set; }

        [Projectable]
        public partial string ActionsInstrumentMainText { get; private set; }

        [Projectable]
        public partial string ActionsInstrumentSubText { get; private set; }

        [Projectable]
        public partial MITEVEX.Models.EngineModels.BuySell? BuySell { get; private set; }

        [Projectable]
        public partial string AlertSubText { get; private set; }

        [Projectable]
        public partial DateTime? CreateionDateUtc { get; private set; }

        [Projectable]
        public partial DateTime? FirstStartTimeUtc { get; private set; }

        [Projectable]
        public partial DateTime? LastExecutionUtc { get; private set; }

        [Projectable]
        public partial DateTime? ExpireyDateUtc { get; private set; }

        [Projectable]
        public partial bool? Enabled { get; private set; }

        #endregion

        #region BuildMenuItems

        /// <summary>
        /// Menu commands that are not stored in properties are created anew on each call, so each
        /// menu gets its own command instances.
        /// </summary>
        public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
        {
            // Also false when services are missing, because a null count compared with 1 is false.
            // For example, two selected rows, or a single group row, yield the Delete-only menu.
            var isGridRowSelected = _automationGridViewModel?.DataGrid.SelectedRows.Count == 1
                && !_automationGridViewModel.DataGrid.SelectedRows[0].IsGroup;

            // With no signed-in user the session is treated as a guest, which hides Send
            // Automation Logs.
            var isGuest = DesktopServices.Credentials.SignedInUser?.IsGuest() ?? true;

            List<MenuItemViewModel> result = [];

            // The Delete-only menu acts on the whole selection through
            // CreateCommandForSelectedAlgos, not on this row alone.
            if (!isGridRowSelected)
            {
                result.Add(new MenuItemViewModel()
                {
                    Header = "Delete",
                    IconResourceName = "iconDeleteBin",
                    Command = CreateCommandForSelectedAlgos(DeleteAutomations)
                });

                return result;
            }

            // The single-row menu has three groups split by separators: details and account
            // loading, then editing and deletion, then forced runs. The forced runs pass false or
            // true to ForceRunActions and are both gated by CanRunActions.
            result.AddRange([
                new MenuItemViewModel()
                {
                    Header = "Details",
                    IconResourceName = "iconInformation",
                    Command = ShowDetailsCommand,
                },
                new MenuItemViewModel()
                {
                    Header = "Load Account(s)",
                    IconResourceName = "iconLoadAccounts",
                    Command = ReactiveCommand.CreateFromTask(async () =>
                    {
                        try
                        {
                            if (_automationGridViewModel?.AutomationProvider is null)
                                return;

                            // Loads the accounts this automation needs, identified by AutomationId
                            // and shown with Name.
                            await _automationGridViewModel.AutomationProvider.LoadRequiredAccounts(AutomationId, Name);
                        }
                        catch (Exception ex)
                        {
                            await GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
                        }

                    }, Observable.FromAsync(async () =>
                    {
                        // The Load Account(s) item's CanExecute comes from an asynchronous call to
                        // AreNecessaryAccountsLoaded. A failure or missing services produce false.
                        try
                        {
                            if (_automationGridViewModel?.AutomationProvider is not null && Row?.AutomationWorker is not null)
                                return await _automationGridViewModel.AutomationProvider.AreNecessaryAccountsLoaded(Row.AutomationWorker, true);

                        }
                        catch (Exception ex)
                        {
                            await GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
                        }

                        return false;
                    }))
                },
                MenuItemViewModel.Separator,
                new MenuItemViewModel()
                {
                    Header = "Edit",
                    IconResourceName = "iconEditOutline",
                    Command = EditCommand,
                },
                new MenuItemViewModel()
                {
                    Header = "Clone & Edit",
                    IconResourceName = "iconEditOutline",
                    Command = CloneAndEditCommand,
                },
                new MenuItemViewModel()
                {
                    Header = "Delete",
                    IconResourceName = "iconDeleteBin",
                    Command = DeleteCommand,
                },
                MenuItemViewModel.Separator,
                new MenuItemViewModel()
                {
                    Header = "Run Actions",
                    IconResourceName = "iconAutomations",
                    Command = ReactiveCommand.CreateFromTask(() => _automationGridViewModel?.AutomationProvider.AutomationManager is not null ? _automationGridViewModel.AutomationProvider.AutomationManager.ForceRunActions(AutomationId, false) : Task.CompletedTask, CanRunActions),
                },
                new MenuItemViewModel()
                {
                    Header = "Run Actions & Mark as Complete",
                    IconResourceName = "iconAutomations",
                    Command = ReactiveCommand.CreateFromTask(() => _automationGridViewModel?.AutomationProvider.AutomationManager is not null ? _automationGridViewModel.AutomationProvider.AutomationManager.ForceRunActions(AutomationId, true) : Task.CompletedTask, CanRunActions)
                }]);

            // Log sending is offered only to signed-in users who are not guests.
            if (!isGuest)
            {
                result.Add(new MenuItemViewModel()
                {
                    Header = "Send Automation Logs",
                    IconResourceName = "iconAlertOutline",
                    Command = ReactiveCommand.CreateFromTask(async () =>
                    {
                        try
                        {
                            if (_automationGridViewModel?.AutomationProvider.AutomationManager is null)
                                return;

                            // The dialog collects optional text from the user and starts with
                            // none.
                            var inputBox = new SendLogsDialogViewModel(userText: null, "Automation");

                            // Logs are sent only when the primary button is chosen; any other
                            // result ends the command without a message.
                            if (await DesktopServices.WindowDialogService.ShowDialog("Report an Issue", inputBox, "Send to Developers", "Cancel", initialSize: new DialogSize(450, 550)) is DialogResult.Primary)
                            {
                                // SendLogs' boolean result decides which confirmation dialog is
                                // shown.
                                if (await _automationGridViewModel.AutomationProvider.AutomationManager.SendLogs(AutomationId, inputBox.UserText))
                                {
                                    await DesktopServices.WindowDialogService.ShowDialog("Successfully Sent", "Automation logs sent successfully", "OK");
                                }
                                else
                                {
                                    await DesktopServices.WindowDialogService.ShowDialog("Failed to Send", "Automation logs failed to send. Please send an email to support@company.example", "OK");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            await GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
                        }
                    })
                });
            }

            return result;
        }

        #endregion
    }
}
