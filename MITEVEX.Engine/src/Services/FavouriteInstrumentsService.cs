/*
 * Keeps an in-memory set of favourite instruments keyed by instrument hash, loads it from a JSON
 * file when constructed, and writes the whole set back to that file after each change that adds,
 * updates or removes items. Every public change funnels into AddAndReturnAddedItems or
 * DeleteAndReturnDeletedItems, then calls Save and sends a FavouriteItemNotification listing only
 * the changed items to the registered callbacks. A subscriber receives the full current set once
 * when it registers, so later notifications can be applied as deltas. When no file exists, a fixed
 * set of five perpetual instruments is used instead.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;
using System.Text.Json;

namespace MITEVEX.Engine.Services;

public class FavouriteInstrumentsService : IFavouriteInstrumentsService
{
    private readonly IFilePathService _filePathService;

    /// <summary>
    /// Favourites keyed by instrument hash code; the constructor replaces this initial instance,
    /// either with the file contents or with the default set.
    /// </summary>
    private readonly SWConcDictionary<int, FavouriteItem> _favourites = new();
    /// <summary>
    /// Subscriber callbacks; because this is a set, registering the same delegate twice keeps a
    /// single entry.
    /// </summary>
    private readonly ConcurrentHashSet<Func<FavouriteItemNotification, Task>> _callbacks = new();

    /// <summary>
    /// The logger is used only while loading the file here and is not kept in a field.
    /// </summary>
    public FavouriteInstrumentsService(
        IFilePathService filePathService,
        ILogger logger)
    {
        _filePathService = filePathService;


        var favouritesPrivateFilePath = _filePathService.GetFavouritesFilePath();

        // A missing file means the defaults below are used; an existing file is used even if it
        // holds no entries.
        if (File.Exists(favouritesPrivateFilePath))
        {
            var json = File.ReadAllText(favouritesPrivateFilePath);
            SWConcDictionary<int, FavouriteItemDTO> itemsToSet;
            try
            {
                // A null result, as from a JSON null, becomes an empty set instead of failing.
                itemsToSet = SWSerializer.Deserialize<SWConcDictionary<int, FavouriteItemDTO>>(json)
                    ?? new SWConcDictionary<int, FavouriteItemDTO>();
            }
            catch (Exception ex)
            {
                // With a malformed file the service starts with no favourites, and the next Save
                // overwrites the file with whatever set exists then.
                itemsToSet = new SWConcDictionary<int, FavouriteItemDTO>();
                logger.Error(ex, ".ctor");
                logger.Warn("Could not deserialize favourites from file - the file will be overriden");
            }

            // Each stored DTO is turned back into a FavouriteItem under the key it was saved with,
            // so keys come from the file and are not recomputed from the items.
            _favourites = new SWConcDictionary<int, FavouriteItem>(itemsToSet.Select(x => new KeyValuePair<int, FavouriteItem>(x.Key, new FavouriteItem(x.Value))));

            // Returning here skips the defaults, so a loaded set is never merged with them.
            return;
        }

        // This entry has a fixed UniqueId, while the entries below derive theirs from
        // GetSWInstrumentHash with their exchange, site and symbol.
        var btcusdswap = new FavouriteItem
        {
            UniqueId = 674583386,
            SymbolSW = "BTCUSDT-Perp(USDT)",
            SymbolExchange = "BTC-USDT-SWAP",
            ExchangeName = ExchangeName.OKX,
            Site = ExchangeSite.International,
            BaseCurrency = "BTC",
            SWDisplayBaseCurrency = "BTC",
            QuoteCurrency = "USDT",
            InstrumentKind = InstrumentKind.perpetual,
            SettlementCurrency = "USDT",
            ExpiryDateTime = null,
            OptionKind = OptionKind.none,
            StrikePrice = null,
        };

        var btcusdtBybit = new FavouriteItem
        {
            UniqueId = ExchangeName.Bybit.GetSWInstrumentHash(ExchangeSite.International, "BTCUSDT-Perp(USDT)"),
            SymbolSW = "BTCUSDT-Perp(USDT)",
            SymbolExchange = "BTCUSDT",
            ExchangeName = ExchangeName.Bybit,
            Site = ExchangeSite.International,
            BaseCurrency = "BTC",
            SWDisplayBaseCurrency = "BTC",
            QuoteCurrency = "USDT",
            InstrumentKind = InstrumentKind.perpetual,
            SettlementCurrency = "USDT",
            ExpiryDateTime = null,
            OptionKind = OptionKind.none,
            StrikePrice = null,
        };

        var ethusdtBybit = new FavouriteItem
        {
            UniqueId = ExchangeName.Bybit.GetSWInstrumentHash(ExchangeSite.International, "ETHUSDT-Perp(USDT)"),
            SymbolSW = "ETHUSDT-Perp(USDT)",
            SymbolExchange = "ETHUSDT",
            ExchangeName = ExchangeName.Bybit,
            Site = ExchangeSite.International,
            BaseCurrency = "ETH",
            SWDisplayBaseCurrency = "ETH",
            QuoteCurrency = "USDT",
            InstrumentKind = InstrumentKind.perpetual,
            SettlementCurrency = "USDT",
            ExpiryDateTime = null,
            OptionKind = OptionKind.none,
            StrikePrice = null,
        };

        var solusdtBybit = new FavouriteItem
        {
            UniqueId = ExchangeName.Bybit.GetSWInstrumentHash(ExchangeSite.International, "SOLUSDT-Perp(USDT)"),
            SymbolSW = "SOLUSDT-Perp(USDT)",
            SymbolExchange = "SOLUSDT",
            ExchangeName = ExchangeName.Bybit,
            Site = ExchangeSite.International,
            BaseCurrency = "SOL",
            SWDisplayBaseCurrency = "SOL",
            QuoteCurrency = "USDT",
            InstrumentKind = InstrumentKind.perpetual,
            SettlementCurrency = "USDT",
            ExpiryDateTime = null,
            OptionKind = OptionKind.none,
            StrikePrice = null,
        };

        var btcusdcBybit = new FavouriteItem
        {
            UniqueId = ExchangeName.Lighter.GetSWInstrumentHash(ExchangeSite.International, "BTCUSDC-Perp(USDC)"),
            SymbolSW = "BTCUSDC-Perp(USDC)",
            SymbolExchange = "BTC-USDC",
            ExchangeName = ExchangeName.Lighter,
            Site = ExchangeSite.International,
            BaseCurrency = "BTC",
            SWDisplayBaseCurrency = "BTC",
            QuoteCurrency = "USDC",
            InstrumentKind = InstrumentKind.perpetual,
            SettlementCurrency = "USDC",
            ExpiryDateTime = null,
            OptionKind = OptionKind.none,
            StrikePrice = null,
        };

        // The defaults are held only in memory; the file is first written when a later change
        // calls Save.
        _favourites = new SWConcDictionary<int, FavouriteItem>
        {
            [btcusdswap.UniqueId] = btcusdswap,
            [btcusdtBybit.UniqueId] = btcusdtBybit,
            [ethusdtBybit.UniqueId] = ethusdtBybit,
            [solusdtBybit.UniqueId] = solusdtBybit,
            [btcusdcBybit.UniqueId] = btcusdcBybit,
        };
    }

    /// <summary>
    /// Subscribe registers the callback and returns the task of sending it the full current set;
    /// any other subscribeType unregisters it.
    /// </summary>
    public Task SubscribeToFavouriteInstrumentsService(SWSubscribeType subscribeType, Func<FavouriteItemNotification, Task> callback)
    {
        if (subscribeType == SWSubscribeType.subscribe)
        {
            // A callback that is already registered gets no second snapshot, so a repeated
            // subscription does not resend the full set.
            if (!_callbacks.Add(callback))
            {
                return Task.CompletedTask;
            }

            return callback(new FavouriteItemNotification
            {
                AddedOrUpdated = ToDTOs(_favourites.Values),
            });
        }
        else
        {
            // Removing a callback that is not registered does nothing, and no notification is sent
            // either way.
            _callbacks.TryRemove(callback);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Makes the favourites match the given list exactly: listed instruments are added or updated,
    /// and each favourite not listed is removed. For example, with favourites {1, 2, 3} and input
    /// hashes {2, 4}, 4 is added, 2 is reported only if its Update returns true, and 1 and 3 are
    /// deleted.
    /// </summary>
    public Task UpdateTo(IEnumerable<SWInstrumentDTO> instruments)
    {
        // deletedHashCodes holds the keys that were stored before this call and that the input did
        // not mention.
        var added = AddAndReturnAddedItems(instruments, out var deletedHashCodes);
        var deleted = new List<FavouriteItem>();

        foreach (var hash in deletedHashCodes)
        {
            _favourites.TryRemove(hash, out var removed);
            deleted.Add(removed!);
        }

        // Nothing changed, so the file is not written and no subscriber is called.
        if (added.Count == 0 && deleted.Count == 0)
        {
            return Task.CompletedTask;
        }

        var notification = new FavouriteItemNotification
        {
            AddedOrUpdated = ToDTOs(added),
            Deleted = ToDTOs(deleted),
        };

        // Saving comes before notifying, so a Save that throws also stops the notification from
        // being sent.
        Save();
        return NotifySubscribers(notification);
    }

    /// <summary>
    /// Adds new instruments and refreshes existing ones without removing anything; the notification
    /// carries both new items and those whose Update reported a change.
    /// </summary>
    public Task AddFavourites(IEnumerable<SWInstrumentDTO> instruments)
    {
        var added = AddAndReturnAddedItems(instruments, out _);

        // Every given instrument was already a favourite and unchanged, so nothing is saved or
        // sent.
        if (added.Count == 0)
        {
            return Task.CompletedTask;
        }

        Save();

        var notification = new FavouriteItemNotification
        {
            AddedOrUpdated = ToDTOs(added),
        };

        return NotifySubscribers(notification);
    }

    public Task AddFavourite(SWInstrumentDTO instrument)
    {
        return AddFavourites([instrument]);
    }

    /// <summary>
    /// Removal goes by each DTO's HashCode, so only the hash has to match a stored key.
    /// </summary>
    public Task RemoveFavourites(IEnumerable<SWInstrumentDTO> instruments)
    {
        return RemoveFavourites(instruments.Select(x => x.HashCode));
    }

    public Task RemoveFavourite(SWInstrumentDTO instrument)
    {
        return RemoveFavourites([instrument]);
    }

    public Task RemoveFavourite(int instrumentHashCode)
    {
        return RemoveFavourites([instrumentHashCode]);
    }

    /// <summary>
    /// All removal overloads end here; hashes that are not favourites are ignored, and if none
    /// match there is no save and no notification.
    /// </summary>
    public Task RemoveFavourites(IEnumerable<int> instrumentHashCodes)
    {
        var deleted = DeleteAndReturnDeletedItems(instrumentHashCodes);

        if (deleted.Count == 0)
        {
            return Task.CompletedTask;
        }

        Save();

        var notification = new FavouriteItemNotification
        {
            Deleted = ToDTOs(deleted),
        };

        return NotifySubscribers(notification);
    }

    /// <summary>
    /// Lookup by hash alone, the same value used as the dictionary key throughout this class.
    /// </summary>
    public bool IsFavourite(int instrumentHashCode)
    {
        return _favourites.ContainsKey(instrumentHashCode);
    }

    public bool IsFavourite(SWInstrumentDTO instrument)
    {
        return IsFavourite(instrument.HashCode);
    }

    /// <summary>
    /// Builds a new list on each call from the values stored at that moment.
    /// </summary>
    public List<FavouriteItemDTO> GetFavourites()
    {
        return ToDTOs(_favourites.Values);
    }

    private static List<FavouriteItemDTO> ToDTOs(IEnumerable<FavouriteItem> favourites)
    {
        return favourites.Select(x => x.GetDTO()).ToList();
    }

    /// <summary>
    /// Callbacks run one after another, each awaited before the next starts, so a slow subscriber
    /// delays the rest and an exception from one stops those after it.
    /// </summary>
    private async Task NotifySubscribers(FavouriteItemNotification notification)
    {
        foreach (var callback in _callbacks)
        {
            await callback(notification);
        }
    }

    /// <summary>
    /// Returns the items that were newly added or whose Update returned true; itemsNotInAddedList
    /// ends up holding the hashes stored before the call that did not appear in instruments.
    /// </summary>
    private List<FavouriteItem> AddAndReturnAddedItems(IEnumerable<SWInstrumentDTO> instruments, out HashSet<int> itemsNotInAddedList)
    {
        var added = new List<FavouriteItem>();
        // The keys are copied before any adds, so instruments added during this loop are never
        // candidates for deletion.
        itemsNotInAddedList = _favourites.Keys.ToHashSet();

        foreach (var instrument in instruments)
        {
            var hash = instrument.HashCode;

            // An unknown hash creates a FavouriteItem from the DTO; a known one is updated in
            // place and is counted only when Update reports a change.
            if (!_favourites.TryGetValue(hash, out var item))
            {
                item = new FavouriteItem(instrument);
                _favourites.TryAdd(hash, item);
                added.Add(item);
            }
            else if (item.Update(instrument))
            {
                added.Add(item);
            }

            // Each hash in the input is struck off the deletion candidates, whether or not its
            // item changed.
            itemsNotInAddedList.Remove(hash);
        }

        return added;
    }

    private List<FavouriteItem> DeleteAndReturnDeletedItems(IEnumerable<int> isntrumentHashCodes)
    {
        // The query runs lazily, one hash at a time, so a hash listed twice is removed on its
        // first pass and fails ContainsKey on its second; input [5, 5] with 5 stored yields one
        // item.
        return [.. isntrumentHashCodes
                .Where(_favourites.ContainsKey)
                .Select(x =>
                {
                    _favourites.TryRemove(x, out var removed);
                    return removed!;
                })];
    }

    /// <summary>
    /// Rewrites the whole file from the current set on each call, storing each item's DTO under its
    /// key in the same dictionary shape the constructor reads.
    /// </summary>
    private void Save()
    {
        var favouritesDTO = new SWConcDictionary<int, FavouriteItemDTO>(_favourites.Select(x => new KeyValuePair<int, FavouriteItemDTO>(x.Key, x.Value.GetDTO())));
        var json = SWSerializer.Serialize(favouritesDTO);
        File.WriteAllText(_filePathService.GetFavouritesFilePath(), json);
    }
}
