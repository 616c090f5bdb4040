/*
 * Shared base for action workers that handles the readiness check, logging and result fan-out,
 * while subclasses supply the actual action, initialization, shutdown and the accounts they need.
 * RunAction first asks GetAutomationNotReadyReason, which checks each account from
 * GetNecessaryAccounts against the exchanges loaded in SubWay, and calls RunAction_Internal only
 * when no reasons come back. Log entries go both to the per-process file logger and to the
 * LogItemAdded event. Result subscribers each get their own buffer from the BufferManager, and
 * EnqueuAllRunActionResult pushes the current ActionModel into every one of them.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using System.Text.Json;

namespace MITEVEX.Engine.Automations.Actions
{
    internal abstract class BaseActionWorker : IActionWorker
    {
        protected AutomationServicePackage AutomationServicePackage { get; }
        protected IFilePerProcessLogger<AutomationLogItemBase> Logger { get; }
        public ActionModelBase ActionModel { get; private set; }
        /// <summary>
        /// Maps each subscription Guid to the buffer created for that subscriber's callback.
        /// </summary>
        private readonly SWConcDictionary<Guid, SWSingleActionBuffer<ActionModelBase>> _automationRunActionResultSubscribers = [];

        protected BaseActionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, ActionModelBase actionModel, AutomationServicePackage automationServicePackage)
        {
            Logger = logger;
            ActionModel = actionModel;
            AutomationServicePackage = automationServicePackage;
        }

        /// <summary>
        /// Returns false instead of throwing in every failure path: when readiness reasons exist,
        /// they are logged as a warning, and any exception, including the duplicate-exchange one
        /// from the readiness check, is written to the service package's error log.
        /// </summary>
        public async Task<bool> RunAction(AutomationModel model)
        {
            try
            {
                List<KeyValuePair<AutomationNotReadyReason, object>> reasons = GetAutomationNotReadyReason();
                if (reasons.Count > 0)
                {
                    AddLogEntry($"Cannot start action for the following reason(s): {string.Join(",", reasons.Select(x => x.Key.ToString()))}", AutomationLogLevel.Warning);
                    return false;
                }

                return await RunAction_Internal(model);
            }
            catch (Exception e1)
            {
                await AutomationServicePackage.Logger.Error(e1);
                return false;
            }
        }

        protected abstract Task<bool> RunAction_Internal(AutomationModel model);


        /// <summary>
        /// The shutdown message is logged before the events are cleared, so LogItemAdded
        /// subscribers still receive it. After that, no handler fires during or after
        /// ShutdownWorkerInternal.
        /// </summary>
        public Task ShutdownWorker()
        {
            AddLogEntry($"Shutting down {ActionModel.ActionType}ActionWorker", AutomationLogLevel.Information);
            ReadyStateChanged = null;
            LogItemAdded = null;

            return ShutdownWorkerInternal();
        }

        /// <summary>
        /// Produces one entry per needed account that is not usable, with the ApiKeyDTO as the
        /// value. Example: accounts A and B, where A has no loaded exchange and B's status is
        /// neither Loaded nor an error, give ExchangeNotFound for A and AccountInfoNotLoaded for B.
        /// A Loaded account adds nothing.
        /// </summary>
        public virtual List<KeyValuePair<AutomationNotReadyReason, object>> GetAutomationNotReadyReason()
        {
            List<KeyValuePair<AutomationNotReadyReason, object>> result = [];

            IEnumerable<ApiKeyDTO> accounts = GetNecessaryAccounts();
            var allExchanges = AutomationServicePackage.SubWay.GetLoadedSWExchanges();
            foreach (ApiKeyDTO item in accounts)
            {
                var ex = allExchanges.Where(y => y.SWExchangeInfo.KeyDTO.UniqueId == item.UniqueId).ToList();

                // An account id must match at most one loaded exchange.
                if (ex.Count > 1)
                {
                    throw new Exception("Multiple exchanges found for the same account. This should not happen.");
                }

                if (ex.Count == 0)
                {
                    result.Add(new KeyValuePair<AutomationNotReadyReason, object>(AutomationNotReadyReason.ExchangeNotFound, item));
                }
                else
                {
                    var exchange = ex.First();
                    // The two error statuses count as a failed account, while any other status
                    // except Loaded counts as still loading.
                    if (exchange.SWExchangeInfo.LoadingStatus == SWExchangeLoadingStatus.ConnectionError ||
                        exchange.SWExchangeInfo.LoadingStatus == SWExchangeLoadingStatus.ProcessCreationError)
                    {
                        result.Add(new KeyValuePair<AutomationNotReadyReason, object>(AutomationNotReadyReason.AccountInfoError, item));
                    }
                    else if (exchange.SWExchangeInfo.LoadingStatus != SWExchangeLoadingStatus.Loaded)
                    {
                        result.Add(new KeyValuePair<AutomationNotReadyReason, object>(AutomationNotReadyReason.AccountInfoNotLoaded, item));
                    }
                }
            }

            return result;
        }

        protected void UpdateIsReadyToRunAction()
        {
            var reasons = GetAutomationNotReadyReason();
            // All() is true for an empty list. The base check never adds None, so with it the
            // worker is ready only when no reasons were found.
            IsReadyToRunAction = reasons.All(x => x.Key == AutomationNotReadyReason.None);
        }

        public abstract bool IsReadyToRunAction { get; protected set; }

        internal event EventHandler ReadyStateChanged;
        internal event EventHandler<AutomationLogItemAddedEventArgs<AutomationActionLogItem>> LogItemAdded;

        protected void RaiseOnReadyStateChanged()
        {
            ReadyStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The log item carries the action's Id so entries can be traced back to this action.
        /// </summary>
        protected void AddLogEntry(string message, AutomationLogLevel feedbackLevel)
        {
            AutomationActionLogItem item = new(message, feedbackLevel, ActionModel.Id);
            Logger.LogItem(item, AutomationStaticHelper.GetLoggerLevel(item.LogLevel));

            LogItemAdded?.Invoke(this, new AutomationLogItemAddedEventArgs<AutomationActionLogItem>(item));
        }

        public abstract Task Initialize();

        protected abstract Task ShutdownWorkerInternal();

        public abstract IEnumerable<ApiKeyDTO> GetNecessaryAccounts();


        /// <summary>
        /// Each call gets a new buffer and a new Guid, so the same callback can be subscribed more
        /// than once. TryAdd can fail only if the generated Guid is already taken, and then it
        /// throws.
        /// </summary>
        internal Guid SubscribeToRunActionResultChange(Func<ActionModelBase, Task> callback)
        {
            var subscriber = AutomationServicePackage.BufferManager.CreateAllItemsBuffer(callback, "Automations|swAutomationActionLabel|RunActionResultChange");
            Guid subscriptionNr = Guid.NewGuid();

            if (!_automationRunActionResultSubscribers.TryAdd(subscriptionNr, subscriber))
            {
                throw new SWException("Subscription to SubscribeToRunActionResultChange unsuccessful.");
            }

            return subscriptionNr;
        }

        /// <summary>
        /// Enqueues into each buffer in turn and awaits each one before moving to the next
        /// subscriber.
        /// </summary>
        protected async Task EnqueuAllRunActionResult()
        {
            foreach (var item in _automationRunActionResultSubscribers)
            {
                if (item.Value != null)
                {
                    await item.Value.Enqueue(ActionModel);
                }
            }
        }
    }
}
