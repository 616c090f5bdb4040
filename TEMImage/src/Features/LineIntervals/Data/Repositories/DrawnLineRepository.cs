/*
 * Stores lines drawn on a map as members of a project's single drawn-overlapping line
 * configuration, and can rebuild their station and raw-data memberships later from the stored
 * geometry. A polyline request first selects nearby stations with DrawnLineSelector and serialises
 * the polyline and radius as geometry JSON. It then hands off to AddDrawnLineAsync, which in one
 * InTransactionAsync callback may copy pre-existing lines into an imported partition, finds or
 * creates the drawn configuration, and validates and orders the stations. It then writes the
 * configuration line, the station memberships (with display numbers when station numbers collide),
 * the raw-data memberships projected onto the station path, and a Lines row. The rebuild path
 * reuses the same ordering, collision and membership helpers but writes no new configuration line
 * or Lines row.
 */
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Database;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

/// <summary>
/// Persists and derives the optional drawn map-overlay configuration lines.
/// </summary>
public sealed class DrawnLineRepository : IDrawnLineRepository
{
    /// <summary>
    /// Tag passed as the first argument to InTransactionAsync by both transactional methods.
    /// </summary>
    private const string Source = "LineIntervals";
    /// <summary>
    /// Radius stored in synthesised geometry when the caller's geometry JSON is missing or fails
    /// TryParseGeometry. A later rebuild then reselects only stations within this distance of the
    /// straight segments joining the originally chosen stations.
    /// </summary>
    private const double SynthesisedStrokeRadiusMeters = 0.5;

    private readonly IDatabaseService _db;
    private readonly ILogger<DrawnLineRepository> _logger;

    public DrawnLineRepository(IDatabaseService db, ILogger<DrawnLineRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Produces the JSON shape that TryParseGeometry reads back; the vertices are copied into a new
    /// list for the record.
    /// </summary>
    private static string SerializeGeometry(IReadOnlyList<DrawnLineSelector.Vertex> polyline, double maxDistanceMeters)
    {
        return JsonSerializer.Serialize(new DrawnLineGeometry(polyline.ToList(), maxDistanceMeters));
    }

    /// <summary>
    /// Returns null for blank input, malformed JSON, fewer than two vertices, a negative or
    /// non-finite radius, or any non-finite vertex coordinate. Callers therefore treat every
    /// unusable geometry the same way.
    /// </summary>
    private static DrawnLineGeometry? TryParseGeometry(string? geometryJson)
    {
        if (string.IsNullOrWhiteSpace(geometryJson))
            return null;

        try
        {
            var geometry = JsonSerializer.Deserialize<DrawnLineGeometry>(geometryJson);
            // The property pattern also matches a null geometry or a null Vertices list, so
            // neither reaches the later checks.
            if (geometry?.Vertices is not { Count: >= 2 } ||
                !double.IsFinite(geometry.MaxDistanceMeters) ||
                geometry.MaxDistanceMeters < 0 ||
                !geometry.Vertices.All(v => double.IsFinite(v.X) && double.IsFinite(v.Y)))
            {
                return null;
            }

            return geometry;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores a drawn overlay with its selected stations.
    /// A given original name also preserves the project's existing lines under that name
    /// when no line configuration exists yet.
    /// </summary>
    public Task<DrawnLineCreationResult> AddDrawnLineAsync(
        long projectId,
        string configName,
        IReadOnlyList<DrawnLineSelector.SelectedStation> orderedStations,
        string? geometryJson,
        string? originalConfigName = null,
        CancellationToken ct = default)
    {
        // All argument checks run before InTransactionAsync is called, so invalid input throws
        // without any database work.
        ArgumentNullException.ThrowIfNull(orderedStations);
        if (orderedStations.Count == 0)
            throw new ArgumentException("A drawn line needs at least one station.", nameof(orderedStations));
        if (orderedStations.Any(selection =>
                !double.IsFinite(selection.AlongMeters) || selection.AlongMeters < 0))
        {
            throw new ArgumentException(
                "Drawn-line station coordinates must be finite and non-negative.",
                nameof(orderedStations));
        }
        if (string.IsNullOrWhiteSpace(configName))
            throw new ArgumentException("A configuration name is required.", nameof(configName));

        return _db.InTransactionAsync(Source, async db =>
        {
            // A null name skips the legacy copy entirely. A blank but non-null name reaches
            // PreserveLegacyLinesAsync and throws there, inside the transaction callback.
            if (originalConfigName is not null)
                await PreserveLegacyLinesAsync(db, projectId, originalConfigName, ct);

            // If the project already has a drawn-overlapping configuration, it is reused and
            // configName is ignored.
            var configId = await EnsureDrawnConfigAsync(db, projectId, configName, ct);
            var existing = await db.Query<ConfigLineTable>()
                .Where(l => l.ConfigId == configId)
                .ToListAsync(ct);
            // Numbers continue after the highest in this configuration: existing numbers 1, 2 and
            // 5 give 6, and an empty configuration gives 1. The sort order equals the current line
            // count, which puts the new line last when existing sort orders run 0 to n-1.
            var lineNumber = existing.Select(l => l.LineNumber).DefaultIfEmpty(0).Max() + 1;
            var sortOrder = existing.Count;

            // Stations that do not belong to the project are dropped without error; the call only
            // throws when every selected station was dropped.
            var ordered = await OrderStationsAsync(db, projectId, orderedStations, ct);
            if (ordered.Count == 0)
                throw new InvalidOperationException("None of the drawn stations belong to the project.");

            // When no numbers collide, displayNumbers stays null and every membership row gets a
            // null DisplayStationNumber.
            var stationNumberCollisions = FindStationNumberCollisions(ordered);
            var displayNumbers = stationNumberCollisions.Count == 0
                ? null
                : CreateDisplayNumbers(ordered, stationNumberCollisions);

            // Valid caller geometry is stored verbatim. Otherwise the geometry is built from the
            // ordered stations' coordinates, so RebuildDrawnOverlayMembershipsAsync has something
            // to reselect from. With a single station the synthesised polyline has one vertex,
            // which TryParseGeometry rejects, so a rebuild leaves that line's memberships as they
            // are.
            var geometry = TryParseGeometry(geometryJson) is not null
                ? geometryJson
                : SerializeGeometry(
                    ordered.Select(s => new DrawnLineSelector.Vertex(s.UtmX, s.UtmY)).ToList(),
                    SynthesisedStrokeRadiusMeters);

            // Start and end times are the minimum and maximum station times, not the times of the
            // first and last stations along the line.
            var configLineId = await db.InsertAndReturnRowIdAsync(new ConfigLineTable
            {
                ConfigId = configId,
                ProjectId = projectId,
                LineNumber = lineNumber,
                LineStartTime = ordered.Min(s => s.Time),
                LineEndTime = ordered.Max(s => s.Time),
                SortOrder = sortOrder,
                Origin = LineOrigin.Manual,
                GeometryJson = geometry
            }, ct);
            // The configuration line row must exist first, because the station memberships, raw
            // memberships and Lines row all reference its id.
            await InsertMembershipsAsync(
                db, projectId, configLineId, ordered, displayNumbers, ct);
            await InsertRawMembershipsAsync(db, projectId, configLineId, ordered, ct);
            var lineNumberInFile = await InsertCompatibilityProjectionAsync(
                db, projectId, configLineId, ordered, ct);

            // The returned line number is the one assigned in the Lines table, which can differ
            // from the configuration line number computed above.
            return new DrawnLineCreationResult(configId, configLineId, lineNumberInFile);
        }, ct);
    }

    /// <summary>
    /// Selects the project's stations near the drawn polyline and stores them as a drawn overlay
    /// together with its map geometry.
    /// </summary>
    public async Task<DrawnLineCreationResult> AddDrawnLineFromPolylineAsync(
        long projectId,
        string configName,
        IReadOnlyList<DrawnLineSelector.Vertex> polyline,
        double maxDistanceMeters,
        string? originalConfigName = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(polyline);
        if (polyline.Count < 2)
            throw new ArgumentException("A drawn line needs at least two points.", nameof(polyline));
        // A zero radius passes; only negative, infinite or NaN values are rejected.
        if (!double.IsFinite(maxDistanceMeters) || maxDistanceMeters < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxDistanceMeters), maxDistanceMeters,
                "The drawn-line search radius must be finite and non-negative.");
        }
        if (polyline.Any(vertex => !double.IsFinite(vertex.X) || !double.IsFinite(vertex.Y)))
            throw new ArgumentException("Drawn-line vertices must contain finite coordinates.", nameof(polyline));

        // All project stations are loaded and filtered by DrawnLineSelector in memory, after
        // sorting by Time.
        var rows = await _db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId)
            .Select(s => new { s.StationId, s.UtmX, s.UtmY, s.Time })
            .ToListAsync(ct);
        var stations = rows
            .OrderBy(s => s.Time)
            .Select(r => new DrawnLineSelector.Station(r.StationId, r.UtmX, r.UtmY, r.Time))
            .ToList();

        // The selector supplies each station's distance along the polyline as AlongMeters. An
        // empty result throws before any transaction is opened.
        var selected = DrawnLineSelector.SelectAlongPolyline(polyline, stations, maxDistanceMeters);
        if (selected.Count == 0)
            throw new InvalidOperationException("The drawn line did not pass near any stations.");

        // The caller's own polyline and radius are stored, so a rebuild repeats exactly this
        // selection against the project's current stations.
        var geometryJson = SerializeGeometry(polyline, maxDistanceMeters);
        // The station query and selection above run outside the transaction; AddDrawnLineAsync
        // validates the stations again and opens the transaction itself.
        var result = await AddDrawnLineAsync(
            projectId, configName, selected, geometryJson, originalConfigName, ct);
        _logger.LogInformation(
            "Added drawn line {LineNumber} with {StationCount} stations to project {ProjectId} (configuration line {ConfigLineId})",
            result.LineNumber, selected.Count, projectId, result.ConfigLineId);
        return result;
    }

    /// <summary>
    /// Rebuilds the station and raw-data memberships of each drawn overlay from its stored map geometry,
    /// so that they can be repaired without redrawing.
    /// Only drawn configurations are touched; lines whose geometry is missing or unreadable keep
    /// their existing memberships.
    /// </summary>
    public Task RebuildDrawnOverlayMembershipsAsync(
        long projectId,
        CancellationToken ct = default)
    {
        // Each line with usable geometry has both membership tables cleared and refilled from a
        // fresh selection. Its configuration line row and Lines row, including their times, are
        // left unchanged.
        return _db.InTransactionAsync(Source, async db =>
        {
            // Only drawn overlays are touched.
            var drawnConfigIds = (await db.Query<LineConfigTable>()
                .Where(c => c.ProjectId == projectId)
                .ToListAsync(ct))
                .Where(c => c.Kind == LineConfigKind.DrawnOverlapping)
                .Select(c => c.ConfigId)
                .ToHashSet();
            // No drawn configuration means there is nothing to rebuild and nothing is logged.
            if (drawnConfigIds.Count == 0) return;

            var storedLines = (await db.Query<ConfigLineTable>()
                .Where(l => l.ProjectId == projectId)
                .ToListAsync(ct))
                .Where(l => drawnConfigIds.Contains(l.ConfigId))
                .ToList();
            if (storedLines.Count == 0) return;

            // Stations are loaded once, in time order as when adding, and reused for every line in
            // the loop.
            var stations = (await db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId)
                .Select(s => new { s.StationId, s.UtmX, s.UtmY, s.Time })
                .ToListAsync(ct))
                .OrderBy(s => s.Time)
                .Select(r => new DrawnLineSelector.Station(r.StationId, r.UtmX, r.UtmY, r.Time))
                .ToList();

            // These counters only feed the two log messages below.
            int rebuilt = 0, empty = 0, withoutGeometry = 0;
            var unreadable = new List<long>();
            foreach (var configLine in storedLines)
            {
                var geometry = TryParseGeometry(configLine.GeometryJson);
                if (geometry is null)
                {
                    // A blank geometry counts as missing; anything else that fails parsing counts
                    // as unreadable and its id is logged as a warning.
                    if (string.IsNullOrWhiteSpace(configLine.GeometryJson))
                        withoutGeometry++;
                    else
                        unreadable.Add(configLine.ConfigLineId);
                    continue; // the existing memberships remain as they are
                }
                var configLineId = configLine.ConfigLineId;
                // Deleting before reselecting means a line that now matches no stations ends with
                // no memberships rather than its old ones.
                await db.DeleteAsync<LineStationTable>(
                    m => m.ConfigLineId == configLineId, ct);
                await db.DeleteAsync<RawDataLineMembershipTable>(
                    m => m.ConfigLineId == configLineId, ct);
                var hits = DrawnLineSelector.SelectAlongPolyline(
                    geometry.Vertices, stations, geometry.MaxDistanceMeters);
                if (hits.Count == 0)
                {
                    empty++;
                    continue;
                }
                // As when adding, stations that are no longer in the project are dropped; if none
                // remain, the line stays empty.
                var ordered = await OrderStationsAsync(db, projectId, hits, ct);
                if (ordered.Count == 0)
                {
                    empty++;
                    continue;
                }
                var collisions = FindStationNumberCollisions(ordered);
                var displayNumbers = collisions.Count == 0
                    ? null
                    : CreateDisplayNumbers(ordered, collisions);
                await InsertMembershipsAsync(
                    db, projectId, configLineId, ordered, displayNumbers, ct);
                await InsertRawMembershipsAsync(db, projectId, configLineId, ordered, ct);
                rebuilt++;
            }
            // Lines with unreadable geometry are reported at warning level, while the totals go to
            // the debug log.
            if (unreadable.Count > 0)
            {
                _logger.LogWarning(
                    "Memberships of {Count} drawn lines in project {ProjectId} not rebuilt: their stored geometry is unreadable (configuration lines {ConfigLineIds})",
                    unreadable.Count, projectId, unreadable);
            }
            _logger.LogDebug(
                "Rebuilt memberships of {RebuiltCount} drawn lines in project {ProjectId}; {EmptyCount} now select no stations, {WithoutGeometryCount} have no stored geometry",
                rebuilt, projectId, empty, withoutGeometry);
        }, ct);
    }

    // ------------------------------------------------------------ implementation

    /// <summary>
    /// Copies the project's existing lines and their memberships to an imported partition
    /// when no line configuration exists yet.
    /// </summary>
    private static async Task PreserveLegacyLinesAsync(IDatabaseService db, long projectId, string originalConfigName, CancellationToken ct)
    {
        // This check only runs when a caller passed a non-null name.
        if (string.IsNullOrWhiteSpace(originalConfigName))
            throw new ArgumentException("An original line configuration name is required.", nameof(originalConfigName));

        var existingConfigs = await db.Query<LineConfigTable>()
            .Where(c => c.ProjectId == projectId)
            .ToListAsync(ct);
        // Any existing configuration, of any kind, skips the copy, so repeated calls create at
        // most one imported partition.
        if (existingConfigs.Count > 0)
            return;

        var lines = await db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId)
            .ToListAsync(ct);
        if (lines.Count == 0)
            return;

        // The imported partition is created active with sort order 0, whereas the drawn
        // configuration created later starts inactive.
        var originalConfigId = await db.InsertAndReturnRowIdAsync(new LineConfigTable
        {
            ProjectId = projectId,
            Name = originalConfigName.Trim(),
            Kind = LineConfigKind.ImportedPartition,
            CreatedAt = DateTime.UtcNow,
            IsActive = true,
            SortOrder = 0
        }, ct);

        var configLineIdsByLineId = new Dictionary<long, long>();
        // Lines are copied in SortOrder then LineNumber order, and each old LineId is mapped to
        // its new configuration line id.
        foreach (var line in lines.OrderBy(l => l.SortOrder).ThenBy(l => l.LineNumber))
        {
            var configLineId = await db.InsertAndReturnRowIdAsync(new ConfigLineTable
            {
                ConfigId = originalConfigId,
                ProjectId = projectId,
                LineNumber = line.LineNumber,
                LineStartTime = line.LineStartTime,
                LineEndTime = line.LineEndTime,
                SortOrder = line.SortOrder,
                Origin = line.Origin,
                GeometryJson = null
            }, ct);
            configLineIdsByLineId[line.LineId] = configLineId;
        }

        // Back-fills ConfigLineId on each copied Lines row, keyed by LineId, using the mapping
        // built above.
        await db.UpdateManyByKeyAsync<LineTable>(
            "LineId",
            ["ConfigLineId"],
            configLineIdsByLineId.Select(pair => new object[] { pair.Key, pair.Value }),
            ct);

        // Stations on copied lines get an OrderIndex from 0 within each line. They are sorted by
        // line profile coordinate (or the global coordinate when that is null), then by time, then
        // by id. Stations with no LineId, or with a line that was not copied, are skipped. The
        // stored coordinate stays null when the line coordinate is null.
        var stations = (await db.Query<StationStackTable>()
            .Where(station => station.ProjectId == projectId)
            .Select(station => new
            {
                station.StationId,
                station.LineId,
                station.LineProfileCoordinate,
                station.GlobalProfileCoordinate,
                station.Time
            })
            .ToListAsync(ct))
            .Where(station => station.LineId is not null && configLineIdsByLineId.ContainsKey(station.LineId.Value))
            .GroupBy(station => station.LineId!.Value)
            .SelectMany(group => group
                .OrderBy(station => station.LineProfileCoordinate ?? station.GlobalProfileCoordinate)
                .ThenBy(station => station.Time)
                .ThenBy(station => station.StationId)
                .Select((station, order) => new LineStationTable
                {
                    ConfigLineId = configLineIdsByLineId[group.Key],
                    StationId = station.StationId,
                    ProjectId = projectId,
                    LineProfileCoordinate = station.LineProfileCoordinate,
                    OrderIndex = order
                }))
            .ToList();
        if (stations.Count > 0)
            await db.InsertAsync<LineStationTable>(stations, ct);

        // Raw rows are grouped and ordered like the stations above, with GpsTime as an extra
        // tie-breaker. Unlike stations, the stored coordinate falls back to the global coordinate
        // when the line coordinate is null.
        var rawRows = (await db.Query<RawDataTable>()
            .Where(raw => raw.ProjectId == projectId)
            .Select(raw => new
            {
                raw.RawDataId,
                raw.LineId,
                raw.LineProfileCoordinate,
                raw.GlobalProfileCoordinate,
                raw.UtmTime,
                raw.GpsTime
            })
            .ToListAsync(ct))
            .Where(raw => raw.LineId is not null && configLineIdsByLineId.ContainsKey(raw.LineId.Value))
            .GroupBy(raw => raw.LineId!.Value)
            .SelectMany(group => group
                .OrderBy(raw => raw.LineProfileCoordinate ?? raw.GlobalProfileCoordinate)
                .ThenBy(raw => raw.UtmTime)
                .ThenBy(raw => raw.GpsTime)
                .ThenBy(raw => raw.RawDataId)
                .Select((raw, order) => new RawDataLineMembershipTable
                {
                    ConfigLineId = configLineIdsByLineId[group.Key],
                    RawDataId = raw.RawDataId,
                    LineProfileCoordinate = raw.LineProfileCoordinate ?? raw.GlobalProfileCoordinate,
                    OrderIndex = order
                }))
            .ToList();
        if (rawRows.Count > 0)
            await db.InsertAsync<RawDataLineMembershipTable>(rawRows, ct);
    }

    /// <summary>
    /// Reuses the project's one drawn-overlapping configuration. Drawing a line is therefore cumulative.
    /// </summary>
    private static async Task<long> EnsureDrawnConfigAsync(
        IDatabaseService db,
        long projectId,
        string configName,
        CancellationToken ct)
    {
        // The first drawn-overlapping configuration found is returned, which makes repeated
        // drawing add lines to the same configuration.
        var configs = await db.Query<LineConfigTable>()
            .Where(c => c.ProjectId == projectId)
            .ToListAsync(ct);
        var drawn = configs.FirstOrDefault(c => c.Kind == LineConfigKind.DrawnOverlapping);
        if (drawn is not null)
            return drawn.ConfigId;

        // Names are compared ordinally (case-sensitive). The new sort order follows the highest
        // existing one, or is 0 when there are no configurations.
        var taken = configs.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        var sortOrder = configs.Select(c => c.SortOrder).DefaultIfEmpty(-1).Max() + 1;
        // For example, if "Drawn" is taken the name becomes "Drawn (2)", and if that is also
        // taken, "Drawn (3)".
        var name = MakeUniqueName(configName.Trim(), taken);
        return await db.InsertAndReturnRowIdAsync(new LineConfigTable
        {
            ProjectId = projectId,
            Name = name,
            Kind = LineConfigKind.DrawnOverlapping,
            CreatedAt = DateTime.UtcNow,
            IsActive = false,
            SortOrder = sortOrder
        }, ct);
    }

    /// <summary>Validates selected stations against the project and orders them for one map line.</summary>
    private static async Task<IReadOnlyList<DrawnStation>> OrderStationsAsync(
        IDatabaseService db,
        long projectId,
        IReadOnlyList<DrawnLineSelector.SelectedStation> orderedStations,
        CancellationToken ct)
    {
        // All project stations are loaded and then filtered in memory by the selected ids. The
        // result keeps the caller's order and the caller's AlongMeters, and a station id repeated
        // in the input appears repeatedly in the output.
        var selectedIds = orderedStations.Select(selection => selection.Id).ToArray();
        var rows = await db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId)
            .Select(s => new
            {
                s.StationId, s.Time, s.FileId, SourceLineId = s.LineId, s.StationNumber,
                s.UtmX, s.UtmY
            })
            .ToListAsync(ct);
        var lookup = rows
            .Where(r => selectedIds.Contains(r.StationId))
            .ToDictionary(r => r.StationId);
        var ordered = new List<DrawnStation>(orderedStations.Count);
        foreach (var selection in orderedStations)
        {
            if (lookup.TryGetValue(selection.Id, out var station))
            {
                ordered.Add(new DrawnStation(
                    station.StationId, selection.AlongMeters, station.Time, station.FileId,
                    station.SourceLineId, station.StationNumber, station.UtmX, station.UtmY));
            }
        }
        return ordered;
    }

    /// <summary>
    /// Writes one membership row per ordered entry. OrderIndex is the entry's position, the profile
    /// coordinate is its AlongMeters, and a display number is set only for sources present in the
    /// dictionary. Both callers pass a non-empty list.
    /// </summary>
    private static async Task InsertMembershipsAsync(
        IDatabaseService db,
        long projectId,
        long configLineId,
        IReadOnlyList<DrawnStation> ordered,
        IReadOnlyDictionary<DrawnLineStationSource, int>? displayNumbers,
        CancellationToken ct)
    {
        var rows = new List<LineStationTable>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            rows.Add(new LineStationTable
            {
                ConfigLineId = configLineId,
                StationId = ordered[i].StationId,
                ProjectId = projectId,
                LineProfileCoordinate = ordered[i].AlongMeters,
                DisplayStationNumber = displayNumbers?.TryGetValue(ordered[i].Source, out var displayNumber) == true
                    ? displayNumber
                    : null,
                OrderIndex = i
            });
        }
        await db.InsertAsync<LineStationTable>(rows, ct);
    }

    /// <summary>
    /// Finds station numbers that are shared by different station sources on the drawn line.
    /// </summary>
    private static IReadOnlyList<DrawnLineStationNumberCollision> FindStationNumberCollisions(
        IReadOnlyList<DrawnStation> ordered)
    {
        return ordered
            .GroupBy(station => station.Source)
            .Select(group => group.Key)
            .GroupBy(source => source.StationNumber)
            .Where(group => group.Count() > 1)
            .OrderBy(group => group.Key)
            .Select(group => new DrawnLineStationNumberCollision(group.Key, group.ToList()))
            .ToList();
    }

    /// <summary>
    /// Keeps a colliding station number for the first source along the line that uses it and gives
    /// every later source with that number the next unused positive number.
    /// </summary>
    private static IReadOnlyDictionary<DrawnLineStationSource, int> CreateDisplayNumbers(
        IReadOnlyList<DrawnStation> ordered,
        IReadOnlyList<DrawnLineStationNumberCollision> collisions)
    {
        // firstUsage lists the distinct sources in the order they first appear along the line,
        // which decides who keeps a colliding number. uniqueNumbers starts with the numbers of
        // non-colliding sources, and next starts above the highest of them, or at 1.
        var collidingNumbers = collisions.Select(collision => collision.StationNumber).ToHashSet();
        var firstUsage = ordered
            .Select((station, index) => new { station.Source, Index = index })
            .GroupBy(item => item.Source)
            .OrderBy(group => group.Min(item => item.Index))
            .ToList();
        var uniqueNumbers = firstUsage
            .Where(group => !collidingNumbers.Contains(group.Key.StationNumber))
            .Select(group => group.Key.StationNumber)
            .ToHashSet();
        var assigned = new Dictionary<DrawnLineStationSource, int>();
        var next = Math.Max(1, uniqueNumbers.DefaultIfEmpty(0).Max() + 1);
        foreach (var group in firstUsage)
        {
            if (!collidingNumbers.Contains(group.Key.StationNumber))
                continue;

            int displayNumber;
            // The first source with a colliding number finds it not yet taken and keeps it; adding
            // it to uniqueNumbers forces later sources with that number to the else branch. For
            // example, with A #3, B #5, C #3 and D #3 in that order, uniqueNumbers is {5} and next
            // is 6: A keeps 3, C gets 6 and D gets 7.
            if (!uniqueNumbers.Contains(group.Key.StationNumber))
            {
                displayNumber = group.Key.StationNumber;
            }
            else
            {
                // Skips numbers already kept by earlier colliding sources or by unique sources, so
                // no two sources share a display number.
                while (uniqueNumbers.Contains(next))
                    next++;
                displayNumber = next++;
            }

            uniqueNumbers.Add(displayNumber);
            assigned[group.Key] = displayNumber;
        }
        return assigned;
    }

    /// <summary>
    /// Inserts the raw-data records associated with the ordered stations.
    /// </summary>
    /// <param name="db">The database service to use.</param>
    /// <param name="projectId">The project identifier.</param>
    /// <param name="configLineId">The configuration line identifier.</param>
    /// <param name="ordered">The ordered stations to associate.</param>
    /// <param name="ct">A cancellation token.</param>
    private static async Task InsertRawMembershipsAsync(
        IDatabaseService db,
        long projectId,
        long configLineId,
        IReadOnlyList<DrawnStation> ordered,
        CancellationToken ct)
    {
        // Maps each station id to its first position along the line, together with the AlongMeters
        // from that first occurrence; later repeats of the same station are ignored.
        var firstStationOrder = new Dictionary<long, int>();
        var alongByStationId = new Dictionary<long, double>();
        for (var i = 0; i < ordered.Count; i++)
        {
            if (firstStationOrder.TryAdd(ordered[i].StationId, i))
                alongByStationId[ordered[i].StationId] = ordered[i].AlongMeters;
        }

        // Every stack in the project is loaded, and only those whose stations are on this line are
        // used; a null UsedRawIds list counts as empty.
        var stacks = await db.Query<StationStackTable>()
            .Where(stack => stack.ProjectId == projectId)
            .Select(stack => new { stack.StationId, stack.UsedRawIds })
            .ToListAsync(ct);

        // A raw record used by several stations on the line is assigned to the earliest of them.
        // For example, raw 42 used by the stations at positions 4 and 1 is assigned to position 1.
        var memberships = stacks
            .Where(stack => firstStationOrder.ContainsKey(stack.StationId))
            .SelectMany(stack => (stack.UsedRawIds ?? new List<long>())
                .Select(rawId => new
                {
                    RawDataId = rawId,
                    stack.StationId,
                    StationOrder = firstStationOrder[stack.StationId]
                }))
            .GroupBy(member => member.RawDataId)
            .Select(group => group.OrderBy(member => member.StationOrder).First())
            .ToDictionary(member => member.RawDataId);

        // When the stations reference no raw records, nothing is queried or written.
        if (memberships.Count == 0)
            return;

        // Raw ids that do not appear in RawDataTable for this project are dropped.
        var rawRows = (await db.Query<RawDataTable>()
            .Where(raw => raw.ProjectId == projectId)
            .Select(raw => new { raw.RawDataId, raw.UtmX, raw.UtmY })
            .ToListAsync(ct))
            .Where(raw => memberships.ContainsKey(raw.RawDataId))
            .ToList();

        // Each raw record is projected onto the station path, falling back to its owning station's
        // AlongMeters. Records are then sorted by that coordinate and then id, and OrderIndex is
        // renumbered from 0 in that order.
        var spatiallyOrdered = rawRows
            .Select(raw => new RawDataLineMembershipTable
            {
                ConfigLineId = configLineId,
                RawDataId = raw.RawDataId,
                LineProfileCoordinate = ProjectRawCoordinate(
                    raw.UtmX,
                    raw.UtmY,
                    ordered,
                    alongByStationId[memberships[raw.RawDataId].StationId])
            })
            .OrderBy(membership => membership.LineProfileCoordinate)
            .ThenBy(membership => membership.RawDataId)
            .Select((membership, index) =>
            {
                membership.OrderIndex = index;
                return membership;
            })
            .ToList();

        if (spatiallyOrdered.Count > 0)
            await db.InsertAsync<RawDataLineMembershipTable>(spatiallyOrdered, ct);
    }

    /// <summary>
    /// Finds the nearest point on the path through the ordered stations and interpolates
    /// AlongMeters on that segment. For example, stations at (0,0) with along 0 and (10,0) with
    /// along 10, and a raw point (3,4), give fraction (3·10 + 4·0) / 100 = 0.3 and along 3. The
    /// strict comparison keeps the earlier segment on ties.
    /// </summary>
    private static double ProjectRawCoordinate(
        double rawX,
        double rawY,
        IReadOnlyList<DrawnStation> ordered,
        double fallback)
    {
        // A non-finite raw position or an empty path uses the owning station's value.
        if (!double.IsFinite(rawX) || !double.IsFinite(rawY) || ordered.Count == 0)
            return fallback;
        // With a single station, every raw point gets that station's AlongMeters, wherever it
        // lies.
        if (ordered.Count == 1)
            return ordered[0].AlongMeters;

        double bestDistance = double.MaxValue;
        double bestAlong = fallback;
        for (var i = 1; i < ordered.Count; i++)
        {
            var start = ordered[i - 1];
            var end = ordered[i];
            var dx = end.UtmX - start.UtmX;
            var dy = end.UtmY - start.UtmY;
            var lengthSquared = dx * dx + dy * dy;
            // A zero-length segment (two stations at the same spot) is treated as its start point,
            // which avoids dividing by zero.
            var fraction = lengthSquared <= double.Epsilon
                ? 0
                : ((rawX - start.UtmX) * dx + (rawY - start.UtmY) * dy) / lengthSquared;
            // Clamping keeps the nearest point on the segment itself, so points beyond an end
            // station project onto that station.
            fraction = Math.Clamp(fraction, 0, 1);
            var x = start.UtmX + fraction * dx;
            var y = start.UtmY + fraction * dy;
            var distance = UtmCalculations.Distance(rawX, rawY, x, y);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestAlong = start.AlongMeters + fraction * (end.AlongMeters - start.AlongMeters);
            }
        }
        // A non-finite interpolated value, for example from non-finite station coordinates, falls
        // back to the owning station's value.
        return double.IsFinite(bestAlong) ? bestAlong : fallback;
    }

    /// <summary>Writes the backward-compatible Lines projection of a drawn line.</summary>
    private static async Task<int> InsertCompatibilityProjectionAsync(
        IDatabaseService db, long projectId, long configLineId,
        IReadOnlyList<DrawnStation> ordered, CancellationToken ct)
    {
        // Numbers continue after the highest in the project's whole Lines table, including any
        // preserved legacy lines; the sort order follows the highest existing one, or is 0 when
        // the table is empty.
        var existing = await db.Query<LineTable>()
            .Where(line => line.ProjectId == projectId)
            .ToListAsync(ct);
        var lineNumber = existing.Select(line => line.LineNumber).DefaultIfEmpty(0).Max() + 1;
        var sortOrder = existing.Select(line => line.SortOrder).DefaultIfEmpty(-1).Max() + 1;
        await db.InsertAsync(new LineTable
        {
            ProjectId = projectId,
            ConfigLineId = configLineId,
            LineStartTime = ordered.Min(station => station.Time),
            LineEndTime = ordered.Max(station => station.Time),
            LineNumber = lineNumber,
            SortOrder = sortOrder,
            Origin = LineOrigin.Manual
        }, ct);
        return lineNumber;
    }

    /// <summary>
    /// Returns the base name when it is free; otherwise tries " (2)", " (3)" and so on until one is
    /// not in the finite taken set.
    /// </summary>
    private static string MakeUniqueName(string baseName, IReadOnlySet<string> taken)
    {
        if (!taken.Contains(baseName))
            return baseName;
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName} ({n})";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Returns true only when the provider's runtime type is a constructed SQLiteProvider&lt;&gt;.
    /// </summary>
    private static bool IsSQLiteProvider(IQueryProvider provider)
    {
        var type = provider.GetType();
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(SQLiteProvider<>);
    }

    /// <summary>Geometry captured at draw time.</summary>
    private sealed record DrawnLineGeometry(List<DrawnLineSelector.Vertex> Vertices, double MaxDistanceMeters);

    /// <summary>The database columns required for drawn-line selection, projection, and display.</summary>
    private readonly record struct DrawnStation(
        long StationId, double AlongMeters, DateTime Time, long FileId,
        long? SourceLineId, int StationNumber, double UtmX, double UtmY)
    {
        /// <summary>
        /// Grouping by source, and the display-number dictionary, rely on how
        /// DrawnLineStationSource compares these three values.
        /// </summary>
        public DrawnLineStationSource Source =>
            new(FileId, SourceLineId, StationNumber);
    }
}
