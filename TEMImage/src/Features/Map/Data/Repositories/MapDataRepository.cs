/*
 * Loads map coordinates for each project from the station-stack and raw-data tables, caches them
 * per project, and computes fingerprints that summarise the rows behind them. Each cache entry is
 * tagged with a generation counter read before its query. Database change subscriptions and
 * CheckProjects bump these counters and drop entries, so a result built against an older
 * generation misses on the next lookup. A project-to-EPSG map, filled from the projects table,
 * supplies the coordinate system for every coordinate built. Fingerprints come either from an
 * in-memory accumulator while rows are read or from one SQL aggregate query over the same row
 * filter.
 */
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.Map.Data.Repositories;

public class MapDataRepository : IMapDataRepository
{
  private readonly IDatabaseService _databaseService;
  private readonly ILogger<MapDataRepository> _logger;
  private const string MapRepositorySource = nameof(MapDataRepository);
  /// <summary>
  /// Per-project station results, valid only while their stored generation equals
  /// _stationGeneration.
  /// </summary>
  private readonly ConcurrentDictionary<long, CachedCoordinates> _stationStackCache = new();
  private readonly ConcurrentDictionary<long, CachedCoordinates> _rawStackCache = new();
  /// <summary>
  /// Project id to EPSG code, rebuilt by CheckProjects; an empty map triggers a reload before
  /// fetches.
  /// </summary>
  private readonly ConcurrentDictionary<long, int> _projectEPSG = new();
  /// <summary>
  /// Shared across all projects, so any increment makes every cached entry of that kind stale at
  /// the next lookup.
  /// </summary>
  private long _stationGeneration;
  private long _rawGeneration;

  public MapDataRepository(
      IDatabaseService databaseService,
      ILogger<MapDataRepository> logger)
  {
    _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
    _logger = logger;

    // Projects changes resync the EPSG map, while a stack-table change invalidates only its own
    // cache, for every project.
    _databaseService.SubscribeToChanges<ProjectsTable>(MapRepositorySource, CheckProjects, TEMImage.Shared.Database.Types.SubscriptionPriority.CacheInvalidation);
    _databaseService.SubscribeToChanges<StationStackTable>(MapRepositorySource, () => InvalidateCache(null, true, false), TEMImage.Shared.Database.Types.SubscriptionPriority.CacheInvalidation);
    _databaseService.SubscribeToChanges<RawDataTable>(MapRepositorySource, () => InvalidateCache(null, false, true), TEMImage.Shared.Database.Types.SubscriptionPriority.CacheInvalidation);
  }

  /// <summary>
  /// Because the EPSG map is emptied, the next fetch calls CheckProjects before reading
  /// coordinates.
  /// </summary>
  public void InvalidateAllCaches()
  {
    InvalidateCache(null, true, true);
    _projectEPSG.Clear();
  }

  /// <summary>
  /// Observers hear only about in-place table changes; a callback with databaseChanged true is not
  /// forwarded. The returned handle removes both subscriptions, so the same delegate instances are
  /// kept for unsubscribing.
  /// </summary>
  public IDisposable SubscribeToCoordinateChanges(Action<CoordinateSource> onChanged)
  {
    ArgumentNullException.ThrowIfNull(onChanged);

    // Observers run at interface priority, after the cache invalidation subscriptions.
    Action<bool> StationCallback = databaseChanged =>
    {
      if (!databaseChanged)
        onChanged(CoordinateSource.StationStackCoordinates);
    };

    Action<bool> RawCallback = databaseChanged =>
    {
      if (!databaseChanged) onChanged(CoordinateSource.RawStackCoordinates);
    };

    _databaseService.SubscribeToChanges<StationStackTable>(MapRepositorySource, StationCallback, TEMImage.Shared.Database.Types.SubscriptionPriority.UserInterface);
    _databaseService.SubscribeToChanges<RawDataTable>(MapRepositorySource, RawCallback, TEMImage.Shared.Database.Types.SubscriptionPriority.UserInterface);

    return new DisposableAction(() =>
    {
      _databaseService.UnsubscribeToChanges<StationStackTable>(MapRepositorySource, StationCallback);
      _databaseService.UnsubscribeToChanges<RawDataTable>(MapRepositorySource, RawCallback);
    });
  }


  /// <summary>
  /// On a database change everything is cleared first; then, when connected, the EPSG map is
  /// resynced with the projects table: vanished projects are removed, new ones added, and changed
  /// codes replaced, each removal or change invalidating caches.
  /// </summary>
  private void CheckProjects(bool databaseChanged)
  {
    if (databaseChanged)
    {
      _projectEPSG.Clear();
      InvalidateCache();
    }

    if (!_databaseService.IsConnected) return;

    var projects = _databaseService.Query<ProjectsTable>().ToList();
    var projectIds = projects.Select(p => p.ProjectId).ToHashSet();

    foreach (var stale in _projectEPSG.Keys.Where(id => !projectIds.Contains(id)).ToList())
      if (_projectEPSG.TryRemove(stale, out _)) InvalidateCache(stale);

    // TryAdd fails only for a known project, and only then is the stored code compared; a new
    // project is added without invalidating anything.
    foreach (var project in projects)
      if (!_projectEPSG.TryAdd(project.ProjectId, project.EPSG) &&
          _projectEPSG.TryGetValue(project.ProjectId, out var current) && current != project.EPSG)
      {
        _projectEPSG[project.ProjectId] = project.EPSG;
        InvalidateCache(project.ProjectId);
      }
  }

  /// <summary>
  /// The generation is bumped before entries are removed, so a fetch that read the old generation
  /// and stores its result late still misses next time. With a project id only that entry is freed,
  /// but the global counter still stales every other project.
  /// </summary>
  private void InvalidateCache(long? projectId = null, bool stationStack = true, bool rawStack = true)
  {
    if (stationStack) Interlocked.Increment(ref _stationGeneration);
    if (rawStack) Interlocked.Increment(ref _rawGeneration);

    if (projectId.HasValue)
    {
      if (stationStack) _stationStackCache.TryRemove(projectId.Value, out _);
      if (rawStack) _rawStackCache.TryRemove(projectId.Value, out _);
    }
    else
    {
      if (stationStack) _stationStackCache.Clear();
      if (rawStack) _rawStackCache.Clear();
    }
  }

  /// <summary>
  /// Commutative checksums. Weighted checksums use a key weight cycle so that swapping values
  /// between rows changes the fingerprint even when the unweighted sums stay equal.
  /// </summary>
  private const int FingerprintWeightModulus = 97;

  /// <summary>Build one SQL aggregate list. Coordinates are summed in whole centimetres. Weighted
  /// columns multiply by the key weight.</summary>
  private static string FingerprintSql(string id, string file, string line, string moment,
      string x, string y, string z, string? profile)
  {
    // Metres become whole centimetres truncated toward zero, e.g. 512345.678 gives 51234567,
    // matching the C# cast in FingerprintAccumulator.Add.
    string Q(string value) => $"CAST({value} * 100 AS INTEGER)";
    // Weights run from 1 to 97 for non-negative ids, e.g. id 200 gives 200 % 97 + 1 = 7.
    var weight = $"({id} % {FingerprintWeightModulus} + 1)";
    // The thirteen columns are in the order GetCoordinateFingerprintAsync reads them and
    // CoordinateFingerprint takes them; a null profile yields a constant 0 column.
    return $"""
            COUNT(*), SUM({id}), SUM({file}), SUM(IFNULL({line}, 0)), SUM({moment}),
            SUM({Q(x)}), SUM({Q(y)}), SUM({Q(z)}),
            {(profile is null ? "0" : $"SUM({Q(profile)})")},
            SUM({Q(x)} * {weight}), SUM({Q(y)} * {weight}),
            SUM(IFNULL({line}, 0) * {weight}), SUM({moment} * {weight})
            """;
  }

  /// <summary>COALESCE over the columns named by the property's Coalesce attribute.</summary>
  private static string CoalesceSql(string tableAlias, string propertyName)
  {
    // Requires the property to exist and carry a CoalesceAttribute, otherwise the null-forgiving
    // dereference throws during static initialisation. Unset columns are dropped by OfType, so
    // between one and four columns are coalesced.
    var attribute = typeof(StationStackTable).GetProperty(propertyName)!
        .GetCustomAttribute<CoalesceAttribute>()!;
    var columns = string.Join(", ", (new[] { attribute.Column1, attribute.Column2,
        attribute.Column3, attribute.Column4 }.OfType<string>()).Select(column => $"{tableAlias}.{column}"));
    return $"COALESCE({columns})";
  }

  /// <summary>
  /// Rows of a project's station stack. A station is left out when every entry of its filter
  /// list has the acceptance bit set.
  /// </summary>
  private static readonly string StationRowsSql =
    $"""
     FROM {typeof(StationStackTable).TableName()} AS s
     WHERE s.{nameof(StationStackTable.ProjectId)} = @projectId
       AND (IFNULL(json_array_length(s.{nameof(StationStackTable.Filtered)}), 0) = 0
            OR EXISTS (SELECT 1 FROM json_each(s.{nameof(StationStackTable.Filtered)}) AS gate
                       WHERE (gate.value & {1024}) = 0))
     """;

  private static readonly string RawRowsSql =
    $"""
     FROM {typeof(RawDataTable).TableName()} AS r
     WHERE r.{nameof(RawDataTable.ProjectId)} = @projectId
     """;

  /// <summary>
  /// Must stay above StationFingerprintSql, since static initialisers run in textual order and a
  /// not-yet-set field would interpolate as an empty string.
  /// </summary>
  private static readonly string StationElevationSql =
    CoalesceSql("s", nameof(StationStackTable.Elevation));

  private static readonly string StationFingerprintSql = FingerprintSql(
      "s.StationId", "s.FileId", "s.LineId", "s.TransmitterMoment", "s.UtmX", "s.UtmY", StationElevationSql, null);

  /// <summary>
  /// Unlike the station variant, Z comes straight from UtmZ and the profile coordinate is summed
  /// too.
  /// </summary>
  private static readonly string RawFingerprintSql = FingerprintSql(
      "r.RawDataId", "r.FileId", "r.LineId", "r.TransmitterMoment", "r.UtmX", "r.UtmY", "r.UtmZ",
      "r.GlobalProfileCoordinate");

  /// <summary>
  /// The generation is read before the query, so an invalidation during the read leaves the stored
  /// result already stale.
  /// </summary>
  private async Task<ProjectCoordinates> FetchStationMapCoordinates(long projectId)
  {
    var generation = Interlocked.Read(ref _stationGeneration);
    if (_stationStackCache.TryGetValue(projectId, out var cached) && cached.Generation == generation)
      return cached.Coordinates;

    // Loads the EPSG map if empty; a project still missing from it gets EPSG 0 below.
    if (_projectEPSG.Count == 0) CheckProjects(false);

    using IDisposable lockHandle = await _databaseService.LockTableAsync<StationStackTable>();
    using var command = _databaseService.CreateCommand();
    command.CommandText =
      $"""
       SELECT s.{nameof(StationStackTable.StationId)}, s.{nameof(StationStackTable.FileId)},
              s.{nameof(StationStackTable.LineId)}, s.{nameof(StationStackTable.TransmitterMoment)},
              s.{nameof(StationStackTable.UtmX)}, s.{nameof(StationStackTable.UtmY)}, {StationElevationSql}
       {StationRowsSql}
       ORDER BY s.{nameof(StationStackTable.StationId)}
       """;
    command.Parameters.AddWithValue("@projectId", projectId);

    var coordinates = new List<MapCoordinate>();
    // Rows sharing file and position collapse into one dot; a high-moment row replaces a
    // non-high one. Every row still counts towards the fingerprint.
    var dotByPosition = new Dictionary<(long FileId, double UtmX, double UtmY), int>();
    var fingerprint = new FingerprintAccumulator();
    var epsg = _projectEPSG.GetValueOrDefault(projectId, 0);
    await using var reader = await command.ExecuteReaderAsync();
    while (await reader.ReadAsync())
    {
      var stationId = reader.GetInt64(0);
      var fileId = reader.GetInt64(1);
      long? lineId = reader.IsDBNull(2) ? null : reader.GetInt64(2);
      var moment = (MomentType)reader.GetInt32(3);
      var x = reader.GetDouble(4); var y = reader.GetDouble(5); var z = reader.GetDouble(6);
      fingerprint.Add(stationId, fileId, lineId, moment, x, y, z, 0);
      // A null line id becomes 0, and the project id is narrowed to int.
      var mapCoordinate = new MapCoordinate(x, y, z, epsg, stationId,
          lineId.HasValue ? (int)lineId.Value : 0, CoordinateSource.StationStackCoordinates,
          (int)projectId, GetDefaultStationStackCustomization(moment), moment);
      // The first row at a position fixes the dot's index; later rows replace it only when they
      // upgrade a non-High dot to High. With rows ordered by StationId, for stations 5 (Low) and 9
      // (High) at one spot station 9 is shown, and among several High rows the lowest id stays.
      if (!dotByPosition.TryGetValue((fileId, x, y), out var dotIndex))
      {
        dotByPosition.Add((fileId, x, y), coordinates.Count);
        coordinates.Add(mapCoordinate);
      }
      else if (coordinates[dotIndex].Moment != MomentType.High && moment == MomentType.High)
      {
        coordinates[dotIndex] = mapCoordinate;
      }
    }

    var result = new ProjectCoordinates(coordinates, fingerprint.ToFingerprint());
    // Stored under the generation read at entry, not the current one.
    _stationStackCache[projectId] = new CachedCoordinates(generation, result);
    return result;
  }

  private readonly record struct RawMapRow(
      long RawDataId, long? LineId, MomentType TransmitterMoment, double UtmX, double UtmY, double UtmZ);

  /// <summary>Identifies one acquisition: the file plus its profile coordinate when that is set,
  /// otherwise the file plus GPS time and UTM position.</summary>
  private readonly record struct RawMapAcquisitionKey(
      long FileId, double GlobalProfileCoordinate, DateTime GpsTime, double UtmX, double UtmY)
  {
    /// <summary>
    /// Any non-zero profile coordinate, since double.Epsilon is the smallest positive double, keys
    /// on file plus profile alone, zeroing time and position; e.g. two rows of file 3 at profile
    /// 120.5 collapse even at different GPS times. A zero profile keys on file, time and exact
    /// position.
    /// </summary>
    public static RawMapAcquisitionKey For(
        long fileId, double globalProfileCoordinate, DateTime gpsTime, double utmX, double utmY) =>
        Math.Abs(globalProfileCoordinate) > double.Epsilon
        ? new RawMapAcquisitionKey(fileId, globalProfileCoordinate, default, 0, 0)
        : new RawMapAcquisitionKey(fileId, 0, gpsTime, utmX, utmY);
  }

  private async Task<ProjectCoordinates> FetchRawMapCoordinates(long projectId)
  {
    var generation = Interlocked.Read(ref _rawGeneration);
    if (_rawStackCache.TryGetValue(projectId, out var cached) && cached.Generation == generation)
      return cached.Coordinates;

    if (_projectEPSG.Count == 0) CheckProjects(false);

    // One row per acquisition; the higher transmitter moment wins.
    var coordinates = new Dictionary<RawMapAcquisitionKey, RawMapRow>();
    var fingerprint = new FingerprintAccumulator();

    using (await _databaseService.LockTableAsync<RawDataTable>())
    using (var command = _databaseService.CreateCommand())
    {
      // GPS time is selected only when the profile coordinate is 0, the only case where the key
      // uses it; otherwise it reads as NULL.
      command.CommandText =
        $"""
         SELECT r.{nameof(RawDataTable.RawDataId)}, r.{nameof(RawDataTable.FileId)}, r.{nameof(RawDataTable.LineId)},
                r.{nameof(RawDataTable.TransmitterMoment)}, r.{nameof(RawDataTable.GlobalProfileCoordinate)},
                r.{nameof(RawDataTable.UtmX)}, r.{nameof(RawDataTable.UtmY)}, r.{nameof(RawDataTable.UtmZ)},
                CASE WHEN r.{nameof(RawDataTable.GlobalProfileCoordinate)} = 0 THEN r.{nameof(RawDataTable.GpsTime)} END
         {RawRowsSql}
         ORDER BY r.{nameof(RawDataTable.RawDataId)}
         """;
      command.Parameters.AddWithValue("@projectId", projectId);
      await using var reader = await command.ExecuteReaderAsync();
      while (await reader.ReadAsync())
      {
        var row = new RawMapRow(reader.GetInt64(0), reader.IsDBNull(2) ? null : reader.GetInt64(2),
            (MomentType)reader.GetInt32(3), reader.GetDouble(5), reader.GetDouble(6), reader.GetDouble(7));
        var fileId = reader.GetInt64(1);
        var profile = reader.GetDouble(4);
        fingerprint.Add(row.RawDataId, fileId, row.LineId, row.TransmitterMoment, row.UtmX, row.UtmY, row.UtmZ, profile);
        // NULL or an unparseable string gives default(DateTime), so such rows share a key on time.
        var time = reader.IsDBNull(8) ? default : ParseStoredDateTime(reader.GetString(8));
        var key = RawMapAcquisitionKey.For(fileId, profile, time, row.UtmX, row.UtmY);
        // The strict comparison keeps the earlier row, which has the lower RawDataId, when moments
        // tie; moments compare by their enum values.
        if (!coordinates.TryGetValue(key, out var existing) || row.TransmitterMoment > existing.TransmitterMoment)
          coordinates[key] = row;
      }
    }

    var epsg = _projectEPSG.GetValueOrDefault(projectId, 0);
    // Dictionary order is not relied on; the surviving rows are sorted back into RawDataId order.
    var result = new ProjectCoordinates(coordinates.Values.OrderBy(rd => rd.RawDataId).Select(rd =>
        new MapCoordinate(rd.UtmX, rd.UtmY, rd.UtmZ, epsg, rd.RawDataId,
        rd.LineId.HasValue ? (int)rd.LineId.Value : 0, CoordinateSource.RawStackCoordinates,
        (int)projectId, GetDefaultRawStackCustomization(rd.TransmitterMoment), rd.TransmitterMoment)).ToList(),
        fingerprint.ToFingerprint());
    _rawStackCache[projectId] = new CachedCoordinates(generation, result);
    return result;
  }

  /// <summary>
  /// Treats the stored text as UTC and returns a UTC-kind value.
  /// </summary>
  private static DateTime ParseStoredDateTime(string stored) =>
      DateTime.TryParse(stored, CultureInfo.InvariantCulture,
          DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
          ? parsed : default;

  /// <summary>
  /// A given project id dispatches to the cached per-project fetch; any other source type throws.
  /// </summary>
  private async Task<IEnumerable<MapCoordinate>> FetchMapCoordinates(long? projectId, SourceType sourceType)
  {
    if (projectId.HasValue)
    {
      return sourceType switch
      {
        SourceType.StationStack => (await FetchStationMapCoordinates(projectId.Value)).Coordinates,
        SourceType.RawStack => (await FetchRawMapCoordinates(projectId.Value)).Coordinates,
        _ => throw new ArgumentOutOfRangeException(nameof(sourceType), sourceType, null),
      };
    }

    var coordinates = new List<MapCoordinate>();
    // Each recursive call passes one id and so takes the per-project branch, reusing its cache.
    if (_projectEPSG.Count == 0) CheckProjects(false);
    // With no project id, every project known to the EPSG map is loaded in turn; the map is
    // loaded first when it is empty.
    foreach (var id in _projectEPSG.Keys)
      coordinates.AddRange(await FetchMapCoordinates(id, sourceType));
    return coordinates;
  }

  public async Task<IEnumerable<MapCoordinate>> GetStationStackCoordinatesAsync() =>
      await FetchMapCoordinates(null, SourceType.StationStack);

  public async Task<IEnumerable<MapCoordinate>> GetStationStackCoordinatesByProjectAsync(long projectId) =>
      await FetchMapCoordinates(projectId, SourceType.StationStack);

  public async Task<IEnumerable<MapCoordinate>> GetRawStackCoordinatesByProjectAsync(long projectId) =>
      await FetchMapCoordinates(projectId, SourceType.RawStack);


  /// <summary>
  /// Every source other than raw coordinates is served from the station stack.
  /// </summary>
  public Task<ProjectCoordinates> GetProjectCoordinatesAsync(long projectId, CoordinateSource source) =>
      source == CoordinateSource.RawStackCoordinates
          ? FetchRawMapCoordinates(projectId)
          : FetchStationMapCoordinates(projectId);

  /// <summary>
  /// Recomputes the fingerprint in SQL without reading rows, so callers can compare it with a
  /// cached ProjectCoordinates fingerprint cheaply.
  /// </summary>
  public async Task<CoordinateFingerprint> GetCoordinateFingerprintAsync(
      long projectId, CoordinateSource source)
  {
    using IDisposable lockHandle = source == CoordinateSource.RawStackCoordinates
        ? await _databaseService.LockTableAsync<RawDataTable>()
        : await _databaseService.LockTableAsync<StationStackTable>();
    using var command = _databaseService.CreateCommand();

    command.CommandText = source == CoordinateSource.RawStackCoordinates
        ? $"SELECT {RawFingerprintSql} {RawRowsSql}"
        : $"SELECT {StationFingerprintSql} {StationRowsSql}";
    command.Parameters.AddWithValue("@projectId", projectId);

    await using var reader = await command.ExecuteReaderAsync();
    // An aggregate query without GROUP BY always returns one row, so the result of ReadAsync is
    // not checked.
    await reader.ReadAsync();
    // SUM over no rows is NULL, so an empty project gives all thirteen values 0, COUNT included.
    long Value(int ordinal) => reader.IsDBNull(ordinal) ? 0 : reader.GetInt64(ordinal);
    return new CoordinateFingerprint(
        Value(0), Value(1), Value(2), Value(3), Value(4), Value(5), Value(6), Value(7), Value(8),
        Value(9), Value(10), Value(11), Value(12));
  }

  /// <summary>
  /// Reads only the current EPSG map without refreshing it; unknown projects and codes of 0 or
  /// below give null.
  /// </summary>
  public async Task<int?> GetProjectEpsgAsync(long projectId) =>
      _projectEPSG.TryGetValue(projectId, out var epsg) && epsg > 0 ? epsg : null;

  /// <summary>
  /// Mirrors the SQL aggregate column by column while rows are read; it is a mutable struct held in
  /// a local, so Add updates that local in place.
  /// </summary>
  private struct FingerprintAccumulator
  {
    private long _count, _ids, _files, _lines, _moments, _x, _y, _z, _profile;
    private long _weightedX, _weightedY, _weightedLine, _weightedMoment;

    public void Add(long id, long fileId, long? lineId, MomentType moment, double x, double y,
        double z, double profile)
    {
      // Same weight as the SQL expression, so swapping X values between two rows with different
      // weights changes _weightedX even though _x is unchanged.
      var weight = id % FingerprintWeightModulus + 1;
      var line = lineId ?? 0;
      // The cast truncates toward zero like SQLite's CAST to INTEGER, keeping both fingerprints in
      // whole centimetres.
      var xi = (long)(x * 100.0);
      var yi = (long)(y * 100.0);
      var momentValue = (int)moment;
      _count++;
      _ids += id;
      _files += fileId;
      _lines += line;
      _moments += momentValue;
      _x += xi;
      _y += yi;
      _z += (long)(z * 100.0);
      _profile += (long)(profile * 100.0);
      _weightedX += xi * weight;
      _weightedY += yi * weight;
      _weightedLine += line * weight;
      _weightedMoment += (long)momentValue * weight;
    }

    public readonly CoordinateFingerprint ToFingerprint() => new(
        _count, _ids, _files, _lines, _moments, _x, _y, _z, _profile,
        _weightedX, _weightedY, _weightedLine, _weightedMoment);
  }

  /// <summary>
  /// Station dots use size 8, raw dots 6; Low moments get a star, every other moment a circle.
  /// </summary>
  private static CustomizationOptions GetDefaultStationStackCustomization(MomentType moment) =>
    new(0, 0, 8, moment == MomentType.Low
        ? CustomizationOptions.SymbolType.Star : CustomizationOptions.SymbolType.Circle);

  private static CustomizationOptions GetDefaultRawStackCustomization(MomentType moment) =>
    new(0, 0, 6, moment == MomentType.Low
        ? CustomizationOptions.SymbolType.Star : CustomizationOptions.SymbolType.Circle);

  /// <summary>
  /// The profile range is half-open: from is included and to excluded, so adjacent ranges do not
  /// share ids.
  /// </summary>
  public async Task<HashSet<long>> GetStationIdsByProfileRangeAsync(long projectId, double from, double to,
      CoordinateSource source) =>
      source == CoordinateSource.RawStackCoordinates
          ? (await _databaseService.Query<RawDataTable>()
              .Where(r => r.ProjectId == projectId && r.GlobalProfileCoordinate >= from && r.GlobalProfileCoordinate < to)
              .Select(r => r.RawDataId)
              .ToListAsync()).ToHashSet()
          : (await _databaseService.Query<StationStackTable>()
              .Where(s => s.ProjectId == projectId && s.GlobalProfileCoordinate >= from && s.GlobalProfileCoordinate < to)
              .Select(s => s.StationId)
              .ToListAsync()).ToHashSet();

  public async Task<HashSet<long>> GetCoordinateIdsByLineAsync(long projectId, long lineId,
      CoordinateSource source, CancellationToken cancellationToken = default)
  {
    // Non-positive ids return an empty set without querying.
    if (projectId <= 0 || lineId <= 0) return [];

    // A line with a configuration resolves its members through that configuration;
    // otherwise rows are matched by the line id itself.
    var line = await _databaseService.Query<LineTable>()
        .FirstOrDefaultAsync(l => l.ProjectId == projectId && l.LineId == lineId, cancellationToken);
    if (line == null) return [];
    // The raw membership lookup filters by configuration line only, while the station lookup also
    // filters by project.
    if (line.ConfigLineId is { } configLineId)
    {
      if (source == CoordinateSource.RawStackCoordinates)
        return (await _databaseService.Query<RawDataLineMembershipTable>()
            .Where(m => m.ConfigLineId == configLineId)
            .Select(m => m.RawDataId)
            .ToListAsync(cancellationToken)).ToHashSet();
      return (await _databaseService.Query<LineStationTable>()
          .Where(m => m.ProjectId == projectId && m.ConfigLineId == configLineId)
          .Select(m => m.StationId)
          .ToListAsync(cancellationToken)).ToHashSet();
    }

    // Without a configuration, rows are matched on the line's own id within the project.
    if (source == CoordinateSource.RawStackCoordinates)
      return (await _databaseService.Query<RawDataTable>()
          .Where(r => r.ProjectId == projectId && r.LineId == line.LineId)
          .Select(r => r.RawDataId).ToListAsync(cancellationToken)).ToHashSet();
    return (await _databaseService.Query<StationStackTable>()
        .Where(s => s.ProjectId == projectId && s.LineId == line.LineId)
        .Select(s => s.StationId).ToListAsync(cancellationToken)).ToHashSet();
  }

  /// <summary>
  /// Pairs a result with the generation that was current when its fetch began.
  /// </summary>
  private readonly record struct CachedCoordinates(long Generation, ProjectCoordinates Coordinates);
}
