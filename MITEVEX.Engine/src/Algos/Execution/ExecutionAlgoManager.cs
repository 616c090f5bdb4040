/*
 * Holds two maps of algos: the live session algos, and historical ones loaded from cache files on
 * demand and then kept. Saving goes through Persist, which serialises the algo and writes its
 * cache file. It then replaces its entry in an overview index that is read from disk once, kept in
 * memory and rewritten whole. Persist and cache removal take a single-permit lock, so their file
 * and index writes do not interleave. Info changes queue a background save. All four kinds of
 * notification fan out to subscriber sets through Relay.
 */
using System.Diagnostics.CodeAnalysis;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.Engine.Algos.Execution;

/// <summary>
/// Keeps this session's execution algos and the cached (historical) ones. An algo joins the
/// session when it is created; from then on what it reports is relayed to the manager's
/// subscribers, and each change of its info saves it to the algo cache, with its overview in the
/// cache's index. Archived algos leave the session and stay in the cache until they are removed.
/// </summary>
public class ExecutionAlgoManager : IExecutionAlgoManager
{
    /// <summary>
    /// Any state outside this set counts as running. A running algo blocks key unloading and
    /// archiving; archiving is still allowed when the algo was loaded from cache.
    /// </summary>
    private static readonly HashSet<AlgorithmState> _notRunningStates =
    [
        AlgorithmState.Created, AlgorithmState.Completed, AlgorithmState.Stopped, AlgorithmState.Failed, AlgorithmState.NotAllowed
    ];

    private readonly ILogger _logger;
    /// <summary>
    /// Algos live in this session, keyed by algo Guid.
    /// </summary>
    private readonly SWConcDictionary<Guid, ISessionAlgo> _sessionAlgos = new();
    /// <summary>
    /// Algos loaded from the cache or archived out of the session. An algo is taken out of this map
    /// when it joins the session.
    /// </summary>
    private readonly SWConcDictionary<Guid, ISessionAlgo> _historicalAlgos = new();
    /// <summary>
    /// Algos waiting for a background save. A Guid already present is not queued again.
    /// </summary>
    private readonly SWConcDictionary<Guid, ISessionAlgo> _temporaryHistoricalAlgosForPersistence = new();
    /// <summary>
    /// A single permit, held by Persist and RemoveArchivedAlgoFromCache around their file and index
    /// writes.
    /// </summary>
    private readonly SemaphoreSlim _persistenceLock = new(1, 1);
    /// <summary>
    /// Null until GetCachedOverviews first runs. After that, every caller shares this one
    /// dictionary, which is changed in place.
    /// </summary>
    private SWConcDictionary<Guid, AlgoOverview>? _cachedOverviews;

    /// <summary>
    /// Delegates are kept in sets, so subscribing the same delegate twice keeps one entry.
    /// Unsubscribing needs an equal delegate, meaning the same target and method.
    /// </summary>
    private readonly ConcurrentHashSet<Func<AlgoInfoDTO, Task>> _infoSubscribers = new();
    private readonly ConcurrentHashSet<Func<ExecutionAlgoFeedbackDTO, Task>> _feedbackSubscribers = new();
    private readonly ConcurrentHashSet<Func<AlgoOrderPlacementFeedback, Task>> _tradeFeedbackSubscribers = new();
    private readonly ConcurrentHashSet<Func<AlgosChanged, Task>> _algosChangedSubscribers = new();

    public ExecutionAlgoManager(ILogger logger, SubWay subWay, AlgosServicePackage algosServicePackage)
    {
        _logger = logger;
        ExecutionAlgoHelper = new ExecutionAlgoHelper(logger, subWay, this, algosServicePackage);
    }

    public ExecutionAlgoHelper ExecutionAlgoHelper { get; }

    #region Session algos
    public List<ISessionAlgo> GetSessionAlgos() => _sessionAlgos.ValuesList;

    public bool TryGetSessionAlgo(Guid algoGuid, [MaybeNullWhen(false)] out ISessionAlgo sessionAlgo) => _sessionAlgos.TryGetValue(algoGuid, out sessionAlgo);

    /// <summary>
    /// An algo joins the session once it is created: the manager relays what it reports and saves
    /// it to the cache.
    /// </summary>
    public async Task AddAlgo(ISessionAlgo algo)
    {
        // A Guid already in the session returns early, so adding twice does not subscribe twice or
        // relay each report twice.
        if (!_sessionAlgos.TryAdd(algo.GetAlgoGuid(), algo))
        {
            return;
        }
        // The algo may have been loaded as historical earlier; dropping it here keeps it from
        // sitting in both maps.
        _historicalAlgos.TryRemove(algo.GetAlgoGuid(), out _);
        // The manager subscribes first, then saves, then announces the algo. Subscribers therefore
        // hear of it only once it is in the cache and its reports are being relayed.
        await algo.SubscribeToInfoNotifications(SWSubscribeType.Subscribe, OnAlgoInfo);
        await algo.SubscribeToFeedbackNotifications(SWSubscribeType.Subscribe, OnAlgoFeedback);
        await algo.SubscribeToOrderPlacementFeedbackNotifications(SWSubscribeType.Subscribe, OnAlgoTradeFeedback);
        await Persist(algo);
        await NotifyAlgosChanged(algo, AlgoChangedType.Added);
    }

    /// <summary>
    /// A disposed algo leaves the session; its cache file stays.
    /// </summary>
    public async Task RemoveAlgo(ISessionAlgo algo)
    {
        // An algo that is not in the session is left untouched, including its subscriptions.
        if (!_sessionAlgos.TryRemove(algo.GetAlgoGuid(), out _))
        {
            return;
        }
        await Unsubscribe(algo);
        await NotifyAlgosChanged(algo, AlgoChangedType.Removed);
    }

    public bool CanUnloadOrReloadKeysBecauseOfRunningAlgos(List<ApiKeyDTO> apiKeyDTOs, out string message)
    {
        // Algos are matched to keys by ApiKeyUniqueId. For example, if a key has one Completed
        // algo and one algo in a running state, only the second is listed, the message is
        // non-empty, and the method returns false.
        var keyIds = apiKeyDTOs.Select(k => k.UniqueId).ToHashSet();
        var running = _sessionAlgos.Values.Select(a => a.GetAlgoInfo())
            .Where(i => keyIds.Contains(i.ApiKeyUniqueId) && !_notRunningStates.Contains(i.State)).ToList();
        message = running.Count == 0 ? ""
            : "Stop the algos running on these accounts first: " + string.Join(", ", running.Select(i => $"{i.AlgoName} on {i.SymbolSW} ({i.AccountName})"));
        return running.Count == 0;
    }
    #endregion

    #region Historical algos
    /// <summary>
    /// The algo saved under the Guid, loaded from its cache file once and then kept; null when no
    /// file holds it.
    /// </summary>
    public async Task<ISessionAlgo?> GetHistoricalAlgo(Guid algoGuid)
    {
        // After the first load, the kept instance is returned without reading the file again.
        if (_historicalAlgos.TryGetValue(algoGuid, out var loaded))
        {
            return loaded;
        }
        var filePath = ExecutionAlgoCache.FindIndividualAlgoFilePath(algoGuid);
        if (filePath == null)
        {
            return null;
        }
        var contents = await File.ReadAllTextAsync(filePath);
        // This first parse reads only AlgoInfo, using object type arguments. AlgoName and
        // ApiKeyUniqueId from that info then pick the concrete type for the full load.
        var info = SWSerializer.Deserialize<PersistedAlgo<object, object, object>>(contents)?.AlgoInfo;
        if (info == null)
        {
            return null;
        }
        var (instantiated, algo, _) = await ExecutionAlgoHelper.TryInstantiateAlgoFromFileContents(info.AlgoName, contents, info.ApiKeyUniqueId);
        if (!instantiated || algo == null)
        {
            return null;
        }
        // If another caller stored the same Guid in the meantime, the instance already stored is
        // returned, so callers share one object.
        return _historicalAlgos.GetOrAdd(algoGuid, algo);
    }

    public async Task<List<AlgoOverview>> GetCachedHistoricalAlgos() => (await GetCachedOverviews()).ValuesList;

    /// <summary>
    /// The same overviews, under the name the trading-server routes give them.
    /// </summary>
    public Task<List<AlgoOverview>> GetAllCachedAlgos() => GetCachedHistoricalAlgos();

    /// <summary>
    /// A finished algo is archived: marked so, saved, and taken out of this session. A running
    /// algo is not.
    /// </summary>
    public async Task<bool> ArchiveAlgo(ISessionAlgo algo)
    {
        var info = algo.GetAlgoInfo();
        // Both conditions must hold to refuse. An algo loaded from cache can be archived whatever
        // state it records.
        if (!_notRunningStates.Contains(info.State) && !algo.WasLoadedFromCache())
        {
            await _logger.Warn($"The {info.AlgoName} algo on {info.SymbolSW} is still running, so it cannot be archived.");
            return false;
        }
        ((dynamic)algo).SetDisplayState(AlgorithmDisplayState.Archived);
        // Saved before the algo leaves the session, so the Archived display state reaches its
        // cache file and overview.
        await Persist(algo);
        // A session algo is unsubscribed, moved to the historical map and announced as
        // ArchivedAndRemoved. An algo that was already historical is only announced as Archived.
        if (_sessionAlgos.TryRemove(algo.GetAlgoGuid(), out _))
        {
            await Unsubscribe(algo);
            _historicalAlgos[algo.GetAlgoGuid()] = algo;
            await NotifyAlgosChanged(algo, AlgoChangedType.ArchivedAndRemoved);
        }
        else
        {
            await NotifyAlgosChanged(algo, AlgoChangedType.Archived);
        }
        return true;
    }

    /// <summary>
    /// Deletes the algo's cache and log files and its overview.
    /// </summary>
    public async Task RemoveArchivedAlgoFromCache(Guid algoGuid)
    {
        // The lock is held through the file deletion and the index rewrite, so no Persist writes
        // files or the index in between.
        await _persistenceLock.WaitAsync();
        try
        {
            var overviews = await GetCachedOverviews();
            // Files are deleted only when the helper reports that it found paths for the Guid.
            if (ExecutionAlgoHelper.GetAlgoCacheAndLogFilePath(algoGuid, out var filePaths))
            {
                filePaths.ForEach(File.Delete);
            }
            _historicalAlgos.TryRemove(algoGuid, out _);
            // Subscribers hear of the removal only when an overview existed. Files without an
            // overview are deleted without any notification.
            if (overviews.TryRemove(algoGuid, out var overview))
            {
                await SaveOverviews(overviews);
                await NotifyAlgosChanged(new AlgosChanged { AlgoOverview = overview, EventType = AlgoChangedType.Removed });
            }
        }
        finally
        {
            _persistenceLock.Release();
        }
    }

    public async Task SaveAlgoWithNotesChanges(Guid algoGuid, string notes)
    {
        // Looks in the session first, then in the historical algos, loading from file if needed.
        // An unknown Guid is ignored.
        var algo = TryGetSessionAlgo(algoGuid, out var sessionAlgo) ? sessionAlgo : await GetHistoricalAlgo(algoGuid);
        if (algo == null)
        {
            return;
        }
        algo.GetParamsBase().Notes = notes;
        await Persist(algo);
    }

    /// <summary>
    /// The algo is saved in the background; an algo asked for again before that has run is saved
    /// once, as it is then.
    /// </summary>
    public void AddAlgoToTemporaryHistoricalAlgosForPersistence(ISessionAlgo algo)
    {
        // TryAdd fails while a save for this Guid is still queued. Serialisation happens when the
        // task runs, so several quick changes lead to one write of the latest state. For example,
        // three info changes before the task starts cause a single Persist.
        if (_temporaryHistoricalAlgosForPersistence.TryAdd(algo.GetAlgoGuid(), algo))
        {
            _ = Task.Run(async () =>
            {
                // The entry is removed before saving, so a change that arrives during the save
                // queues a fresh one.
                if (_temporaryHistoricalAlgosForPersistence.TryRemove(algo.GetAlgoGuid(), out var queued))
                {
                    await Persist(queued);
                }
            });
        }
    }

    private async Task Persist(ISessionAlgo algo)
    {
        await _persistenceLock.WaitAsync();
        try
        {
            var serialised = algo.GetSerialisedAlgoToPersist();
            var overviews = await GetCachedOverviews();
            // On .NET Core, string hash codes are randomised per process. A hash stored in the
            // index by an earlier process will not match, so the first save of each algo in a new
            // process always writes.
            int hash = serialised.GetHashCode();
            if (overviews.TryGetValue(algo.GetAlgoGuid(), out var cached) && cached.SerialisedHash == hash)
            {
                return;
            }
            var info = algo.GetAlgoInfo();
            // The file name comes from the creation time, symbol, algo name and Guid, as
            // ExecutionAlgoCache builds it.
            await File.WriteAllTextAsync(ExecutionAlgoCache.GetIndividualAlgoFileNameAndPath(info.CreatedUTC, info.SymbolSW, info.AlgoName, info.AlgoGuid), serialised);
            // The overview is rebuilt from the algo and carries the new hash, which lets the next
            // identical save be skipped.
            overviews[info.AlgoGuid] = new AlgoOverview(algo) { SerialisedHash = hash };
            await SaveOverviews(overviews);
        }
        catch (Exception ex)
        {
            // Failures are only logged, and callers are not told. The finally block still releases
            // the lock.
            await _logger.Error(ex, nameof(Persist));
        }
        finally
        {
            _persistenceLock.Release();
        }
    }

    private async Task<SWConcDictionary<Guid, AlgoOverview>> GetCachedOverviews()
    {
        // Loading happens once. If the file is missing or cannot be read or parsed, the index
        // starts empty and that empty dictionary is kept; the next SaveOverviews then writes only
        // what has been saved since.
        if (_cachedOverviews == null)
        {
            var overviews = new SWConcDictionary<Guid, AlgoOverview>();
            var path = ExecutionAlgoCache.GetOverviewsFilePath();
            try
            {
                if (File.Exists(path))
                {
                    foreach (var overview in SWSerializer.Deserialize<List<AlgoOverview>>(await File.ReadAllTextAsync(path)) ?? [])
                    {
                        // When two overviews share a Guid, the later one in the file wins.
                        overviews[overview.Info.AlgoGuid] = overview;
                    }
                }
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(GetCachedOverviews));
            }
            _cachedOverviews = overviews;
        }
        return _cachedOverviews;
    }

    /// <summary>
    /// Rewrites the whole index file as a list on every call.
    /// </summary>
    private static Task SaveOverviews(SWConcDictionary<Guid, AlgoOverview> overviews)
        => File.WriteAllTextAsync(ExecutionAlgoCache.GetOverviewsFilePath(), SWSerializer.Serialize(overviews.ValuesList));
    #endregion

    #region Notifications
    public void SubscribeToAlgoInfoNotifications(SWSubscribeType subscribeType, Func<AlgoInfoDTO, Task> callback) => Subscribe(_infoSubscribers, subscribeType, callback);

    public void SubscribeToAlgoFeedbackNotifications(SWSubscribeType subscribeType, Func<ExecutionAlgoFeedbackDTO, Task> callback) => Subscribe(_feedbackSubscribers, subscribeType, callback);

    public void SubscribeToAlgoTradeFeedbackNotifications(SWSubscribeType subscribeType, Func<AlgoOrderPlacementFeedback, Task> callback) => Subscribe(_tradeFeedbackSubscribers, subscribeType, callback);

    public void SubscribeToAlgosChangedNotifications(SWSubscribeType subscribeType, Func<AlgosChanged, Task> callback) => Subscribe(_algosChangedSubscribers, subscribeType, callback);

    private static void Subscribe<T>(ConcurrentHashSet<Func<T, Task>> subscribers, SWSubscribeType subscribeType, Func<T, Task> callback)
    {
        // Any subscribe type other than Subscribe removes the callback.
        if (subscribeType == SWSubscribeType.Subscribe)
        {
            subscribers.Add(callback);
        }
        else
        {
            subscribers.TryRemove(callback);
        }
    }

    /// <summary>
    /// Each change of an algo's info is relayed and saves the algo.
    /// </summary>
    private async Task OnAlgoInfo(AlgoInfoDTO info)
    {
        // Only algos still in the session are queued for saving. Info from any other algo is still
        // relayed.
        if (_sessionAlgos.TryGetValue(info.AlgoGuid, out var algo))
        {
            AddAlgoToTemporaryHistoricalAlgosForPersistence(algo);
        }
        await Relay(_infoSubscribers, info);
    }

    private Task OnAlgoFeedback(ExecutionAlgoFeedbackDTO feedback) => Relay(_feedbackSubscribers, feedback);

    private Task OnAlgoTradeFeedback(AlgoOrderPlacementFeedback feedback) => Relay(_tradeFeedbackSubscribers, feedback);

    private async Task Unsubscribe(ISessionAlgo algo)
    {
        await algo.SubscribeToInfoNotifications(SWSubscribeType.Unsubscribe, OnAlgoInfo);
        await algo.SubscribeToFeedbackNotifications(SWSubscribeType.Unsubscribe, OnAlgoFeedback);
        await algo.SubscribeToOrderPlacementFeedbackNotifications(SWSubscribeType.Unsubscribe, OnAlgoTradeFeedback);
    }

    private Task NotifyAlgosChanged(ISessionAlgo algo, AlgoChangedType changeType)
        => NotifyAlgosChanged(new AlgosChanged { AlgoOverview = new AlgoOverview(algo), EventType = changeType });

    private Task NotifyAlgosChanged(AlgosChanged change) => Relay(_algosChangedSubscribers, change);

    /// <summary>
    /// A subscriber that throws is logged; the others still get the item.
    /// </summary>
    private async Task Relay<T>(ConcurrentHashSet<Func<T, Task>> subscribers, T item)
    {
        // Subscribers are awaited one after another, so a slow one delays the rest and the algo
        // that reported.
        foreach (var subscriber in subscribers)
        {
            try
            {
                await subscriber(item);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(Relay));
            }
        }
    }
    #endregion
}
