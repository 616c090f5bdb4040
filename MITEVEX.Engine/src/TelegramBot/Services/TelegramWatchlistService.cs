/*
 * Keeps a live watchlist for the Telegram bot by following the user's favourite instruments and,
 * for each one, opening a price feed and a trade-metadata feed on the object returned by
 * _subWay.GetBob. The feed callbacks write the latest values into a mutable per-item holder, and
 * GetItemsAsync copies those holders into immutable records. A single semaphore makes
 * favourite-change batches and StopAsync's teardown run one at a time. StartAsync must run before
 * any items appear; StopAsync stops new notifications first, then removes every item and closes
 * its feeds.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot.Services
{
    /// <summary>
    /// Snapshot handed to callers; the market fields stay null until the matching feed has
    /// delivered a value.
    /// </summary>
    public sealed record TelegramWatchlistItem(int UniqueId, ExchangeName ExchangeName, ExchangeSite ExchangeSite, string SymbolSW, string SymbolDisplay, decimal? LastPrice, decimal? Change24Hr, decimal? Volume24HrInUserCurrency, decimal? OpenInterestInUserCurrency, decimal? FundingRate, decimal? FundingApr);

    public sealed class TelegramWatchlistService(IFavouriteInstrumentsService favourites, ISubWay subWay, ILogger logger)
    {
        private readonly IFavouriteInstrumentsService _favourites = favourites;
        private readonly ISubWay _subWay = subWay;
        private readonly ILogger _logger = logger;
        /// <summary>
        /// Keyed by favourite UniqueId; the values are the mutable holders that the feed callbacks
        /// update in place.
        /// </summary>
        private readonly SWConcDictionary<int, WatchlistItem> _items = new();
        /// <summary>
        /// Capacity of one, so a change batch and a teardown never run at the same time.
        /// </summary>
        private readonly SemaphoreSlim _updatesSemaphore = new(1, 1);
        /// <summary>
        /// Checked inside the handler and AddOrUpdateCoreAsync, so notifications that arrive after
        /// StopAsync has cleared it change nothing.
        /// </summary>
        private bool _started;

        public async Task StartAsync()
        {
            // A repeated call returns here instead of subscribing the handler a second time.
            if (_started)
                return;

            // Set before subscribing, so a notification delivered as soon as the subscription
            // exists passes the _started check.
            _started = true;
            await _favourites.SubscribeToFavouriteInstrumentsService(MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe, OnFavouritesChangedAsync);
        }

        public async Task StopAsync()
        {
            if (!_started)
                return;

            // Cleared before unsubscribing, so a handler still waiting on the semaphore returns
            // without opening new feeds.
            _started = false;
            await _favourites.SubscribeToFavouriteInstrumentsService(MITEVEX.Models.EngineModels.SWSubscribeType.Unsubscribe, OnFavouritesChangedAsync);

            // Waits for any running change batch to finish before the teardown begins.
            await _updatesSemaphore.WaitAsync();
            try
            {
                foreach (var itemId in _items.KeysList)
                    await RemoveCoreAsync(itemId);
            }
            finally
            {
                _updatesSemaphore.Release();
            }
        }

        /// <summary>
        /// Reads without the semaphore, so the result reflects whatever values the callbacks have
        /// written so far.
        /// </summary>
        public Task<List<TelegramWatchlistItem>> GetItemsAsync()
        {
            var items = _items.ValuesList
                .Select(item => new TelegramWatchlistItem(item.Favourite.UniqueId, item.Favourite.ExchangeName, item.Favourite.Site, item.Favourite.SymbolSW, TelegramInstrumentFormatter.Format(item.Favourite), item.LastPrice, item.Change24Hr, item.Volume24HrInUserCurrency, item.OpenInterestInUserCurrency, item.FundingRate, item.FundingApr))
                .ToList();

            return Task.FromResult(items);
        }
        /// <summary>
        /// Additions and updates run before deletions, so if one notification both adds and deletes
        /// id 7, that item is subscribed first and then removed.
        /// </summary>
        private async Task OnFavouritesChangedAsync(MITEVEX.Models.EngineModels.FavouriteItemNotification notification)
        {
            await _updatesSemaphore.WaitAsync();
            try
            {
                if (!_started)
                    return;

                foreach (var favourite in notification.AddedOrUpdated)
                    await AddOrUpdateCoreAsync(favourite);

                foreach (var deleted in notification.Deleted)
                    await RemoveCoreAsync(deleted.UniqueId);
            }
            finally
            {
                _updatesSemaphore.Release();
            }
        }

        private async Task AddOrUpdateCoreAsync(MITEVEX.Models.DTO.Private.FavouriteItemDTO favourite)
        {
            if (!_started)
                return;

            // For a known id, only the favourite data is replaced; no feeds are opened or closed.
            if (_items.TryGetValue(favourite.UniqueId, out var existingItem))
            {
                existingItem.Favourite = favourite;
                return;
            }

            // Each callback captures only the id and looks the item up on every call, so a late
            // update for a removed item does nothing. The delegates are stored so the same
            // instances can be passed when unsubscribing.
            var item = new WatchlistItem
            {
                Favourite = favourite,
                PriceCallback = price => OnPriceAsync(favourite.UniqueId, price),
                MetadataCallback = metadata => OnMetadataAsync(favourite.UniqueId, metadata),
            };

            // The item is added before subscribing, so callbacks find it as soon as the feeds
            // start delivering.
            if (!_items.TryAdd(favourite.UniqueId, item))
                return;

            try
            {
                item.Bob = await _subWay.GetBob(favourite.ExchangeName, favourite.Site, true);
                await item.Bob.SubscribeToSWPrices(MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe, favourite.SymbolSW, item.PriceCallback);
                await item.Bob.SubscribeToSWTradeMetadata(MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe, favourite.SymbolSW, item.MetadataCallback);
            }
            catch (Exception ex)
            {
                // Rolls back on any failure. If GetBob threw, Bob is still null and
                // UnsubscribeSafelyAsync returns at once; otherwise both unsubscribes are
                // attempted and their errors are logged.
                _items.TryRemove(new KeyValuePair<int, WatchlistItem>(favourite.UniqueId, item));
                await UnsubscribeSafelyAsync(item);
                await _logger.Warn($"Unable to subscribe Telegram Watchlist to {favourite.SymbolSW} on {favourite.ExchangeName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns without doing anything when the id is not in the map.
        /// </summary>
        private async Task RemoveCoreAsync(int uniqueId)
        {
            if (!_items.TryRemove(uniqueId, out var item))
                return;

            await UnsubscribeSafelyAsync(item);
        }

        /// <summary>
        /// Updates only LastPrice; the metadata fields keep their last values.
        /// </summary>
        private Task OnPriceAsync(int uniqueId, MITEVEX.Models.DTO.Public.SWPriceDTO price)
        {
            if (_items.TryGetValue(uniqueId, out var item))
                item.LastPrice = price.LastPrice;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the predicted funding rate and APR as the item's funding values.
        /// </summary>
        private Task OnMetadataAsync(int uniqueId, MITEVEX.Models.DTO.Public.SWTradeMetadatumDTO metadata)
        {
            if (_items.TryGetValue(uniqueId, out var item))
            {
                item.Change24Hr = metadata.Change24Hr;
                item.Volume24HrInUserCurrency = metadata.Volume24HrInUserCurrency;
                item.OpenInterestInUserCurrency = metadata.OpenInterestInUserCurrency;
                item.FundingRate = metadata.PredictedFundingRate;
                item.FundingApr = metadata.PredictedFundingAPR;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Each unsubscribe has its own try block, so a failure on the price feed still lets the
        /// metadata feed be closed. Errors are logged and never rethrown.
        /// </summary>
        private async Task UnsubscribeSafelyAsync(WatchlistItem item)
        {
            if (item.Bob is null)
                return;

            if (item.PriceCallback is not null)
            {
                try
                {
                    await item.Bob.SubscribeToSWPrices(MITEVEX.Models.EngineModels.SWSubscribeType.Unsubscribe, item.Favourite.SymbolSW, item.PriceCallback);
                }
                catch (Exception ex)
                {
                    await _logger.Warn($"Unable to unsubscribe Telegram Watchlist price feed for {item.Favourite.SymbolSW} on {item.Favourite.ExchangeName}: {ex.Message}");
                }
            }

            if (item.MetadataCallback is not null)
            {
                try
                {
                    await item.Bob.SubscribeToSWTradeMetadata(MITEVEX.Models.EngineModels.SWSubscribeType.Unsubscribe, item.Favourite.SymbolSW, item.MetadataCallback);
                }
                catch (Exception ex)
                {
                    await _logger.Warn($"Unable to unsubscribe Telegram Watchlist trade metadata feed for {item.Favourite.SymbolSW} on {item.Favourite.ExchangeName}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Mutable holder for one favourite; Bob and both callbacks stay null until
        /// AddOrUpdateCoreAsync sets them.
        /// </summary>
        private sealed class WatchlistItem
        {
            public required MITEVEX.Models.DTO.Private.FavouriteItemDTO Favourite { get; set; }
            public IBob? Bob { get; set; }
            public Func<MITEVEX.Models.DTO.Public.SWPriceDTO, Task>? PriceCallback { get; set; }
            public Func<MITEVEX.Models.DTO.Public.SWTradeMetadatumDTO, Task>? MetadataCallback { get; set; }
            public decimal? LastPrice { get; set; }
            public decimal? Change24Hr { get; set; }
            public decimal? Volume24HrInUserCurrency { get; set; }
            public decimal? OpenInterestInUserCurrency { get; set; }
            public decimal? FundingRate { get; set; }
            public decimal? FundingApr { get; set; }
        }
    }
}
