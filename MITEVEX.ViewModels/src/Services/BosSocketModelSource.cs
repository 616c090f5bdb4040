/*
 * Keeps a DynamicData cache of BosSocketModel objects, keyed by socket id, in step with the
 * sockets the tracker reports as constructed. The constructor seeds the cache from the sockets
 * constructed so far and subscribes to each one's status changes. It then subscribes to
 * construct/destruct events, so later sockets are added and destroyed ones removed. A status
 * change mutates the cached model and re-adds it, so cache observers see an update.
 */
using DynamicData;
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.SocketSummary;

namespace MITEVEX.ViewModels.Services;

public class BosSocketModelSource
{
    private readonly IBosSocketTracker _bosSocketTracker;

    /// <summary>
    /// Keyed by SocketId, so adding a model whose id is already cached replaces the earlier entry
    /// instead of duplicating it.
    /// </summary>
    private readonly SourceCache<BosSocketModel, Guid> _sourceCache = new SourceCache<BosSocketModel, Guid>((model) => model.SocketId);

    public BosSocketModelSource(IBosSocketTracker bosSocketTracker)
    {
        _bosSocketTracker = bosSocketTracker;

        BosSocketModelViewModel.SetServices(bosSocketTracker);

        var constructedSockets = bosSocketTracker.GetConstructedBosSockets().Values;

        foreach (IBosSocket bosSocket in constructedSockets)
        {
            var model = new BosSocketModel(bosSocket);

            _sourceCache.AddOrUpdate(model);

            // Each seeded socket gets a status subscription that lasts until disposal, the same as
            // sockets that arrive later.
            bosSocket.SubscribeToStatusChanged(SWSubscribeType.TillDisposed, OnSocketStatusChanged);
        }

        bosSocketTracker.SubscribeToBosSocketConstructedOrDestructed(
            SWSubscribeType.TillDisposed, OnBosSocketConstructedOrDestructed);
    }
    public ISourceCache<BosSocketModel, Guid> Cache => _sourceCache;

    private Task OnBosSocketConstructedOrDestructed(BosSocketConstructedOrDestructed bosSocketConstructedOrDestructed)
    {
        if (bosSocketConstructedOrDestructed.Constructed == true)
        {
            // The event carries only an id, so the socket is looked up again; if it is no longer
            // in the constructed set, nothing is added.
            bool socketConstructed = _bosSocketTracker.GetConstructedBosSockets().TryGetValue(bosSocketConstructedOrDestructed.BosSocketId, out IBosSocket? bosSocket);

            if (socketConstructed == false)
            {
                return Task.CompletedTask;
            }

            var model = new BosSocketModel(bosSocket!);

            _sourceCache.AddOrUpdate(model);

            // subscribe to the status changes.
            bosSocket!.SubscribeToStatusChanged(SWSubscribeType.TillDisposed, OnSocketStatusChanged);
        }
        else
        {
            // Removal is by id alone; an id that is not cached leaves the cache unchanged.
            _sourceCache.Remove(bosSocketConstructedOrDestructed.BosSocketId);
        }

        return Task.CompletedTask;
    }

    private Task OnSocketStatusChanged(BosSocketStatusDTO dTO)
    {
        bool constructedSocket = _bosSocketTracker.GetConstructedBosSockets().TryGetValue(dTO.SocketId, out IBosSocket? bosSocket);

        // A status change for a socket the tracker no longer lists as constructed is dropped
        // without touching the cache.
        if (!constructedSocket)
        {
            // if we don't  have a constructed socket, it's okay just to return; it will be removed from our local pool
            return Task.CompletedTask;
        }

        bool sourceCachedSocket = _sourceCache.KeyValues.TryGetValue(bosSocket!.Id, out BosSocketModel? socketModel);

        if (!sourceCachedSocket)
        {
            return Task.CompletedTask;
        }

        socketModel!.Update(dTO);
 
        // Update mutated the existing instance, so re-adding it under the same key is what makes
        // the cache emit an update to its observers.
        _sourceCache.AddOrUpdate(socketModel);

        return Task.CompletedTask;
    }
}
