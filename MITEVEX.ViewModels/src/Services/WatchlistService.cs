#nullable disable
using ConcurrentCollections;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels.Watchlist;
using MITEVEX.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.Services;

/// <summary>
/// Mirrors the favourite instruments as watchlist items, subscribes each item to live metadata and
/// prices, and forwards every change to the registered watchlist callbacks.
/// </summary>
public class WatchlistService
{
    /// <summary>
    /// Keyed by the favourite's UniqueId; the price and metadata handlers look items up by the
    /// instrument's HashCode, so they only find an item when those two values match.
    /// </summary>
    private readonly ConcurrentDictionary<int,WatchlistItem> _watchlistItems = [];
    /// <summary>
    /// A set, so each callback is held at most once and is notified once per change.
    /// </summary>
    private readonly ConcurrentHashSet<Func<WatchlistItemNotification,Task>> _callbacks = [];

    public WatchlistService(IFavouriteInstrumentsService favouriteInstrumentsService)
    {
        // Registration happens at construction, so favourites can arrive before any watchlist
        // subscriber exists; later subscribers get them through the snapshot sent on subscribe.
        favouriteInstrumentsService.SubscribeToFavouriteInstrumentsService(SWSubscribeType.Subscribe,OnFavouritesUpdated);
    }

    public Task SubscribeToWatchlist(SWSubscribeType subscribeType,Func<WatchlistItemNotification,Task> callback)
    {
        if (subscribeType is SWSubscribeType.Subscribe)
        {
            // A repeated subscribe returns without sending a second snapshot.
            if (_callbacks.TryGetValue(callback,out _)) return Task.CompletedTask;
            _callbacks.Add(callback);
            // The new subscriber alone receives every current item as AddedOrUpdated; Deleted is
            // left unset here.
            return callback(new WatchlistItemNotification()
            {
                AddedOrUpdated = _watchlistItems.Values.ToList()
            });
        }
        // Any type other than Subscribe removes the callback; removing one that was never added
        // does nothing.
        _callbacks.TryRemove(callback);
        return Task.CompletedTask;
    }

    public Task<StringBuilder> GetWatchlistDiagnostics(StringBuilder sb)
    {
        var watchlistItems = _watchlistItems.Values.ToList();
        // Items are counted per exchange and kind pair, so three items on exchange A of kind X
        // produce the line "A | X: 3".
        var watchlistItemsPerExchangeKind = watchlistItems
            .GroupBy(x => (x.ExchangeName,x.ExchangeInstrumentKind))
            .ToDictionary(x => $"{x.Key.ExchangeName} | {x.Key.ExchangeInstrumentKind}",x => x.Count());

        sb.AppendLine("Diagnosing watchlist...");
        sb.AppendLine($"Total watchlist items: {watchlistItems.Count}");
        sb.AppendLine("Items per exchange instrument kind:");
        foreach (var entry in watchlistItemsPerExchangeKind) sb.AppendLine($"{entry.Key}: {entry.Value}");

        return Task.FromResult(sb);
    }

    /// <summary>
    /// Subscribers are told twice: once right after new or changed items enter the dictionary, and
    /// again after instrument subscriptions and removals finish, when the same item objects carry
    /// instrument data and the deleted items are included.
    /// </summary>
    private async Task OnFavouritesUpdated(FavouriteItemNotification notification)
    {
        var addedItems = new List<WatchlistItem>();
        foreach (var item in notification.AddedOrUpdated)
        {
            var uniqueId = item.UniqueId;
            if (!_watchlistItems.TryGetValue(uniqueId,out var watchlistItem))
            {
                watchlistItem = new WatchlistItem(item);
                _watchlistItems.TryAdd(uniqueId,watchlistItem);
                addedItems.Add(watchlistItem);
            }
            else if (watchlistItem!.Update(item))
            {
                // Existing items are reported only when Update says the favourite changed them.
                addedItems.Add(watchlistItem);
            }
        }
        await NotifySubscribers(new WatchlistItemNotification() { AddedOrUpdated = addedItems });

        var tasks = new List<Task>();
        foreach (var item in notification.AddedOrUpdated)
        {
            // Every favourite still present is subscribed again, including unchanged ones.
            if (!_watchlistItems.TryGetValue(item.UniqueId,out _)) continue;
            tasks.Add(SubscribeToWatchlistItem(item));
        }
        var deletedItems = new List<WatchlistItem>();
        foreach (var uniqueId in notification.Deleted.Select(item => item.UniqueId))
        {
            // Ids not held are skipped; the item is captured here because RemoveWatchlistItem
            // takes it out of the dictionary.
            if (!_watchlistItems.TryGetValue(uniqueId,out var item)) continue;
            tasks.Add(RemoveWatchlistItem(uniqueId));
            deletedItems.Add(item);
        }
        // Subscriptions and removals run concurrently; both helpers catch their own exceptions.
        await Task.WhenAll(tasks).WithAggregatedExceptions();

        var item_ =new WatchlistItemNotification
        {
            AddedOrUpdated = addedItems,
            Deleted = deletedItems
        };
        await NotifySubscribers(item_);
    }

    private async Task SubscribeToWatchlistItem(FavouriteItemDTO favourite)
    {
        try
        {
            // The item may have been deleted since the first notification; then nothing is
            // subscribed.
            if (!_watchlistItems.TryGetValue(favourite.UniqueId,out var watchlistItem)) return;
            // If the instrument is unknown the item stays in the watchlist without live data.
            if (!(await DesktopServices.Subway.GetBob(favourite.ExchangeName,favourite.Site)).TryGetSWInstrument(favourite.SymbolSW,out var swInstrument)) return;
            watchlistItem.Update(swInstrument,DesktopServices.EngineSettingsService.GetUserBaseCurrency());
            await Task.WhenAll([
                DesktopServices.InstrumentsService.SubscribeToMetaData(SWSubscribeType.Subscribe,swInstrument,OnMetaDataCallBack),
                DesktopServices.InstrumentsService.SubscribeToPrices(SWSubscribeType.Subscribe,swInstrument,OnPricesCallback)
            ]).WithAggregatedExceptions();
        }
        catch { }
    }

    private async Task RemoveWatchlistItem(int uniqueId)
    {
        try
        {
            // The item leaves the dictionary before unsubscribing, so late price or metadata
            // callbacks no longer find it.
            if (!_watchlistItems.TryRemove(uniqueId,out var watchlistItem)) return;
            IBob? bob = null;
            try
            {
                 bob = await DesktopServices.Subway.GetBob(watchlistItem.ExchangeName,watchlistItem.ExchangeSite);
            }
            catch (Exception e)
            {
                // When the lookup fails the item is already gone but its feeds are not
                // unsubscribed.
                await GlobalServices.Logger.Error(e,nameof(RemoveWatchlistItem));
                return;
            }
            if (!bob.TryGetSWInstrument(watchlistItem.SymbolSW,out var swInstrument)) return;
            await Task.WhenAll([
                DesktopServices.InstrumentsService.SubscribeToMetaData(SWSubscribeType.Unsubscribe,swInstrument,OnMetaDataCallBack),
                DesktopServices.InstrumentsService.SubscribeToPrices(SWSubscribeType.Unsubscribe,swInstrument,OnPricesCallback)
            ]).WithAggregatedExceptions();
        }
        catch { }
    }

    private async Task OnPricesCallback(SWPriceDTO dTO)
    {
        try
        {
            // The conditions short-circuit, so subscribers are notified only when the item exists
            // and Update reports a change.
            if ((await DesktopServices.Subway.GetBob(dTO.ExchangeName,dTO.ExchangeSite)).TryGetSWInstrument(dTO.SymbolSW,out var swInstrument) 
                && _watchlistItems.TryGetValue(swInstrument.HashCode,out var watchlistItem)
                && watchlistItem.Update(dTO))
            {
                await NotifySubscribers(new WatchlistItemNotification()
                {
                    AddedOrUpdated = [watchlistItem],
                    Deleted = []
                });
            }
        }
        catch {}
    }

    private async Task OnMetaDataCallBack(SWTradeMetadatumDTO dTO)
    {
        try
        {
            // Same lookup as for prices; only a metadata change that Update accepts triggers a
            // notification.
            if ((await DesktopServices.Subway.GetBob(dTO.ExchangeName,dTO.ExchangeSite)).TryGetSWInstrument(dTO.SymbolSW,out var swInstrument) 
                && _watchlistItems.TryGetValue(swInstrument.HashCode,out var watchlistItem)
                && watchlistItem.Update(dTO))
            {
                await NotifySubscribers(new WatchlistItemNotification()
                {
                    AddedOrUpdated = [watchlistItem],
                    Deleted = []
                });
            }
        }
        catch {}
    }

    private async Task NotifySubscribers(WatchlistItemNotification item)
    {
        // Callbacks run one after another; an exception in one skips the rest and reaches the
        // caller.
        foreach (var callback in _callbacks) await callback(item);
    }
}
