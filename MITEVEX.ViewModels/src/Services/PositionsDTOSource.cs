/*
 * Mirrors engine push notifications into DynamicData source caches that view models can bind to.
 * Each class subscribes a handler in its constructor. The handler writes each notification into
 * its cache inside one Edit call, so observers receive one change set per notification. Positions
 * arrive as deltas with added-or-updated and deleted parts, while rate-limit snapshots, requestor
 * health and REST request feedback arrive one item at a time and are only upserted. The disposable
 * classes unsubscribe the same handler with the same scope they subscribed with.
 */
using DynamicData;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.Services;
using Models = MITEVEX.Models;

public class PositionsDTOSource
{
    /// <summary>
    /// Keyed by UniqueId, so a later notification for the same id replaces the earlier entry rather
    /// than adding a second row.
    /// </summary>
    private readonly SourceCache<SWPositionDTO, int> _sourceCache = new(dto => dto.UniqueId);
    public ISourceCache<SWPositionDTO, int> Cache => _sourceCache;

    public PositionsDTOSource(ISWFunnel swFunnel)
    {
        _sourceCache
            .Connect()
            .Publish()
            .RefCount();

        //subscribe to position deltas output
        swFunnel.SubscribeToPositions(MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe, OnPositions);
    }

    /// <summary>
    /// Applies one delta with upserts first and removals second inside a single Edit. An item named
    /// in both parts ends up removed, and observers never see a state between the two steps.
    /// </summary>
    private Task OnPositions(Models.EngineModels.SWPositionNotification deltaNotification)
    {

        _sourceCache.Edit(edit =>
        {

            edit.AddOrUpdate(deltaNotification.AddedOrUpdated);

            edit.Remove(deltaNotification.Deleted);

        });

        return Task.CompletedTask;
    }
}


public class RateLimitDTOSource : IDisposable
{
    /// <summary>
    /// Both the exchange and the optional _bob feed this one cache, so a snapshot from either
    /// source with the same RateLimitModelUniqueId overwrites the other's.
    /// </summary>
    private readonly SourceCache<RateLimitSnapshotDTO, string> _sourceCache = new(dto => dto.RateLimitModelUniqueId);
    public ISourceCache<RateLimitSnapshotDTO, string> Cache => _sourceCache;

    private readonly ISWExchange _swExchange;
    private readonly IBob? _bob;

    public RateLimitDTOSource(ISWExchange swExchange)
    {
        _swExchange = swExchange;
        _bob = swExchange.IBob;

        _sourceCache
            .Connect()
            .Publish()
            .RefCount();

        swExchange.SubscribeToRateLimitUpdates(
            Models.EngineModels.SWSubscribeType.Subscribe, 
            OnRateLimitUpdate,
            Models.EngineModels.SWOriginScope.Global);

        // _bob is read from the exchange and may be null; in that case only the exchange
        // subscription is made.
        _bob?.SubscribeToRateLimitUpdates(
            Models.EngineModels.SWSubscribeType.Subscribe,
            OnRateLimitUpdate,
            Models.EngineModels.SWOriginScope.Global);
    }

    public void Dispose()
    {
        _swExchange.SubscribeToRateLimitUpdates(
            Models.EngineModels.SWSubscribeType.Unsubscribe, 
            OnRateLimitUpdate,
            Models.EngineModels.SWOriginScope.Global);

        _bob?.SubscribeToRateLimitUpdates(
            Models.EngineModels.SWSubscribeType.Unsubscribe,
            OnRateLimitUpdate,
            Models.EngineModels.SWOriginScope.Global);
    }

    /// <summary>
    /// Upsert only: nothing removes entries, so each rate limit stays in the cache with its last
    /// snapshot.
    /// </summary>
    private Task OnRateLimitUpdate(RateLimitSnapshotDTO dto)
    {
        _sourceCache.Edit(edit =>
        {
            edit.AddOrUpdate(dto);

        });

        return Task.CompletedTask;

    }


}

public class RequestorHealthDTOSource : IDisposable
{
    /// <summary>
    /// Keyed by HttpRequestorId, so each update replaces that requestor's previous health entry;
    /// entries are never removed.
    /// </summary>
    private readonly SourceCache<Models.DTO.Public.RequestorHealthDTO, string> _sourceCache = new(dto => dto.HttpRequestorId);
    public ISourceCache<Models.DTO.Public.RequestorHealthDTO, string> Cache => _sourceCache;

    private readonly Models.Interfaces.ISWExchange _swExchange;

    public RequestorHealthDTOSource(Models.Interfaces.ISWExchange swExchange)
    {
        _swExchange = swExchange;

        _sourceCache
            .Connect()
            .Publish()
            .RefCount();

        swExchange.SubscribeToRequestorHealthUpdate(
            Models.EngineModels.SWSubscribeType.Subscribe, 
            OnHealthUpdate,
            Models.EngineModels.SWOriginScope.Global);
    }

    public void Dispose()
    {
        _swExchange.SubscribeToRequestorHealthUpdate(
            Models.EngineModels.SWSubscribeType.Unsubscribe, 
            OnHealthUpdate,
            Models.EngineModels.SWOriginScope.Global);
    }

    private Task OnHealthUpdate(Models.DTO.Public.RequestorHealthDTO dto)
    {
        _sourceCache.Edit(edit =>
        {
            edit.AddOrUpdate(dto);

        });

        return Task.CompletedTask;

    }

}

public class RestRequestFeedbackDTOSource : IDisposable
{
    private readonly SourceCache<Models.DTO.Public.RestRequestFeedbackDTO, long> _sourceCache = new(dto => dto.Id);
    public ISourceCache<Models.DTO.Public.RestRequestFeedbackDTO, long> Cache => _sourceCache;

    private readonly Models.Interfaces.ISWExchange _swExchange;

    public RestRequestFeedbackDTOSource(Models.Interfaces.ISWExchange swExchange)
    {
        _swExchange = swExchange;

        _sourceCache
            .Connect()
            .Publish()
            .RefCount();

        swExchange.SubscribeToRestRequestFeedback(
            Models.EngineModels.SWSubscribeType.Subscribe, 
            OnRestRequestFeedback,
            Models.EngineModels.SWOriginScope.Global);
    }

    public void Dispose()
    {
        _swExchange.SubscribeToRestRequestFeedback(
            Models.EngineModels.SWSubscribeType.Unsubscribe, 
            OnRestRequestFeedback,
            Models.EngineModels.SWOriginScope.Global);
    }

    private Task OnRestRequestFeedback(Models.DTO.Public.RestRequestFeedbackDTO dto)
    {
        _sourceCache.Edit(edit =>
        {
            edit.AddOrUpdate(dto);

        });

        return Task.CompletedTask;

    }

}
