/*
 * Presents one automation to the UI and keeps it in sync with the automation worker and the engine
 * settings. Worker and settings events are pushed into Rx subjects and DynamicData caches, then
 * marshalled to the main thread. From there they fill the condition, action and notification
 * collections, the header counts, the button state and the trade volume totals. Revision updates
 * add, update and remove whole models; live update batches are routed by Id to the view models
 * that already exist. ButtonActionText decides which commands are enabled. Dispose tears down
 * every pipeline, removes every handler, and disposes the caches and child view models.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;
using MITEVEX.ViewModels.ViewModels.Automations.Charting;
using MITEVEX.ViewModels.ViewModels.Automations.Conditions;
using MITEVEX.ViewModels.ViewModels.Automations.Feedback;
using MITEVEX.ViewModels.ViewModels.Automations.Notifications;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.Automations;
using ReactiveUI;

public partial class AutomationViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Source of child view models and of edit and button actions; several paths check it for null
    /// before using it.
    /// </summary>
    private readonly UIAutomationRepresentationSource _source;
    private readonly IAutomationWorker _automationWorker;
    private readonly Guid _automationId;
    /// <summary>
    /// Holds every Rx subscription built in the constructor; AutomationRevisionUpdate checks
    /// IsDisposed so that events arriving after Dispose are dropped.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// Condition models keyed by Id; UpdateConditions keeps it in step with the latest revision,
    /// and the constructor turns it into condition view models.
    /// </summary>
    private readonly SourceCache<ConditionModelBase, Guid> _conditionsCache = new(x => x.Id);
    /// <summary>
    /// Batches of live condition updates, fed both by AutomationUpdate and by ConditionUpdate,
    /// which wraps a single update in a one-element array.
    /// </summary>
    private readonly Subject<IEnumerable<ConditionUpdateDTO>> _conditionUpdates = new();
    private readonly Subject<IEnumerable<ActionUpdateDTO>> _actionUpdates = new();
    public ObservableCollectionExtended<ConditionViewModelBase> Conditions { get; } = new ObservableCollectionExtended<ConditionViewModelBase>();
    private readonly SourceCache<ActionModelBase, Guid> _actionsCache = new(x => x.Id);
    public ObservableCollectionExtended<ActionViewModelBase> Actions { get; } = new ObservableCollectionExtended<ActionViewModelBase>();
    public ObservableCollectionExtended<NotificationViewModelBase> Notifications { get; } = new ObservableCollectionExtended<NotificationViewModelBase>();
    private readonly SourceCache<NotificationModelBase, Guid> _notificationsCache = new(x => x.Id);
    /// <summary>
    /// Ready-state reasons, sampled every 100 ms to compute ButtonActionText.
    /// </summary>
    private readonly Subject<AutomationNotReadyReasonsDTO> _automationNotReadyUpdates = new();
    private readonly Subject<AutomationState> _stateSubject = new();
    /// <summary>
    /// Tab index: 0 selects metrics and 1 selects feedback; any other value selects neither.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMetricsSelected)), NotifyPropertyChangedFor(nameof(IsFeedbackSelected))]
    public partial int SelectedIndex { get; set; }
    public bool IsMetricsSelected => SelectedIndex == 0;
    public bool IsFeedbackSelected => SelectedIndex == 1;
    [ObservableProperty] public partial AutomationState LatestState { get; private set; }
    /// <summary>
    /// Set by the sampled ready-state pipeline and by AutomationRevisionUpdate; it gates
    /// EditCommand, CanRunActions and ActionButtonCommand.
    /// </summary>
    [ObservableProperty] public partial AutomationActionButtonValue ButtonActionText { get; private set; }
    [ObservableProperty] public partial string Description { get; private set; } = null!;
    /// <summary>
    /// The three header texts are replaced by counted forms once their collections change.
    /// </summary>
    [ObservableProperty] public partial string ConditionHeaderText { get; private set; } = "CONDITIONS";
    [ObservableProperty] public partial string ActionHeaderText { get; private set; } = "ACTIONS";
    [ObservableProperty] public partial string AlertHeaderText { get; private set; } = "ALERTS";
    /// <summary>
    /// These three expiry properties are overwritten from the revision's ExpiryDateUtc on every
    /// revision update.
    /// </summary>
    [ObservableProperty] public partial bool NeverExpires { get; set; } = true;
    [ObservableProperty] public partial string? ExpiryTime { get; set; }
    [ObservableProperty] public partial DateTime? ExpiryDate { get; set; }
    [ObservableProperty] public partial string Name { get; private set; } = null!;
    [ObservableProperty] public partial string UserCurrency { get; private set; } = null!;
    /// <summary>
    /// The totals are only meaningful while ShowTotalVolumes is true; otherwise both are reset to
    /// 0.
    /// </summary>
    [ObservableProperty] public partial decimal TotalBuyVolume { get; private set; }
    [ObservableProperty] public partial decimal TotalSellVolume { get; private set; }
    [ObservableProperty] public partial bool ShowTotalVolumes { get; private set; }

    public AutomationFeedbackViewModel Feedback { get; private set; }
    public AutomationChartViewModel Chart { get; private set; }
    private readonly Subject<EngineSettingsDTO> _settingsUpdates = new();

    /// <summary>
    /// All Rx pipelines are built before the worker subscriptions at the end, so events raised
    /// after subscribing already have somewhere to flow.
    /// </summary>
    public AutomationViewModel(UIAutomationRepresentationSource source, Guid automationId, IAutomationWorker automationWorker, bool canShowDetails = true)
    {
        {
            _source = source;
            _automationId = automationId;
            _automationWorker = automationWorker;
            CanShowDetails = canShowDetails;
            // The initial currency is read synchronously; later changes arrive through
            // _settingsUpdates.
            UserCurrency = DesktopServices.EngineSettingsService.GetUserBaseCurrency();
            DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.BeforeEvent, OnSettingsChanged);
            // Sample forwards only the latest settings in each 100 ms window, so a burst of
            // changes produces at most one currency update per window.
            _settingsUpdates.Sample(TimeSpan.FromMilliseconds(100)).Select(x => x.UserBaseCurrency).ObserveOn(RxApp.MainThreadScheduler).BindTo(this, x => x.UserCurrency).DisposeWith(_disposables);
            _stateSubject.ObserveOn(RxApp.MainThreadScheduler).BindTo(this, x => x.LatestState).DisposeWith(_disposables);
            // Edit is disabled while the button shows None, WaitingForData, PreparingToSend or
            // Running.
            var actionButtonCommandCanExecute = this.WhenAnyValue(x => x.ButtonActionText).ObserveOn(RxApp.MainThreadScheduler)
                .Select(x => x != AutomationActionButtonValue.None
                    && x != AutomationActionButtonValue.WaitingForData
                    && x != AutomationActionButtonValue.PreparingToSend
                    && x != AutomationActionButtonValue.Running);
            EditCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // The finished flag is taken from LatestState at the moment the command
                    // executes.
                    var isFinished = LatestState == AutomationState.Finished;
                    await _source.Edit(_automationWorker, false, isFinished);
                }
                catch (Exception e)
                {
                    // Failures are logged instead of escaping the command.
                    await GlobalServices.Logger.Error_UI(e);
                }
            }, actionButtonCommandCanExecute);
            // Unlike Edit, this still allows Running; it is exposed as an observable and is not
            // wired to the RunActions command below.
            CanRunActions = this.WhenAnyValue(x => x.ButtonActionText).ObserveOn(RxApp.MainThreadScheduler)
                .Select(x => x != AutomationActionButtonValue.None
                             && x != AutomationActionButtonValue.PreparingToSend
                             && x != AutomationActionButtonValue.WaitingForData);
            // The main button is enabled only for Ready, Stopping, Stopped, ExpiredAwaitingActions
            // and FinishedAwaitingActions.
            var actionButtonActionCommandCanExecute = this.WhenAnyValue(x => x.ButtonActionText).ObserveOn(RxApp.MainThreadScheduler)
                .Select(x => x == AutomationActionButtonValue.Ready || x
                    is AutomationActionButtonValue.Stopping
                    or AutomationActionButtonValue.Stopped
                    or AutomationActionButtonValue.ExpiredAwaitingActions
                    or AutomationActionButtonValue.FinishedAwaitingActions);
            ActionButtonCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // The current button value is passed so that the source can choose what to
                    // run.
                    await _source.RunAction(ButtonActionText, _automationId, _automationWorker, Name);
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error_UI(e);
                }
            }, actionButtonActionCommandCanExecute);
            // For example, 3 conditions give "CONDITIONS (3)"; an empty list shows the plain
            // header.
            this.Conditions.ObserveCount().Select(x => x == 0 ? "CONDITIONS" : $"CONDITIONS ({x})").BindTo(this, x => x.ConditionHeaderText).DisposeWith(_disposables);
            // TransformWithInlineUpdate creates a view model once per Id and calls Update on it
            // for later changes to that Id, so the instance bound to the UI is kept. Changes are
            // dropped while _source is null.
            var conditionsViewModelCache = _conditionsCache
                .Connect()
                .Where(_ => _source != null)
                .TransformWithInlineUpdate(
                    model => _source.CreateConditionViewModel(model),
                    (viewModel, model) => viewModel.Update(model))
                .AsObservableCache();
            // Updates are handled on the main thread and routed by ConditionId; ids that have no
            // view model are skipped. LatestState is read at processing time, not at the time the
            // update was raised.
            _conditionUpdates.ObserveOn(RxApp.MainThreadScheduler).Do(x =>
            {
                foreach (var conditionUpdate in x)
                {
                    var optionalViewModel = conditionsViewModelCache.Lookup(conditionUpdate.ConditionId);
                    if (optionalViewModel.HasValue)
                        optionalViewModel.Value.Update(conditionUpdate, LatestState);
                }
            }).Subscribe().DisposeWith(_disposables);
            // Mirrors the condition view model cache into the bound Conditions collection.
            conditionsViewModelCache.Connect().Bind(Conditions).Subscribe().DisposeWith(_disposables);
            this.Actions.ObserveCount().Select(x => x == 0 ? "ACTIONS" : $"ACTIONS ({x})").BindTo(this, x => x.ActionHeaderText).DisposeWith(_disposables);
            var actionViewModelCache = _actionsCache
                .Connect()
                .Where(_ => _source != null)
                .TransformWithInlineUpdate(
                    model => _source.CreateActionViewModel(model),
                    (viewModel, model) => viewModel.Update(model))
                .DisposeMany()
                .AsObservableCache();
            _actionUpdates.ObserveOn(RxApp.MainThreadScheduler).Do(x =>
            {
                foreach (var actionUpdate in x)
                {
                    var optionalViewModel = actionViewModelCache.Lookup(actionUpdate.ActionId);
                    if (optionalViewModel.HasValue)
                        optionalViewModel.Value.Update(actionUpdate);
                }
            }).Subscribe().DisposeWith(_disposables);
            actionViewModelCache.Connect().Bind(Actions).Subscribe().DisposeWith(_disposables);
            // Keeps only trade actions, and AutoRefreshOnObservable re-emits when any trade's
            // OrderVolumeInUserCurrency changes. ToCollection then emits the full list each time.
            actionViewModelCache
                .Connect()
                .Filter(x => x is TradeActionViewModel)
                .Transform(x => (TradeActionViewModel)x)
                .AutoRefreshOnObservable(trade => trade.TradeActionParameters.WhenAnyValue(x => x.OrderVolumeInUserCurrency))
                .ToCollection()
                .Select(x =>
                {
                    // A single trade without a volume hides both totals. An empty list passes All,
                    // which yields totals of 0 with ShowTotalVolumes set to true.
                    if (x.All(y => y.TradeActionParameters.OrderVolumeInUserCurrency.HasValue) == false)
                        return (TotalBuyVolume: null, TotalSellVolume: null);

                    // For example, buys of 100 and 50 and a sell of 30 give a buy total of 150 and
                    // a sell total of 30.
                    var buyVolume = x.Where(e => e.TradeActionParameters.BuySell == BuySell.Buy).Sum(f => f.TradeActionParameters.OrderVolumeInUserCurrency ?? 0);
                    var sellVolume = x.Where(e => e.TradeActionParameters.BuySell == BuySell.Sell).Sum(f => f.TradeActionParameters.OrderVolumeInUserCurrency ?? 0);
                    return (TotalBuyVolume: (decimal?)buyVolume, TotalSellVolume: (decimal?)sellVolume);
                })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    if (x.TotalBuyVolume.HasValue && x.TotalSellVolume.HasValue)
                    {
                        TotalBuyVolume = x.TotalBuyVolume.Value;
                        TotalSellVolume = x.TotalSellVolume.Value;
                        ShowTotalVolumes = true;
                    }
                    else
                    {
                        TotalBuyVolume = 0;
                        TotalSellVolume = 0;
                        ShowTotalVolumes = false;
                    }
                })
                .Subscribe()
                .DisposeWith(_disposables);
            this.Notifications.ObserveCount().Select(x => x == 0 ? "ALERTS" : $"ALERTS ({x})").BindTo(this, x => x.AlertHeaderText).DisposeWith(_disposables);
            _notificationsCache
                .Connect()
                .Where(_ => _source != null)
                .TransformWithInlineUpdate(
                    model => _source.CreateNotificationViewModel(model),
                    (viewModel, model) => viewModel.Update(model))
                .AsObservableCache()
                .Connect()
                .Bind(Notifications)
                .Subscribe()
                .DisposeWith(_disposables);
            // When _source is null the value becomes None, which disables all three button-based
            // gates.
            _automationNotReadyUpdates.Sample(TimeSpan.FromMilliseconds(100)).Select(x => _source?.GetActionButtonValue(x.State, x.AutomationNotReadyReasons) ?? AutomationActionButtonValue.None)
                .ObserveOn(RxApp.MainThreadScheduler)
                .BindTo(this, x => x.ButtonActionText).DisposeWith(_disposables);
        }
        // Feedback and Chart are built on the same worker and are disposed in Dispose.
        Feedback = new AutomationFeedbackViewModel(automationWorker, false);
        Chart = new AutomationChartViewModel(automationWorker);
        // The worker handlers are registered last; each one is removed again in Dispose.
        _automationWorker.SubscribeToAutomationRevisionUpdate(SWSubscribeType.BeforeEvent, AutomationRevisionUpdate);
        _automationWorker.SubscribeToAutomationUpdate(SWSubscribeType.BeforeEvent, AutomationUpdate);
        _automationWorker.SubscribeToConditionUpdate(SWSubscribeType.BeforeEvent, ConditionUpdate);
        _automationWorker.SubscribeToAutomationReadyStateChanged(SWSubscribeType.BeforeEvent, AutomationNotReadyUpdate);
    }

    /// <summary>
    /// Forwards the settings to the sampled pipeline and completes at once.
    /// </summary>
    private Task OnSettingsChanged(EngineSettingsDTO dTO)
    {
        _settingsUpdates.OnNext(dTO);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns immediately without awaiting the scheduled work. The state is captured up front, and
    /// all property and cache changes happen on the main thread.
    /// </summary>
    private Task AutomationRevisionUpdate(AutomationRevisionUpdateDTO updateDTO)
    {
        if (_source == null || _disposables.IsDisposed) return Task.CompletedTask;
        var state = updateDTO.CurrentState;
        RxApp.MainThreadScheduler.Schedule(async () =>
        {
            // The async lambda runs as a fire-and-forget action, so this try block is what catches
            // failures, including those after the await.
            try
            {
                Name = updateDTO.LatestRevision.Parameters.Name;
                Description = updateDTO.LatestRevision.Parameters.Description;
                // ExpiryDate keeps only the date part, and ExpiryTime is the same value formatted
                // as "HH:mm", for example "14:05". No conversion from UTC is applied.
                if (updateDTO.LatestRevision.Parameters.ExpiryDateUtc.HasValue)
                {
                    NeverExpires = false;
                    var date = updateDTO.LatestRevision.Parameters.ExpiryDateUtc.Value;
                    ExpiryDate = date.Date;
                    ExpiryTime = updateDTO.LatestRevision.Parameters.ExpiryDateUtc.Value.ToString("HH:mm");
                }
                else
                {
                    NeverExpires = true;
                    ExpiryDate = null;
                    ExpiryTime = null;
                }

                // Syncing the caches here triggers the view model transforms and the count-based
                // headers.
                UpdateConditions(updateDTO.LatestRevision.ConditionModels);
                UpdateActions(updateDTO.LatestRevision.ActionsModels);
                UpdateNotifications(updateDTO.LatestRevision.NotificationModels);
                // Not-ready reasons are fetched from the worker only for Running; every other
                // state uses an empty collection.
                var reasons = state == AutomationState.Running
                    ? await _automationWorker.GetAutomationNotReadyReason()
                    : [];

                // The sampled ready-state pipeline also sets ButtonActionText, so whichever runs
                // last wins.
                ButtonActionText = _source?.GetActionButtonValue(state, reasons) ?? AutomationActionButtonValue.None;
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e);
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pushes the reasons into the sampled pipeline that computes ButtonActionText.
    /// </summary>
    private Task AutomationNotReadyUpdate(AutomationNotReadyReasonsDTO arg)
    {
        _automationNotReadyUpdates.OnNext(arg);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fans one update out to four subjects in the order state, readiness, conditions, actions.
    /// Each subject hops to the main thread on its own.
    /// </summary>
    private Task AutomationUpdate(AutomationUpdateDTO automationUpdate)
    {
        _stateSubject.OnNext(automationUpdate.State);
        _automationNotReadyUpdates.OnNext(automationUpdate.AutomationNotReadyReasons);
        _conditionUpdates.OnNext(automationUpdate.ConditionUpdates);
        _actionUpdates.OnNext(automationUpdate.ActionUpdates);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A single condition update goes through the same batch path as AutomationUpdate.
    /// </summary>
    private Task ConditionUpdate(ConditionUpdateDTO conditionUpdate)
    {
        _conditionUpdates.OnNext([conditionUpdate]);
        return Task.CompletedTask;
    }

    /// <summary>
    /// First collects the cached Ids missing from the new list, then adds, updates and removes them
    /// in one Edit so subscribers see a single changeset. For example, a cache of {A,B} and new
    /// models {B,C} add C, update B and remove A.
    /// </summary>
    private void UpdateConditions(List<ConditionModelBase> conditionModels)
    {
        var currentIds = _conditionsCache.Items.Select(s => s.Id).ToHashSet();
        currentIds.ExceptWith(conditionModels.Select(x => x.Id));
        _conditionsCache.Edit(edit =>
        {
            edit.AddOrUpdate(conditionModels);
            edit.Remove(currentIds);
        });
    }

    /// <summary>
    /// Same add, update and remove diff as UpdateConditions, applied to action models; removed
    /// action view models are disposed by DisposeMany.
    /// </summary>
    private void UpdateActions(List<ActionModelBase> actionsModels)
    {
        var currentIds = _actionsCache.Items.Select(s => s.Id).ToHashSet();
        currentIds.ExceptWith(actionsModels.Select(x => x.Id));
        _actionsCache.Edit(edit =>
        {
            edit.AddOrUpdate(actionsModels);
            edit.Remove(currentIds);
        });
    }

    /// <summary>
    /// Same diff again for notification models.
    /// </summary>
    private void UpdateNotifications(List<NotificationModelBase> notificationModels)
    {
        var currentIds = _notificationsCache.Items.Select(s => s.Id).ToHashSet();
        currentIds.ExceptWith(notificationModels.Select(x => x.Id));
        _notificationsCache.Edit(edit =>
        {
            edit.AddOrUpdate(notificationModels);
            edit.Remove(currentIds);
        });
    }

    public ICommand ActionButtonCommand { get; }
    public ICommand EditCommand { get; }

    /// <summary>
    /// Set only in the constructor; it is the CanExecute gate for ShowDetailsCommand.
    /// </summary>
    [ObservableProperty] public partial bool CanShowDetails { get; private set; }
    public IObservable<bool> CanRunActions { get; }

    [RelayCommand]
    private void RunActions()
    {
        // Does nothing while _source is null.
        if (_source == null) return;
        _source.AutomationManager.ForceRunActions(_automationId, false);
    }

    [RelayCommand(CanExecute = nameof(CanShowDetails))]
    private async Task ShowDetails()
    {
        try
        {
            // Opens a window that hosts this same view model, titled with the automation Name, at
            // an initial size of 1110 by 815.
            var config = new WindowDialogConfig
            {
                Title = Name,
                Content = this,
                InitialSize = new DialogSize(1110, 815)
            };
            await DesktopServices.WindowDialogService.ShowDialog(config);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
    }

    /// <summary>
    /// Subscriptions are disposed first so the pipelines stop before the caches they read are
    /// disposed. Then the worker and settings handlers are removed, the caches disposed, and
    /// Feedback and Chart released.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _disposables.Dispose();
            _automationWorker.SubscribeToAutomationRevisionUpdate(SWSubscribeType.Unsubscribe, AutomationRevisionUpdate);
            _automationWorker.SubscribeToAutomationUpdate(SWSubscribeType.Unsubscribe, AutomationUpdate);
            _automationWorker.SubscribeToConditionUpdate(SWSubscribeType.Unsubscribe, ConditionUpdate);
            _automationWorker.SubscribeToAutomationReadyStateChanged(SWSubscribeType.Unsubscribe, AutomationNotReadyUpdate);
            DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
            _conditionsCache.Dispose();
            _actionsCache.Dispose();
            _notificationsCache.Dispose();
            Feedback?.Dispose();
            Feedback = null!;
            Chart?.Dispose();
            Chart = null!;
        }
        catch (Exception e)
        {
            // Dispose is synchronous, so the log call is not awaited.
            GlobalServices.Logger.Error_UI(e);
        }
    }
}
