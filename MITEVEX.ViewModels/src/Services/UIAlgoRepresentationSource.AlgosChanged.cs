using DynamicData;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.Models;

namespace MITEVEX.ViewModels.Services;

public partial class UIAlgoRepresentationSource
{
	/// <summary>
	/// Keeps the cache in step with the manager: an added algo gets a row built from its session
	/// algo, an archived one is marked archived, and a removed one leaves the cache.
	/// </summary>
	private Task AlgosChanged(AlgosChanged change)
	{
		var algoGuid = change.AlgoOverview.Info.AlgoGuid;
		var existing = _sourceCache.Lookup(algoGuid);

		switch (change.EventType)
		{
			case AlgoChangedType.Added:
				if (ExecutionAlgoManager.TryGetSessionAlgo(algoGuid, out ISessionAlgo? sessionAlgo))
				{
					var key = ApiKeyWithExchangeSource.AllApiKeys.Items.FirstOrDefault(x => x.UniqueId == change.AlgoOverview.Info.ApiKeyUniqueId);
					_sourceCache.AddOrUpdate(new UIAlgoRepresentation(sessionAlgo, key, this));
					if (existing.HasValue)
						existing.Value.Dispose();
				}
				break;
			case AlgoChangedType.Archived:
				if (existing.HasValue)
				{
					existing.Value.Archived = true;
					Update(existing.Value);
				}
				break;
			case AlgoChangedType.Removed:
			case AlgoChangedType.ArchivedAndRemoved:
				if (existing.HasValue)
				{
					_sourceCache.RemoveKey(algoGuid);
					existing.Value.Dispose();
				}
				break;
		}

		return Task.CompletedTask;
	}
}
