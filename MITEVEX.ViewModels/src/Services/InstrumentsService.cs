/*
 * Keeps the app's view of exchange instruments and fans out live market-data subscriptions for
 * them. A public source cache of instrument DTOs, keyed by hash, is turned into long-lived
 * InstrumentViewModel objects and filtered per exchange. Per-account caches are created lazily for
 * each API key and dropped when their exchange is disposed. Five SubscriptionManager subclasses
 * share one scheme: each instrument has an anchor subscription that stays open while callers add
 * and remove their own callbacks, and a timer unsubscribes that anchor a few seconds after the
 * last callback leaves. Source-cache edits run on the UI scheduler, and currency conversions walk
 * a chain of steps, recording each one in a text path.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConcurrentCollections;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Services;

public class InstrumentsService
{
    /// <summary>
    /// Shared instance returned by CreateInstance; once it is set, later calls return it unchanged
    /// and ignore their arguments.
    /// </summary>
    private static InstrumentsService? _instance;
    /// <summary>
    /// Builds the service on first call using DesktopServices.Subway as the bus, and hands back the
    /// same object on every call after that.
    /// </summary>
    public static InstrumentsService CreateInstance(
        IFavouriteInstrumentsService favouriteInstrumentsService,
        ITheCurrencyConverter currencyConverter,
        IDiagnosticTool diagnosticTool)
    {
        if (_instance == null)
            _instance = new InstrumentsService(favouriteInstrumentsService,
            currencyConverter,
            diagnosticTool,
            DesktopServices.Subway);
        return _instance;
    }

    private readonly IFavouriteInstrumentsService _favouriteInstrumentsService;
    private readonly ITheCurrencyConverter _currencyConverter;
    private readonly IDiagnosticTool _diagnosticTool;
    private readonly ISubWay _subway;
    private readonly IScheduler _uiScheduler;
    private readonly Func<System.Exception,Task> _logError;
    private readonly Func<string,Task> _warn;
    /// <summary>
    /// Public instrument DTOs keyed by their HashCode, the same int that GetSWInstrumentHash
    /// produces and that favourites are looked up by in UpdateFavourites.
    /// </summary>
    private readonly SourceCache<SWInstrumentDTO, int> _sourceCache = new SourceCache<SWInstrumentDTO, int>(x => x.HashCode);
    /// <summary>
    /// One lazily built account cache per API key UniqueId. The Lazy wrapper lets a removed entry
    /// be skipped for disposal when its value was never created.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<AccountInstrumentsCache>> _accountIntrumentsCaches = new ConcurrentDictionary<string, Lazy<AccountInstrumentsCache>>();
    /// <summary>
    /// Held around both GetOrAdd and TryRemove, so creating and dropping an account cache for the
    /// same key cannot interleave.
    /// </summary>
    private readonly object _accountCachesGate = new object();
    private readonly OrderbookSubscriptionManager _orderbooks;
    private readonly TradeSubscriptionManager _trades;
    private readonly BBOSubscriptionManager _bbos;
    private readonly MetaDataSubscriptionManager _metadatas;
    private readonly PriceSubscriptionManager _prices;
    /// <summary>
    /// View models projected from _sourceCache. Lookup, Items and KeyValues give synchronous reads
    /// of the current projection.
    /// </summary>
    private readonly IObservableCache<InstrumentViewModel, int> _observeCach;
    private readonly IObservable<IChangeSet<InstrumentViewModel, int>> _cacheSet;
    /// <summary>
    /// Collapses concurrent GetBob calls for the same exchange into one in-flight load that all
    /// callers await.
    /// </summary>
    private readonly SingleFlightOperation<ExchangeName, IBob> _bobLoads = new SingleFlightOperation<ExchangeName, IBob>();
    /// <summary>
    /// Collapses concurrent catalog refreshes for the same exchange into one run of
    /// UpdateInstrumentsForCore.
    /// </summary>
    private readonly SingleFlightOperation<ExchangeName, bool> _catalogUpdates = new SingleFlightOperation<ExchangeName, bool>();
    /// <summary>
    /// Ids of bobs that already carry an instrument-delta subscription. It is cleared when a full
    /// reload starts, so each new bob is subscribed again.
    /// </summary>
    private ConcurrentHashSet<int> _subscribedBobs = new ConcurrentHashSet<int>();

    /// <summary>
    /// Scheduler and log sinks are optional so a host can inject its own; without them the
    /// ReactiveUI main-thread scheduler and the global logger are used.
    /// </summary>
    internal InstrumentsService(
        IFavouriteInstrumentsService favouriteInstrumentsService,
        ITheCurrencyConverter currencyConverter,
        IDiagnosticTool diagnosticTool,
        ISubWay subway,
        IScheduler? uiScheduler = null,
        Func<Exception,Task>? logError = null,
        Func<string,Task>? warn = null)
    {
        _favouriteInstrumentsService = favouriteInstrumentsService;
        _currencyConverter = currencyConverter;
        _diagnosticTool = diagnosticTool;
        _subway = subway;
        _uiScheduler = uiScheduler ?? RxApp.MainThreadScheduler;
        _logError = logError ?? ((Exception ex) => GlobalServices.Logger.Error(ex));
        _warn = warn ?? ((message) => GlobalServices.Logger.Warn(message));
        _trades = new TradeSubscriptionManager(subway);
        _orderbooks = new OrderbookSubscriptionManager(subway);
        _bbos = new BBOSubscriptionManager(subway);
        _metadatas = new MetaDataSubscriptionManager(subway);
        _prices = new PriceSubscriptionManager(subway);

        // Called once per new key. The view model receives the favourites service so it can report
        // its own favourite state.
        InstrumentViewModel Convert(SWInstrumentDTO instrument) => new InstrumentViewModel(instrument, _favouriteInstrumentsService);
        // Called when a key already present changes. The existing view model is updated in place,
        // so subscribers keep the same object across catalog refreshes.
        void UpdateCache(InstrumentViewModel vm, SWInstrumentDTO instrument) => vm.Update(instrument);

        // TransformWithInlineUpdate builds each view model once and then mutates it, and
        // AsObservableCache materialises the result so it can be read as well as observed.
        _observeCach = _sourceCache
           .Connect()
           .TransformWithInlineUpdate(Convert, UpdateCache)
           .AsObservableCache();

        // Every public instrument stream in this class filters this one shared connection rather
        // than reconnecting to the source cache.
        _cacheSet = _observeCach.Connect(); 
        // SubOnly registers the handlers for future notifications; each one arrives asynchronously
        // and must be marshalled before it touches the cache.
        favouriteInstrumentsService.SubscribeToFavouriteInstrumentsService(MITEVEX.Models.EngineModels.SWSubscribeType.SubOnly, OnFavouritesUpdated);
        _subway.SubscribeToSWExchangeLoadProgress(MITEVEX.Models.EngineModels.SWSubscribeType.SubOnly, ExchangeLoadProgressChange);
        _subway.SubscribeToReloadAllProgress(MITEVEX.Models.EngineModels.SWSubscribeType.SubOnly, OnReloadAllProgress);

        // Adds this service's section to the diagnostic report; see GetDiagnosticInformation.
        _diagnosticTool.RegisterDiagnosticMethod(GetDiagnosticInformation);
    }

    /// <summary>
    /// Only the StartingReset status matters here. Forgetting the subscribed bob ids makes the next
    /// UpdateInstrumentsForCore attach a delta subscription to the bob that the reload creates.
    /// </summary>
    private async Task OnReloadAllProgress(ReloadAllDTO dTO)
    {
        if (dTO.Status != ReloadAllStatus.StartingReset)
            return;
        _subscribedBobs.Clear();
    }

    /// <summary>
    /// Favourite changes mutate view models bound to the UI, so the update runs through OnUiAsync
    /// and the returned task completes after it has been applied.
    /// </summary>
    private Task OnFavouritesUpdated(FavouriteItemNotification notification)
    {
        return OnUiAsync(() =>
        {
            UpdateFavourites(notification.AddedOrUpdated, notification.Deleted);
            return true;
        });
    }

    /// <summary>
    /// Reacts only when the changed exchange reports itself disposed. Its account cache is then
    /// removed under the gate, and it is disposed outside the lock, and only if the Lazy had built
    /// it, so no cache is created just to be torn down.
    /// </summary>
    private Task ExchangeLoadProgressChange(SWExchangeLoadProgressDTO dto)
    {
        if (dto.ChangedExchange?.SWExchangeInfo.IsDisposed == true)
        {
            Lazy<AccountInstrumentsCache>? lazyAccountCache;
            lock (_accountCachesGate)
            {
                _accountIntrumentsCaches.TryRemove(dto.ChangedApiKey.UniqueId, out lazyAccountCache);
            }
            if (lazyAccountCache?.IsValueCreated == true)
                lazyAccountCache.Value.Dispose();
        }
        return Task.CompletedTask;
    }

    public Task RefreshActiveInterestAsync(ApiKeyDTO apiKey) => GetAccountCache(apiKey).RefreshActiveInterestAsync();
    /// <summary>
    /// Starts account-cache initialisation without awaiting it and returns the change stream at
    /// once; items appear on that stream as the cache fills.
    /// </summary>
    public IObservable<IChangeSet<InstrumentViewModel, int>> GetInstruments(ApiKeyDTO apiKey)
    {
        var cache = GetAccountCache(apiKey);
        cache.EnsureInitializedAsync();
        return cache.ChangeSet;
    }

    /// <summary>
    /// Starts a catalog refresh for the exchange without awaiting it. The returned stream keeps
    /// only tradeable instruments of that exchange and emits them as the refresh lands in the
    /// shared cache.
    /// </summary>
    public IObservable<IChangeSet<InstrumentViewModel, int>> GetInstruments(ExchangeName exchangeName)
    {
        UpdateInstrumentsFor(exchangeName);
        return _cacheSet.Filter(x => x.ExchangeName == exchangeName && x.Instrument.SWInstrumentTradeable);
    }

    public IObservable<InstrumentViewModel> GetInstrument(string symbolSW, ExchangeName exchangeName)
    {
        return GetInstrument(symbolSW, exchangeName, null);
    }

    public IObservable<InstrumentViewModel> GetInstrument(string symbolSW, ApiKeyDTO apiKeyDTO)
    {
        return GetInstrument(symbolSW, apiKeyDTO.ExchangeName, apiKeyDTO);
    }
    /// <summary>
    /// The hash is derived from exchange, site and symbol. Public lookups use a default
    /// ExchangeSite, so with an account whose Site differs, the public and account streams watch
    /// different hashes.
    /// </summary>
    private IObservable<InstrumentViewModel> GetInstrument(string symbolSW, ExchangeName exchangeName, ApiKeyDTO? apiKeyDTO)
    {
        var site = apiKeyDTO?.Site ?? new ExchangeSite();
        var hashCode = exchangeName.GetSWInstrumentHash(site, symbolSW);
        // Fire-and-forget load that pushes the symbol into the public cache, so the watch below
        // has a value to emit.
        LoadPublicInstrument(symbolSW, exchangeName);
        // Replay(1).RefCount shares one subscription between observers and replays the latest view
        // model to late subscribers while at least one is attached.
        var publicSingle = _cacheSet
            .Filter(x => x.ExchangeName == exchangeName && x.Instrument.SWInstrumentTradeable)
            .WatchValue(hashCode)
            .Replay(1).RefCount();
        if (apiKeyDTO == null)
            return publicSingle;
        var accountSingle = GetInstruments(apiKeyDTO).WatchValue(hashCode).Replay(1).RefCount();
        // With an account, the first public value is shown at once, and after that the account
        // cache's values for the same hash keep flowing in. For example, public emits A, then the
        // account emits B and C: the stream gives A, B, C.
        return publicSingle.Take(1).Merge(accountSingle).Replay(1).RefCount();
    }

    /// <summary>
    /// Lock plus Lazy in ExecutionAndPublication mode means at most one AccountInstrumentsCache is
    /// ever constructed per UniqueId, even under concurrent callers.
    /// </summary>
    private AccountInstrumentsCache GetAccountCache(ApiKeyDTO apiKey)
    {
        lock (_accountCachesGate)
        {
            return _accountIntrumentsCaches.GetOrAdd(apiKey.UniqueId, _ => new Lazy<AccountInstrumentsCache>(
                    () => new AccountInstrumentsCache(apiKey, _favouriteInstrumentsService, _subway, _uiScheduler, _logError, _warn),
                    LazyThreadSafetyMode.ExecutionAndPublication))
                .Value;
        }
    }
    public async Task<List<InstrumentViewModel>> GetInstrumentsList(ApiKeyDTO apiKey) => await GetAccountCache(apiKey).GetSnapshotAsync();
    /// <summary>
    /// Unlike GetInstruments(ExchangeName), this waits for the catalog refresh and then takes a
    /// one-time list of tradeable instruments for that exchange.
    /// </summary>
    public async Task<List<InstrumentViewModel>> GetInstrumentsList(ExchangeName exchangeName)
    {
        await UpdateInstrumentsFor(exchangeName);
        return _observeCach.Items.Where(x => x.ExchangeName == exchangeName && x.Instrument.SWInstrumentTradeable).ToList();
    }

    /// <summary>
    /// A null symbol returns null straight away. Without an account the symbol is loaded from the
    /// public bob; with one, the account snapshot is searched by SymbolSW and null is returned when
    /// nothing matches.
    /// </summary>
    public async Task<InstrumentViewModel?> GetInstrumentViewModel(string symbolSW, ExchangeName exchangeName, ApiKeyDTO? apiKeyDTO = null)
    {
        if (symbolSW == null) return null;
        if (apiKeyDTO == null)
        {
            return await LoadPublicInstrument(symbolSW, exchangeName);
        }
        var list = await GetInstrumentsList(apiKeyDTO);
        if (list != null)
        {
            var vm = list.FirstOrDefault(x => x.SymbolSW == symbolSW);
            if (vm != null)
                return vm;
        }
        return null;
    }

    /// <summary>
    /// Identifies instruments by HashCode alone, so two distinct DTO objects with equal hashes
    /// share one subscription entry and one semaphore. A null on either side is never equal.
    /// </summary>
    private sealed class SWInstrumentDTOComparer : IEqualityComparer<SWInstrumentDTO>
    {
        public static readonly SWInstrumentDTOComparer Instance = new SWInstrumentDTOComparer();
        public bool Equals(SWInstrumentDTO x, SWInstrumentDTO y)
        {
            if (x == null || y == null)
                return false;
            return x.HashCode == y.HashCode;
        }
        public int GetHashCode(SWInstrumentDTO obj)
        {
            return obj.HashCode;
        }
    }

    /// <summary>
    /// MainCallBack is the caller's delegate and serves as its identity; ProxySub is the object
    /// actually registered with the bob; CurrencyType is the quantity unit requested.
    /// </summary>
    private class OrderbookCallback
    {
        public required Func<OrderBookSnapshot,Task> MainCallBack { get; init; }
        public SWOrderBookSubscription? ProxySub { get; set; }
        public OrderbookQuantityCurrencyType? CurrencyType { get; init; }
        public SWInstrumentDTO? Instrument { get; set; }
    }

    /// <summary>
    /// Generic fan-out for one kind of market data. Per instrument, one anchor callback is
    /// subscribed at the bob, and any number of caller callbacks are subscribed alongside it. Each
    /// instrument has its own semaphore, so work on one instrument is serialised and different
    /// instruments proceed in parallel.
    /// </summary>
    private abstract class SubscriptionManager<T>
    {
        /// <summary>
        /// Live entries, one per instrument, each holding the anchor and the caller callbacks.
        /// </summary>
        private readonly ConcurrentDictionary<SWInstrumentDTO, CallbackBase<T>> _instrumentSubscriptions = new ConcurrentDictionary<SWInstrumentDTO, CallbackBase<T>>(SWInstrumentDTOComparer.Instance);
        /// <summary>
        /// Per-instrument locks. They are created on demand and kept for the life of the manager.
        /// </summary>
        private readonly ConcurrentDictionary<SWInstrumentDTO, SemaphoreSlim> _instrumentSemaphores = new ConcurrentDictionary<SWInstrumentDTO, SemaphoreSlim>(SWInstrumentDTOComparer.Instance);
        private readonly Timer _purgeTimer;
        /// <summary>
        /// Guards only the lookup and creation of per-instrument semaphores.
        /// </summary>
        private readonly SemaphoreSlim _slim = new SemaphoreSlim(1);
        /// <summary>
        /// Delay in milliseconds between the end of one purge pass and the start of the next.
        /// </summary>
        private readonly int _purgeTimeInterval = 1000;
        /// <summary>
        /// Compared against elapsed milliseconds, so an entry is purged 5000 ms, that is 5 s, after
        /// its Expiry.
        /// </summary>
        private readonly int _secondsToKeepAlive = 5000;

        protected readonly ISubWay _subway;
        protected abstract InstrumentServiceSubcriptionType SubscriptionType { get; }
        protected abstract Task DoActualSubscription(SWSubscribeType subscribeType, SWInstrumentDTO instrument, T callback);
        protected abstract T GetAnchorSub(SWInstrumentDTO instrument);
        protected abstract bool CallbacksEqual(T existingCallback, T newCallback);
        protected abstract string GetMethodName(T callback);
        protected abstract string GetDeclaringType(T callback);
        protected abstract string GetCallbackID(T callback);

        /// <summary>
        /// The purge timer is one-shot (period -1) and re-armed at the end of each pass, so passes
        /// never overlap.
        /// </summary>
        protected SubscriptionManager(ISubWay subway)
        {
            _subway = subway;
            _purgeTimer = new Timer(PurgeTimerCallback, null, _purgeTimeInterval, -1);
            _subway.SubscribeToReloadAllProgress(MITEVEX.Models.EngineModels.SWSubscribeType.SubOnly, OnReloadAllProgress);
        }

        /// <summary>
        /// After a full reload finishes, every anchor and every caller callback is subscribed
        /// again. This works because the entries survive the reset and DoActualSubscription fetches
        /// the current bob on each call.
        /// </summary>
        private async Task OnReloadAllProgress(ReloadAllDTO dto)
        {
            try
            {
                if (dto.Status != ReloadAllStatus.EndingReset)
                    return;
                var list = new List<Task>();
                foreach (var item in _instrumentSubscriptions)
                {
                    list.Add(DoActualSubscription(SWSubscribeType.SubOnly, item.Key, item.Value.AnchorSub));
                    foreach (var called in item.Value.ActualSubs)
                        list.Add(DoActualSubscription(SWSubscribeType.SubOnly, item.Key, called));
                }

                // Runs all resubscriptions concurrently. Failures are aggregated and logged rather
                // than thrown back to the bus.
                await Task.WhenAll(list).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// async void because Timer needs a void callback; both try blocks keep exceptions from
        /// escaping, and the finally re-arms the timer.
        /// </summary>
        private async void PurgeTimerCallback(object? state)
        {
            try
            {
                try
                {
                    if (_instrumentSubscriptions.Count > 0)
                    {
                        var toExpire = new List<CallbackBase<T>>();
                        // First pass, without locks, collects candidates. An Expiry of
                        // DateTime.MaxValue gives a negative elapsed time, so entries that still
                        // have callbacks never qualify.
                        foreach (var kvp in _instrumentSubscriptions)
                        {
                            if ((DateTime.UtcNow - kvp.Value.Expiry).TotalMilliseconds > _secondsToKeepAlive)
                            {
                                toExpire.Add(kvp.Value);
                            }
                        }
                        if (toExpire.Count > 0)
                        {
                            foreach (var sub in toExpire)
                            {
                                // Each candidate is rechecked under its own semaphore before
                                // removal, because a Subscribe may have reset Expiry to MaxValue
                                // since the scan.
                                var semaphore = await GetInstrumentSemaphore(sub.Instrument);
                                await semaphore.WaitAsync();
                                try
                                {
                                    // Example: Expiry was set 6 s ago, then a new callback set it
                                    // back to MaxValue; elapsed is negative, so this entry is
                                    // kept.
                                    if ((DateTime.UtcNow - sub.Expiry).TotalMilliseconds <= _secondsToKeepAlive)
                                        continue;
                                    await _subway.GetBob(sub.Instrument.ExchangeName, sub.Instrument.ExchangeSite, true);
                                    // The instrument's semaphore is held and the expiry checked again,
                                    // so a Subscribe that arrived since the scan keeps its entry, and
                                    // one that arrives now waits until the entry is removed and the
                                    // anchor unsubscribed.
                                    _instrumentSubscriptions.TryRemove(sub.Instrument, out var dontcare);
                                    // Unsubscribes the anchor only after the entry is gone, so a
                                    // later Subscribe finds no entry and creates a fresh anchor.
                                    await DoActualSubscription(SWSubscribeType.UnsubOnly, sub.Instrument, sub.AnchorSub);
                                }
                                finally
                                {
                                    semaphore.Release();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await GlobalServices.Logger.Error(ex);
                }
            }
            finally
            {
                // Runs on success and on failure alike, so the purge cycle keeps going.
                _purgeTimer?.Change(_purgeTimeInterval, -1);
            }
        }

        /// <summary>
        /// When false, subscription failures are logged and the caller's task completes normally; a
        /// subclass can override it to make the failures throw.
        /// </summary>
        protected virtual bool PropagateSubscriptionErrors => false;
        /// <summary>
        /// Entry point for add and remove. Each call for an instrument waits on that instrument's
        /// semaphore, so calls for the same instrument are applied one after another.
        /// </summary>
        public async Task Subscribe(SWSubscribeType subscribeType, SWInstrumentDTO instrument, T callback)
        {
            var semaphore = await GetInstrumentSemaphore(instrument);
            try
            {
                await semaphore.WaitAsync();
                // With no entry, only SubOnly creates one. An unsubscribe for an unknown
                // instrument falls through with activeSub null and does nothing.
                if (!_instrumentSubscriptions.TryGetValue(instrument, out CallbackBase<T>? activeSub))
                {
                    // Create new subscription and add to dictionary
                    if (subscribeType == SWSubscribeType.SubOnly)
                    {
                        activeSub = new CallbackBase<T>()
                        {
                            Instrument = instrument,
                            AnchorSub = GetAnchorSub(instrument),
                            ActualSubs = new List<T>()
                        };
                        // A failed anchor subscription is only warned about; the entry stays, so
                        // caller callbacks are still tried and the anchor is retried after a full
                        // reload.
                        if (_instrumentSubscriptions.TryAdd(instrument, activeSub))
                        {
                            try
                            {
                                await DoActualSubscription(subscribeType, instrument, activeSub.AnchorSub);
                            }
                            catch
                            {
                                await GlobalServices.Logger.Warn($"{SubscriptionType} subscription failed for instrument {instrument.SymbolSW}");
                            }
                        }
                        else
                        {
                            // The add can only fail if another writer inserted the key after the
                            // check; in that case the existing entry is used.
                            if (!_instrumentSubscriptions.TryGetValue(instrument, out activeSub))
                                throw new Exception($"Expected anchor subscription not found. {GetDeclaringType(callback)} could not subscribe to {SubscriptionType} for instrument: {instrument.SymbolSW} on {instrument.ExchangeName.ToFriendlyName()}");
                        }
                    }
                }
                if (activeSub != null)
                {
                    // Matching uses CallbacksEqual rather than reference equality, so the
                    // orderbook subclass can also compare currency types.
                    var subToRemove = activeSub.ActualSubs.FirstOrDefault(x => CallbacksEqual(x, callback));
                    // Re-subscribing a callback that is already live is ignored. A callback left
                    // in FailedSubs is unsubscribed and removed first, then added afresh below.
                    if (subToRemove != null && subscribeType == SWSubscribeType.SubOnly)
                    {
                        if (!activeSub.FailedSubs.Contains(subToRemove))
                            return;
                        await DoActualSubscription(SWSubscribeType.UnsubOnly, instrument, subToRemove);
                        activeSub.ActualSubs.Remove(subToRemove);
                        activeSub.FailedSubs.Remove(subToRemove);
                        subToRemove = default;
                    }
                    // Entered for any SubOnly, or for a remove that found its callback. A remove
                    // for a callback that is not present changes nothing.
                    if (subToRemove != null || subscribeType != SWSubscribeType.UnsubOnly)
                    {
                        if (subscribeType == SWSubscribeType.SubOnly)
                        {
                            activeSub.ActualSubs.Add(callback);
                            // The callback is counted as failed until the bob accepts it, so a
                            // throw between these lines and the success path leaves it retryable.
                            activeSub.FailedSubs.Add(callback);
                            // MaxValue keeps the purge timer away while at least one callback is
                            // attached.
                            activeSub.Expiry = DateTime.MaxValue;
                            activeSub.LastSubscribed = DateTime.UtcNow;
                            try
                            {
                                await DoActualSubscription(subscribeType, instrument, callback);
                                activeSub.FailedSubs.Remove(callback);
                            }
                            catch (Exception ex)
                            {
                                // On failure the callback is unsubscribed and dropped, and Expiry
                                // is stamped if it was the last one, so the anchor can be purged 5
                                // s later. The original exception is then rethrown with its stack
                                // trace intact.
                                await DoActualSubscription(SWSubscribeType.UnsubOnly, instrument, callback);
                                activeSub.ActualSubs.Remove(callback);
                                activeSub.FailedSubs.Remove(callback);
                                if (activeSub.ActualSubs.Count == 0)
                                {
                                    activeSub.Expiry = DateTime.UtcNow;
                                }
                                ExceptionDispatchInfo.Capture(ex).Throw();
                            }
                        }
                        else if (subToRemove != null)
                        {
                            // Passes the caller's subscribeType through, so it is the stored
                            // callback instance that gets unsubscribed at the bob.
                            await DoActualSubscription(subscribeType, instrument, subToRemove);
                            activeSub.ActualSubs.Remove(subToRemove);
                            activeSub.FailedSubs.Remove(subToRemove);
                        }
                        // When the last callback leaves, Expiry starts the 5 s countdown to anchor
                        // removal.
                        if (activeSub.ActualSubs.Count == 0)
                        {
                            activeSub.Expiry = DateTime.UtcNow;
                        }
                    }
                    activeSub = null;
                    subToRemove = default;
                }
            }
            catch (Exception ex)
            {
                // The orderbook manager rethrows here; the other four log and swallow. The finally
                // below releases the semaphore in either case.
                if (PropagateSubscriptionErrors)
                    ExceptionDispatchInfo.Capture(ex).Throw();
                await GlobalServices.Logger.Error(ex);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Serialised by _slim, so two callers for the same instrument always receive the same
        /// SemaphoreSlim.
        /// </summary>
        private async Task<SemaphoreSlim> GetInstrumentSemaphore(SWInstrumentDTO instrument)
        {
            try
            {
                await _slim.WaitAsync();
                if (!_instrumentSemaphores.TryGetValue(instrument, out var semaphore))
                {
                    semaphore = new SemaphoreSlim(1);
                    if (!_instrumentSemaphores.TryAdd(instrument, semaphore))
                        throw new Exception($"InstrumentService could not add instrument semaphore for {instrument.SymbolSW} on {instrument.ExchangeName.ToFriendlyName()}");
                }
                return semaphore;
            }
            finally
            {
                _slim.Release();
            }
        }

        protected string GetDelegateMethodName(Delegate callback)
        {
            return callback.Method.Name;
        }

        protected string GetDelegateDeclaringType(Delegate callback)
        {
            return callback.Method.DeclaringType?.Name ?? "";
        }

        /// <summary>
        /// Builds "DeclaringType|Method|TargetHash", with "static" when the delegate has no target;
        /// for example a static handler M on type C gives "C|M|static".
        /// </summary>
        protected string GetDelegateId(Delegate callback)
        {
            var targetId = callback.Target?.GetHashCode().ToString() ?? "static";
            var methodName = GetDelegateMethodName(callback);
            var declaringType = GetDelegateDeclaringType(callback);
            return $"{declaringType}|{methodName}|{targetId}";
        }

        /// <summary>
        /// Snapshot for diagnostics. Each instrument yields one anchor row that carries the timing
        /// fields, then one row per caller callback without them.
        /// </summary>
        public List<InstrumentServiceSubscriptionModel> GetSubcriptions()
        {
            var ret = new List<InstrumentServiceSubscriptionModel>();
            foreach (var tSub in _instrumentSubscriptions)
            {
                var anchor = new InstrumentServiceSubscriptionModel()
                {
                    Id = $"BaseSub-{SubscriptionType}-{tSub.Key.ExchangeName}|{tSub.Key.SymbolSW}",
                    Exchange = tSub.Key.ExchangeName,
                    SymbolSW = tSub.Key.SymbolSW,
                    SymbolExchange = tSub.Key.SymbolExchange,
                    BaseCurrencyDisplay = tSub.Key.SWDisplayBaseCurrency,
                    MethodName = $"Base Sub - {SubscriptionType} - {tSub.Key.ExchangeName}|{tSub.Key.SymbolSW}",
                    DeclaringType = GetDeclaringType(tSub.Value.AnchorSub),
                    SubcriptionType = SubscriptionType,
                    FirstSubscribed = tSub.Value.FirstSubscribed,
                    LastSubscribed = tSub.Value.LastSubscribed,
                    Expiry = tSub.Value.Expiry
                };
                ret.Add(anchor);
                foreach (var subValue in tSub.Value.ActualSubs)
                {
                    var sub = new InstrumentServiceSubscriptionModel()
                    {
                        Id = $"{GetCallbackID(subValue)}-{tSub.Key.ExchangeName}|{tSub.Key.SymbolSW}",
                        Exchange = tSub.Key.ExchangeName,
                        SymbolSW = tSub.Key.SymbolSW,
                        SymbolExchange = tSub.Key.SymbolExchange,
                        BaseCurrencyDisplay = tSub.Key.SWDisplayBaseCurrency,
                        MethodName = GetMethodName(subValue),
                        DeclaringType = GetDeclaringType(subValue),
                        SubcriptionType = SubscriptionType
                    };
                    ret.Add(sub);
                }
            }
            return ret;
        }

        /// <summary>
        /// Expiry is DateTime.MaxValue while callbacks exist and is set to the current time when
        /// the last one is removed. FailedSubs holds callbacks whose bob subscription has not yet
        /// succeeded.
        /// </summary>
        private class CallbackBase<T1>
        {
            public required SWInstrumentDTO Instrument { get; init; }
            public required List<T1> ActualSubs { get; init; }
            public required T1 AnchorSub { get; init; }
            public List<T1> FailedSubs { get; } = new List<T1>();
            public DateTime FirstSubscribed { get; } = DateTime.UtcNow;
            public DateTime Expiry { get; set; } = DateTime.MaxValue;
            public DateTime LastSubscribed { get; set; } = DateTime.UtcNow;
        }
    }

    private class BBOSubscriptionManager : SubscriptionManager<Func<BBODTO, Task>>
    {
        protected override InstrumentServiceSubcriptionType SubscriptionType => InstrumentServiceSubcriptionType.BBO;

        public BBOSubscriptionManager(ISubWay subway) : base(subway) { }

        /// <summary>
        /// Delegate equality, so the same method on the same target counts as one callback.
        /// </summary>
        protected override bool CallbacksEqual(Func<BBODTO, Task> existingCallback, Func<BBODTO, Task> newCallback)
            => existingCallback == newCallback;
        protected override async Task DoActualSubscription(SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<BBODTO, Task> callback)
        {
            var bob = await _subway.GetBob(instrument.ExchangeName, instrument.ExchangeSite, true);
            await bob.SubscribeToSWBBO(subscribeType, instrument.SymbolSW, callback);
        }
        /// <summary>
        /// A no-op handler; it only keeps the bob subscription alive while caller callbacks come
        /// and go.
        /// </summary>
        protected override Func<BBODTO, Task> GetAnchorSub(SWInstrumentDTO instrument)
        {
            return x => Task.CompletedTask;
        }

        protected override string GetMethodName(Func<BBODTO, Task> callback)
        {
            return GetDelegateMethodName(callback);
        }

        protected override string GetDeclaringType(Func<BBODTO, Task> callback)
        {
            return GetDelegateDeclaringType(callback);
        }

        protected override string GetCallbackID(Func<BBODTO, Task> callback)
        {
            return GetDelegateId(callback);
        }
    }

    private class MetaDataSubscriptionManager : SubscriptionManager<Func<SWTradeMetadatumDTO, Task>>
    {
        protected override InstrumentServiceSubcriptionType SubscriptionType => InstrumentServiceSubcriptionType.MetaData;

        public MetaDataSubscriptionManager(ISubWay subway) : base(subway) { }

        /// <summary>
        /// Same delegate-equality rule as the BBO manager.
        /// </summary>
        protected override bool CallbacksEqual(Func<SWTradeMetadatumDTO, Task> existingCallback, Func<SWTradeMetadatumDTO, Task> newCallback)
           => existingCallback == newCallback;
        protected override async Task DoActualSubscription(SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<SWTradeMetadatumDTO, Task> callback)
        {
            var bob = await _subway.GetBob(instrument.ExchangeName, instrument.ExchangeSite, true);
            await bob.SubscribeToSWTradeMetadata(subscribeType, instrument.SymbolSW, callback);
        }
        protected override Func<SWTradeMetadatumDTO, Task> GetAnchorSub(SWInstrumentDTO instrument)
        {
            return x => Task.CompletedTask;
        }

        protected override string GetMethodName(Func<SWTradeMetadatumDTO, Task> callback)
        {
            return GetDelegateMethodName(callback);
        }

        protected override string GetDeclaringType(Func<SWTradeMetadatumDTO, Task> callback)
        {
            return GetDelegateDeclaringType(callback);
        }

        protected override string GetCallbackID(Func<SWTradeMetadatumDTO, Task> callback)
        {
            return GetDelegateId(callback);
        }
    }

    private class PriceSubscriptionManager : SubscriptionManager<Func<SWPriceDTO, Task>>
    {
        protected override InstrumentServiceSubcriptionType SubscriptionType => InstrumentServiceSubcriptionType.Price;

        public PriceSubscriptionManager(ISubWay subway) : base(subway) { }

        /// <summary>
        /// Same delegate-equality rule as the BBO manager.
        /// </summary>
        protected override bool CallbacksEqual(Func<SWPriceDTO, Task> existingCallback, Func<SWPriceDTO, Task> newCallback)
           => existingCallback == newCallback;
        protected override async Task DoActualSubscription(SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<SWPriceDTO, Task> callback)
        {
            var bob = await _subway.GetBob(instrument.ExchangeName, instrument.ExchangeSite, true);
            await bob.SubscribeToSWPrices(subscribeType, instrument.SymbolSW, callback);
        }
        protected override Func<SWPriceDTO, Task> GetAnchorSub(SWInstrumentDTO instrument)
        {
            return x => Task.CompletedTask;
        }

        protected override string GetMethodName(Func<SWPriceDTO, Task> callback)
        {
            return GetDelegateMethodName(callback);
        }

        protected override string GetDeclaringType(Func<SWPriceDTO, Task> callback)
        {
            return GetDelegateDeclaringType(callback);
        }

        protected override string GetCallbackID(Func<SWPriceDTO, Task> callback)
        {
            return GetDelegateId(callback);
        }
    }

    private class TradeSubscriptionManager : SubscriptionManager<Func<SWTradeDTO, Task>>
    {
        protected override InstrumentServiceSubcriptionType SubscriptionType => InstrumentServiceSubcriptionType.Trades;
        public TradeSubscriptionManager(ISubWay subway) : base(subway) { }

        /// <summary>
        /// Same delegate-equality rule as the BBO manager.
        /// </summary>
        protected override bool CallbacksEqual(Func<SWTradeDTO, Task> existingCallback, Func<SWTradeDTO, Task> newCallback)
            => existingCallback == newCallback;
        protected override async Task DoActualSubscription(SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<SWTradeDTO, Task> callback)
        {
            var bob = await _subway.GetBob(instrument.ExchangeName, instrument.ExchangeSite, true);
            await bob.SubscribeToSWTrades(subscribeType, instrument.SymbolSW, callback);
        }
        protected override Func<SWTradeDTO, Task> GetAnchorSub(SWInstrumentDTO instrument)
        {
            return x => Task.CompletedTask;
        }

        protected override string GetMethodName(Func<SWTradeDTO, Task> callback)
        {
            return GetDelegateMethodName(callback);
        }

        protected override string GetDeclaringType(Func<SWTradeDTO, Task> callback)
        {
            return GetDelegateDeclaringType(callback);
        }

        protected override string GetCallbackID(Func<SWTradeDTO, Task> callback)
        {
            return GetDelegateId(callback);
        }
    }

    /// <summary>
    /// Orderbook subscriptions go through ProxySub objects rather than bare delegates, and errors
    /// reach the caller because PropagateSubscriptionErrors is true.
    /// </summary>
    private class OrderbookSubscriptionManager : SubscriptionManager<OrderbookCallback>
    {
        public OrderbookSubscriptionManager(ISubWay subway) : base(subway) { }
        protected override bool PropagateSubscriptionErrors => true;
        protected override InstrumentServiceSubcriptionType SubscriptionType { get; } = InstrumentServiceSubcriptionType.Orderbook;
        /// <summary>
        /// Two callbacks match only if they share the same delegate and the new requested currency
        /// type, cast to CurrencyType, equals the existing proxy's type. The same handler asking
        /// for two quantity units therefore holds two entries.
        /// </summary>
        protected override bool CallbacksEqual(OrderbookCallback existingCallback, OrderbookCallback newCallback)
        {
            if (existingCallback.MainCallBack == newCallback.MainCallBack &&
                (CurrencyType?)newCallback.CurrencyType == existingCallback.ProxySub.CurrencyType)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// When a callback has no ProxySub, nothing is subscribed and an error is logged instead.
        /// </summary>
        protected override async Task DoActualSubscription(SWSubscribeType subscribeType, SWInstrumentDTO instrument, OrderbookCallback callback)
        {
            var bob = await _subway.GetBob(instrument.ExchangeName, instrument.ExchangeSite, true);
            if (callback.ProxySub != null)
                await bob.SubscribeToSWFullOrderBook(subscribeType, instrument.SymbolSW, callback.ProxySub);
            else
                await GlobalServices.Logger.Error("Orderbook callback for " + instrument.SymbolSW + " is null");
        }
        /// <summary>
        /// The anchor proxy uses the instrument's default quantity currency type and a no-op
        /// handler.
        /// </summary>
        protected override OrderbookCallback GetAnchorSub(SWInstrumentDTO instrument)
        {
            var rv = new OrderbookCallback() { MainCallBack = _ => Task.CompletedTask };
            rv.ProxySub = new SWOrderBookSubscription(rv.MainCallBack, instrument, instrument.DefaultQuantityCurrencyType);
            return rv;
        }

        protected override string GetMethodName(OrderbookCallback callback)
        {
            return GetDelegateMethodName(callback.MainCallBack);
        }

        protected override string GetDeclaringType(OrderbookCallback callback)
        {
            return GetDelegateDeclaringType(callback.MainCallBack);
        }

        protected override string GetCallbackID(OrderbookCallback callback)
        {
            return GetDelegateId(callback.MainCallBack);
        }
    }
    /// <summary>
    /// Loads the bob through the single-flight GetBob and returns null when it lacks the symbol.
    /// Otherwise the DTO is added or updated on the UI scheduler and the view model read back from
    /// the projection with its favourite flag refreshed. A missing projection entry also yields
    /// null.
    /// </summary>
    private async Task<InstrumentViewModel?> LoadPublicInstrument(string symbolSW, ExchangeName exchangeName)
    {
        var bob = await GetBob(exchangeName);
        if (!bob.TryGetSWInstrument(symbolSW, out var instrument))
            return null;
        return await OnUiAsync<InstrumentViewModel?>(() =>
        {
            _sourceCache.AddOrUpdate(instrument);
            var vmOpt = _observeCach.Lookup(instrument.HashCode);
            if (!vmOpt.HasValue)
                return null;
            vmOpt.Value.ApplyFavouriteState(_favouriteInstrumentsService.IsFavourite(instrument.HashCode));
            return vmOpt.Value;
        });
    }

    #region CALLBACKS
    /// <summary>
    /// Applies a bob's instrument delta on the UI scheduler; additions and deletions go into one
    /// Edit, so subscribers see a single change set.
    /// </summary>
    private Task OnInstrumentsUpdated(SWInstrumentsNotification notification)
    {
        return OnUiAsync(() =>
        {
            _sourceCache.Edit(edit =>
            {
                edit.AddOrUpdate(notification.AddedOrUpdated);
                edit.Remove(notification.Deleted);
            });
            return true;
        });
    }
    #endregion

    #region Update

    /// <summary>
    /// Runs the function on the UI scheduler and exposes its result or exception as a task.
    /// RunContinuationsAsynchronously stops awaiting code from resuming inline on that scheduler's
    /// thread.
    /// </summary>
    private Task<T> OnUiAsync<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _uiScheduler.Schedule(() =>
        {
            try
            {
                completion.TrySetResult(action());
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        return completion.Task;
    }
    /// <summary>
    /// Favourite UniqueIds are used directly as instrument hash keys. Ids not present in the cache
    /// are skipped, and deleted ids have their flag cleared.
    /// </summary>
    private void UpdateFavourites(List<FavouriteItemDTO> favourites, List<FavouriteItemDTO> deletedItems)
    {
        foreach (var fa in favourites)
        {
            if (_observeCach.KeyValues.TryGetValue(fa.UniqueId, out var instrumnent))
            {
                instrumnent.ApplyFavouriteState(true);
            }
        }
        foreach (var deleted in deletedItems.Select(item => item.UniqueId))
        {
            if (_observeCach.KeyValues.TryGetValue(deleted, out var instrumnent))
            {
                instrumnent.ApplyFavouriteState(false);
            }
        }
    }
    /// <summary>
    /// Concurrent refreshes for the same exchange share one run, so the bob catalog is read and
    /// applied once for all of them.
    /// </summary>
    private async Task UpdateInstrumentsFor(ExchangeName exchangeName)
    {
        await _catalogUpdates.Run(exchangeName, UpdateInstrumentsForCore);
    }

    private async Task<bool> UpdateInstrumentsForCore(ExchangeName exchangeName)
    {
        var bob = await GetBob(exchangeName);
        // The delta subscription is attached once per bob id; a reload clears the set so the next
        // bob gets its own.
        if (!_subscribedBobs.Contains(bob.Id))
        {
            _subscribedBobs.Add(bob.Id);
            bob.SubscribeToSWInstrumentDeltas(SWSubscribeType.SubOnly, OnInstrumentsUpdated);
        }
        // Snapshots are taken off the UI thread; only the cache edit is marshalled.
        var instruments = bob.GetSWInstruments();
        var favourites = _favouriteInstrumentsService.GetFavourites();
        return await OnUiAsync(() =>
        {
            // Stale entries are the hashes this exchange has in the cache that the bob no longer
            // lists. Example: cache {1,2,3}, bob {2,3,4}: 1 is removed, 4 added, and 2 and 3
            // updated in place.
            var itemsToRemove = _sourceCache.Items
                .Where(x => x.ExchangeName == exchangeName).Select(x => x.HashCode)
                .Except(instruments.Select(x => x.HashCode))
                .ToHashSet();
            _sourceCache.Edit(edit =>
            {
                edit.AddOrUpdate(instruments);
                edit.Remove(itemsToRemove);
            });
            // Reapplies the full favourites list after the edit, so newly added view models show
            // their state; nothing is treated as deleted here.
            UpdateFavourites(favourites, new List<FavouriteItemDTO>());
            return true;
        });
    }

    /// <summary>
    /// Always loads the default ExchangeSite for the exchange, and shares in-flight loads per
    /// exchange.
    /// </summary>
    private Task<IBob> GetBob(ExchangeName exchangeName)
    {
        return _bobLoads.Run(exchangeName, name => _subway.GetBob(name, new ExchangeSite(), true));
    }
    #endregion

    #region Subcription Methods
    public Task SubcribeToBBO(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<BBODTO, Task> callBack)
    {
        return _bbos.Subscribe(subscribeType, instrument, callBack);
    }

    public Task SubscribeToMetaData(SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<SWTradeMetadatumDTO, Task> callBack)
    {
        return _metadatas.Subscribe(subscribeType, instrument, callBack);
    }

    public Task SubscribeToSWTrades(SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<SWTradeDTO, Task> callBack)
    {
        return _trades.Subscribe(subscribeType, instrument, callBack);
    }

    public Task SubscribeToPrices(SWSubscribeType subscribeType, SWInstrumentDTO instrument, Func<SWPriceDTO, Task> callBack)
    {
        return _prices.Subscribe(subscribeType, instrument, callBack);
    }

    /// <summary>
    /// The caller's delegate is wrapped in a proxy that carries the instrument and the requested
    /// currency type, cast to CurrencyType. The manager matches on MainCallBack and currency type,
    /// so unsubscribing needs the same delegate and type.
    /// </summary>
    public Task SubscribeToSWFullOrderBook(
        SWSubscribeType subscribeType,
        SWInstrumentDTO instrument,
        Func<OrderBookSnapshot, Task> callBack,
        OrderbookQuantityCurrencyType currencyType)
    {
        var proxy = new SWOrderBookSubscription(
            async (snapshot) =>
                    await callBack(snapshot),
                    instrument, (CurrencyType)currencyType);
        var cb = new OrderbookCallback
        {
            MainCallBack = callBack,
            ProxySub = proxy,
            CurrencyType = currencyType,
            Instrument = instrument
        };
        return _orderbooks.Subscribe(subscribeType, instrument, cb);
    }

    #endregion
    /// <summary>
    /// Concatenates the five managers' snapshots in a fixed order: orderbook, trades, BBO,
    /// metadata, price.
    /// </summary>
    public List<InstrumentServiceSubscriptionModel> GetSubscriptions()
    {
        List<InstrumentServiceSubscriptionModel> subs = new List<InstrumentServiceSubscriptionModel>();
        subs.AddRange(_orderbooks.GetSubcriptions());
        subs.AddRange(_trades.GetSubcriptions());
        subs.AddRange(_bbos.GetSubcriptions());
        subs.AddRange(_metadatas.GetSubcriptions());
        subs.AddRange(_prices.GetSubcriptions());
        return subs;
    }

    public enum InstrumentServiceSubcriptionType
    {
        Orderbook,
        BBO,
        Trades,
        MetaData,
        Price
    }

    /// <summary>
    /// Writes counts for the public cache and for each account cache whose Lazy has been created,
    /// so uncreated caches are never built just to be counted. A per-type subscription count and a
    /// table of every row follow.
    /// </summary>
    private Task GetDiagnosticInformation(StringBuilder stringBulder)
    {
        stringBulder.AppendLine("Instruments Service Diagnostics:");
        stringBulder.AppendLine();
        stringBulder.AppendLine($"Number of instruments in exchange instruments cache: {_sourceCache.Count}");
        stringBulder.AppendLine($"Number of account instrument caches: {_accountIntrumentsCaches.Count}");
        foreach (var kvp in _accountIntrumentsCaches)
        {
            if (!kvp.Value.IsValueCreated)
                continue;
            var cache = kvp.Value.Value;
            // Shows at most the first 6 characters of the account UniqueId; shorter ids are shown
            // whole.
            var accountId = cache.ApiKey.UniqueId[..Math.Min(6, cache.ApiKey.UniqueId.Length)];
            stringBulder.AppendLine($"Number of account instruments in {accountId} on {cache.ApiKey.ExchangeName.ToFriendlyName()}: {cache.GetSourceCacheItemCount()}");
        }

        // Column titles paired with cell getters for FormatAsTable. Missing timestamps render as
        // empty strings.
        var propGetters = new[]
        {
            ("Sub Type",         new Func<InstrumentServiceSubscriptionModel, string>(x => x.SubcriptionType.ToString())),
            ("Declaring Type",  new Func<InstrumentServiceSubscriptionModel, string>(x => x.DeclaringType)),
            ("Method",          new Func<InstrumentServiceSubscriptionModel, string>(x => x.MethodName)),
            ("Exchange",        new Func<InstrumentServiceSubscriptionModel, string>(x => x.Exchange.ToFriendlyName())),
            ("Symbol Exchange", new Func<InstrumentServiceSubscriptionModel, string>(x => x.SymbolExchange)),
            ("SymbolSW",        new Func<InstrumentServiceSubscriptionModel, string>(x => x.SymbolSW)),
            ("First Subscribed",new Func<InstrumentServiceSubscriptionModel, string>(x => x.FirstSubscribed?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty)),
            ("Last Subscribed", new Func<InstrumentServiceSubscriptionModel, string>(x => x.LastSubscribed?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty)),
            ("Expiry",          new Func<InstrumentServiceSubscriptionModel, string>(x => x.Expiry?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty))
        };

        stringBulder.AppendLine();

        var subs = new List<InstrumentServiceSubscriptionModel>();
        var orderSubs = _orderbooks.GetSubcriptions();
        subs.AddRange(orderSubs);
        stringBulder.AppendLine($"Orderbook subscriptions: {orderSubs.Count}");
        var tradeSubs = _trades.GetSubcriptions();
        subs.AddRange(tradeSubs);
        stringBulder.AppendLine($"Trade subscriptions: {tradeSubs.Count}");
        var bboSubs = _bbos.GetSubcriptions();
        subs.AddRange(bboSubs);
        stringBulder.AppendLine($"BBO subscriptions: {bboSubs.Count}");
        var metaSubs = _metadatas.GetSubcriptions();
        subs.AddRange(metaSubs);
        stringBulder.AppendLine($"Metadata subscriptions: {metaSubs.Count}");
        var priceSubs = _prices.GetSubcriptions();
        subs.AddRange(priceSubs);
        stringBulder.AppendLine($"Price subscriptions: {priceSubs.Count}");

        stringBulder.AppendLine();

        stringBulder.AppendLine(subs.FormatAsTable(propGetters));
        return Task.CompletedTask;
    }

    #region Currency conversions

    /// <summary>
    /// Handles the cases that need no price first: null instrument or value yields null, and equal
    /// types or equal resolved currency strings return the value unchanged. Only after those does
    /// getPrice run, and its result drives the step-by-step conversion below.
    /// </summary>
    public async Task<Conversion> ConvertCurrency(
        SWInstrumentDTO instrument,
        CurrencyType fromCurrency,
        CurrencyType toCurrency,
        decimal? value,
        Func<Task<(decimal? price, string priceErrorMessage)>> getPrice)
    {
        var path = new StringBuilder();
        // There are an awful lot of reasons we'd be unable to do conversions. Catch 'em all right here
        if (instrument == null)
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, null, path);
            return new Conversion(null, path);
        }
        if (value == null)
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, null, path);
            return new Conversion(null, path);
        }
        if (fromCurrency == toCurrency)
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, value, path);
            return new Conversion(value, path);
        }
        // Two types can name the same currency; for example, when quote and settlement are both
        // the same code, the value passes through without fetching a price.
        if (GetCurrencyFromType(instrument, fromCurrency) == GetCurrencyFromType(instrument, toCurrency))
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, value, path);
            return new Conversion(value, path);
        }
        var (price, priceErrorMessage) = await getPrice();
        return await ConvertCurrency(instrument, fromCurrency, toCurrency, value, price, priceErrorMessage, path);
    }

    /// <summary>
    /// Recursive walk through intermediate currency types. Each step appends a line to the shared
    /// path, so the final Conversion's Path lists every hop that was taken. Pairs it does not
    /// handle throw.
    /// </summary>
    private async Task<Conversion> ConvertCurrency(
        SWInstrumentDTO instrument,
        CurrencyType fromCurrency,
        CurrencyType toCurrency,
        decimal? value,
        decimal? price,
        string priceErrorMessage,
        StringBuilder path)
    {
        // There are an awful lot of reasons we'd be unable to do conversions. Catch 'em all right here
        if (instrument == null)
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, null, path);
            return new Conversion(null, path);
        }
        if (value == null)
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, null, path);
            return new Conversion(null, path);
        }
        if (fromCurrency == toCurrency)
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, value, path);
            return new Conversion(value, path);
        }
        if (GetCurrencyFromType(instrument, fromCurrency) == GetCurrencyFromType(instrument, toCurrency))
        {
            AddValueToPath(instrument, fromCurrency, toCurrency, value, value, path);
            return new Conversion(value, path);
        }

        // Multiplies by the instrument multiplier to reach the multiplier currency; for example,
        // 100 units with multiplier 0.01 become 1. The walk then recurses if the target is further
        // on.
        if (fromCurrency == CurrencyType.InstrumentMultiplier)
        {
            // The multiplier gets us one to the instrument's multiplier currency.
            // Multiplier currency to base is just a price conversion
            var valueInMultiplierCurrency = value * instrument?.Multiplier;
            AddValueToPath(instrument, fromCurrency, CurrencyType.MultiplierCurrency, value, valueInMultiplierCurrency, path);
            if (toCurrency == CurrencyType.MultiplierCurrency)
            {
                return new Conversion(valueInMultiplierCurrency, path);
            }
            return await ConvertCurrency(instrument, CurrencyType.MultiplierCurrency, toCurrency, valueInMultiplierCurrency, price, priceErrorMessage, path);
        }
        if (fromCurrency == CurrencyType.MultiplierCurrency)
        {
            // FYI: We can and will be multiplying and dividing X and P directly. This helps us with the tricky bitcoin/usd code.
            if (toCurrency == CurrencyType.InstrumentMultiplier)
            {
                // Inverse of the step above: 1 in multiplier currency with multiplier 0.01 becomes
                // 100 units.
                var valueInMultipliedValue = value / instrument?.Multiplier;
                AddValueToPath(instrument, fromCurrency, CurrencyType.InstrumentMultiplier, value, valueInMultipliedValue, path);
                return new Conversion(valueInMultipliedValue, path);
            }
            // When the multiplier currency equals the base currency, the walk goes through base
            // and the price; otherwise it goes through the external converter to quote.
            if (GetCurrencyFromType(instrument, CurrencyType.MultiplierCurrency) == GetCurrencyFromType(instrument, CurrencyType.BaseCurrency))
            {
                var valueInBaseCurrency = (await ConvertCurrency(instrument, fromCurrency, CurrencyType.BaseCurrency, value, price, priceErrorMessage, path)).ReturnedValue;
                return await ConvertCurrency(instrument, CurrencyType.BaseCurrency, toCurrency, valueInBaseCurrency, price, priceErrorMessage, path);
            }
            var valueInQuotazation = (await _currencyConverter.ConvertCurrency(GetCurrencyFromType(instrument, CurrencyType.MultiplierCurrency), GetCurrencyFromType(instrument, CurrencyType.QuoteCurrency), value, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
            AddValueToPath(instrument, fromCurrency, CurrencyType.QuoteCurrency, value, valueInQuotazation, path);
            if (toCurrency == CurrencyType.QuoteCurrency)
            {
                return new Conversion(valueInQuotazation, path);
            }

            return await ConvertCurrency(instrument, CurrencyType.QuoteCurrency, toCurrency, valueInQuotazation, price, priceErrorMessage, path);
        }
        // Settlement is always converted to quote first via the external converter, and then
        // onward if needed.
        if (fromCurrency == CurrencyType.SettlementCurrency)
        {
            var valueInQuotazation = (await _currencyConverter.ConvertCurrency(instrument.SettlementCurrency, instrument.QuoteCurrency, value, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
            AddValueToPath(instrument, fromCurrency, CurrencyType.QuoteCurrency, value, valueInQuotazation, path);
            if (toCurrency == CurrencyType.QuoteCurrency)
            {
                return new Conversion(valueInQuotazation, path);
            }

            return await ConvertCurrency(instrument, CurrencyType.QuoteCurrency, toCurrency, valueInQuotazation, price, priceErrorMessage, path);
        }
        if (fromCurrency == CurrencyType.BaseCurrency)
        {
            // A missing or zero price ends the walk with a null result and a path line quoting the
            // price error message.
            if (price == null || price.Value == 0)
            {
                path.AppendLine($"Could not get price: {priceErrorMessage}");
                return new Conversion(null, path);
            }
            // Base times price gives quote; for example 2 base at price 50000 is 100000 quote.
            var valueInQuoteCurrency = value * price;
            AddValueToPath(instrument, fromCurrency, CurrencyType.QuoteCurrency, value, valueInQuoteCurrency, path);
            if (toCurrency == CurrencyType.QuoteCurrency)
            {
                return new Conversion(valueInQuoteCurrency, path);
            }
            else if (toCurrency == CurrencyType.UserBaseCurrency)
            {
                var returnedValue = (await _currencyConverter.ConvertCurrency(GetCurrencyFromType(instrument, CurrencyType.QuoteCurrency), GetCurrencyFromType(instrument, CurrencyType.UserBaseCurrency), valueInQuoteCurrency, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
                AddValueToPath(instrument, CurrencyType.QuoteCurrency, CurrencyType.UserBaseCurrency, valueInQuoteCurrency, returnedValue, path);
                return new Conversion(returnedValue, path);
            }
            else
            {
                // Any other target goes quote to multiplier currency via the converter; only
                // MultiplierCurrency and InstrumentMultiplier are handled, and every other target
                // falls through to the throw below.
                var valueInMultiplierCurrency = (await _currencyConverter.ConvertCurrency(GetCurrencyFromType(instrument, CurrencyType.QuoteCurrency), GetCurrencyFromType(instrument, CurrencyType.MultiplierCurrency), valueInQuoteCurrency, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
                AddValueToPath(instrument, CurrencyType.QuoteCurrency, CurrencyType.MultiplierCurrency, valueInQuoteCurrency, valueInMultiplierCurrency, path);
                if(toCurrency == CurrencyType.MultiplierCurrency)
                {
                    return new Conversion(valueInMultiplierCurrency, path);
                }
                else if(toCurrency == CurrencyType.InstrumentMultiplier)
                {
                    return await ConvertCurrency(instrument, CurrencyType.MultiplierCurrency, CurrencyType.InstrumentMultiplier, valueInMultiplierCurrency, price, priceErrorMessage, path);
                }
            }
            throw new Exception($"Don't know how to convert from {fromCurrency}: {GetCurrencyFromType(instrument, fromCurrency)} to {toCurrency}: {GetCurrencyFromType(instrument, toCurrency)}");
        }
        if (fromCurrency == CurrencyType.QuoteCurrency)
        {
            if (toCurrency == CurrencyType.BaseCurrency)
            {
                if (price == null || price.Value == 0)
                {
                    path.AppendLine($"Could not get price: {priceErrorMessage}");
                    return new Conversion(null, path);
                }
                // Quote divided by price gives base; for example 100000 quote at price 50000 is 2
                // base.
                var valueInBaseCurrency =  value / price;
                AddValueToPath(instrument, fromCurrency, CurrencyType.BaseCurrency, value, valueInBaseCurrency, path);
                return new Conversion(valueInBaseCurrency, path);
            }
            else if (toCurrency == CurrencyType.UserBaseCurrency)
            {
                var returnedValue = (await _currencyConverter.ConvertCurrency(GetCurrencyFromType(instrument, CurrencyType.QuoteCurrency), GetCurrencyFromType(instrument, CurrencyType.UserBaseCurrency), value, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
                AddValueToPath(instrument, fromCurrency, CurrencyType.UserBaseCurrency, value, returnedValue, path);
                return new Conversion(returnedValue, path);
            }
            decimal? valueInMultiplierCurrency = null;
            // When multiplier and base currencies coincide, the priced quote-to-base step yields
            // the multiplier value and is logged again as a base-to-multiplier hop with ratio 1.
            if (GetCurrencyFromType(instrument, CurrencyType.MultiplierCurrency) == GetCurrencyFromType(instrument, CurrencyType.BaseCurrency))
            {
                var valueInBaseCurrency = (await ConvertCurrency(instrument, fromCurrency, CurrencyType.BaseCurrency, value, price, priceErrorMessage, path)).ReturnedValue;
                valueInMultiplierCurrency = valueInBaseCurrency;
                AddValueToPath(instrument, CurrencyType.BaseCurrency, CurrencyType.MultiplierCurrency, valueInBaseCurrency, valueInMultiplierCurrency, path);
            }
            else
            {
                valueInMultiplierCurrency = (await _currencyConverter.ConvertCurrency(GetCurrencyFromType(instrument, CurrencyType.QuoteCurrency), GetCurrencyFromType(instrument, CurrencyType.MultiplierCurrency), value, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
                AddValueToPath(instrument, fromCurrency, CurrencyType.MultiplierCurrency, value, valueInMultiplierCurrency, path);
            }
            if (toCurrency == CurrencyType.MultiplierCurrency)
            {
                return new Conversion(valueInMultiplierCurrency, path);
            }
            else if (toCurrency == CurrencyType.InstrumentMultiplier)
            {
                return await ConvertCurrency(instrument, CurrencyType.MultiplierCurrency, CurrencyType.InstrumentMultiplier, valueInMultiplierCurrency, price, priceErrorMessage, path);
            }
            throw new Exception($"Don't know how to convert from {fromCurrency}: {GetCurrencyFromType(instrument, fromCurrency)} to {toCurrency}: {GetCurrencyFromType(instrument, toCurrency)}");
        }
        // User base currency is first converted to quote by the converter, then the walk continues
        // from quote.
        if (fromCurrency == CurrencyType.UserBaseCurrency)
        {
            var returnedValue = (await _currencyConverter.ConvertCurrency(GetCurrencyFromType(instrument, CurrencyType.UserBaseCurrency), GetCurrencyFromType(instrument, CurrencyType.QuoteCurrency), value, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
            AddValueToPath(instrument, fromCurrency, CurrencyType.QuoteCurrency, value, returnedValue, path);
            if (toCurrency == CurrencyType.QuoteCurrency)
            {
                return new Conversion(returnedValue, path);
            }
            return await ConvertCurrency(instrument, CurrencyType.QuoteCurrency, toCurrency, returnedValue, price, priceErrorMessage, path);
        }
        throw new Exception($"Don't know how to convert from {fromCurrency}: {GetCurrencyFromType(instrument, fromCurrency)} to {toCurrency}: {GetCurrencyFromType(instrument, toCurrency)}");
    }

    private static void AddValueToPath(SWInstrumentDTO? instrument, CurrencyType from, CurrencyType to, decimal? initialValue, decimal? returnedValue, StringBuilder path)
    {
        decimal? ratio = null;
        if (initialValue.HasValue && returnedValue.HasValue && initialValue.Value != 0)
            ratio = returnedValue.Value / initialValue.Value;
        path.AppendLine($"|{from} -> {to} : {initialValue} {GetCurrencyFromType(instrument!, from)} -> {returnedValue} {GetCurrencyFromType(instrument!, to)} @{ratio}|");
    }

    /// <summary>
    /// Path is read from the builder when the record is built. Nested calls share one builder, so
    /// the outermost result holds all steps appended up to its own construction.
    /// </summary>
    public record Conversion(decimal? returnedValue, StringBuilder path)
    {
        public decimal? ReturnedValue { get; } = returnedValue;
        public string Path { get; } = path.ToString();
        public override string ToString() => Path;
    }
    #endregion

    #region Static currency methods
    /// <summary>
    /// Note: This method uses the current settings in the DesktopServices.EngineSettingsService.GetUserBaseCurrency(), so be careful,
    /// since DesktopServices might be null..
    /// </summary>
    public static string GetCurrencyFromType(SWInstrumentDTO instrumentDTO, CurrencyType currencyType)
    {
        // A null instrument yields an empty string, which lets AddValueToPath and the equality
        // checks run even when no instrument is given.
        if (instrumentDTO == null)
            return string.Empty;
        // MultiplierCurrency resolves by recursing on the instrument's MultiplierCurrencyType, and
        // UserBaseCurrency reads the engine setting rather than the instrument. Unlisted types
        // give an empty string.
        return currencyType switch
        {
            CurrencyType.BaseCurrency => instrumentDTO.BaseCurrency,
            CurrencyType.QuoteCurrency => instrumentDTO.QuoteCurrency,
            CurrencyType.SettlementCurrency => instrumentDTO.SettlementCurrency,
            CurrencyType.InstrumentMultiplier => instrumentDTO.GetCurrencyString(CurrencyType.InstrumentMultiplier),
            CurrencyType.UserBaseCurrency => DesktopServices.EngineSettingsService.GetUserBaseCurrency(),
            CurrencyType.MultiplierCurrency => GetCurrencyFromType(instrumentDTO,  instrumentDTO.MultiplierCurrencyType),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: when the multiplier currency equals
    /// the base currency, for example, MultiplierCurrency is returned. Settlement is never
    /// returned, and an unmatched currency or a null instrument gives the enum default.
    /// </summary>
    public static CurrencyType GetTypeFromCurrency(SWInstrumentDTO instrumentDTO, string currency)
    {
        if (instrumentDTO == null)
            return default;
        if (currency == GetCurrencyFromType(instrumentDTO, CurrencyType.InstrumentMultiplier))
            return CurrencyType.InstrumentMultiplier;
        if (currency == GetCurrencyFromType(instrumentDTO, CurrencyType.MultiplierCurrency))
            return CurrencyType.MultiplierCurrency;
        if (currency == GetCurrencyFromType(instrumentDTO, CurrencyType.BaseCurrency))
            return CurrencyType.BaseCurrency;
        else if (currency == GetCurrencyFromType(instrumentDTO, CurrencyType.QuoteCurrency))
            return CurrencyType.QuoteCurrency;
        else if (currency == GetCurrencyFromType(instrumentDTO, CurrencyType.UserBaseCurrency))
            return CurrencyType.UserBaseCurrency;
        return default;
    }
    #endregion
}
