/*
 * Keeps a cache of notional risk metrics, one per ApiKeyUniqueId, in step with the full snapshots
 * pushed by the funnel. Each snapshot upserts its metrics and drops every cached key it does not
 * contain.
 */
using DynamicData;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.Services;
using Models = MITEVEX.Models;

public class RiskMetricsDTOSource
{
    private readonly SourceCache<NotionalRiskMetric, string> _sourceCache = new(dto => dto.ApiKeyUniqueId);
    public ISourceCache<NotionalRiskMetric, string> Cache => _sourceCache;

    public RiskMetricsDTOSource(ISWFunnel swFunnel)
    {
        _sourceCache
            .Connect()
            .Publish()
            .RefCount();

        swFunnel.SubscribeToNotionalRiskMetric(
             Models.EngineModels.SWSubscribeType.Subscribe, 
             OnNotionalRiskMetricsSnapshot);
    }

    private Task OnNotionalRiskMetricsSnapshot(List<NotionalRiskMetric> metrics)
    {
        // Example: the cache holds keys A and B and the snapshot has B and C. A is selected here
        // for removal, B is updated and C is added. An empty snapshot removes everything.
        var itemsToRemove = _sourceCache.Keys
            .ToList()
            .Except(
                metrics
                .Select(x => x.ApiKeyUniqueId
            )).ToList();

        _sourceCache.Edit(edit =>
        {

            edit.AddOrUpdate(metrics);
            edit.Remove(itemsToRemove);

        });

        return Task.CompletedTask;
    }
}
