using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;

namespace MITEVEX.Engine.Automations.Actions
{
    /// <summary>
    /// Does one action of an automation when its conditions fire.
    /// </summary>
    internal interface IActionWorker
    {
        ActionModelBase ActionModel { get; }

        bool IsReadyToRunAction { get; }

        Task Initialize();

        /// <summary>
        /// True when the action was done.
        /// </summary>
        Task<bool> RunAction(AutomationModel model);

        Task ShutdownWorker();

        List<KeyValuePair<AutomationNotReadyReason, object>> GetAutomationNotReadyReason();

        IEnumerable<ApiKeyDTO> GetNecessaryAccounts();
    }

    internal interface IActionWorkerFactory
    {
        Task<IActionWorker> GetWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, ActionModelBase actionModel, AutomationServicePackage automationServicePackage);
    }
}
