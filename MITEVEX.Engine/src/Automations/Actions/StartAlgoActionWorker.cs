/*
 * Starts one execution algo each time the action runs. It asks the algo helper for a session algo
 * by name on the action's account and creates it from a copy of the stored parameters bound to
 * that account. It starts the algo only when creation succeeded, then records the creation
 * feedback together with the algo's current state. AutomationManager finds which automation owns
 * an algo through StartedAlgo, which compares the Guid strings held in these stored results.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Automations.Actions
{
    /// <summary>
    /// Creates the action's execution algo on its account, from a copy of its parameters each run,
    /// and starts it. Each run's creation feedback is kept with the algo's last known state.
    /// </summary>
    internal class StartAlgoActionWorker : BaseActionWorker
    {
        private readonly StartAlgoActionModel _startAlgoActionModel;

        public StartAlgoActionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, StartAlgoActionModel actionModel, AutomationServicePackage automationServicePackage)
            : base(logger, actionModel, automationServicePackage)
        {
            _startAlgoActionModel = actionModel;
        }

        public override bool IsReadyToRunAction { get; protected set; }

        public override Task Initialize()
        {
            UpdateIsReadyToRunAction();
            return Task.CompletedTask;
        }

        /// <summary>
        /// One account per action, the one the algo is created on; the manager uses these for
        /// readiness and key-unload checks.
        /// </summary>
        public override IEnumerable<ApiKeyDTO> GetNecessaryAccounts() => [_startAlgoActionModel.Parameters.Account];

        /// <summary>
        /// The algo this action started under the Guid, if any run started it.
        /// </summary>
        public bool StartedAlgo(Guid algoGuid) => _startAlgoActionModel.StartAlgoActionResults.Values.Any(r => r.Result?.Guid == algoGuid.ToString());

        protected override async Task<bool> RunAction_Internal(AutomationModel model)
        {
            var parameters = _startAlgoActionModel.Parameters;
            var helper = AutomationServicePackage.ExecutionAlgoManager.ExecutionAlgoHelper;
            // If instantiation fails or yields no algo, the run fails with a warning and nothing
            // is stored, so StartedAlgo can never match this run.
            var (instantiated, algo, _) = await helper.InstantiateSessionAlgo(parameters.ExecutionAlgoName, parameters.Account.UniqueId);
            if (!instantiated || algo == null)
            {
                AddLogEntry($"There is no {parameters.ExecutionAlgoName} algo to start.", AutomationLogLevel.Warning);
                return false;
            }
            // The round trip uses the runtime type of the stored parameters, so subclass fields
            // survive the copy; the account is then set on the copy and not on the stored
            // parameters.
            var algoParameters = (ExecutionAlgoParameters)SWSerializer.Deserialize(SWSerializer.Serialize(parameters.AlgoParameters), parameters.AlgoParameters.GetType())!;
            algoParameters.ApiKeyDTO = parameters.Account;
            AddLogEntry($"Starting {parameters.GetDisplayString()}", AutomationLogLevel.Info);
            // ORing the flags keeps whatever creation source the parameters carry and also marks
            // the algo as coming from automations.
            var creation = await algo.Create(algoParameters, parameters.CreationSource | OrderCreationSource.Automations);
            if (creation.Success)
            {
                await algo.Start();
            }
            // The state is read even when creation failed, so the stored result and the log show
            // where the algo was left.
            var state = algo.GetAlgoInfo().State;
            // A new Guid per run means every attempt, successful or not, is kept as its own entry.
            _startAlgoActionModel.StartAlgoActionResults[Guid.NewGuid()] = new RunActionResult<AlgoCreationFeedback, AlgorithmState> { Result = creation, LastKnownState = state };
            AddLogEntry(creation.Success ? $"Algo {creation.Guid} is {state}." : $"The algo was not created: {creation.ErrorMessage}", creation.Success ? AutomationLogLevel.Info : AutomationLogLevel.Warning);
            await EnqueuAllRunActionResult();
            // The result depends on creation alone; the outcome of Start does not change it.
            return creation.Success;
        }

        protected override Task ShutdownWorkerInternal() => Task.CompletedTask;
    }
}
