/*
 * Mirrors the watchlist service's notifications into a cache of watchlist items keyed by UniqueId,
 * which others read and edit through Cache.
 */
using DynamicData;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.UIModels.Watchlist;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.Services
{
    public class WatchlistDTOSource
    {
        private readonly SourceCache<WatchlistItem, int> _sourceCache = new(dto => dto.UniqueId);
        public ISourceCache<WatchlistItem, int> Cache => _sourceCache;
        public WatchlistDTOSource(WatchlistService watchlistService)
        {
            var shared = _sourceCache.Connect().Publish().RefCount();
            watchlistService.SubscribeToWatchlist(SWSubscribeType.AfterSnapshot, OnWatchlistUpdated);
        }

        /// <summary>
        /// Applies one notification's upserts and deletions as a single edit, so subscribers see
        /// one changeset, then reports completion at once.
        /// </summary>
        private Task OnWatchlistUpdated(WatchlistItemNotification deltaNotification)
        {
            _sourceCache.Edit(edit =>
            {
                edit.AddOrUpdate(deltaNotification.AddedOrUpdated);
                edit.Remove(deltaNotification.Deleted);
            });
            return Task.CompletedTask;
        }
    }
}
