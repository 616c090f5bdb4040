/*
 * Runs one automation model with the workers built from its current revision. Condition workers
 * raise events into this class; when all conditions are met, the action workers run in order, the
 * notifications get a summary, and the automation completes. Most state changes go through
 * SetState, which saves the model through the manager and pushes updates to the subscriber sets. A
 * semaphore serializes action runs, so automatic and manual runs never overlap. Subscribers are
 * callbacks held in concurrent sets, and a callback that throws is logged without stopping the
 * others.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Automations.Actions;
using MITEVEX.Engine.Automations.Conditions;
using MITEVEX.Engine.Automations.Notifications;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Automations;

namespace MITEVEX.Engine.Automations
{
    /// <summary>
    /// Runs one automation: it watches the conditions of the current revision, and once the
    /// conditions are met together it runs the actions, sends the notifications and completes.
    /// Every change is saved by the manager and reported to the subscribers.
    /// </summary>
    public class AutomationWorker : IAutomationWorker
    {
        private readonly AutomationManager _automationManager;
        private readonly AutomationServicePackage _automationServicePackage;
        private readonly FilePerProcessLogger<AutomationLogItemBase> _logger;
        /// <summary>
        /// Allows one action run at a time; RunActions holds it from its state check through to the
        /// final state change.
        /// </summary>
        private readonly SemaphoreSlim _runLock = new(1, 1);
        /// <summary>
        /// These lists are replaced as a whole by InitializeWorkers and never edited in place.
        /// </summary>
        private List<BaseConditionWorker> _conditionWorkers = [];
        private List<IActionWorker> _actionWorkers = [];
        private List<NotificationWorker> _notificationWorkers = [];

        /// <summary>
        /// Each set receives one kind of update; Subscribe adds and removes callbacks, and Notify
        /// calls each of them in turn.
        /// </summary>
        private readonly ConcurrentHashSet<Func<AutomationLogItemBase, Task>> _feedbackSubscribers = [];
        private readonly ConcurrentHashSet<Func<ConditionUpdateDTO, Task>> _conditionUpdateSubscribers = [];
        private readonly ConcurrentHashSet<Func<AutomationRevisionUpdateDTO, Task>> _revisionUpdateSubscribers = [];
        private readonly ConcurrentHashSet<Func<AutomationUpdateDTO, Task>> _automationUpdateSubscribers = [];
        private readonly ConcurrentHashSet<Func<AutomationNotReadyReasonsDTO, Task>> _readyStateSubscribers = [];

        internal AutomationWorker(AutomationManager automationManager, AutomationServicePackage automationServicePackage, AutomationModel automationModel, FilePerProcessLogger<AutomationLogItemBase> logger)
        {
            _automationManager = automationManager;
            _automationServicePackage = automationServicePackage;
            AutomationModel = automationModel;
            _logger = logger;
        }

        public AutomationModel AutomationModel { get; }

        /// <summary>
        /// Only InitializeWorkers, RestoreState and SetState assign this.
        /// </summary>
        public AutomationState State { get; private set; } = AutomationState.ConditionsNotInitialized;

        /// <summary>
        /// Builds the workers of the current revision: one per condition, action and notification.
        /// </summary>
        internal async Task InitializeWorkers()
        {
            // Workers are built into locals and swapped in together at the end, so a failed build
            // leaves the previous lists in place.
            var revision = AutomationModel.CurrentRevision;
            var conditionWorkers = new List<BaseConditionWorker>();
            foreach (var condition in revision.ConditionModels)
            {
                // Price conditions first await the bob for their exchange and site; an unknown
                // model type throws.
                BaseConditionWorker worker = condition switch
                {
                    TimeBasedConditionModel time => new TimeBasedConditionWorker(_logger, time, _automationServicePackage),
                    LastPriceBasedConditionModel lastPrice => new PriceBasedConditionWorker(_logger, await GetBob(lastPrice), lastPrice, _automationServicePackage),
                    SweepPriceConditionModel sweep => new SweepPriceConditionWorker(_logger, await GetBob(sweep), sweep, _automationServicePackage),
                    BBOBasedConditionModel bbo => new BBOBasedConditionWorker(_logger, await GetBob(bbo), bbo, _automationServicePackage),
                    _ => throw new Exception($"Unknown condition {condition.GetType().Name}")
                };
                // Every condition worker reports firing, updates and log items back to this
                // worker.
                worker.AutomationModel = AutomationModel;
                worker.ConditionFired += OnConditionFired;
                worker.ConditionUpdated += OnConditionUpdated;
                worker.LogItemAdded += OnLogItemAdded;
                conditionWorkers.Add(worker);
            }
            var actionWorkers = new List<IActionWorker>();
            foreach (var action in revision.ActionsModels)
            {
                // The factory picks the worker type for the action model, and each action is
                // initialized before it is added.
                var worker = await ActionWorkerFactory.Instance.GetWorker(_logger, action, _automationServicePackage);
                await worker.Initialize();
                ((BaseActionWorker)worker).LogItemAdded += (_, e) => OnLogItemAdded(e.Item);
                actionWorkers.Add(worker);
            }
            var notificationWorkers = revision.NotificationModels.Select(n => new NotificationWorker(_logger, n, _automationServicePackage)).ToList();
            notificationWorkers.ForEach(n => n.LogItemAdded += OnLogItemAdded);
            (_conditionWorkers, _actionWorkers, _notificationWorkers) = (conditionWorkers, actionWorkers, notificationWorkers);
            // State is set directly here with no save or notification; callers such as
            // ReplaceRevision publish it afterwards.
            State = conditionWorkers.Count == 0 ? AutomationState.NoConditions : AutomationState.ConditionsNotInitialized;
        }

        private Task<IBob> GetBob(PriceOverTimeBasedConditionModel condition)
            => _automationServicePackage.SubWay.GetBob(condition.Parameters.ExchangeName, condition.Parameters.Site);

        public async Task<bool> StartAutomationProcesses()
        {
            // Expiry is checked before completion, so a completed automation past its expiry date
            // is moved to Expired.
            if (AutomationModel.ExpireyDateUtc <= SWDateTime.UTCNow)
            {
                await SetState(AutomationState.Expired);
                return false;
            }
            if (State is AutomationState.Completed or AutomationState.ForcedComplete)
            {
                return false;
            }
            // Any action reporting a reason keeps the automation waiting in ActionsNotReady, which
            // the manager retries on exchange load progress.
            var notReadyReasons = _actionWorkers.SelectMany(a => a.GetAutomationNotReadyReason()).ToList();
            if (notReadyReasons.Count > 0)
            {
                AddLogEntry($"The actions cannot run yet: {string.Join(", ", notReadyReasons.Select(r => r.Key))}", AutomationLogLevel.Warning);
                await SetState(AutomationState.ActionsNotReady);
                return false;
            }
            if (_conditionWorkers.Count == 0)
            {
                await SetState(AutomationState.NoConditions);
                return false;
            }
            // The first start time is kept across restarts and revisions.
            AutomationModel.FirstStartTimeUtc ??= SWDateTime.UTCNow;
            // Monitoring is set before the conditions start, so a condition that fires at once
            // passes the Monitoring check in OnConditionFired.
            await SetState(AutomationState.Monitoring);
            foreach (var condition in _conditionWorkers)
            {
                await condition.StartConditionProcess();
            }
            return true;
        }

        public async Task DisableAutomation()
        {
            // Conditions stop before the state changes, so none can fire into a disabled
            // automation.
            await ShutdownConditions();
            await SetState(AutomationState.Disabled);
        }

        /// <summary>
        /// Runs the actions now, whatever the conditions; forceCompletion completes the automation.
        /// </summary>
        public Task ForceRunActions(bool forceCompletion)
            => RunActions(forceCompletion ? AutomationActionRunType.ManualToForceCompletion : AutomationActionRunType.Manual);

        /// <summary>
        /// A revision built from new parameters replaces the current one, which is kept with the
        /// time it was replaced. A monitoring automation goes on monitoring the new conditions.
        /// </summary>
        internal async Task ReplaceRevision(AutomationModelRevision revision)
        {
            // Captured before shutdown, because the new workers start in a fresh state.
            bool wasMonitoring = State == AutomationState.Monitoring;
            await ShutdownConditions();
            // The old action workers are shut down because InitializeWorkers replaces them.
            await Task.WhenAll(_actionWorkers.Select(a => a.ShutdownWorker()));
            // The outgoing revision is kept under the time it was replaced, the key
            // GetAutomationOverviews reads as LastRevision.
            AutomationModel.HistoricalRevisions[SWDateTime.UTCNow] = AutomationModel.CurrentRevision;
            AutomationModel.CurrentRevision = revision;
            await InitializeWorkers();
            // Subscribers get the new revision with the state InitializeWorkers set.
            await Notify(_revisionUpdateSubscribers, new AutomationRevisionUpdateDTO { CurrentState = State, LatestRevision = revision });
            if (wasMonitoring)
            {
                await StartAutomationProcesses();
            }
            else
            {
                // SetState with the current state saves the new revision and notifies without
                // changing the state.
                await SetState(State);
            }
        }

        internal async Task Shutdown()
        {
            await ShutdownConditions();
            await Task.WhenAll(_actionWorkers.Select(a => a.ShutdownWorker()));
            // The logger is disposed last, after conditions and actions can no longer log.
            _logger.Dispose();
        }

        private async Task ShutdownConditions()
        {
            foreach (var condition in _conditionWorkers)
            {
                await condition.ShutdownCondition();
            }
        }

        /// <summary>
        /// The automation runs when the condition that fired and every other condition are met.
        /// </summary>
        private async Task OnConditionFired(BaseConditionWorker firedCondition)
        {
            // The fired condition is excluded from the check, and a ConditionIsMet of null counts
            // as not met; with three conditions, the third firing while the other two are met
            // starts the run.
            if (State != AutomationState.Monitoring || _conditionWorkers.Any(c => c != firedCondition && c.ConditionIsMet != true))
            {
                return;
            }
            await RunActions(AutomationActionRunType.Automatic);
        }

        private async Task RunActions(AutomationActionRunType runType)
        {
            // Callers queue here, so a manual run and an automatic run never overlap.
            await _runLock.WaitAsync();
            try
            {
                // Checked again under the lock: when two conditions fire together, the second run
                // sees Completed and returns.
                if (runType == AutomationActionRunType.Automatic && State != AutomationState.Monitoring)
                {
                    return;
                }
                AddLogEntry($"Running {_actionWorkers.Count} action(s) ({runType}).", AutomationLogLevel.Info);
                var results = new List<bool>();
                foreach (var action in _actionWorkers)
                {
                    // Actions run one after another; a failed action does not stop the later ones.
                    results.Add(await action.RunAction(AutomationModel));
                }
                var now = SWDateTime.UTCNow;
                // Executions are keyed by time, so each run adds one entry marked with its run
                // type.
                AutomationModel.ActionsExecutionTimesUtc[now] = runType;
                AutomationModel.LastExecutionUtc = now;
                // Models and results are paired by position: with results [true, false], the
                // second action's text gets ' (failed)'.
                var summary = string.Join("; ", AutomationModel.ActionsModels.Zip(results, (model, done) => $"{model.ParameterBase.GetDisplayString()}{(done ? "" : " (failed)")}"));
                foreach (var notification in _notificationWorkers)
                {
                    await notification.SendNotification(AutomationModel, summary);
                }
                // A manual run leaves the automation monitoring; an automatic run ends it as
                // Completed and a forced-completion run as ForcedComplete.
                if (runType != AutomationActionRunType.Manual)
                {
                    await ShutdownConditions();
                    await SetState(runType == AutomationActionRunType.Automatic ? AutomationState.Completed : AutomationState.ForcedComplete);
                }
                else
                {
                    await SetState(State);
                }
            }
            finally
            {
                _runLock.Release();
            }
        }

        private async Task SetState(AutomationState state)
        {
            // The state is copied into the model so the saved file carries it for RestoreState.
            State = AutomationModel.State = state;
            await _automationManager.SaveAutomation(this);
            var update = await GetAutomationUpdate();
            // Readiness subscribers are told first, then automation subscribers, then the
            // manager's listeners.
            await Notify(_readyStateSubscribers, update.AutomationNotReadyReasons);
            await Notify(_automationUpdateSubscribers, update);
            await _automationManager.NotifyAutomationAddUpdateRemoveChanged(AutomationModel.Id, AutomationModel, AutomationChangeType.Updated);
        }

        /// <summary>
        /// The state saved before the program closed: a monitoring automation, or one waiting for
        /// its actions' accounts, is started again, and one that had ended or was disabled stays so.
        /// </summary>
        internal async Task RestoreState()
        {
            // Monitoring and waiting automations go through StartAutomationProcesses again, which
            // can also mark them Expired.
            if (AutomationModel.State is AutomationState.Monitoring or AutomationState.ActionsNotReady)
            {
                await StartAutomationProcesses();
            }
            else if (AutomationModel.State is AutomationState.Completed or AutomationState.ForcedComplete or AutomationState.Expired or AutomationState.Disabled)
            {
                // Ended or disabled states are copied back without saving or notifying; any other
                // saved state keeps what InitializeWorkers set.
                State = AutomationModel.State;
            }
        }

        /// <summary>
        /// Builds a snapshot of the state, conditions, action counts, execution times and readiness
        /// reasons for subscribers.
        /// </summary>
        private async Task<AutomationUpdateDTO> GetAutomationUpdate() => new AutomationUpdateDTO
        {
            State = State,
            ConditionUpdates = _conditionWorkers.Select(c => new ConditionUpdateDTO { ConditionId = c.ConditionModelBase.Id, IsMet = c.ConditionIsMet, LastValue = c.LastValue, ConditionDistanceToTrigger = c.GetDistanceToConditionMet() }).ToList(),
            ActionUpdates = AutomationModel.ActionsModels.Select(a => new ActionUpdateDTO { ActionId = a.Id, TimesExecuted = a.ActionResults.Count, LastState = a.ActionResults.LastOrDefault()?.GetLastKnownState() }).ToList(),
            ActionExecutionTimesUtc = AutomationModel.ActionsExecutionTimesUtc.Keys.OrderBy(t => t).ToList(),
            AutomationNotReadyReasons = new AutomationNotReadyReasonsDTO { State = State, AutomationNotReadyReasons = await GetAutomationNotReadyReason() },
        };

        /// <summary>
        /// For example, with distances 2 and 5 the automation's distance is 5.
        /// </summary>
        private Task OnConditionUpdated(ConditionUpdateDTO update)
        {
            // The automation is as close to firing as its furthest condition.
            update.AutomationDistanceToTrigger = _conditionWorkers.Select(c => c.GetDistanceToConditionMet()).Max();
            return Notify(_conditionUpdateSubscribers, update);
        }

        /// <summary>
        /// Not awaited, so logging never waits on subscribers.
        /// </summary>
        private void OnLogItemAdded(AutomationLogItemBase item) => _ = Notify(_feedbackSubscribers, item);

        private void AddLogEntry(string message, AutomationLogLevel level)
        {
            AutomationLogItemBase item = new(message, level, AutomationLogType.AutomationWorker);
            // The file write is not awaited; subscribers are told right after.
            _ = _logger.LogItem(item, level.GetLoggerLevel());
            OnLogItemAdded(item);
        }

        public Task<AutomationModel> GetLatestAutomationModel() => Task.FromResult(AutomationModel);

        /// <summary>
        /// Recent items come from the logger's memory; the full history is read through the logger.
        /// </summary>
        public Task<List<AutomationLogItemBase>> GetRecentLogs() => Task.FromResult(_logger.RecentLogItems);

        public Task<List<AutomationLogItemBase>> GetFullLogHistory() => _logger.GetFullLogHistory();

        public Task<List<KeyValuePair<AutomationNotReadyReason, object>>> GetAutomationNotReadyReason()
            => Task.FromResult(_actionWorkers.SelectMany(a => a.GetAutomationNotReadyReason()).ToList());

        internal IEnumerable<IActionWorker> ActionWorkers => _actionWorkers;

        /// <summary>
        /// Whether the revision's conditions are all met by the prices and time there are now; null
        /// when a price is not known.
        /// </summary>
        public async Task<AutomationRevisionValidationResult> ValidateRevision(AutomationModelRevision? newAutomationModelRevision)
        {
            // A null argument validates the current revision.
            var revision = newAutomationModelRevision ?? AutomationModel.CurrentRevision;
            // Starts true when there are conditions; a revision with no conditions always gives
            // false.
            bool? wouldFire = revision.ConditionModels.Count > 0;
            foreach (var condition in revision.ConditionModels)
            {
                bool? met;
                if (condition is TimeBasedConditionModel time)
                {
                    met = time.Parameters.ConditionTimeUtc <= SWDateTime.UTCNow;
                }
                else if (condition is PriceOverTimeBasedConditionModel price && (await GetBob(price)).TryGetSWPrice(price.Parameters.SymbolSW, out var swPrice) && swPrice.LastPrice is decimal last)
                {
                    // GreaterThan is inclusive: with a target of 100, a last price of 100 counts
                    // as met for either operator.
                    met = price.Parameters.PriceBasedConditionOperator == PriceBasedConditionOperators.GreaterThan ? last >= price.Parameters.TargetPrice : last <= price.Parameters.TargetPrice;
                }
                else
                {
                    met = null;
                }
                // Three-valued AND: any false gives false, otherwise any null gives null; [true,
                // null] gives null and [null, false] gives false.
                wouldFire = wouldFire == false || met == false ? false : wouldFire == null || met == null ? null : true;
            }
            return new AutomationRevisionValidationResult { WouldFireImidiately = wouldFire };
        }

        public bool SubscribeToFeedback(SWSubscribeType subscribe, Func<AutomationLogItemBase, Task> callback) => Subscribe(_feedbackSubscribers, subscribe, callback);

        public bool SubscribeToConditionUpdate(SWSubscribeType subscribe, Func<ConditionUpdateDTO, Task> callback) => Subscribe(_conditionUpdateSubscribers, subscribe, callback);

        public bool SubscribeToAutomationRevisionUpdate(SWSubscribeType subscribe, Func<AutomationRevisionUpdateDTO, Task> callback)
            => Subscribe(_revisionUpdateSubscribers, subscribe, callback, () => Task.FromResult(new AutomationRevisionUpdateDTO { CurrentState = State, LatestRevision = AutomationModel.CurrentRevision }));

        public bool SubscribeToAutomationUpdate(SWSubscribeType subscribe, Func<AutomationUpdateDTO, Task> callback) => Subscribe(_automationUpdateSubscribers, subscribe, callback, GetAutomationUpdate);

        public bool SubscribeToAutomationReadyStateChanged(SWSubscribeType subscribe, Func<AutomationNotReadyReasonsDTO, Task> callback)
            => Subscribe(_readyStateSubscribers, subscribe, callback, async () => (await GetAutomationUpdate()).AutomationNotReadyReasons);

        /// <summary>
        /// A new subscriber to the revision, the state or the readiness is sent first how they stand
        /// now, as the grid row, the details pane and its chart that open on an automation expect.
        /// </summary>
        private bool Subscribe<T>(ConcurrentHashSet<Func<T, Task>> subscribers, SWSubscribeType subscribe, Func<T, Task> callback, Func<Task<T>>? current = null)
        {
            // Removal returns whether the callback was subscribed.
            if (subscribe == SWSubscribeType.UnSubscribe)
            {
                return subscribers.TryRemove(callback);
            }
            // A callback already in the set is not added again and is not sent the current state.
            if (!subscribers.Add(callback))
            {
                return false;
            }
            if (current != null)
            {
                // The current state is sent without awaiting, so Subscribe returns at once.
                _ = SendCurrent(callback, current);
            }
            return true;
        }

        private async Task SendCurrent<T>(Func<T, Task> callback, Func<Task<T>> current)
        {
            try
            {
                // Failures building or delivering the current state are logged, not thrown.
                await callback(await current());
            }
            catch (Exception ex)
            {
                await _automationServicePackage.Logger.Error(ex, nameof(SendCurrent));
            }
        }

        private async Task Notify<T>(ConcurrentHashSet<Func<T, Task>> subscribers, T item)
        {
            // Subscribers are awaited one at a time, so a slow one delays the rest.
            foreach (var subscriber in subscribers)
            {
                try
                {
                    await subscriber(item);
                }
                catch (Exception ex)
                {
                    await _automationServicePackage.Logger.Error(ex, nameof(Notify));
                }
            }
        }
    }
}
