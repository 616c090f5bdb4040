/*
 * Keeps a DynamicData cache of automation representations keyed by AutomationId and builds the
 * condition, action and notification view models that those representations show. The constructor
 * registers for automation add/update/remove events, then fills the cache on a background task. A
 * row's button value comes from GetActionButtonValue, and RunAction carries out that value through
 * the automation manager. Edit, RunAction and LoadRequiredAccounts call the account check, the
 * start confirmation and key loading as they need them. Most public async methods catch their own
 * exceptions and log them.
 */
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.ViewModels.ViewModels.Automations;
using MITEVEX.ViewModels.ViewModels.Automations.Conditions;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Utilities;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MITEVEX.ViewModels.Services
{
    public partial class UIAutomationRepresentationSource
    {
        /// <summary>
        /// Passed into AddEditAutomationViewModel whenever Edit opens the add/edit dialog.
        /// </summary>
        private readonly VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager _dataGridConfigurationManager;

        public IAutomationManager AutomationManager { get; }
        public ApiKeyWithExchangeSource ApiKeyWithExchangeSource { get; }
        public ITheCurrencyConverter CurrencyConverter { get; }
        public IExecutionAlgoHelper ExecutionAlgoHelper { get; }
        /// <summary>
        /// The key selector makes AutomationId the identity, so a second AddOrUpdate with the same
        /// id replaces the earlier entry.
        /// </summary>
        private readonly SourceCache<Models.UIAutomationRepresentation, Guid> _sourceCache = new(dto => dto.AutomationId);
        
        public UIAutomationRepresentationSource(IAutomationManager automationManager, ApiKeyWithExchangeSource apiKeyWithExchangeSource, ITheCurrencyConverter currencyConverter, IExecutionAlgoHelper executionAlgoHelper, VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager dataGridConfigurationManager)
        {
            AutomationManager = automationManager;
            ApiKeyWithExchangeSource = apiKeyWithExchangeSource;
            CurrencyConverter = currencyConverter;
            ExecutionAlgoHelper = executionAlgoHelper;
            _dataGridConfigurationManager = dataGridConfigurationManager;

            // The handler is registered before the initial load, so changes raised while the load
            // is running are not missed.
            AutomationManager.SubscribeToAutomationAddUpdateRemove(SWSubscribeType.Publish, AutomationsChanged);

            // The load runs as a fire-and-forget task, so the constructor returns at once and the
            // cache fills in the background. A failure anywhere in the load is logged, and the
            // entries added before it stay in the cache.
            Task.Run(async () =>
            {
                try
                {
                    foreach (var worker in await AutomationManager.GetAutomationOverviews())
                    {
                        _sourceCache.AddOrUpdate(new Models.UIAutomationRepresentation(this, worker));
                    }

                    // Workers are loaded after the overviews, so a worker whose id matches an
                    // overview replaces the overview-based entry with a worker-backed one that
                    // carries its latest model.
                    foreach (var automation in await AutomationManager.GetAutomationWorkers())
                    {
                        var latestModel = await automation.GetLatestAutomationModel();
                        _sourceCache.AddOrUpdate(new Models.UIAutomationRepresentation(this, automation, latestModel));
                    }
                }
                catch (Exception ex)
                {
                    await GlobalServices.Logger.Error(ex);
                }
            });
        }

        public ISourceCache<Models.UIAutomationRepresentation, Guid> Cache => _sourceCache;

        /// <summary>
        /// Maps a condition model to its view model by its runtime type. Any type not listed
        /// throws, so adding a new condition model also needs a case here.
        /// </summary>
        public ConditionViewModelBase CreateConditionViewModel(MITEVEX.Models.EngineModels.Automations.Conditions.ConditionModelBase conditionModel)
        {
            switch (conditionModel)
            {
                case MITEVEX.Models.EngineModels.Automations.Conditions.PriceOverTimeBasedConditionModel model:
                    return new PriceConditionViewModel(model);

                case MITEVEX.Models.EngineModels.Automations.Conditions.TimeBasedConditionModel model:
                    return new TimeConditionViewModel(model);

                default:
                    throw new Exception($"Unsupported condition model type: {conditionModel.GetType().Name}");
            }
        }

        /// <summary>
        /// Maps an action model to its view model by runtime type, and passes the currency
        /// converter to the view model. Unknown types throw NotSupportedException.
        /// </summary>
        public ViewModels.Automations.Actions.ActionViewModelBase CreateActionViewModel(ActionModelBase actionModel)
        {
            switch (actionModel)
            {
                case PlaceOrderActionModel model:
                    return new ViewModels.Automations.Actions.TradeActionViewModel(model, CurrencyConverter);
                
                case StartAlgoActionModel model:
                    return new ViewModels.Automations.Actions.TradeActionViewModel(model, CurrencyConverter);

                default:
                    throw new NotSupportedException($"Unsupported action model type: {actionModel.GetType()}");
            }
        }

        /// <summary>
        /// Maps a notification model to its toast, Telegram or webhook view model. Any other type
        /// throws NotSupportedException.
        /// </summary>
        public ViewModels.Automations.Notifications.NotificationViewModelBase CreateNotificationViewModel(MITEVEX.Models.EngineModels.Automations.Notifications.NotificationModelBase notificationModel)
        {
            switch (notificationModel)
            {
                case MITEVEX.Models.EngineModels.Automations.Notifications.ToastNotificationModel model:
                    return new ViewModels.Automations.Notifications.ToastNotificationViewModel(model);

                case MITEVEX.Models.EngineModels.Automations.Notifications.TelegramNotificationModel model:
                    return new ViewModels.Automations.Notifications.TelegramNotificationViewModel(model);

                case MITEVEX.Models.EngineModels.Automations.Notifications.WebhookNotificationModel model:
                    return new ViewModels.Automations.Notifications.WebhookNotificationViewModel(model);

                default:
                    throw new NotSupportedException($"Unsupported notification model type: {notificationModel.GetType()}");
            }
        }

        /// <summary>
        /// Representations that are already disposed are skipped, so a late update cannot put a
        /// dead object back into the cache.
        /// </summary>
        public void Update(Models.UIAutomationRepresentation uiAutomationRepresentation)
        {
            if (!uiAutomationRepresentation.IsDisposed)
            {
                _sourceCache.AddOrUpdate(uiAutomationRepresentation);
            }
        }
 
        public async Task DeleteCompleted()
        {
            try
            {
                // ToList takes a snapshot of the completed entries before any await, so the loop
                // works on a fixed set while the cache changes.
                var completed = _sourceCache.Items.Where(x =>
                    x.State == MITEVEX.Models.EngineModels.Automations.AutomationState.Completed).ToList();
                foreach (var t in completed)
                {
                    // Each removal has its own try block, so one failed removal is logged and the
                    // rest still go ahead.
                    try
                    {
                        await AutomationManager.TryStopAndRemoveAutomation(t.AutomationId);
                    }
                    catch (Exception ex)
                    {
                        await GlobalServices.Logger.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error(ex);
            }
        }

        public async Task Edit(IAutomationWorker worker, bool clone, bool restart)
        {
            try
            {
                // The call returns true when any reason names a missing account, accounts still
                // loading, or a locked key file. In that case the user is told to load accounts
                // and the edit stops there.
                if (await AreNecessaryAccountsLoaded(worker))
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Cannot Edit Automation", "Please load the necessary accounts before editing or cloning.", "OK");
                    return;
                }

                var currentModel = await worker.GetLatestAutomationModel();
                // An edit, but not a clone, first disables the running automation.
                if (!clone)
                {
                    await AutomationManager.DisableAutomation(currentModel.Id);
                }

                // The serialize and deserialize round trip gives an independent copy of the
                // current revision's parameters, so changes made in the dialog do not touch the
                // live revision.
                var parameters = JsonSerializer.Deserialize<AutomationParameters>(JsonSerializer.Serialize(currentModel.CurrentRevision.Parameters));
                if (parameters == null)
                {
                    throw new Exception("Failed to get automation parameters to edit");
                }

                if (clone)
                {
                    // Removes a trailing "- Copy" or "- Copy (n)" and the space before it. For
                    // example, "Grid - Copy (3)" becomes "Grid", so a copy of a copy does not pile
                    // up suffixes.
                    parameters.Name = Regex.Replace(parameters.Name, @"- Copy(?: \(\d+\))?$", "").TrimEnd();
                    
                    parameters.Name = parameters.Name + " - Copy";
                    // Collects every existing name that contains the new base name, for example
                    // "Grid - Copy". If none match, that name is used as it is.
                    var automationModelOverviews = (await AutomationManager.GetAutomationOverviews()).Where(x => x.Name.Contains(parameters.Name)).Select(x => x.Name).ToList();
                    if (automationModelOverviews.Count > 0)
                    {
                        // Tries "(2)" up to "(count+1)" and takes the first one not in use. With
                        // existing ["Grid - Copy"] the count is 1, i=2 is free, and the result is
                        // "Grid - Copy (2)".
                        for (int i = 2; i <= automationModelOverviews.Count + 1; i++)
                        {
                            if (!automationModelOverviews.Contains($"{parameters.Name} ({i})"))
                            {
                                parameters.Name = $"{parameters.Name} ({i})";
                                break;
                            }
                        }
                    }
                }

                var vm = new AddEditAutomationViewModel(parameters, worker, this, clone, restart, _dataGridConfigurationManager);

                var title = clone ? "Clone Automation" : "Edit Automation";
                // Waits for the dialog to close, then disposes the view model.
                await DesktopServices.WindowDialogService.ShowDoWorkDialog(title, vm, new Core.ViewModels.Services.Dialogs.DialogSize(700, 780));
                vm.Dispose();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Returns true when the worker's not-ready reasons include a missing account, accounts
        /// still loading, or a locked key file. With trueIfLoading set, the AccountsAreLoading
        /// reason is left out of the check.
        /// </summary>
        public async Task<bool> AreNecessaryAccountsLoaded(IAutomationWorker worker, bool trueIfLoading = false)
        {
            var reasons = await worker.GetAutomationNotReadyReason();

            if (trueIfLoading)
            {
                return reasons.Any(x =>
                    x.Key == AutomationNotReadyReason.NecessaryAccountNotLoaded ||
                    x.Key == AutomationNotReadyReason.KeyFileLocked);
            }

            return reasons.Any(x =>
                x.Key == AutomationNotReadyReason.NecessaryAccountNotLoaded ||
                x.Key == AutomationNotReadyReason.AccountsAreLoading ||
                x.Key == AutomationNotReadyReason.KeyFileLocked);
        }

        /// <summary>
        /// Chooses the row's action button from the automation state. In the Ready state with
        /// reasons present, the reason key with the highest enum value decides the button. If that
        /// highest key is not one of the listed cases, or there are no reasons, the result falls
        /// through to None.
        /// </summary>
        public AutomationActionButtonValue GetActionButtonValue(AutomationState state, List<KeyValuePair<AutomationNotReadyReason, object>> reasons)
        {
            switch (state)
            {
                case AutomationState.StartRequested:
                case AutomationState.Started:
                case AutomationState.Completed:
                    return AutomationActionButtonValue.Stop;

                case AutomationState.Ready:
                    if (reasons.Count > 0)
                    {
                        switch (reasons.Select(x => x.Key).Max())
                        {
                            case AutomationNotReadyReason.KeyFileLocked:
                                return AutomationActionButtonValue.UnlockKeys;

                            case AutomationNotReadyReason.NecessaryAccountNotLoaded:
                                return AutomationActionButtonValue.LoadKeys;

                            case AutomationNotReadyReason.PausedByUser:
                            case AutomationNotReadyReason.AccountsAreLoading:
                                return AutomationActionButtonValue.Waiting;
                        }
                    }

                    break;

                case AutomationState.UnprocessedFireEvent:
                    return AutomationActionButtonValue.Waiting;

                case AutomationState.Paused:
                    return AutomationActionButtonValue.Start;

                case AutomationState.ActionsFailed:
                    return AutomationActionButtonValue.ForceActions;

                case AutomationState.Disabled:
                    return AutomationActionButtonValue.Force;

                case AutomationState.Faulted:
                    return AutomationActionButtonValue.Disable;
            }

            return AutomationActionButtonValue.None;
        }

        /// <summary>
        /// Carries out the chosen button value. Start and Force both go through the start
        /// confirmation first. Exceptions, including the NotSupportedException for an unknown
        /// value, are logged through Error_UI and are not rethrown.
        /// </summary>
        public async Task RunAction(AutomationActionButtonValue buttonActionText, Guid automationId, IAutomationWorker worker, string name)
        {
            try
            {
                switch (buttonActionText)
                {
                    case AutomationActionButtonValue.None:
                    case AutomationActionButtonValue.Waiting:
                        break;

                    case AutomationActionButtonValue.LoadKeys:
                        await LoadRequiredAccounts(automationId, name);
                        break;

                    case AutomationActionButtonValue.UnlockKeys:
                        break;

                    case AutomationActionButtonValue.Stop:
                        await AutomationManager.TryStopAndRemoveAutomation(automationId);
                        break;

                    case AutomationActionButtonValue.Start:
                    case AutomationActionButtonValue.Force:
                        if (await ShouldStartAutomation(worker, name))
                        {
                            await AutomationManager.StartAutomation(automationId);
                        }
                        break;

                    case AutomationActionButtonValue.Disable:
                        await AutomationManager.DisableAutomation(automationId);
                        break;

                    case AutomationActionButtonValue.ForceActions:
                        await AutomationManager.ForceRunActions(automationId);
                        break;

                    default:
                        throw new NotSupportedException($"Unknown ButtonActionText: {buttonActionText}");
                }
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Validates parameters that are not yet saved, through the automation manager, for the
        /// add/edit flow.
        /// </summary>
        public async Task<bool> ShouldStartAutomation(Guid automationId, AutomationParameters parameters)
        {
            var result = await AutomationManager.ValidateParameters(automationId, parameters);
            return await ShouldStartAutomation(result, parameters.Name);
        }

        /// <summary>
        /// Validates the worker's own current revision by passing null, then applies the same
        /// confirmation logic.
        /// </summary>
        public async Task<bool> ShouldStartAutomation(IAutomationWorker worker, string automationName)
        {
            var result = await worker.ValidateRevision(null);
            return await ShouldStartAutomation(result, automationName);
        }

        /// <summary>
        /// When validation reports that the automation would not fire right away (false), it starts
        /// without asking. When it reports true, or null because the check could not be made, the
        /// user is asked, and only the primary "Yes" answer returns true.
        /// </summary>
        private async Task<bool> ShouldStartAutomation(AutomationRevisionValidationResult validationResult, string automationName)
        {
            bool start = false;

            if (validationResult.WouldFireImidiately == false)
            {
                start = true;
            }
            else if (validationResult.WouldFireImidiately == true)
            {
                string startMessage = start ? $"Conditions met, your Actions and Alerts will run immediately.\r\n\r\nWould you like to proceed?" : "Conditions met. \r\n\r\nWould you like to proceed?";
                // The dialog title includes the automation name when one is given, and is plain
                // "Confirm" otherwise.
                var result = await DesktopServices.WindowDialogService.ShowDialog(!string.IsNullOrEmpty(automationName) ? "Confirm - " + automationName : "Confirm", startMessage, "Yes", "No");
                if (result == Core.ViewModels.ViewModels.Dialogs.DialogResult.Primary)
                {
                    start = true;
                }
                else
                {
                    start = false;
                }
            }

            if (validationResult.WouldFireImidiately == null)
            {
                string startMessage = start ? $"Could not check conditions, your Actions and Alerts may fire immediately.\r\n\r\nWould you like to proceed?" : "Conditions met.\r\n\r\nWould you like to proceed?";
                var result = await DesktopServices.WindowDialogService.ShowDialog(!string.IsNullOrEmpty(automationName) ? "Confirm - " + automationName : "Confirm", startMessage, "Yes", "No");

                if (result == Core.ViewModels.ViewModels.Dialogs.DialogResult.Primary)
                {
                    start = true;
                }
                else
                {
                    start = false;
                }
            }

            return start;
        }

        /// <summary>
        /// Loads the keys an automation needs. The key file must be unlocked first, or nothing
        /// happens. Accounts are then deduplicated by UniqueId, so an account used twice is loaded
        /// once.
        /// </summary>
        public async Task LoadRequiredAccounts(Guid automationId, string automationName)
        {
            var keyFileManager = ApiKeyWithExchangeSource.KeyFileManager;
            if (!await KeyLoaderHelper.EnsureKeyFileUnlocked(keyFileManager))
            {
                return;
            }

            var keys = new List<MITEVEX.Models.DTO.Private.ApiKeyDTO>();
            var necessaryAccounts = AutomationManager.GetNecessaryAccounts(automationId);
            var noDups = necessaryAccounts.DistinctBy(x => x.UniqueId);
            foreach (var account in noDups)
            {
                var dto = KeyLoaderHelper.TryGetApiKeyDto(ApiKeyWithExchangeSource, account.UniqueId);
                // When no key matches the account, the problem is logged and a warning
                // notification names the account. The other keys still load.
                if(dto != null)
                {
                    keys.Add(dto);
                }
                else
                {
                    await GlobalServices.Logger.Error("Could not find Api Key associated with automation: " + automationName);
                    DesktopServices.NotificationService.PushManualNotification(MITEVEX.Models.Logging.LoggerLevel.Warning, account.ExchangeName, "Could not find Api Key for Automation", $"Could not find Key for account: {account.AccountName} associated with automation: {automationName}. Did you change Api Key files?", DateTime.Now);
                }
            }

            // All keys found are loaded in a single call. That call is still made when the list is
            // empty.
            await KeyLoaderHelper.LoadKeysWithChecks(keys, ApiKeyWithExchangeSource.ApiKeyPreLoadService, ApiKeyWithExchangeSource.KeyFileManager);
        }
    }
}
