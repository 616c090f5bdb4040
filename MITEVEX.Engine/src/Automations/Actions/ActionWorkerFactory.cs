/*
 * Turns an action model into its runnable worker by picking the worker class from the model's
 * ActionType. Only StartAlgo and PlaceOrder have a worker here. Each worker gets the same logger
 * and service package that were passed in. The result is returned as an already completed task.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;

namespace MITEVEX.Engine.Automations.Actions
{
    internal class ActionWorkerFactory : IActionWorkerFactory
    {
        public Task<IActionWorker> GetWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, ActionModelBase actionModel, AutomationServicePackage automationServicePackage)
        {
            IActionWorker result = null;

            // The action type picks the branch, but a worker is only built if the object is also
            // the matching model class. A PlaceOrder type on a model of another class falls
            // through with result still null.
            switch (actionModel.ActionType)
            {
                case ActionType.StartAlgo:
                    if (actionModel is StartAlgoActionModel startAlgoActionModel)
                    {
                        result = new StartAlgoActionWorker(logger, startAlgoActionModel, automationServicePackage);
                    }
                    break;
                case ActionType.PlaceOrder:
                    if (actionModel is PlaceOrderActionModel placeOrderActionModel)
                    {
                        result = new PlaceOrderActionWorker(logger, placeOrderActionModel, automationServicePackage);
                    }
                    break;
                default:
                    throw new Exception($"Unknown action model {actionModel.ActionType}");
            }

            // Reached when the type was known but the model's class did not match it, so the
            // caller gets an exception rather than a null worker.
            if (result == null)
            {
                throw new Exception($"Unable to create worked for {actionModel.ActionType}");
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// A single shared factory; it holds no state, so one instance serves every caller.
        /// </summary>
        public static ActionWorkerFactory Instance { get; } = new ActionWorkerFactory();
    }
}
