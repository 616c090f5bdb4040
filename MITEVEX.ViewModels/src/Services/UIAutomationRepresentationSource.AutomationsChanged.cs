using DynamicData;
using MITEVEX.Models.EngineModels.Automations;

namespace MITEVEX.ViewModels.Services
{
    public partial class UIAutomationRepresentationSource
    {
        /// <summary>
        /// Keeps the cache in step with the manager: an added automation gets a row built from its
        /// worker, an updated one refreshes its row, and a removed one leaves the cache.
        /// </summary>
        private async Task AutomationsChanged(AutomationAddedOrRemoved change)
        {
            var existing = _sourceCache.Lookup(change.AutomationId);

            if (change.ChangeType == AutomationChangeType.Removed)
            {
                if (existing.HasValue)
                {
                    _sourceCache.RemoveKey(change.AutomationId);
                    existing.Value.Dispose();
                }
                return;
            }

            // An update for a row that has its worker only refreshes the row's texts.
            if (change.ChangeType == AutomationChangeType.Updated && existing.HasValue && existing.Value.AutomationWorker is not null)
            {
                existing.Value.Update(change);
                Update(existing.Value);
                return;
            }

            foreach (var worker in await AutomationManager.GetAutomationWorkers())
            {
                var model = await worker.GetLatestAutomationModel();
                if (model.Id != change.AutomationId)
                    continue;

                _sourceCache.AddOrUpdate(new Models.UIAutomationRepresentation(this, worker, model));
                if (existing.HasValue)
                    existing.Value.Dispose();
                return;
            }
        }
    }
}
