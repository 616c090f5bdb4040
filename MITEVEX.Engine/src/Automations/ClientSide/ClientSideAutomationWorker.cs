/*
 * Client-side proxy for one automation that runs on the trading server, identified by the id it
 * was built with. Every read or command method forwards that id to the HTTP requestor and returns
 * its task. Updates pushed by the server arrive through the socket, where this worker registers
 * itself as a pipeline, and reach the Notify methods. Each of the five update kinds keeps its own
 * concurrent set of subscriber callbacks, and its Notify method fans the update out to that set.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces.Automations;

namespace MITEVEX.Engine.Automations.ClientSide
{
    public class ClientSideAutomationWorker : IAutomationWorker
    {
        private readonly AutomationServicePackage _automationServicePackage;
        private readonly Guid _automationId;
        private readonly IClientSideAutomationBosSocket _clientSideAutomationBosSocket;
        private readonly NewDelhiHttpRequestor _requestor;

        /// <summary>
        /// The sets hold callbacks by delegate equality, so a given callback is stored once per
        /// update kind.
        /// </summary>
        private ConcurrentHashSet<Func<AutomationLogItemBase, Task>> _feedbackSubscribers = [];
        private ConcurrentHashSet<Func<ConditionUpdateDTO, Task>> _conditionUpdateSubscribers = [];
        private ConcurrentHashSet<Func<AutomationRevisionUpdateDTO, Task>> _automationRevisionUpdateSubscribers = [];
        private ConcurrentHashSet<Func<AutomationUpdateDTO, Task>> _automationUpdateSubscribers = [];
        private ConcurrentHashSet<Func<AutomationNotReadyReasonsDTO, Task>> _automationUpdateReadyStateChangedSubscribers = [];

        internal ClientSideAutomationWorker(AutomationServicePackage automationServicePackage, Guid automationId, IClientSideAutomationBosSocket clientSideAutomationBosSocket, NewDelhiHttpRequestor newDelhiHttpRequestor)
        {
            _automationServicePackage = automationServicePackage;
            _automationId = automationId;
            _clientSideAutomationBosSocket = clientSideAutomationBosSocket;
            _clientSideAutomationBosSocket.RegisterPipeline(this);
            _requestor = newDelhiHttpRequestor;
        }

        /// <summary>
        /// Returns false when subscribing a callback that is already present or unsubscribing one
        /// that is absent; any value other than UnSubscribe subscribes. The other Subscribe methods
        /// follow the same rule.
        /// </summary>
        public bool SubscribeToFeedback(SWSubscribeType subscribe, Func<AutomationLogItemBase, Task> callback)
        {
            if (subscribe == SWSubscribeType.UnSubscribe)
            {
                return _feedbackSubscribers.TryRemove(callback);
            }
            else
            {
                return _feedbackSubscribers.Add(callback);
            }
        }

        public async Task NotifyFeedback(AutomationLogItemBase e)
        {
            // Returns right away when nobody listens; the revision, update and ready-state methods
            // skip this check and simply loop over an empty set.
            if (0 == _feedbackSubscribers.Count) return;
            foreach (Func<AutomationLogItemBase, Task> item in _feedbackSubscribers)
            {
                try
                {
                    // The callback's task is discarded, so subscribers are not awaited and run
                    // concurrently. The catch sees only exceptions thrown before a callback
                    // returns its task, and the same holds in the other Notify methods.
                    _ = item.Invoke(e);
                }
                catch (Exception ex)
                {
                    await _automationServicePackage.Logger.Error_UI(ex);
                }
            }
        }

        public bool SubscribeToConditionUpdate(SWSubscribeType subscribe, Func<ConditionUpdateDTO, Task> callback)
        {
            if (subscribe == SWSubscribeType.UnSubscribe)
            {
                return _conditionUpdateSubscribers.TryRemove(callback);
            }
            else
            {
                return _conditionUpdateSubscribers.Add(callback);
            }
        }

        public async Task NotifyConditionUpdate(ConditionUpdateDTO e)
        {
            if (0 == _conditionUpdateSubscribers.Count) return;
            foreach (Func<ConditionUpdateDTO, Task> item in _conditionUpdateSubscribers)
            {
                try
                {
                    _ = item.Invoke(e);
                }
                catch (Exception ex)
                {
                    await _automationServicePackage.Logger.Error_UI(ex);
                }
            }
        }

        public bool SubscribeToAutomationRevisionUpdate(SWSubscribeType subscribe, Func<AutomationRevisionUpdateDTO, Task> callback)
        {
            if (subscribe == SWSubscribeType.UnSubscribe)
            {
                return _automationRevisionUpdateSubscribers.TryRemove(callback);
            }
            else
            {
                return _automationRevisionUpdateSubscribers.Add(callback);
            }

        }

        public async Task NotifyAutomationRevisionUpdate(AutomationRevisionUpdateDTO e)
        {
            foreach (Func<AutomationRevisionUpdateDTO, Task> item in _automationRevisionUpdateSubscribers)
            {
                try
                {
                    _ = item.Invoke(e);
                }
                catch (Exception ex)
                {
                    await _automationServicePackage.Logger.Error_UI(ex);
                }
            }
        }

        public bool SubscribeToAutomationUpdate(SWSubscribeType subscribe, Func<AutomationUpdateDTO, Task> callback)
        {
            if (subscribe == SWSubscribeType.UnSubscribe)
            {
                return _automationUpdateSubscribers.TryRemove(callback);
            }
            else
            {
                return _automationUpdateSubscribers.Add(callback);
            }
        }

        public async Task NotifyAutomationUpdate(AutomationUpdateDTO e)
        {
            foreach (Func<AutomationUpdateDTO, Task> item in _automationUpdateSubscribers)
            {
                try
                {
                    _ = item.Invoke(e);
                }
                catch (Exception ex)
                {
                    await _automationServicePackage.Logger.Error_UI(ex);
                }
            }
        }

        public bool SubscribeToAutomationReadyStateChanged(SWSubscribeType subscribe, Func<AutomationNotReadyReasonsDTO, Task> callback)
        {
            if (subscribe == SWSubscribeType.UnSubscribe)
            {
                return _automationUpdateReadyStateChangedSubscribers.TryRemove(callback);
            }
            else
            {
                return _automationUpdateReadyStateChangedSubscribers.Add(callback);
            }
        }

        public async Task NotifyReadyStateChanged(AutomationNotReadyReasonsDTO e)
        {
            foreach (Func<AutomationNotReadyReasonsDTO, Task> item in _automationUpdateReadyStateChangedSubscribers)
            {
                try
                {
                    _ = item.Invoke(e);
                }
                catch (Exception ex)
                {
                    await _automationServicePackage.Logger.Error_UI(ex);
                }
            }
        }

        public Task<AutomationModel> GetLatestAutomationModel()
        {
            return _requestor.GetLatestAutomationModel(_automationId);
        }

        public Task<List<AutomationLogItemBase>> GetRecentLogs()
        {
            // True asks for the recent logs only; GetFullLogHistory passes false for the whole
            // history.
            return _requestor.GetAutomationLogs(_automationId, true);
        }

        public Task<List<AutomationLogItemBase>> GetFullLogHistory()
        {
            return _requestor.GetAutomationLogs(_automationId, false);
        }

        public Task<List<KeyValuePair<AutomationNotReadyReason, object>>> GetAutomationNotReadyReason()
        {
            return _requestor.GetAutomationNotReadyReason(_automationId);
        }

        public Task<AutomationRevisionValidationResult> ValidateRevision(AutomationModelRevision newAutomationModelRevision)
        {
            return _requestor.ValidateRevision(_automationId, newAutomationModelRevision);
        }

        /// <summary>
        /// Starting is done on the server; the result is the server's answer, passed through as-is.
        /// </summary>
        public Task<bool> StartAutomationProcesses()
        {
            return _requestor.StartAutomationProcesses(_automationId);
        }
    }
}
