/*
 * Serves the sounding-plot reads of a project's station-stack and raw-data curves, and writes
 * manual filtering flags and added STD back to them inside transactions. Caching turns on only
 * when the database service is also a connection handler and both change subscriptions succeed.
 * The cache keeps two single-project copies: the station_stacks rows with raw-id grouping maps
 * built from them, and an index of each raw shot's moment and time. Each copy has its own lock and
 * a generation counter, so a load that overlaps an invalidation is returned to its caller but not
 * stored. Raw reads add, for each selected shot, the nearest opposite-moment shot of the same
 * station grouping. Queries await only on the SQLite provider; other providers are materialized
 * synchronously.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Data.Repositories;

public sealed class SoundingPlotRepository : ISoundingPlotRepository
{
    // Padding around the changed raw curves' profile coordinates when
    // looking up the station stacks that may use them.
    private const double GpcTolerance = 0.1;

    // Change-subscription source of the project-wide caches. Invalidation is
    // driven by the StationStack and RawData change notifications; the locks
    // only serialize loads and invalidations.
    private const string CacheInvalidationSource = "SoundingPlot.Repository.ProjectStackCache";

    private readonly IDatabaseService _db;
    private readonly ILogger<SoundingPlotRepository>? _logger;
    /// <summary>
    /// Decided once in the constructor and never changed. When false, every read queries the
    /// database and neither cache is ever loaded.
    /// </summary>
    private readonly bool _cachingEnabled;
    /// <summary>
    /// Separate locks let a raw-data invalidation proceed without waiting on a station-stack load,
    /// and the other way round.
    /// </summary>
    private readonly object _stackCacheLock = new();
    private readonly object _rawIndexLock = new();

    /// <summary>
    /// Set only after the hook succeeds. CanStoreCache reads it to learn whether a transaction is
    /// open.
    /// </summary>
    private IDbConnectionHandler? _connectionHandler;

    // Snapshot of the project's station_stacks rows plus the raw-id grouping
    // indexes built from them; replaced wholesale on invalidation.
    private int _stackCacheProjectId = -1;
    /// <summary>
    /// Holds one project at a time; reading another project replaces it on the next successful
    /// store.
    /// </summary>
    private ProjectStackSnapshot? _stackCacheSnapshot;
    /// <summary>
    /// Bumped by every clear. A load captures it before querying and stores its result only if the
    /// value is unchanged afterwards.
    /// </summary>
    private int _stackCacheGeneration;

    // Raw-data-id index over the project's raw_data rows; cleared whenever
    // raw data changes.
    private int _rawIndexProjectId = -1;
    private Dictionary<long, RawShotIndex>? _rawIndexCache;
    private int _rawIndexGeneration;

    public SoundingPlotRepository(IDatabaseService db, ILogger<SoundingPlotRepository>? logger = null)
    {
        _db = db;
        _logger = logger;
        // Caching is off whenever hooking fails, so the uncached paths must stay complete on their
        // own.
        _cachingEnabled = TryHookCacheInvalidation();
    }

    /// <summary>
    /// Wires the project-wide caches to the table change notifications and
    /// to database path changes and closing. If this cannot be established,
    /// caching stays off and the repository reads straight from the database.
    /// </summary>
    private bool TryHookCacheInvalidation()
    {
        // Only a connection handler can report path changes, closing and open transactions, which
        // the caches depend on; any other service means uncached reads.
        if (_db is not IDbConnectionHandler connectionHandler)
            return false;

        try
        {
            // Both tables feed the caches: station_stacks builds the snapshot and its maps, and
            // raw_data builds the shot index.
            _db.SubscribeToChanges<StationStackTable>(CacheInvalidationSource, ClearStackCache, SubscriptionPriority.CacheInvalidation);
            _db.SubscribeToChanges<RawDataTable>(CacheInvalidationSource, ClearRawIndexCache, SubscriptionPriority.CacheInvalidation);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Sounding project caches disabled: change subscription failed");
            return false;
        }

        // After a path change or close, cached project ids may refer to another database file, so
        // both caches are dropped.
        connectionHandler.OnDatabasePathChanged += _ => ClearAllCaches();
        connectionHandler.OnDatabaseClosed += ClearAllCaches;
        _connectionHandler = connectionHandler;

        return true;
    }

    private void ClearAllCaches()
    {
        ClearStackCache();
        ClearRawIndexCache();
    }

    private void ClearStackCache()
    {
        lock (_stackCacheLock)
        {
            // Resetting the project id together with the snapshot makes the next lookup miss for
            // every project, including project -1.
            _stackCacheProjectId = -1;
            _stackCacheSnapshot = null;
            _stackCacheGeneration++;
        }
    }

    private void ClearRawIndexCache()
    {
        lock (_rawIndexLock)
        {
            _rawIndexProjectId = -1;
            _rawIndexCache = null;
            _rawIndexGeneration++;
        }
    }

    /// <summary>
    /// Returns the cached snapshot on a hit. Otherwise it queries outside the lock, because an
    /// await cannot sit inside a lock block. Example: generation 3 is captured, a StationStack
    /// change bumps it to 4 during the query, and this caller still gets its fresh snapshot, but it
    /// is not stored, so the next caller reloads.
    /// </summary>
    private async Task<ProjectStackSnapshot> LoadProjectStackSnapshotAsync(int projectId)
    {
        int generation;
        lock (_stackCacheLock)
        {
            if (_stackCacheProjectId == projectId && _stackCacheSnapshot != null)
                return _stackCacheSnapshot;

            generation = _stackCacheGeneration;
        }

        // Full table rows of the project: the snapshot is shared by every
        // query until the next invalidation.
        var rows = await MaterializeAsync(
            _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId));

        // Rows is the list every caller shares until invalidation. Modifying it, or the row
        // objects in it, would change what later queries see.
        var snapshot = new ProjectStackSnapshot
        {
            Rows = rows,
            Maps = ProjectStackMaps.Build(rows.Select(ToRawIdsProjection))
        };

        lock (_stackCacheLock)
        {
            if (generation == _stackCacheGeneration && CanStoreCache())
            {
                _stackCacheProjectId = projectId;
                _stackCacheSnapshot = snapshot;
            }
        }

        return snapshot;
    }

    // Projection of a stack row to the fields the raw-id indexes need.
    private static StationStackRawIds ToRawIdsProjection(StationStackTable row) =>
        new(row.StationId, row.FileId, row.LineId, row.LineNumber, row.StationNumber, row.UsedRawIds);

    /// <summary>
    /// Same hit / capture-generation / store-if-unchanged pattern as the stack snapshot, guarded by
    /// the raw-index lock.
    /// </summary>
    private async Task<Dictionary<long, RawShotIndex>> LoadRawIndexAsync(int projectId)
    {
        int generation;
        lock (_rawIndexLock)
        {
            if (_rawIndexProjectId == projectId && _rawIndexCache != null)
                return _rawIndexCache;

            generation = _rawIndexGeneration;
        }

        // Only shot identity, moment and time are read.
        var query = _db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId);

        List<RawShotIndex> rows;
        // SQLite projects the three columns in the query. Other providers load the full raw_data
        // rows of the project and project them in memory.
        if (IsSQLiteProvider(query.Provider))
        {
            rows = await query
                .Select(r => new RawShotIndex(r.RawDataId, r.TransmitterMoment, r.UtmTime))
                .ToListAsync();
        }
        else
        {
            rows = query.ToList()
                .Select(r => new RawShotIndex(r.RawDataId, r.TransmitterMoment, r.UtmTime))
                .ToList();
        }

        var built = new Dictionary<long, RawShotIndex>(rows.Count);
        // If a raw id repeats, the indexer keeps the last row read for it.
        foreach (var row in rows)
            built[row.RawDataId] = row;

        lock (_rawIndexLock)
        {
            if (generation == _rawIndexGeneration && CanStoreCache())
            {
                _rawIndexProjectId = projectId;
                _rawIndexCache = built;
            }
        }

        return built;
    }

    // A snapshot captured while a transaction is in progress must not be cached.
    private bool CanStoreCache()
    {
        // The field is read once into a local. If it is null, the pattern does not match and
        // storing is allowed.
        var handler = _connectionHandler;
        return handler is not { IsTransactionInProgress: true };
    }

    // Resolves selected stations to the raw-data ids stored in their stacks.
    public async Task<IReadOnlyList<long>> GetRawDataIdsForStationsAsync(int projectId, IReadOnlyList<long> stationIds)
    {
        // Returns without querying the database. This method reads the database even when caching
        // is on.
        if (stationIds == null || stationIds.Count == 0)
            return Array.Empty<long>();

        var stationIdList = stationIds.Distinct().ToList();

        var usedRawIdLists = await MaterializeAsync(
            _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId && stationIdList.Contains(s.StationId))
                .Select(s => s.UsedRawIds));

        // Null shot lists count as empty. The result keeps each raw id once, in the order it first
        // appears across the stack rows.
        return usedRawIdLists
            .SelectMany(ids => ids ?? new List<long>())
            .Distinct()
            .ToList();
    }

    // The subset of the given stations that exist as stack rows, regardless
    // of moment or filtered state.
    public async Task<IReadOnlyList<long>> GetExistingStationIdsAsync(
        int projectId,
        IReadOnlyCollection<long> stationIds,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before any query starts.
        cancellationToken.ThrowIfCancellationRequested();

        if (stationIds == null || stationIds.Count == 0)
            return Array.Empty<long>();

        var stationIdList = stationIds.Distinct().ToList();

        var existing = await MaterializeAsync(
            _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId && stationIdList.Contains(s.StationId))
                .Select(s => s.StationId));

        // A station can have several stack rows, such as one per transmitter moment (the write
        // methods look rows up by station and moment), so ids are deduplicated.
        return existing.Distinct().ToList();
    }


    /// <summary>
    /// Returns the selected stations' stack rows plus every other stack sharing a selected row's
    /// (file, line key, station number) grouping. The moment filter is applied afterwards. Example:
    /// selecting station 10 with grouping 2:5:7 also returns station 11 if its row has grouping
    /// 2:5:7.
    /// </summary>
    public async Task<IReadOnlyList<StationStackData>> GetStationStacksAsync(
        int projectId,
        IReadOnlyList<long> stationIds,
        MomentType? moment = null)
    {
        if (stationIds == null || stationIds.Count == 0)
            return Array.Empty<StationStackData>();

        var stationIdList = stationIds.Distinct().ToList();

        List<StationStackTable> rows;
        List<StationStackTable> projectStacks;

        if (_cachingEnabled)
        {
            projectStacks = (await LoadProjectStackSnapshotAsync(projectId)).Rows;

            // A hash set keeps the scan over the whole project snapshot linear.
            var wantedIds = stationIdList.ToHashSet();
            rows = projectStacks
                .Where(r => wantedIds.Contains(r.StationId))
                .ToList();

            // Pull in the other stacks that share a selected row's grouping.
            if (rows.Count > 0)
            {
                var stationGroups = rows.Select(StationGrouping.FromRow).ToHashSet();
                var seenStationIds = rows.Select(r => r.StationId)
                    .ToHashSet();

                foreach (var candidate in projectStacks)
                {
                    // Every row of the selected stations is already in the list, so only rows
                    // whose station id was not yet seen are added as siblings.
                    if (stationGroups.Contains(StationGrouping.FromRow(candidate))
                        && seenStationIds.Add(candidate.StationId))
                        rows.Add(candidate);
                }
            }
        }
        else
        {
            // SQLite filters by station id in the query; other providers
            // load the project's rows and filter in memory.
            var projectQuery = _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId);

            // SQLite filters by station id in the query. Other providers load all project stack
            // rows first.
            if (IsSQLiteProvider(projectQuery.Provider))
            {
                rows = await projectQuery
                    .Where(s => stationIdList.Contains(s.StationId))
                    .ToListAsync();
            }
            else
            {
                var projectRows = projectQuery.ToList();
                rows = projectRows
                    .Where(r => stationIdList.Contains(r.StationId))
                    .ToList();
            }

            if (rows.Count > 0)
            {
                var stationGroups = rows.Select(StationGrouping.FromRow).ToHashSet();
                var seenStationIds = rows.Select(r => r.StationId).ToHashSet();

                // Sibling detection needs only the grouping fields, so it uses the projected
                // raw-id rows, then fetches full rows only for the sibling station ids it found.
                var stackRawIds = await LoadStackRawIdsAsync(projectId);
                var siblingStationIds = stackRawIds
                    .Where(candidate => stationGroups.Contains(StationGrouping.FromRow(candidate)))
                    .Select(candidate => candidate.StationId)
                    .Where(stationId => !seenStationIds.Contains(stationId))
                    .Distinct()
                    .ToList();

                if (siblingStationIds.Count > 0)
                {
                    var additionalRows = await MaterializeAsync(projectQuery
                        .Where(s => siblingStationIds.Contains(s.StationId)));

                    foreach (var row in additionalRows)
                    {
                        // The same seen-set guard as in the cached branch keeps sibling stations
                        // from being added more than once.
                        if (seenStationIds.Add(row.StationId))
                            rows.Add(row);
                    }
                }
            }
        }

        // Filtering after sibling expansion means groupings come from all moments of the selected
        // stations, while only rows of the requested moment are returned.
        if (moment.HasValue)
        {
            var dbMoment = moment.Value;
            rows = rows.Where(r => r.TransmitterMoment == dbMoment).ToList();
        }

        return rows.Select(r =>
        {
            var dbDt = r.dBdt ?? new List<float>();
            var std = r.Std;
            var filtered = r.Filtered;
            var stackMoment = r.TransmitterMoment;
            // A missing dBdt becomes an empty list, while Std and Filtered pass through as stored.
            // The grouping key is a text form such as "2:-5:7".
            return new StationStackData(r.StationId, stackMoment, StationGrouping.FromRow(r).Key, dbDt, std, filtered, r.TxCurrent);
        })
        .ToList();
    }

    public async Task<IReadOnlyList<RawSoundingData>> GetRawSoundingsAsync(
        int projectId,
        IReadOnlyList<long> rawDataIds,
        MomentType? moment = null)
    {
        if (rawDataIds == null || rawDataIds.Count == 0)
            return Array.Empty<RawSoundingData>();

        // Duplicates are removed once here, so neither path queries or resolves the same id twice.
        var rawIdList = rawDataIds.Distinct().ToList();

        IReadOnlyList<RawSoundingData> result;

        // Cached mode answers from the memoized raw-id index plus the shared
        // stack snapshot; otherwise everything is read from the database.
        if (_cachingEnabled)
        {
            result = await GetRawSoundingsFromCachesAsync(projectId, rawIdList, moment);
        }
        else
        {
            result = await GetRawSoundingsFromDatabaseAsync(projectId, rawIdList, moment);
        }
        return result;
    }

    // Cached path: if the raw index cannot be built, the read falls back to
    // the database path.
    private async Task<IReadOnlyList<RawSoundingData>> GetRawSoundingsFromCachesAsync(
        int projectId,
        List<long> rawIdList,
        MomentType? moment)
    {
        // Any failure while building the index, including a query error, is logged and answered by
        // the database path instead.
        Dictionary<long, RawShotIndex> index;
        try
        {
            index = await LoadRawIndexAsync(projectId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Raw index build failed for project {ProjectId}; serving selection from the database instead", projectId);
            return await GetRawSoundingsFromDatabaseAsync(projectId, rawIdList, moment);
        }

        // Ids missing from the project's index are dropped silently. The selection keeps the input
        // order.
        var selected = new List<RawShotIndex>(rawIdList.Count);
        foreach (var rawId in rawIdList)
        {
            if (index.TryGetValue(rawId, out var indexed))
                selected.Add(indexed);
        }
        // Returns before the stack snapshot is loaded when none of the ids belongs to the project.
        if (selected.Count == 0)
            return Array.Empty<RawSoundingData>();

        var snapshot = await LoadProjectStackSnapshotAsync(projectId);
        var maps = snapshot.Maps;

        // Each selected shot pulls in the opposite-moment shot of its grouping
        // nearest to it in time; ties break toward the lower raw_data_id.
        var selectedIds = selected.Select(e => e.RawDataId).ToHashSet();
        // Each selected shot contributes at most one counterpart, so twice the selection size
        // always fits.
        var resolvedIds = new List<long>(selected.Count * 2);
        resolvedIds.AddRange(selected.Select(e => e.RawDataId));

        // Several selected shots can share one nearest counterpart; this set adds it once.
        var resolved = new HashSet<long>();

        foreach (var shot in selected)
        {
            if (FindNearestCounterpart(shot, selectedIds, maps, index) is { } counterpart
                && resolved.Add(counterpart.RawDataId))
                resolvedIds.Add(counterpart.RawDataId);
        }

        // Curves for the selection and its counterparts are fetched in a single query.
        var rows = await LoadRawCurveRowsAsync(projectId, resolvedIds);

        // Applied after counterpart resolution. Example: with moment High and only Low shots
        // selected, the result is just their High counterparts.
        if (moment.HasValue)
        {
            var dbMoment = moment.Value;
            rows = rows.Where(r => r.Moment == dbMoment).ToList();
        }

        return BuildSoundings(rows, maps);
    }

    /// <summary>
    /// Returns null when the shot belongs to no stack. Otherwise it scans the shot's grouping for
    /// opposite-moment shots outside the selection. Example: a Low shot at 12:00:00 with High
    /// candidates 40 at 12:00:02 and then 35 at 11:59:58; both are 2 s away, 40 becomes best first,
    /// then 35 ties and replaces it because 35 is lower, so 35 is returned.
    /// </summary>
    private static RawShotIndex? FindNearestCounterpart(
        RawShotIndex shot,
        HashSet<long> selectedIds,
        ProjectStackMaps maps,
        Dictionary<long, RawShotIndex> index)
    {
        if (!maps.GroupingByRawId.TryGetValue(shot.RawDataId, out var grouping)
            || !maps.RawIdsByGrouping.TryGetValue(grouping, out var groupRawIds))
            return null;

        RawShotIndex? best = null;
        // Starting at the maximum lets the first eligible candidate always become best.
        var bestTickDistance = long.MaxValue;
        foreach (var candidateId in groupRawIds)
        {
            if (selectedIds.Contains(candidateId)
                || !index.TryGetValue(candidateId, out var candidate)
                || candidate.Moment == shot.Moment)
                continue;

            // Compares in ticks of 100 ns, so the direction in time does not matter, only the size
            // of the gap.
            var tickDistance = Math.Abs((candidate.UtmTime - shot.UtmTime).Ticks);
            if (tickDistance > bestTickDistance)
                continue;

            if (tickDistance == bestTickDistance
                && best.HasValue
                && candidate.RawDataId >= best.Value.RawDataId)
                continue;

            best = candidate;
            bestTickDistance = tickDistance;
        }

        return best;
    }

    // Uncached path: reads the curves, the stack raw-id lists and the
    // opposite-moment counterparts from the database.
    private async Task<IReadOnlyList<RawSoundingData>> GetRawSoundingsFromDatabaseAsync(
        int projectId,
        List<long> rawIdList,
        MomentType? moment)
    {
        // Requested ids that are not rows of the project simply yield no curve.
        var rows = await LoadRawCurveRowsAsync(projectId, rawIdList);

        if (rows.Count == 0)
            return Array.Empty<RawSoundingData>();

        var stackRawIds = await LoadStackRawIdsAsync(projectId);

        // The maps are rebuilt on every call on this path; nothing is kept between calls.
        var maps = ProjectStackMaps.Build(stackRawIds);

        // Add the nearest opposite-moment curve of each selected curve's
        // grouping that is not already part of the selection.
        var resolvedRows = await ResolveMomentCounterpartsAsync(projectId, rows, maps);
        // A counterpart is added only if its id is not already among the loaded rows.
        var rowsById = rows.Select(r => r.RawDataId).ToHashSet();
        foreach (var resolved in resolvedRows)
        {
            if (rowsById.Add(resolved.RawDataId))
                rows.Add(resolved);
        }

        // As on the cached path, the moment filter comes after counterparts are added, so a
        // selection of one moment can return only the other moment's curves.
        if (moment.HasValue)
        {
            var dbMoment = moment.Value;
            rows = rows.Where(r => r.Moment == dbMoment).ToList();
        }

        return BuildSoundings(rows, maps);
    }

    /// <summary>
    /// Orders by time, then by raw id for equal times. Station id and grouping key are null for raw
    /// curves that no stack lists. Otherwise they come from the first stack that listed the id.
    /// </summary>
    private static List<RawSoundingData> BuildSoundings(List<RawCurveRow> rows, ProjectStackMaps maps) =>
        rows.OrderBy(r => r.UtmTime).ThenBy(r => r.RawDataId)
            .Select(r =>
            {
                long? stationIdValue = maps.StationIdByRawId.TryGetValue(r.RawDataId, out var stationId)
                    ? stationId
                    : null;
                return new RawSoundingData(
                    r.RawDataId,
                    stationIdValue,
                    r.UtmTime,
                    r.Moment,
                    r.DbDt ?? new List<float>(),
                    r.Std ?? new List<float>(),
                    r.Filtered,
                    maps.GroupingByRawId.TryGetValue(r.RawDataId, out var grouping) ? grouping.Key : null,
                    r.TxCurrent);
            })
            .ToList();

    // For every selected curve, picks the opposite-moment curve of the same
    // grouping nearest to it in time (ties toward the lower raw_data_id).
    private async Task<List<RawCurveRow>> ResolveMomentCounterpartsAsync(
        int projectId,
        IReadOnlyList<RawCurveRow> selectedRows,
        ProjectStackMaps maps)
    {
        var chosen = new List<RawCurveRow>();

        var selectedGroups = new HashSet<StationGrouping>();
        foreach (var row in selectedRows)
        {
            if (maps.GroupingByRawId.TryGetValue(row.RawDataId, out var grouping))
                selectedGroups.Add(grouping);
        }
        // Returns without a query when no selected curve is listed by any stack.
        if (selectedGroups.Count == 0)
            return chosen;

        var pooledRawIds = maps.GroupingByRawId
            .Where(kv => selectedGroups.Contains(kv.Value) && !selectedRows.Any(s => s.RawDataId == kv.Key))
            .Select(kv => kv.Key)
            .ToList();
        if (pooledRawIds.Count == 0)
            return chosen;

        // Candidates are grouped by their grouping, so each selected row only compares curves of
        // its own grouping.
        var candidatesByGroup = (await LoadRawCurveRowsAsync(projectId, pooledRawIds))
            .Where(c => maps.GroupingByRawId.ContainsKey(c.RawDataId))
            .GroupBy(c => maps.GroupingByRawId[c.RawDataId])
            .ToDictionary(g => g.Key, g => g.ToList());

        var chosenIds = new HashSet<long>();

        foreach (var row in selectedRows)
        {
            if (!maps.GroupingByRawId.TryGetValue(row.RawDataId, out var grouping)
                || !candidatesByGroup.TryGetValue(grouping, out var candidates))
                continue;

            var counterpart = candidates
                .Where(c => c.Moment != row.Moment)
                .OrderBy(c => Math.Abs((c.UtmTime - row.UtmTime).Ticks))
                .ThenBy(c => c.RawDataId)
                .FirstOrDefault();
            // Adds a counterpart once, even when several selected rows choose it.
            if (counterpart != null && chosenIds.Add(counterpart.RawDataId))
                chosen.Add(counterpart);
        }

        return chosen;
    }

    // Raw-id lists of the project's stacks: from the snapshot in cached mode,
    // otherwise a projected database read.
    private async Task<List<StationStackRawIds>> LoadStackRawIdsAsync(int projectId)
    {
        if (!_cachingEnabled)
        {
            return await MaterializeAsync(
                _db.Query<StationStackTable>()
                    .Where(s => s.ProjectId == projectId)
                    .Select(s => new StationStackRawIds(
                        s.StationId, s.FileId,
                        s.LineId, s.LineNumber,
                        s.StationNumber, s.UsedRawIds)));
        }

        var snapshot = await LoadProjectStackSnapshotAsync(projectId);
        // Builds a new projection list on each call, so callers can change it without touching the
        // snapshot.
        return snapshot.Rows.Select(ToRawIdsProjection).ToList();
    }

    // SQLite filters by raw id in the query; other providers load the
    // project's rows and filter in memory. Only the curve columns are kept.
    private async Task<List<RawCurveRow>> LoadRawCurveRowsAsync(int projectId, IReadOnlyList<long> rawIds)
    {
        // Returns without a query when no ids are given.
        if (rawIds.Count == 0)
            return [];

        var query = _db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId);

        if (IsSQLiteProvider(query.Provider))
        {
            return await query
                .Where(r => rawIds.Contains(r.RawDataId))
                .Select(r => new RawCurveRow(
                    r.RawDataId, r.TransmitterMoment, r.UtmTime, r.dBdt, r.Std, r.Filtered, r.TxCurrent))
                .ToListAsync();
        }

        // Non-SQLite providers load every raw_data row of the project, curves included, and filter
        // afterwards. The cost grows with project size, not with the selection.
        return query.ToList()
            .Where(r => rawIds.Contains(r.RawDataId))
            .Select(r => new RawCurveRow(
                r.RawDataId, r.TransmitterMoment, r.UtmTime, r.dBdt, r.Std, r.Filtered, r.TxCurrent))
            .ToList();
    }

    /// <summary>
    /// Awaits only for the SQLite provider; every other provider runs synchronously on the calling
    /// thread.
    /// </summary>
    private static async Task<List<T>> MaterializeAsync<T>(IQueryable<T> query)
    {
        if (IsSQLiteProvider(query.Provider))
            return await query.ToListAsync();

        return query.ToList();
    }

    private static bool IsSQLiteProvider(IQueryProvider provider)
    {
        var providerType = provider.GetType();
        // Matches only when the provider's runtime type is a constructed SQLiteProvider<T>,
        // whatever T is.
        return providerType.IsGenericType && providerType.GetGenericTypeDefinition() == typeof(SQLiteProvider<>);
    }

    public ProtocolTiming? GetProtocolTiming(int projectId)
    {
        // Uses the protocol most recently imported for the project. It returns null when the
        // project has none.
        var row = _db.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .OrderByDescending(p => p.ImportedAt)
            .FirstOrDefault();

        return row == null
            ? null
            : new ProtocolTiming(row.LowMomentGateOpenTimes, row.LowMomentGateCloseTimes, row.HighMomentGateOpenTimes, row.HighMomentGateCloseTimes);
    }

    public IReadOnlyDictionary<MomentType, double> GetTargetCurrents(int projectId)
    {
        // Per-moment TX targets from the latest protocol (array index =
        // MomentType ordinal). Non-positive, non-finite or absent targets
        // are omitted.
        var row = _db.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .OrderByDescending(p => p.ImportedAt)
            .FirstOrDefault();

        var currents = new Dictionary<MomentType, double>();
        foreach (var moment in new[] { MomentType.Low, MomentType.High })
        {
            // Uses the enum's numeric value as the list index. Example: TargetCurrents [2.5, 0]
            // gives an entry of 2.5 for the moment with value 0, and none for value 1 because 0 is
            // not positive.
            var index = (int)moment;
            // With no protocol row the result is an empty dictionary.
            var targetCurrents = row?.TargetCurrents;
            if (targetCurrents != null && index < targetCurrents.Count
                && double.IsFinite(targetCurrents[index]) && targetCurrents[index] > 0)
            {
                currents[moment] = targetCurrents[index];
            }
        }

        return currents;
    }

    public IReadOnlyList<long> GetStationIdsForLine(int projectId, int lineNumber, MomentType? moment = null)
    {
        // Looks the line up by project and line number. If there is no such line, no stations are
        // returned.
        var lineRow = _db.Query<LineTable>()
            .FirstOrDefault(l => l.ProjectId == projectId && l.LineNumber == lineNumber);

        if (lineRow == null)
            return Array.Empty<long>();

        // Member stations of the configured line take precedence; otherwise
        // the stacks tagged with the line's id are used.
        if (lineRow.ConfigLineId is { } configLineId)
        {
            var memberStationIds = _db.Query<LineStationTable>()
                .Where(m => m.ProjectId == projectId && m.ConfigLineId == configLineId)
                .ToList()
                .OrderBy(m => m.OrderIndex)
                .ThenBy(m => m.StationId)
                .Select(m => m.StationId)
                .ToHashSet();

            // A configured line without members yields nothing; it does not fall back to the
            // line-id match below.
            if (memberStationIds.Count == 0)
                return Array.Empty<long>();

            // All project stack rows are loaded and filtered in memory against the member set.
            var memberRows = _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId)
                .ToList()
                .Where(s => memberStationIds.Contains(s.StationId));

            if (moment.HasValue)
                memberRows = memberRows.Where(r => r.TransmitterMoment == moment.Value);

            // Deduplicates because a station can have a row for each moment when no moment is
            // given.
            return memberRows.Select(r => r.StationId).Distinct().ToList();
        }

        var rows = _db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId)
            .ToList();

        if (moment.HasValue)
        {
            var dbMoment = moment.Value;
            rows = rows.Where(r => r.TransmitterMoment == dbMoment).ToList();
        }

        // Rows without a line id never match on this path.
        return rows
            .Where(r => r.LineId.HasValue && r.LineId.Value == lineRow.LineId)
            .Select(r => r.StationId)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// (fileId, lineKey, stationNumber) identity of a line-station; the line
    /// key falls back to -(line_number + 1) when a row has no line_id.
    /// </summary>
    private readonly struct StationGrouping : IEquatable<StationGrouping>
    {
        /// <summary>
        /// Two stacks belong to the same station grouping exactly when all three values are equal.
        /// </summary>
        public StationGrouping(long fileId, long lineKey, int stationNumber)
        {
            FileId = fileId;
            LineKey = lineKey;
            StationNumber = stationNumber;
        }

        public long FileId { get; }
        public long LineKey { get; }
        public int StationNumber { get; }

        /// <summary>
        /// Example: file 2, line number 4 with no line id and station 7 gives "2:-5:7".
        /// </summary>
        public string Key => $"{FileId}:{LineKey}:{StationNumber}";

        public static StationGrouping FromRow(StationStackTable row) =>
            From(row.FileId, row.LineId, row.LineNumber, row.StationNumber);

        public static StationGrouping FromRow(StationStackRawIds row) =>
            From(row.FileId, row.LineId, row.LineNumber, row.StationNumber);

        /// <summary>
        /// The fallback turns line number 0 into -1 and 4 into -5, so a key from a line number
        /// stays off 0 and never equals a non-negative line id. The 1L keeps the sum in long, so
        /// int.MaxValue does not overflow.
        /// </summary>
        private static StationGrouping From(long fileId, long? lineId, int lineNumber, int stationNumber) =>
            new(fileId, lineId ?? -(lineNumber + 1L), stationNumber);

        public bool Equals(StationGrouping other) =>
            FileId == other.FileId && LineKey == other.LineKey && StationNumber == other.StationNumber;

        public override bool Equals(object? obj) => obj is StationGrouping other && Equals(other);

        /// <summary>
        /// XOR-ing each long with its upper 32 bits folds it into an int, and the results are mixed
        /// with 397. Equal groupings therefore always hash equally, as the dictionaries and hash
        /// sets keyed on this struct need.
        /// </summary>
        public override int GetHashCode() =>
            ((int)(FileId ^ (FileId >> 32)) * 397 ^ (int)(LineKey ^ (LineKey >> 32))) * 397 ^ StationNumber;
    }

    /// <summary>
    /// Column subset of a station_stacks row: the line-station identity
    /// fields and the stored shot list.
    /// </summary>
    private sealed record StationStackRawIds(
        long StationId,
        long FileId,
        long? LineId,
        int LineNumber,
        int StationNumber,
        List<long>? UsedRawIds);

    /// <summary>
    /// Column subset of a raw_data row for raw-data-id lookups: shot
    /// identity, transmitter moment and time.
    /// </summary>
    private readonly record struct RawShotIndex(
        long RawDataId,
        MomentType Moment,
        DateTime UtmTime);

    /// <summary>
    /// Column subset of a raw_data row with the curve fields.
    /// </summary>
    private sealed record RawCurveRow(
        long RawDataId,
        MomentType Moment,
        DateTime UtmTime,
        List<float>? DbDt,
        List<float>? Std,
        List<FilteringReason>? Filtered,
        double TxCurrent);

    /// <summary>
    /// The project-wide cache payload: the materialized station_stacks rows
    /// plus the raw-id grouping indexes derived from them. Invalidation
    /// swaps the whole snapshot.
    /// </summary>
    private sealed class ProjectStackSnapshot
    {
        public required List<StationStackTable> Rows { get; init; }
        public required ProjectStackMaps Maps { get; init; }
    }

    private sealed class ProjectStackMaps
    {
        /// <summary>
        /// Maps a raw id to the grouping of the first stack row that lists it.
        /// </summary>
        public required Dictionary<long, StationGrouping> GroupingByRawId { get; init; }
        /// <summary>
        /// Maps a raw id to the station of that same first row, so it always agrees with
        /// GroupingByRawId.
        /// </summary>
        public required Dictionary<long, long> StationIdByRawId { get; init; }
        /// <summary>
        /// Each raw id appears in at most one grouping's list, in the order the rows were read.
        /// </summary>
        public required Dictionary<StationGrouping, List<long>> RawIdsByGrouping { get; init; }

        /// <summary>
        /// Builds the raw-id-membership indexes over the projection rows;
        /// first occurrence wins when ids repeat across groupings.
        /// </summary>
        public static ProjectStackMaps Build(IEnumerable<StationStackRawIds> projectStacks)
        {
            var groupingByRawId = new Dictionary<long, StationGrouping>();
            var stationIdByRawId = new Dictionary<long, long>();
            var rawIdsByGrouping = new Dictionary<StationGrouping, List<long>>();

            foreach (var row in projectStacks)
            {
                var grouping = StationGrouping.FromRow(row);

                foreach (var rawId in row.UsedRawIds ?? new List<long>())
                {
                    // TryAdd rejects a raw id already seen, and then none of the three maps is
                    // updated. Example: if station 5's Low and High rows both list raw id 9, only
                    // the row read first records it.
                    if (groupingByRawId.TryAdd(rawId, grouping))
                    {
                        stationIdByRawId[rawId] = row.StationId;

                        if (!rawIdsByGrouping.TryGetValue(grouping, out var rawIds))
                        {
                            rawIds = new List<long>();
                            rawIdsByGrouping[grouping] = rawIds;
                        }

                        rawIds.Add(rawId);
                    }
                }
            }

            return new ProjectStackMaps
            {
                GroupingByRawId = groupingByRawId,
                StationIdByRawId = stationIdByRawId,
                RawIdsByGrouping = rawIdsByGrouping
            };
        }
    }

    /// <summary>
    /// Sets or clears the manual filtering flag on the targeted gates of raw
    /// curves or station stacks in one transaction, and reports the stations
    /// whose stacks use any changed raw curve.
    /// </summary>
    public async Task<SoundingFilterMutationResult> ApplyManualFilteringAsync(
        int projectId,
        IReadOnlyCollection<SoundingPointFilterTarget> targets,
        bool disable,
        CancellationToken cancellationToken = default)
    {
        // Empty or null input returns None without opening a transaction.
        if (targets == null || targets.Count == 0)
            return SoundingFilterMutationResult.None;

        // Grouped per source+row+moment so each row is read and written once.
        var grouped = targets
            .GroupBy(t => (t.Source, t.CurveId, t.Moment))
            .ToList();

        // Only raw-curve changes are recorded here; station-stack edits never add impacted
        // stations.
        var updatedRawIds = new HashSet<long>();
        var impactedStationIds = new HashSet<long>();

        await _db.InTransactionAsync("SoundingPlot.ManualFilter", async db =>
        {
            var hadMissingRows = false;
            var hadInvalidTargets = false;

            foreach (var group in grouped)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Item2 is the CurveId, read as a raw-data id or a station id depending on the
                // source.
                var moment = group.Key.Item3;

                // Every source other than RawStack is handled as a station stack, with CurveId
                // taken as the station id.
                if (group.Key.Source == SourceType.RawStack)
                {
                    // CurveId is the raw_data row id for RawStack targets.
                    var rawRow = await db.Query<RawDataTable>()
                        .Where(r => r.ProjectId == projectId
                            && r.RawDataId == group.Key.Item2
                            && r.TransmitterMoment == moment)
                        .FirstOrDefaultAsync(cancellationToken);
                    if (rawRow == null)
                    {
                        hadMissingRows = true;
                        continue;
                    }

                    var rawGateCount = rawRow.dBdt?.Count ?? 0;
                    // A curve without gates is skipped without being flagged invalid, so its
                    // targets do not abort the transaction.
                    if (rawGateCount == 0)
                        continue;

                    // Works on a copy padded with None up to the gate count. Example: three gates
                    // with stored flags [Manual] become [Manual, None, None].
                    var fl = rawRow.Filtered != null
                        ? new List<FilteringReason>(rawRow.Filtered)
                        : new List<FilteringReason>(rawGateCount);
                    while (fl.Count < rawGateCount)
                        fl.Add(FilteringReason.None);

                    var elementChanged = false;
                    foreach (var target in group)
                    {
                        if (target.GateIndex < 0 || target.GateIndex >= rawGateCount)
                        {
                            hadInvalidTargets = true;
                            continue;
                        }

                        var current = fl[target.GateIndex];
                        // Disabling sets Manual and clears Exterior; enabling sets Exterior and
                        // clears Manual. Example: current Manual, enable, gives Exterior, not
                        // None.
                        var updated = disable
                            ? (current | FilteringReason.Manual) & ~FilteringReason.Exterior
                            : (current | FilteringReason.Exterior) & ~FilteringReason.Manual;
                        // A gate already in the target state is skipped. Repeating a request, or
                        // listing one gate twice, leaves the result unchanged and causes no extra
                        // write.
                        if (updated == current)
                            continue;

                        fl[target.GateIndex] = updated;
                        elementChanged = true;
                    }

                    if (elementChanged)
                    {
                        // Writes back only the Filtered column of the row matched by project, id
                        // and moment.
                        await db.UpdateAsync(
                            (RawDataTable r) => r.ProjectId == projectId && r.RawDataId == group.Key.Item2 && r.TransmitterMoment == moment,
                            new { Filtered = fl },
                            cancellationToken);
                        updatedRawIds.Add(group.Key.Item2);
                    }

                    continue;
                }

                var stationId = group.Key.Item2;

                var element = await db.Query<StationStackTable>()
                    .Where(s => s.ProjectId == projectId
                        && s.StationId == stationId
                        && s.TransmitterMoment == moment)
                    .FirstOrDefaultAsync(cancellationToken);
                if (element == null)
                {
                    hadMissingRows = true;
                    continue;
                }

                var gateCount = element.dBdt?.Count ?? 0;
                if (gateCount == 0)
                    continue;

                // Same copy-and-pad as for raw curves, so the stored list is replaced only when a
                // gate changed.
                var fs = element.Filtered != null
                    ? new List<FilteringReason>(element.Filtered)
                    : new List<FilteringReason>(gateCount);
                while (fs.Count < gateCount)
                    fs.Add(FilteringReason.None);

                var stackChanged = false;
                foreach (var target in group)
                {
                    if (target.GateIndex < 0 || target.GateIndex >= gateCount)
                    {
                        hadInvalidTargets = true;
                        continue;
                    }

                    var current = fs[target.GateIndex];
                    // The same flag rule as for raw curves applies to station-stack gates.
                    var updated = disable
                        ? (current | FilteringReason.Manual) & ~FilteringReason.Exterior
                        : (current | FilteringReason.Exterior) & ~FilteringReason.Manual;
                    if (updated == current)
                        continue;

                    fs[target.GateIndex] = updated;
                    stackChanged = true;
                }

                if (stackChanged)
                {
                    await db.UpdateAsync(
                        (StationStackTable s) => s.ProjectId == projectId && s.StationId == stationId && s.TransmitterMoment == moment,
                        new { Filtered = fs },
                        cancellationToken);
                }
            }

            // Missing rows or out-of-range gates roll the whole transaction back.
            if (hadMissingRows || hadInvalidTargets)
            {
                throw new InvalidOperationException(
                    $"Manual filtering update did not apply cleanly (missingRows={hadMissingRows}, invalidTargets={hadInvalidTargets}).");
            }

            if (updatedRawIds.Count == 0)
                return;

            // Station stacks near the changed raw curves whose shot lists
            // contain any of them are reported as impacted.
            var coordinateQuery = db.Query<RawDataTable>()
                .Where(r => r.ProjectId == projectId && updatedRawIds.Contains(r.RawDataId))
                .Select(r => new { r.GlobalProfileCoordinate });

            var rawCoordinates = IsSQLiteProvider(coordinateQuery.Provider)
                ? await coordinateQuery.ToListAsync(cancellationToken)
                : coordinateQuery.ToList();

            if (rawCoordinates.Count == 0)
                return;

            var minCoord = rawCoordinates.Min(r => r.GlobalProfileCoordinate) - GpcTolerance;
            var maxCoord = rawCoordinates.Max(r => r.GlobalProfileCoordinate) + GpcTolerance;
            var stackQuery = db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId
                    && s.GlobalProfileCoordinate >= minCoord
                    && s.GlobalProfileCoordinate <= maxCoord);

            var stationRows = IsSQLiteProvider(stackQuery.Provider)
                ? await stackQuery.ToListAsync(cancellationToken)
                : stackQuery.ToList();

            foreach (var row in stationRows)
            {
                // A stack without a shot list cannot use any changed curve.
                var usedIds = row.UsedRawIds ?? [];
                if (usedIds.Any(updatedRawId => updatedRawIds.Contains(updatedRawId)))
                    impactedStationIds.Add(row.StationId);
            }
        }, default);

        if (impactedStationIds.Count == 0)
            return SoundingFilterMutationResult.None;

        // Reports each impacted station once.
        return new SoundingFilterMutationResult(impactedStationIds.ToArray());
    }

    /// <summary>
    /// Combines the given relative STD fraction into the stored STD of the
    /// targeted station-stack gates, in one transaction.
    /// </summary>
    public async Task AddStdToStationGatesAsync(
        int projectId,
        IReadOnlyCollection<SoundingStdTarget> targets,
        double stdFraction,
        CancellationToken cancellationToken = default)
    {
        // Empty or null input returns without opening a transaction or logging.
        if (targets == null || targets.Count == 0)
            return;

        // One read and write per station row and moment.
        var grouped = targets
            .GroupBy(t => (t.StationId, t.Moment))
            .ToList();

        await _db.InTransactionAsync("SoundingPlot.AddStd", async db =>
        {
            var hadMissingRows = false;
            var hadInvalidTargets = false;

            foreach (var group in grouped)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var stationId = group.Key.StationId;
                var moment = group.Key.Moment;

                var row = await db.Query<StationStackTable>()
                    .Where(s => s.ProjectId == projectId && s.StationId == stationId && s.TransmitterMoment == moment)
                    .FirstOrDefaultAsync(cancellationToken);

                if (row is null)
                {
                    hadMissingRows = true;
                    continue;
                }

                // The gate count comes from dBdt, not from the stored STD.
                var gateCount = row.dBdt?.Count ?? 0;
                if (gateCount == 0)
                    continue;

                // A missing or empty STD list starts as zeros padded to the gate count. An
                // existing list is copied, so the row's own list is not modified.
                var newStd = row.Std is { Count: > 0 } existing
                    ? existing.ToList()
                    : new List<float>(gateCount);
                while (newStd.Count < gateCount)
                    newStd.Add(0f);

                var changed = false;
                foreach (var target in group)
                {
                    if (target.GateIndex < 0 || target.GateIndex >= newStd.Count)
                    {
                        hadInvalidTargets = true;
                        continue;
                    }

                    var original = newStd[target.GateIndex];
                    // A gate listed twice in one request is combined twice, because each target
                    // applies the fraction to the value already updated.
                    var combined = (float)RelativeStdMath.Combine(original, stdFraction);
                    // Combined values equal to the stored one are not counted as a change, so a
                    // group with nothing changed is never written.
                    if (combined == original)
                        continue;

                    newStd[target.GateIndex] = combined;
                    changed = true;
                }

                if (!changed)
                    continue;

                await db.UpdateAsync(
                    (StationStackTable s) => s.ProjectId == projectId && s.StationId == stationId && s.TransmitterMoment == moment,
                    new { Std = newStd },
                    cancellationToken);
            }

            // Missing rows or out-of-range gates roll the whole transaction back.
            if (hadMissingRows || hadInvalidTargets)
            {
                throw new InvalidOperationException(
                    $"STD update did not apply cleanly (missingRows={hadMissingRows}, invalidTargets={hadInvalidTargets}).");
            }
        }, default);

        // Reached only when the transaction did not throw. GateCount is the number of requested
        // targets, including unchanged and duplicate gates, and CurveCount is the number of
        // station and moment groups.
        _logger?.LogInformation("Added standard deviation {StdFraction} to {GateCount} gates on {CurveCount} station curves of project {ProjectId}",
            stdFraction, targets.Count, grouped.Count, projectId);
    }
}
