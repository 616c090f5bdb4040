/*
 * Places one order on the exchange each time the action runs. It finds the loaded exchange for the
 * action's account, places a copy of the stored order and records the exchange's feedback under a
 * new key. It returns whether the trade state is anything other than Failed. Initialize does no
 * work of its own beyond calling the base class's UpdateIsReadyToRunAction.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Automations.Actions
{
    /// <summary>
    /// Places the action's order on its account, a fresh copy each run, and keeps each run's
    /// feedback with the order's last known state.
    /// </summary>
    internal class PlaceOrderActionWorker : BaseActionWorker
    {
        private readonly PlaceOrderActionModel _placeOrderActionModel;

        public PlaceOrderActionWorker(IFilePerProcessLogger<AutomationLogItemBase> logger, PlaceOrderActionModel actionModel, AutomationServicePackage automationServicePackage)
            : base(logger, actionModel, automationServicePackage)
        {
            _placeOrderActionModel = actionModel;
        }

        public override bool IsReadyToRunAction { get; protected set; }

        public override Task Initialize()
        {
            UpdateIsReadyToRunAction();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The action needs exactly one account, the one its order goes to; AutomationManager
        /// collects these to decide whether keys can be unloaded.
        /// </summary>
        public override IEnumerable<ApiKeyDTO> GetNecessaryAccounts() => [_placeOrderActionModel.Parameters.Account];

        protected override async Task<bool> RunAction_Internal(AutomationModel model)
        {
            var account = _placeOrderActionModel.Parameters.Account;
            // When the account's exchange is not loaded, the run counts as failed and only a
            // warning is logged; no result entry is added.
            if (!AutomationServicePackage.SubWay.TryGetSWExchangeInternal(account.UniqueId, out var swExchange))
            {
                AddLogEntry($"The account {account.AccountName} is not loaded, so the order was not placed.", AutomationLogLevel.Warning);
                return false;
            }
            // The serialize/deserialize round trip is why the two edits below touch only this
            // run's order and not the parameters kept for later runs.
            var order = SWSerializer.Deserialize<SWPlaceOrder>(SWSerializer.Serialize(_placeOrderActionModel.Parameters.PlaceOrder))!;
            order.ClientOrderId = null;
            order.AddOrderCreationSource(OrderCreationSource.Automations);
            AddLogEntry($"Placing {_placeOrderActionModel.Parameters.GetDisplayString()}", AutomationLogLevel.Info);
            SWPlaceOrderFeedback feedback = await swExchange.PlaceOrder(order);
            // The placed order is looked up by the exchange id in the feedback; when no such order
            // is listed, the recorded state is the enum's default value.
            var placedOrder = swExchange.GetOrders().FirstOrDefault(o => o.Id == feedback.ExchangeOrderId);
            // Each run is stored under a new Guid, so repeated runs add entries and never
            // overwrite earlier ones.
            _placeOrderActionModel.PlaceOrderActionResults[Guid.NewGuid()] = new RunActionResult<SWPlaceOrderFeedback, OrderState>
            {
                Result = feedback,
                LastKnownState = placedOrder?.OrderState ?? default,
            };
            AddLogEntry(feedback.DisplayString, feedback.TradeState == TradeState.Failed ? AutomationLogLevel.Warning : AutomationLogLevel.Info);
            await EnqueuAllRunActionResult();
            // Only a Failed trade state makes the run count as failed; every other state counts as
            // success.
            return feedback.TradeState != TradeState.Failed;
        }

        protected override Task ShutdownWorkerInternal() => Task.CompletedTask;
    }
}
