/*
 * Backs a dialog that adds, edits or clones an automation made of conditions, trade actions and
 * alerts, along with a name, a description and an optional expiry. The constructor copies an
 * AutomationParameters object into observable collections and properties, and GetParameters writes
 * the edited state back into that same object, which the alert dialogs and message previews also
 * read. Each add or edit command opens a child dialog, seeds it with defaults taken from the
 * existing items, and puts the child's result into the matching collection. DoYesWork validates
 * the whole form, then creates or updates the automation through the automation manager and
 * decides whether to start it. DoCancelWork restarts the worker's processes when the automation
 * was running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;
using MITEVEX.ViewModels.ViewModels.Automations.Conditions;
using MITEVEX.ViewModels.ViewModels.Automations.Notifications;
using MITEVEX.ViewModels.ViewModels.PremiumButton;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.Automations;

public partial class AddEditAutomationViewModel : ViewModelBase, IDoWorkDialogContent, ICanProceedDialog
{
    /// <summary>
    /// Single parameters object shared by the whole dialog. It is loaded into the view in the
    /// constructor, overwritten in place by GetParameters, and handed to the notification dialogs
    /// so their previews see the current name and items.
    /// </summary>
    private readonly AutomationParameters _automationParameters;
    private readonly Services.UIAutomationRepresentationSource _automationSource;
    private readonly bool _clone;
    /// <summary>
    /// Whether the automation was running when the dialog opened. It decides whether DoYesWork
    /// starts it again and whether DoCancelWork restarts its processes.
    /// </summary>
    private readonly bool _wasRunning;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    /// <summary>
    /// Recorded from the parameters before any editing. DoYesWork uses it to auto-start an
    /// automation that gains its first conditions in this dialog.
    /// </summary>
    private readonly bool _hadConditionsWhenAddEditStarted;
    private readonly CompositeDisposable _disposables = [];
    
    /// <summary>
    /// Null for a new automation until DoYesWork creates one. It is reset to null if the user then
    /// declines to start it, so the next Yes creates a fresh worker.
    /// </summary>
    private IAutomationWorker? _worker;

    /// <summary>
    /// True only when a user is signed in and that user is not a guest; it is fixed at
    /// construction.
    /// </summary>
    public bool CanProceed { get; }

    public PremiumButtonViewModel PremiumButton { get; }

    /// <summary>
    /// Entry point for a brand-new automation. It chains to the main constructor with empty
    /// parameters tagged with the Automation creation source, no worker, no clone and not running,
    /// so DoYesWork's duplicate-name check applies.
    /// </summary>
    public AddEditAutomationViewModel(Services.UIAutomationRepresentationSource automationSource,
        DataGridConfigurationManager dataGridConfigurationManager) : this(
        new() { CreationSource = OrderCreationSource.Automation }, null, automationSource, false, false, dataGridConfigurationManager)
    {
        // These override the main constructor's values for a non-clone (false and "Save"), because
        // a new automation must be given a name.
        CanChangeName = true;
        YesText = "Add Automation";
    }

    /// <summary>
    /// Editing an existing automation passes its worker with clone false. Cloning passes clone
    /// true, which unlocks the name and makes DoYesWork create a separate automation instead of
    /// updating the worker.
    /// </summary>
    public AddEditAutomationViewModel(AutomationParameters automationParameters, IAutomationWorker? worker,
        Services.UIAutomationRepresentationSource automationSource, bool clone, bool wasRunning,
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        CanProceed = DesktopServices.Credentials.SignedInUser is { } && !DesktopServices.Credentials.SignedInUser.IsGuest();
        PremiumButton = new PremiumButtonViewModel().DisposeWith(_disposables);
        CanChangeName = clone;
        YesText = clone ? "Clone" : "Save";
        _automationParameters = automationParameters;
        _worker = worker;
        _automationSource = automationSource;
        _clone = clone;
        _wasRunning = wasRunning;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        
        //store this value so we know if the user added conditions to the automation or not
        _hadConditionsWhenAddEditStarted = _automationParameters.ConditionParameters.Any();

        // Each header shows the bare label at zero and the count otherwise; three conditions, for
        // example, give "CONDITIONS (3)". These subscriptions are set up before
        // UpdateObservablesFromModel fills the collections, so the loaded items are counted as
        // well.
        Conditions
            .ObserveCount()
            .Subscribe(x => ConditionHeaderText = x == 0 ? "CONDITIONS" : $"CONDITIONS ({x})")
            .DisposeWith(_disposables);

        Actions
            .ObserveCount()
            .Subscribe(x => ActionHeaderText = x == 0 ? "ACTIONS" : $"ACTIONS ({x})")
            .DisposeWith(_disposables);

        Notifications
            .ObserveCount()
            .Subscribe(x => AlertHeaderText = x == 0 ? "ALERTS" : $"ALERTS ({x})")
            .DisposeWith(_disposables);

        UpdateObservablesFromModel();

        // Sample emits the latest name at most once per 500 ms window, so typing rebuilds the
        // alert previews a few times a second rather than on every keystroke. ObserveOn runs the
        // rebuild on the UI thread.
        this.WhenAnyValue(x => x.Name)
            .Sample(TimeSpan.FromMilliseconds(500))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(x => UpdatePreview())
            .Subscribe()
            .DisposeWith(_disposables);

        // AutoRefresh re-emits whenever any condition's TriggerString changes, in addition to
        // adds, removes and replacements. This keeps the alert previews in step with edits to a
        // condition's content as well as to the list.
        Conditions.ToObservableChangeSet()
            .AutoRefresh(x => x.TriggerString)
            .Subscribe(x => UpdatePreview())
            .DisposeWith(_disposables);
    }
    
    /// <summary>
    /// Wraps each stored parameter object in the view model its type calls for, using the Create
    /// factories; actions also receive the currency converter. It is called once from the
    /// constructor, after the count subscriptions exist.
    /// </summary>
    private void UpdateObservablesFromModel()
    {
        // A new automation's parameters have no name yet: the box starts blank, and DoYesWork's
        // blank-name check tells the user.
        Name = _automationParameters.Name ?? string.Empty;
        Description = _automationParameters.Description;

        foreach (IConditionParameters conditionParameters in _automationParameters.ConditionParameters)
        {
            Conditions.Add(ConditionParametersViewModelBase.Create(conditionParameters));
        }

        foreach (IActionParameters actionParameters in _automationParameters.ActionParameters)
        {
            Actions.Add(ActionParametersViewModelBase.Create(actionParameters, _automationSource.CurrencyConverter));
        }

        foreach (INotificationParameters notificationParameters in _automationParameters.NotificationParameters)
        {
            Notifications.Add(NotificationParametersViewModelBase.Create(notificationParameters));
        }

        // With no stored expiry, NeverExpires keeps its default of true, and the date and time
        // fields keep their construction-time defaults.
        if (_automationParameters.ExpiryDateUtc is { } expiryDateUtc)
        {
            NeverExpires = false;

            // The expiry is stored in UTC but edited in local time. The date part goes to
            // ExpiryDate and the clock part to the "HH:mm" text, and GetParameters later
            // recombines and converts them.
            DateTime localExpiryDateTime = expiryDateUtc.ToLocalTime();

            ExpiryDate = localExpiryDateTime.Date;
            ExpiryTime = localExpiryDateTime.ToString("HH:mm");
        }
    }

    [ObservableProperty] private bool _canChangeName;
    
    [ObservableProperty] public partial string Name { get; set; } = string.Empty;

    [ObservableProperty] private string _description = string.Empty;
    
    [ObservableProperty] private string _conditionHeaderText = "CONDITIONS";
    
    [ObservableProperty] private string _actionHeaderText = "ACTIONS";

    [ObservableProperty] private string _alertHeaderText = "ALERTS";

    /// <summary>
    /// Tab index for the lower section: 0 is actions and 1 is alerts. The attribute on
    /// SelectedIndex raises change notifications for both flags.
    /// </summary>
    public bool IsActionsSelected => SelectedIndex == 0;
    
    public bool IsAlertsSelected => SelectedIndex == 1;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsActionsSelected), nameof(IsAlertsSelected))] 
    private int _selectedIndex;

    public ObservableCollection<ConditionParametersViewModelBase> Conditions { get; } = [];
    
    public ObservableCollection<ActionParametersViewModelBase> Actions { get; } = [];

    public ObservableCollection<NotificationParametersViewModelBase> Notifications { get; } = [];
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DateTimeValidationError), nameof(IsValidDateTime))]
    private bool _neverExpires = true;

    /// <summary>
    /// Recomputed from NeverExpires, ExpiryDate and ExpiryTime on every read, and each of those
    /// three raises change notifications for this property and IsValidDateTime. Null means the
    /// expiry is valid.
    /// </summary>
    public string? DateTimeValidationError => ExtensionMethods.GetDateTimeValidationError(NeverExpires, ExpiryDate, ExpiryTime);

    public bool IsValidDateTime => DateTimeValidationError == null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DateTimeValidationError), nameof(IsValidDateTime))]
    private string _expiryTime = DateTime.Now.AddMinutes(30).ToString("HH:mm");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DateTimeValidationError), nameof(IsValidDateTime))]
    private DateTime _expiryDate = DateTime.Now;
    
    /// <summary>
    /// Seeds the new-condition dialog with an exchange and symbol, in this order of preference: the
    /// last price condition, then the last trade action, then the last loaded exchange (with the
    /// symbol left empty). If none of these exist, it falls back to Binance with no symbol.
    /// </summary>
    [RelayCommand]
    private async Task AddCondition()
    {
        try
        {
            ExchangeName defaultExchange = ExchangeName.Binance;
            string defaultSymbolSw = string.Empty;
            var loadedExchanges = DesktopServices.Subway.GetLoadedSWExchanges();
            var priceOverTimeConditionViewModels = Conditions.OfType<PriceConditionParametersViewModel>();
            var tradeActionViewModels = Actions.OfType<TradeActionParametersViewModel>();
            
            //if we have previous price conditions, recommend the last one used
            if (priceOverTimeConditionViewModels.Any())
            {
                PriceOverTimeConditionParameterBase priceCondition = priceOverTimeConditionViewModels.Last().PriceParameters;
                
                defaultExchange = priceCondition.ExchangeName;
                defaultSymbolSw = priceCondition.SymbolSW;
            }
            //otherwise if we have some existing trade actions, recommend the last one used
            else if (tradeActionViewModels.Any())
            {
                var lastTradeAction = tradeActionViewModels.Last().GetTradeAction()!;
                
                defaultExchange = lastTradeAction.ExchangeName;
                defaultSymbolSw = lastTradeAction.SymbolSW;
            }
            //considering no previous usage, recommend the last exchange that was loaded
            else if (loadedExchanges.Any())
            {
                defaultExchange = loadedExchanges.Last().SWExchangeInfo.KeyDTO.ExchangeName;
            }
            
            AddEditConditionViewModel addEditConditionViewModel = new(defaultExchange, defaultSymbolSw);
            
            DialogResult result = await DesktopServices.WindowDialogService.ShowDialog("Add Condition", addEditConditionViewModel,
                "Add Condition", "Cancel", new DialogSize(585, 300));
            
            addEditConditionViewModel.Dispose();
            
            if (result != DialogResult.Yes)
            {
                return;
            }

            // Only a Yes result adds the condition. The header count and the preview update
            // through the constructor's subscriptions.
            Conditions.Add(addEditConditionViewModel.CreateConditionParameters());
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(AddCondition));
        }
    }

    [RelayCommand]
    private void RemoveCondition(ConditionParametersViewModelBase condition)
    {
        try
        {
            // Remove returns false for an item not in the list and leaves the collection
            // unchanged. Unlike RemoveAction, this method does not dispose the removed view model.
            Conditions.Remove(condition);
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(RemoveCondition));
        }
    }

    [RelayCommand]
    private async Task EditCondition(ConditionParametersViewModelBase condition)
    {
        try
        {
            // Only time and price conditions have edit dialogs. Any other type throws, and the
            // catch below logs it without showing a dialog.
            IAddEditConditionViewModel conditionToEdit = condition switch
            {
                TimeConditionParametersViewModel timeCondition => new AddEditTimeConditionViewModel(timeCondition.TimeParameters),
                PriceConditionParametersViewModel priceCondition => new AddEditPriceConditionViewModel(priceCondition.PriceParameters),
                _ => throw new NotSupportedException($"Unsupported condition type: {condition.GetType()}")
            };
            
            DialogResult result = await DesktopServices.WindowDialogService.ShowDialog("Edit Condition",
                conditionToEdit, "Save Changes", "Cancel", new DialogSize(585, 300));
            
            // Only dialog view models that implement IDisposable are disposed here, whatever the
            // dialog result.
            if (conditionToEdit is IDisposable disposable)
            {
                disposable.Dispose();
            }
            
            if (result != DialogResult.Yes)
            {
                return;
            }

            // The edited condition replaces the original at the same index, which keeps the order.
            // If the original has been removed in the meantime (index -1), the edit is discarded.
            ConditionParametersViewModelBase updatedConditionParametersViewModel = conditionToEdit.CreateConditionParameters();
            int index = Conditions.IndexOf(condition);
            if (index >= 0)
            {
                Conditions[index] = updatedConditionParametersViewModel;
            }
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(EditCondition));
        }
    }
    
    /// <summary>
    /// Picks defaults for the trade-action dialog, including an API key, in this order: the last
    /// trade action's key, exchange and symbol; otherwise, when exchanges are loaded, a loaded
    /// exchange that matches a price condition, or else the last loaded exchange; otherwise the
    /// last price condition's exchange and symbol with no key; and finally Binance with no key or
    /// symbol.
    /// </summary>
    [RelayCommand]
    private async Task AddAction()
    {
        try
        {
            ExchangeName defaultExchange = ExchangeName.Binance;
            string defaultSymbolSw = string.Empty;
            ApiKeyDTO? defaultApiKey = null;
            
            IReadOnlyList<ISWExchange> loadedExchanges = DesktopServices.Subway.GetLoadedSWExchanges();
            var priceOverTimeConditionViewModels = Conditions.OfType<PriceConditionParametersViewModel>();
            var tradeActionViewModels = Actions.OfType<TradeActionParametersViewModel>();

            // If we have previous trade actions, recommend the last one used (most specific/recent)
            if (tradeActionViewModels.Any())
            {
                TradeAction previousTradeAction = tradeActionViewModels.Last().GetTradeAction()!;
                defaultApiKey = previousTradeAction.ApiKeyDTO;
                defaultExchange = previousTradeAction.ExchangeName;
                defaultSymbolSw = previousTradeAction.SymbolSW;
            }
            //otherwise if we have some loaded exchanges
            else if (loadedExchanges.Any())
            {
                //if we have existing price conditions, recommend the first loaded exchange that matches
                if (priceOverTimeConditionViewModels.Any())
                {
                    var priceConditionParameters = priceOverTimeConditionViewModels.Select(x => x.PriceParameters).ToList();
                    
                    // LastOrDefault scans the loaded exchanges from the end. With loaded exchanges
                    // A then B and price conditions only on A, B is skipped and A is chosen, and
                    // the symbol then comes from the last price condition on A.
                    ISWExchange? exchange = loadedExchanges.LastOrDefault(le => 
                        priceConditionParameters.Any(pp => pp.ExchangeName == le.SWExchangeInfo.KeyDTO.ExchangeName));

                    //if we have existing price conditions that match a loaded exchange use them
                    if (exchange != null)
                    {
                        defaultApiKey = exchange.SWExchangeInfo.KeyDTO;
                        defaultExchange = defaultApiKey.ExchangeName;
                        defaultSymbolSw = priceConditionParameters.Last(pp => pp.ExchangeName == defaultExchange).SymbolSW;
                    }
                    //no price conditions matching loaded exchanges, so simply recommend most recent loaded exchange
                    else
                    {
                        defaultApiKey = loadedExchanges.Last().SWExchangeInfo.KeyDTO;
                        defaultExchange = defaultApiKey.ExchangeName;
                    }
                }
                //otherwise recommend the last exchange that was loaded
                else
                {
                    defaultApiKey = loadedExchanges.Last().SWExchangeInfo.KeyDTO;
                    defaultExchange = defaultApiKey.ExchangeName;
                }
            }
            else if (priceOverTimeConditionViewModels.Any())
            {
                var lastPriceCondition = priceOverTimeConditionViewModels.Last().PriceParameters;
                
                defaultExchange = lastPriceCondition.ExchangeName;
                defaultSymbolSw = lastPriceCondition.SymbolSW;
            }

            // The dialog receives this view model. The result of ShowDoWorkDialog is not read
            // here, and this method adds nothing to Actions itself.
            AddEditTradeActionViewModel vm = new(_automationSource.ApiKeyWithExchangeSource,
                defaultExchange, defaultApiKey, defaultSymbolSw, _automationSource.CurrencyConverter, _automationSource.ExecutionAlgoHelper, this, _dataGridConfigurationManager);

            await DesktopServices.WindowDialogService.ShowDoWorkDialog("Add Action", vm, new DialogSize(500, 900));
            
            vm.Dispose();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(AddAction));
        }
    }
    
    [RelayCommand]
    private void RemoveAction(ActionParametersViewModelBase action)
    {
        try
        {
            // The action is disposed after removal, even when Remove found nothing to remove.
            Actions.Remove(action);
            action.Dispose();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(RemoveAction));
        }
    }

    [RelayCommand]
    private async Task EditAction(ActionParametersViewModelBase action)
    {
        try
        {
            // Only trade actions can be edited. The dialog is built from the existing
            // TradeActionParametersViewModel, and, as in AddAction, its result is not read here.
            AddEditTradeActionViewModel actionToEdit = action switch
            {
                TradeActionParametersViewModel tradeAction => new AddEditTradeActionViewModel(
                    _automationSource.ApiKeyWithExchangeSource,
                    tradeAction, _automationSource.CurrencyConverter, _automationSource.ExecutionAlgoHelper, this, _dataGridConfigurationManager)
                {
                    YesText = "Update Action",
                    NoText = null
                },
                _ => throw new NotSupportedException($"Unsupported condition type: {action.GetType()}")
            };
            
            await DesktopServices.WindowDialogService.ShowDoWorkDialog("Edit Action", actionToEdit, new DialogSize(500, 900));
            
            actionToEdit.Dispose();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(EditAction));
        }
    }
    
    [RelayCommand]
    private async Task BulkEditActions()
    {
        try
        {
            // The bulk-edit view model is given the live Actions collection. The collection itself
            // is only replaced below, after a Yes result.
            var bulkEditActions = new BulkEditTradeActionsViewModel(Actions, _automationSource.CurrencyConverter, _automationSource.ExecutionAlgoHelper);

            WindowDialogConfig windowDialogConfig = new()
            {
                Title = "Bulk Edit Actions",
                YesText = "Proceed",
                CancelText = "Cancel",
                Content = bulkEditActions,
                InitialSize = new DialogSize(500, 500)
            };

            DialogResult result = await DesktopServices.WindowDialogService.ShowDialog(windowDialogConfig);

            if (result == DialogResult.Yes)
            {
                //show a loading overlay while bulk editing to prevent user interaction during the process
                LoadingDialogViewModel? loadingDialogViewModel = null;
                // The overlay is optional: without the service, the bulk edit still runs, just
                // with no loading indicator.
                IOverlayDialogService? overlayDialogService = GetService<IOverlayDialogService>();
                if (overlayDialogService != null)
                {
                    loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(overlayDialogService, "Bulk Editing Automation");
                }

                var updatedActions = await bulkEditActions.CreateAllActionParameters();

                //hide the loading overlay as the bulk editing is now complete
                if (loadingDialogViewModel != null)
                {
                    await loadingDialogViewModel.Hide();
                }

                // A null result leaves the existing actions untouched. Otherwise every current
                // action is disposed through a ToList copy, then the collection is cleared and
                // refilled with the new view models.
                if (updatedActions != null)
                {
                    Actions.ToList().ForEach(action => action.Dispose());
                    Actions.Clear();
                    Actions.AddRange(updatedActions);
                }
            }

            bulkEditActions.DisposeAsync();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(BulkEditActions));
        }
    }

    /// <summary>
    /// Syncs the form into the shared _automationParameters, then lets each alert rebuild its
    /// message preview from it. GetParameters is skipped for a blank name because it throws on one;
    /// in that case the previews use whatever the object last held.
    /// </summary>
    private void UpdatePreview()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Name)){
                GetParameters();
            }

            foreach (NotificationParametersViewModelBase notification in Notifications)
            {
                notification.UpdateMessagePreview(_automationParameters);
            }
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(UpdatePreview));
        }
    }

    [RelayCommand]
    private async Task AddAlert()
    {
        try
        {
            // A name is required first, because GetParameters throws on a blank name and the alert
            // dialog reads the synced _automationParameters.
            if (string.IsNullOrWhiteSpace(Name))
            {
                await DesktopServices.WindowDialogService.ShowDialog("Missing Automation Name", 
                    "Please add a name to the automation in order to add alerts.", "OK");
                return;
            }
            
            GetParameters();
            
            AddEditNotificationViewModel vm = new(_automationParameters);

            var result = await DesktopServices.WindowDialogService.ShowDialog("Add Alert", vm, "Add Alert", "Cancel", new DialogSize(585, 300));

            if (result != DialogResult.Yes)
            {
                vm.Dispose();
                return;
            }

            // The new alert is built before validation so that its type can be checked. A Telegram
            // alert is refused while the Telegram service is not enabled, and a webhook alert is
            // refused when its full URL fails validation; each case shows a message and adds no
            // alert.
            var createdNotification = vm.CreateNotificationParameters(_automationParameters);
            
            // Validate Telegram notifications before adding
            if (createdNotification is TelegramNotificationParametersViewModel && !vm.TelegramEnabled)
            {
                await DesktopServices.WindowDialogService.ShowDialog(
                    "Telegram service not enabled", 
                    "Please setup and enable the Telegram service in Settings before using it for automation notifications.", 
                    "OK");
                vm.Dispose();
                return;
            }
                
            // Validate webhook URLs before adding
            if (createdNotification is WebhookNotificationParametersViewModel webhookVm)
            {
                var fullUrl = webhookVm.WebhookParameters.FullURL;
                var urlError = fullUrl.GetUrlValidationError();
                if (urlError != null)
                {
                    await DesktopServices.WindowDialogService.ShowDialog(
                        "Webhook error", 
                        urlError, 
                        "OK");
                    vm.Dispose();
                    return;
                }
            }
            
            vm.Dispose();
            
            Notifications.Add(createdNotification);
            // Sets the same text that the Notifications count subscription produces.
            AlertHeaderText = $"ALERTS ({Notifications.Count})";
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(AddAlert));
        }
    }

    [RelayCommand]
    private void RemoveAlert(NotificationParametersViewModelBase alert)
    {
        try
        {
            Notifications.Remove(alert);

            // Uses the same zero and non-zero format as the constructor's subscription.
            if (Notifications.Count == 0)
            {
                AlertHeaderText = "ALERTS";
            }
            else
            {
                AlertHeaderText = $"ALERTS ({Notifications.Count})";
            }
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(RemoveAlert));
        }
    }

    [RelayCommand]
    private async Task EditAlert(NotificationParametersViewModelBase alert)
    {
        try
        {
            // Unlike AddAlert, there is no name check here. A blank name makes GetParameters
            // throw, the outer catch logs it, and no dialog opens.
            GetParameters();

            IAddEditNotificationViewModel alertToEdit = alert switch
            {
                ToastNotificationParametersViewModel toast => new AddEditToastNotificationViewModel(
                    _automationParameters, toast.CustomNotificationMessage),
                TelegramNotificationParametersViewModel telegram => new AddEditTelegramNotificationViewModel(
                    _automationParameters, telegram.CustomNotificationMessage),
                WebhookNotificationParametersViewModel webhook => new AddEditWebhookNotificationViewModel(
                    _automationParameters, webhook.WebhookParameters, webhook.CustomNotificationMessage),
                _ => throw new NotSupportedException($"Unsupported alert type: {alert.GetType()}")
            };
            
            // The finally block disposes the edit dialog on every exit path: cancel, failed
            // webhook validation, replacement, or an exception.
            try
            {
                DialogResult result = await DesktopServices.WindowDialogService.ShowDialog("Edit Alert",
                    alertToEdit, "Save Changes", "Cancel", new DialogSize(585, 300));
            
                if (result != DialogResult.Yes)
                {
                    return;
                }

                var updatedNotificationParametersViewModel = alertToEdit.CreateNotificationParameters(_automationParameters);
                
                // Validate webhook URLs before updating
                if (updatedNotificationParametersViewModel is WebhookNotificationParametersViewModel webhookVm)
                {
                    var fullUrl = webhookVm.WebhookParameters.FullURL;
                    var urlError = fullUrl.GetUrlValidationError();
                    if (urlError != null)
                    {
                        await DesktopServices.WindowDialogService.ShowDialog(
                            "Webhook error", 
                            urlError, 
                            "OK");
                        return;
                    }
                }
                
                // The alert is replaced in place. An alert that is no longer in the list causes
                // the edit to be dropped.
                int index = Notifications.IndexOf(alert);
                if (index >= 0)
                {
                    Notifications[index] = updatedNotificationParametersViewModel;
                }
            }
            finally
            {
                alertToEdit.Dispose();
            }
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(EditAlert));
        }
    }

    /// <summary>
    /// Overwrites the shared parameters object in place with the form's state and returns that same
    /// instance. It throws ArgumentException for a blank name, so callers either check the name
    /// first or catch the exception.
    /// </summary>
    public AutomationParameters GetParameters()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new ArgumentException("Automation name cannot be empty.");
        }
        
        _automationParameters.Name = Name;
        _automationParameters.Description = Description;

        if (!NeverExpires)
        {
            // Adds the parsed "HH:mm" clock time to midnight of the chosen local date, then
            // converts from local time to UTC. For example, "09:30" on the picked day becomes
            // 09:30 local time that day, expressed in UTC.
            _automationParameters.ExpiryDateUtc = (ExpiryDate.Date + TimeSpan.Parse(ExpiryTime)).ToUniversalTime();
        }
        else
        {
            _automationParameters.ExpiryDateUtc = null;
        }

        // Update Conditions
        _automationParameters.ConditionParameters.Clear();
        // Each list is cleared and refilled from the view collections in display order, so items
        // removed in the dialog are also removed from the model.
        foreach (var condition in Conditions)
        {
            _automationParameters.ConditionParameters.Add(condition.Parameters);
        }

        // Update Actions
        _automationParameters.ActionParameters.Clear();
        foreach (var action in Actions)
        {
            _automationParameters.ActionParameters.Add(action.Parameters);
        }

        // Update Alerts
        _automationParameters.NotificationParameters.Clear();
        foreach (var alert in Notifications)
        {
            _automationParameters.NotificationParameters.Add(alert.Parameters);
        }

        return _automationParameters;
    }

    public string YesText { get; set; }

    public string CancelText { get; } = "Cancel";

    /// <summary>
    /// Validates in this order: overlay service present, non-blank trimmed name, a unique name for
    /// new or cloned automations, a valid expiry, and at least one action or alert. On the first
    /// failure it shows a message and returns DialogResult.None. Only after every check passes does
    /// it write the parameters and create, update and possibly start the automation.
    /// </summary>
    public async Task<DialogResult> DoYesWork()
    {
        // Trimming first means " Alpha " is saved and compared as "Alpha", and a name of only
        // spaces fails the blank check.
        Name = Name.Trim();
        
        bool isNewWorker = _worker == null;

        // Get the service from within the method
        IOverlayDialogService? overlayDialogService = GetService<IOverlayDialogService>();
        if (overlayDialogService is null)
        {
            await GlobalServices.Logger.Warn("OverlayDialogService is not available.");
            return DialogResult.Cancel;
        }
        
        if (string.IsNullOrWhiteSpace(Name))
        {
            await overlayDialogService.ShowMessage("Error", "Automation name cannot be empty.", "OK");
            return DialogResult.None;
        }
        
        // Editing an existing automation skips this check so it can keep its own name. The
        // comparison ignores case under the current culture, so "Scalper" clashes with an existing
        // "scalper". The single | evaluates both flags but gives the same result as ||.
        if ((_clone | isNewWorker) && _automationSource.Cache.Items.Any(x => string.Equals(x.Name, Name, StringComparison.CurrentCultureIgnoreCase)))
        {
            await overlayDialogService.ShowMessage("Error", "An automation with this name already exists.", "OK");
            return DialogResult.None;
        }

        var expiryError = DateTimeValidationError;
        
        if (expiryError != null)
        {
            await overlayDialogService.ShowMessage("Error", expiryError, "OK");
            return DialogResult.None;
        }
        
        if (Actions.Count == 0 && Notifications.Count == 0)
        {
            await overlayDialogService.ShowMessage("Error", "Must have at least 1 action or alert", "OK");
            return DialogResult.None;
        }

        AutomationParameters newParameters = GetParameters();

        // Net effect of the two checks below: the automation is started unless it was not running,
        // had conditions when the dialog opened, and still has conditions. For example, a stopped
        // automation that keeps its one condition is left stopped. A stopped automation that loses
        // all its conditions is started, and so is every new automation.
        bool restart = _wasRunning;
        
        //If the user didn't choose to start it running and we don't already have conditions, then autostart
        if (!restart && !_hadConditionsWhenAddEditStarted)
        {
            restart = newParameters.ConditionParameters.Any();
        }
        
        if (!restart && !newParameters.ConditionParameters.Any())
        {
            restart = true;
        }

        Guid automationId;
        
        // A clone always becomes a separate automation, and the original worker is not touched. If
        // ShouldStartAutomation declines, the new copy is stopped and removed.
        if (_clone)
        {
            IAutomationWorker newWorker = await _automationSource.AutomationManager.CreateAutomation(newParameters);
            AutomationModel newModel = await newWorker.GetLatestAutomationModel();

            if (!await _automationSource.ShouldStartAutomation(newWorker, newModel.Name))
            {
                await _automationSource.AutomationManager.TryStopAndRemoveAutomation(newModel.Id);
                return DialogResult.None;
            }

            automationId = newModel.Id;
        }
        else
        {
            // The confirmation overlay appears only when creating an automation, and only while
            // the UI setting ConfirmAutomationCreation is on. The dialog's "Don't show this again"
            // option is tied to that setting by its name.
            if (isNewWorker && DesktopServices.UISettingsService.GetUISettingsClone().ConfirmAutomationCreation)
            {
                var confirmAutomationCreationViewModel = new CreateAutomationOverlayViewModel(newParameters.Name,
                    newParameters.ActionParameters, newParameters.ConditionParameters,
                    newParameters.NotificationParameters, newParameters.ExpiryDateUtc);
                
                var res = await overlayDialogService.ShowOptionalConfirmationDialog("Automation Confirmation", confirmAutomationCreationViewModel,
                    nameof(UISettingsDTO.ConfirmAutomationCreation), "Don't show this again");

                if (res != DialogResult.Yes)
                {
                    return DialogResult.None;
                }
            }

            // ??= creates the automation only on the first pass for a new one; editing reuses the
            // worker that was passed in.
            _worker ??= await _automationSource.AutomationManager.CreateAutomation(newParameters);
        
            AutomationModel newModel = await _worker.GetLatestAutomationModel();

            // If the start check refuses, a just-created automation is removed and _worker is
            // cleared so a later Yes starts over. An existing automation is left as it was,
            // without UpdateAutomation being called.
            if (!await _automationSource.ShouldStartAutomation(newModel.Id, newParameters))
            {
                if (isNewWorker)
                {
                    await _automationSource.AutomationManager.TryStopAndRemoveAutomation(newModel.Id);
                    _worker = null;
                }

                return DialogResult.None;
            }

            // Applied even to a just-created automation, which was created from these same
            // parameters.
            await _automationSource.AutomationManager.UpdateAutomation(newModel.Id, newParameters);

            automationId = newModel.Id;
        }
        
        if (restart)
        {
            await _automationSource.AutomationManager.StartAutomation(automationId);
        }
        
        return DialogResult.Yes;
    }

    /// <summary>
    /// Restarts the worker's processes only when the automation was running when the dialog opened
    /// and a worker exists. The new-automation constructor passes wasRunning as false, so a new
    /// automation is never restarted here.
    /// </summary>
    public async Task<DialogResult> DoCancelWork()
    {
        if (_wasRunning && _worker != null)
        {
            await _worker.StartAutomationProcesses();
        }

        return DialogResult.Cancel;
    }

    /// <summary>
    /// Ends the count, name and condition subscriptions and disposes PremiumButton, which was added
    /// to the same container. The condition, action and alert view models are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _disposables.Dispose();
    }
}
