/*
 * Stands in for the automation manager when automations run on the trading server instead of
 * locally. Server operations go through the HTTP requestor, while the socket gets this manager as
 * a pipeline for pushed messages. There are no local workers, so the local listing and lookup
 * methods always return empty or false. CreateAutomation asks the server to create the model and
 * wraps its id in a ClientSideAutomationWorker.
 */
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.Interfaces.Automations;

namespace MITEVEX.Engine.Automations.ClientSide
{
    public class ClientSideAutomationManager : AutomationManagerBase, IAutomationManager
    {
        private readonly IClientSideAutomationBosSocket _clientSideAutomationBosSocket;
        private readonly NewDelhiHttpRequestor _requestor;

        internal ClientSideAutomationManager(AutomationServicePackage automationServicePackage, IClientSideAutomationBosSocket clientSideAutomationBosSocket, NewDelhiHttpRequestor requestor) : base(automationServicePackage)
        {
            _clientSideAutomationBosSocket = clientSideAutomationBosSocket;
            _clientSideAutomationBosSocket.RegisterPipeline(this);
            _requestor = requestor;

            // Initializes the requestor in the background; the constructor does not wait, so it
            // returns before Init finishes. Init errors are shown through the UI error logger
            // instead of being thrown.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _requestor.Init();
                }
                catch (Exception e1)
                {
                    await automationServicePackage.Logger.Error_UI(e1);
                }
            });
        }

        public Task<List<IAutomationWorker>> GetAutomationWorkers()
        {
            return Task.FromResult(new List<IAutomationWorker>());
        }

        public Task<List<AutomationModelOverview>> GetAutomationOverviews()
        {
            return Task.FromResult(new List<AutomationModelOverview>());
        }

        /// <summary>
        /// Each call builds a new worker, which registers itself with the same socket.
        /// </summary>
        public async Task<IAutomationWorker> CreateAutomation(AutomationParameters parameters)
        {
            AutomationModel model = await _requestor.CreateAutomation(parameters);
            return new ClientSideAutomationWorker(_automationServicePackage, model.Id, _clientSideAutomationBosSocket, _requestor);
        }

        public Task TryStopAndRemoveAutomation(Guid automationId)
        {
            return _requestor.TryStopAndRemoveAutomation(automationId);
        }

        public Task DisableAutomation(Guid automationId)
        {
            return _requestor.DisableAutomation(automationId);
        }

        public Task<bool> StartAutomation(Guid automationId)
        {
            return _requestor.StartAutomationProcesses(automationId);
        }

        public Task<AutomationRevisionValidationResult> ValidateParameters(Guid automationId, AutomationParameters parameters)
        {
            // The parameters are sent as a new revision holding only those parameters.
            return _requestor.ValidateRevision(automationId, new AutomationModelRevision { Parameters = parameters });
        }

        // The trading server's routes cover creating, starting, disabling, removing and reading an
        // automation; these three it does not offer.
        public Task UpdateAutomation(Guid automationId, AutomationParameters parameters)
        {
            throw new NotSupportedException("The trading server has no route to update an automation.");
        }

        public Task ForceRunActions(Guid automationId, bool forceCompletion = false)
        {
            throw new NotSupportedException("The trading server has no route to run an automation's actions.");
        }

        public Task<bool> SendLogs(Guid automationId, string userText)
        {
            // Returns false without contacting the server.
            return Task.FromResult(false);
        }

        /// <summary>
        /// The automations run on the server, which keeps the accounts they need.
        /// </summary>
        public bool CanUnloadOrReloadKeysBecauseOfRunningAutomations(List<ApiKeyDTO> apiKeyDTOs, out string message)
        {
            // Always allows unloading or reloading keys, with an empty message.
            message = "";
            return true;
        }

        public List<ApiKeyDTO> GetNecessaryAccounts(Guid automationId)
        {
            return [];
        }

        /// <summary>
        /// No workers are held locally, so both lookups return false with a null worker.
        /// </summary>
        public bool TryGetAutomationWorker(Guid automationId, out IAutomationWorker worker)
        {
            worker = null;
            return false;
        }

        public bool TryGetAutomationWorkerFromAlgoGuid(Guid algoGuid, out IAutomationWorker worker)
        {
            worker = null;
            return false;
        }
    }
}
