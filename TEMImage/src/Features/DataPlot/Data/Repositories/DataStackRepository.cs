/*
 * Reads stacked measurement rows from a SQLite project database and turns them into per-gate point
 * lists for plotting. Each public fetch first picks rows (by resolved survey line, by whole
 * project, or by a half-open profile range) and orders them. It then hands them to one of two
 * builders, one for raw rows and one for station-stack rows, which split each row's dBdt array by
 * array position into gates. For a line whose record carries a config line id, rows come through a
 * membership table joined in hand-written SQL, which supplies their order and chainage; without
 * any membership rows the per-file LineId layout is used instead. A subscription method relays row
 * changes on five tables to one handler, and static helpers read or rewrite manual enable/disable
 * bits in filter lists.
 */
using System.Data.SQLite;
using Microsoft.Extensions.Logging;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Types;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.DataPlot.Data.Repositories;

/// <summary>
/// SQLite-backed implementation of <see cref="IDataStackRepository"/>.
/// Queries the project database through <see cref="IDatabaseService"/>,
/// maps rows to <see cref="DataPoint"/> domain types and returns gates
/// ordered by gate index.
/// </summary>
public sealed class DataStackRepository : IDataStackRepository
{
    /// <summary>
    /// Change-notification source identifier used for SQLite notifications.
    /// </summary>
    private const string Source = "DataPlot";

    /// <summary>
    /// Project database service.
    /// </summary>
    private readonly IDatabaseService _db;

    /// <summary>
    /// Diagnostic logger.
    /// </summary>
    private readonly ILogger<DataStackRepository>? _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataStackRepository"/> class.
    /// </summary>
    /// <param name="databaseService">Project database service injected by DI.</param>
    /// <param name="logger">Diagnostic logger.</param>
    public DataStackRepository(IDatabaseService databaseService, ILogger<DataStackRepository>? logger = null)
    {
        // A missing database service fails at construction rather than at the first query. The
        // logger may stay null; every log call below uses ?. so nothing is written in that case.
        _db = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _logger = logger;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Rows with no line-local profile coordinate fall back to the project’s global
    /// profile coordinate.
    /// </remarks>
    public Task<List<Gate>> FetchGatesFromProject(
        int projectId,
        int lineNumber,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        // Passes null for both line id and config line id, so ResolveLineAsync falls through to
        // matching on the line number alone.
        return FetchGatesFromProject(projectId, lineNumber, lineId: null, configLineId: null, momentFilter);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Resolves the line, expands each <see cref="RawDataTable"/> row's <see cref="RawDataTable.dBdt"/>
    /// array into one <see cref="DataPoint"/> per gate, groups points by gate index,
    /// and returns the gates ordered by gate index.
    /// </remarks>
    public Task<List<Gate>> FetchGatesFromProject(
        int projectId,
        int lineNumber,
        long? lineId,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        // Only the config line id is null here, so resolution tries lineId first and then the line
        // number.
        return FetchGatesFromProject(projectId, lineNumber, lineId, configLineId: null, momentFilter);
    }

    /// <inheritdoc />
    public async Task<List<Gate>> FetchGatesFromProject(
        int projectId,
        int lineNumber,
        long? lineId,
        long? configLineId,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        try
        {
            // Resolution tries config line id, then line id, then line number, taking the first
            // match at each step. A null result means none of the three found a line in this
            // project.
            var line = await ResolveLineAsync(projectId, lineNumber, lineId, configLineId);
            if (line is null)
            {
                _logger?.LogDebug(
                    "No line with number {LineNumber} found for project {ProjectId}",
                    lineNumber,
                    projectId);
                // An unknown line yields an empty gate list instead of an exception.
                return [];
            }

            // Stays null for the per-file layout. When set, it maps RawDataId to the chainage from
            // the membership table and also tells the code below to keep the SQL row order.
            Dictionary<long, double>? membershipCoordinates = null;
            List<RawDataTable> rawRows;
            // A line carrying a config line id is read through the membership table, which gives
            // each raw row its order index and line-local coordinate.
            if (line.ConfigLineId is { } membershipConfigLineId)
            {
                (rawRows, membershipCoordinates) = await LoadRawDataRowsForMembershipAsync(
                    projectId,
                    membershipConfigLineId,
                    momentFilter);

                // When no membership exists yet for the config line, fall back to the
                // per-file LineId/LineProfileCoordinate layout.
                if (rawRows.Count == 0 && !await RawMembershipExistsAsync(membershipConfigLineId))
                {
                    // The fallback runs only when the config line has no membership rows at all.
                    // If membership exists but the moment filter left nothing, the result stays
                    // empty with an empty, non-null coordinate map.
                    rawRows = await LoadRawDataRows(projectId, line.LineId, momentFilter);
                    // Clearing the map makes the builder use each row's own profile coordinate and
                    // switches on the sort below.
                    membershipCoordinates = null;
                }
            }
            else
            {
                // A line without a config line id always uses the per-file LineId layout.
                rawRows = await LoadRawDataRows(projectId, line.LineId, momentFilter);
            }

            // Membership rows already arrive ordered by OrderIndex then RawDataId, so only
            // per-file rows are sorted here. They sort by line-local coordinate falling back to
            // global, then by time, then by RawDataId as a final tie-break. Row order matters
            // because the builder numbers rows in the order it sees them.
            var gates = BuildGatesFromRawRowsUsingProfile(
                membershipCoordinates is not null
                    ? rawRows
                    : rawRows
                        .OrderBy(r => ProfileCoordinateFor(r, preferLineProfile: true))
                        .ThenBy(r => r.UtmTime)
                        .ThenBy(r => r.RawDataId)
                        .ToList(),
                preferLineProfile: true,
                membershipCoordinates: membershipCoordinates);

            _logger?.LogDebug(
                "Fetched {GateCount} raw stack gates for project {ProjectId} line {LineNumber} (moment {Moment})",
                gates.Count,
                projectId,
                lineNumber,
                momentFilter);

            return gates;
        }
        catch (Exception)
        {
            // Logged at debug level without the exception object; the bare throw then rethrows
            // with the original stack trace for the caller to handle.
            _logger?.LogDebug(
                "Fetching raw stack gates failed for project {ProjectId} line {LineNumber} (moment {Moment})",
                projectId,
                lineNumber,
                momentFilter);
            throw;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Station stacks are project-level database coordinates and do not yet have
    /// an associated survey-line selector. This overload must not silently scan
    /// every imported line as if it were one physical transect.
    /// </remarks>
    public Task<List<Gate>> FetchGatesFromProject(Guid projectUid)
    {
        // Always throws, whatever the project uid; project-level station gates come from the
        // station stack methods instead.
        throw new NotSupportedException(
            "Station model gates are unrelated to a specific line and are obtained via StationModel; use station stack methods.");
    }

    /// <inheritdoc />
    public async Task<List<Gate>> FetchGatesFromProject(
        int projectId,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        try
        {
            // Loads every raw row of the project across all lines, subject only to the moment
            // filter.
            var rawRows = await LoadRawDataRows(projectId, momentFilter);
            if (rawRows.Count == 0)
            {
                // No rows means no gates, and sorting is skipped.
                return [];
            }

            var projectHasLines = rawRows.Any(r => r.LineProfileCoordinate.HasValue);
            var orderedRows = rawRows
                .OrderBy(r => ProfileCoordinateFor(r, projectHasLines))
                .ThenBy(r => r.UtmTime)
                .ThenBy(r => r.RawDataId)
                .ToList();
            return BuildGatesFromRawRowsUsingProfile(orderedRows, projectHasLines);
        }
        catch
        {
            // Rethrows unchanged; nothing is logged on this path.
            throw;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// The lower bound is inclusive and the upper bound is exclusive so a row on a
    /// shared boundary belongs to exactly one section.
    /// </remarks>
    public async Task<List<Gate>> FetchGatesFromProject(
        int projectId,
        double fromProfile,
        double toProfile,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        // Filters in the query on the global coordinate as a half-open range [from, to). Example:
        // from 100 to 200 keeps 100 and 199.9 but not 200, which belongs to a section starting at
        // 200. If from is not below to, no row can match.
        var query = _db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId
                        && r.GlobalProfileCoordinate >= fromProfile
                        && r.GlobalProfileCoordinate < toProfile);

        // A null filter value adds no moment condition, so rows of every moment are returned.
        if (momentFilter.ToFilterValue() is { } filterValue)
        {
            query = query.Where(r => r.TransmitterMoment == filterValue);
        }

        // The deferred query, including any moment condition, runs here.
        var rawRows = await query.ToListAsync();
        if (rawRows.Count == 0)
        {
            return [];
        }

        // Sorting in memory on global coordinate, then time, then RawDataId fixes the row order,
        // which sets each point's station index in the builder.
        var orderedRows = rawRows
            .OrderBy(r => r.GlobalProfileCoordinate)
            .ThenBy(r => r.UtmTime)
            .ThenBy(r => r.RawDataId)
            .ToList();

        // preferLineProfile false keeps every distance on the global axis, matching the axis the
        // range was filtered on.
        return BuildGatesFromRawRowsUsingProfile(orderedRows, preferLineProfile: false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Rows are filtered by <c>ProjectId</c> and <c>LineId</c>; profile distance prefers
    /// line-local <c>LineProfileCoordinate</c> on the generated station tables.
    /// </remarks>
    public Task<List<Gate>> FetchStationGatesFromProject(
        int projectUid,
        int lineNumber,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        // Null line id and config line id leave resolution to the line number alone.
        return FetchStationGatesFromProject(projectUid, lineNumber, lineId: null, configLineId: null, momentFilter);
    }

    /// <inheritdoc />
    public Task<List<Gate>> FetchStationGatesFromProject(
        int projectUid,
        int lineNumber,
        long? lineId,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        // Only the config line id is null, so resolution tries lineId before the line number.
        return FetchStationGatesFromProject(projectUid, lineNumber, lineId, configLineId: null, momentFilter);
    }

    /// <inheritdoc />
    public async Task<List<Gate>> FetchStationGatesFromProject(
        int projectUid,
        int lineNumber,
        long? lineId,
        long? configLineId,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        try
        {
            // Uses the same three-step line resolution as the raw path.
            var line = await ResolveLineAsync(projectUid, lineNumber, lineId, configLineId);
            if (line is null)
            {
                _logger?.LogDebug(
                    "No line with number {LineNumber} found for project {ProjectId}",
                    lineNumber,
                    projectUid);
                return [];
            }

            // Both maps are filled only by the station membership query. The display number map
            // holds only stations whose membership row has a non-null display number.
            Dictionary<long, double>? membershipCoordinates = null;
            Dictionary<long, int>? displayStationNumbers = null;
            List<StationStackTable> stationRows;
            if (line.ConfigLineId is { } membershipConfigLineId)
            {
                (stationRows, membershipCoordinates, displayStationNumbers) =
                    await LoadStationRowsForMembershipAsync(
                        projectUid,
                        membershipConfigLineId,
                        momentFilter);

                // As with raw rows, the per-line layout is used only when the config line has no
                // station membership at all. Existing membership with no matching rows returns no
                // gates.
                if (stationRows.Count == 0 && !await StationMembershipExistsAsync(membershipConfigLineId))
                {
                    stationRows = await LoadStationStackRowsAsync(projectUid, line.LineId, momentFilter);
                    membershipCoordinates = null;
                    // With both maps cleared, the builder takes coordinates and station numbers
                    // from the station rows themselves.
                    displayStationNumbers = null;
                }
            }
            else
            {
                stationRows = await LoadStationStackRowsAsync(projectUid, line.LineId, momentFilter);
            }

            // lineIdOverride stamps every point with the resolved line's id, so points from
            // membership rows report that line even if the station row's own LineId differs or is
            // null.
            var gates = BuildGatesFromStationStacks(
                membershipCoordinates is not null
                    ? stationRows
                    : stationRows
                        .OrderBy(r => ProfileCoordinateFor(r, preferLineProfile: true))
                        .ThenBy(r => r.Time)
                        .ThenBy(r => r.StationId)
                        .ToList(),
                preferLineProfile: true,
                membershipCoordinates: membershipCoordinates,
                lineIdOverride: line.LineId,
                displayStationNumbers: displayStationNumbers);

            _logger?.LogDebug(
                "Fetched {GateCount} station gates from {RowCount} rows for project {ProjectId} line {LineNumber} (moment {Moment})",
                gates.Count,
                stationRows.Count,
                projectUid,
                lineNumber,
                momentFilter);

            return gates;
        }
        catch (Exception)
        {
            _logger?.LogDebug(
                "Fetching station gates failed for project {ProjectId} line {LineNumber} (moment {Moment})",
                projectUid,
                lineNumber,
                momentFilter);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<List<Gate>> FetchStationGatesFromProject(
        int projectId,
        MomentFilter momentFilter = MomentFilter.Both)
    {
        try
        {
            // Loads every station row of the project for the moment filter; the line lookup is
            // used only for ordering and for the line preference.
            var stationRows = await LoadStationStackRowsAsync(projectId, momentFilter);
            var lineNumberById = await LoadLineNumberByIdAsync(projectId);
            // Orders by survey line number first, with rows whose line is missing or unknown
            // placed last.
            var ordered = OrderStationStackRows(stationRows, lineNumberById);
            // Line-local chainage is preferred whenever the project has at least one line record,
            // regardless of the rows' own coordinates.
            var projectHasLines = lineNumberById.Count > 0;
            return BuildGatesFromStationStacks(ordered, projectHasLines);
        }
        catch
        {
            throw;
        }
    }

    /// <inheritdoc />
    public Task<List<Gate>> FetchStationGatesFromProject(
        int projectUid,
        int lineNumber,
        MomentFilter momentFilter,
        bool preferLineProfile)
    {
        // Forwards to the three-argument line overload, which prefers line-local chainage.
        return FetchStationGatesFromProject(projectUid, lineNumber, momentFilter);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The lower bound is inclusive and the upper bound is exclusive so a row on a
    /// shared boundary belongs to exactly one section.
    /// </remarks>
    public async Task<List<Gate>> FetchStationGatesFromProject(
        int projectId,
        double fromProfile,
        double toProfile,
        MomentFilter momentFilter)
    {
        try
        {
            // Uses the same half-open [from, to) range on the global coordinate as the raw range
            // overload. An empty result still flows through the builder and comes back as an empty
            // list.
            var query = _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId
                            && s.GlobalProfileCoordinate >= fromProfile
                            && s.GlobalProfileCoordinate < toProfile);

            if (momentFilter.ToFilterValue() is { } filterValue)
            {
                query = query.Where(r => r.TransmitterMoment == filterValue);
            }

            var stationRows = await query.ToListAsync();

            var ordered = stationRows
                .OrderBy(r => r.GlobalProfileCoordinate)
                .ThenBy(r => r.Time)
                .ThenBy(r => r.StationId)
                .ToList();

            // Global coordinates only, matching the axis of the range filter.
            var gates = BuildGatesFromStationStacks(ordered, preferLineProfile: false);

            _logger?.LogDebug(
                "Fetched {GateCount} station gates from {RowCount} rows for project {ProjectId} section {FromProfile}-{ToProfile} (moment {Moment})",
                gates.Count,
                stationRows.Count,
                projectId,
                fromProfile,
                toProfile,
                momentFilter);

            return gates;
        }
        catch (Exception)
        {
            _logger?.LogDebug(
                "Fetching station gates failed for project {ProjectId} section {FromProfile}-{ToProfile} (moment {Moment})",
                projectId,
                fromProfile,
                toProfile,
                momentFilter);
            throw;
        }
    }

    /// <inheritdoc />
    public Task<List<Gate>> FetchStationGatesFromProject(
        int projectUid,
        MomentFilter momentFilter,
        bool preferLineProfile)
    {
        // Forwards to the project-wide overload, where the line preference depends on whether the
        // project has any line records.
        return FetchStationGatesFromProject(projectUid, momentFilter);
    }

    /// <summary>
    /// Loads raw data rows for a project, optionally filtered by moment.
    /// </summary>
    /// <param name="projectId">Project identifier.</param>
    /// <param name="momentFilter">Which moments to include.</param>
    /// <returns>Matching raw data rows.</returns>
    private async Task<List<RawDataTable>> LoadRawDataRows(
        int projectId,
        MomentFilter momentFilter)
    {
        // The query stays deferred until ToListAsync, so the moment condition added below goes
        // into the same database query.
        var query = _db.Query<RawDataTable>().Where(r => r.ProjectId == projectId);
        if (momentFilter.ToFilterValue() is { } filterValue)
        {
            return await query
                .Where(r => r.TransmitterMoment == filterValue)
                .ToListAsync();
        }

        return await query.ToListAsync();
    }

    /// <summary>
    /// Deterministic row order for gate construction before per-sample layout.
    /// </summary>
    /// <param name="rawRows">Database rows.</param>
    /// <param name="lineNumberById">Line number lookup for the project.</param>
    private static List<RawDataTable> OrderRawRows(
        List<RawDataTable> rawRows,
        Dictionary<long, int> lineNumberById)
    {
        var preferLineProfile = lineNumberById.Count > 0;
        return rawRows
            .OrderBy(r => r.LineId is long lineId && lineNumberById.TryGetValue(lineId, out var num)
                ? num
                : int.MaxValue)
            .ThenBy(r => ProfileCoordinateFor(r, preferLineProfile))
            .ThenBy(r => r.UtmTime)
            .ThenBy(r => r.RawDataId)
            .ToList();
    }

    /// <summary>
    /// Chooses the profile coordinate used for gate ordering and <see cref="DataPoint"/> mapping.
    /// </summary>
    /// <param name="row">Raw data row.</param>
    /// <param name="preferLineProfile">When true, prefer line-local chainage for Display Live.</param>
    internal static double ProfileCoordinateFor(RawDataTable row, bool preferLineProfile)
    {
        // Example: LineProfileCoordinate 40 and GlobalProfileCoordinate 1250 give 1250 here, while
        // with the preference on they give 40. With no line coordinate, both paths give 1250.
        if (!preferLineProfile)
        {
            return row.GlobalProfileCoordinate;
        }

        return row.LineProfileCoordinate ?? row.GlobalProfileCoordinate;
    }

    /// <summary>
    /// Chooses the profile coordinate for station-stack ordering and gate mapping.
    /// </summary>
    /// <param name="row">Station stack row.</param>
    /// <param name="preferLineProfile">When true, prefer line-local chainage for Display Live.</param>
    internal static double ProfileCoordinateFor(StationStackTable row, bool preferLineProfile)
    {
        // Follows the same rule as the raw-row overload, applied to station rows.
        if (!preferLineProfile)
        {
            return row.GlobalProfileCoordinate;
        }

        return row.LineProfileCoordinate ?? row.GlobalProfileCoordinate;
    }

    /// <summary>
    /// Expands raw rows into gates using the chosen profile coordinate per row.
    /// </summary>
    /// <param name="orderedRows">Rows in display order.</param>
    /// <param name="preferLineProfile">When true, prefer line-local chainage per row.</param>
    internal static List<Gate> BuildGatesFromRawRowsUsingProfile(
        List<RawDataTable> orderedRows,
        bool preferLineProfile,
        IReadOnlyDictionary<long, double>? membershipCoordinates = null)
    {
        // Points are keyed by position in each row's dBdt array, so key k collects value k from
        // every row.
        var byGate = new Dictionary<int, List<DataPoint>>();
        // Counts rows, not gates, and is stored as each point's station index. Example: row A with
        // three values, empty row B, and row C with two values give gate 0 = {A at 0, C at 2},
        // gate 1 = {A at 0, C at 2}, and gate 2 = {A at 0}.
        var gateNumber = 0;

        foreach (var row in orderedRows)
        {
            var measurements = row.dBdt;
            if (measurements is null || measurements.Count == 0)
            {
                // Empty rows still advance the counter, so later rows keep their position in the
                // ordered input.
                gateNumber++;
                continue;
            }

            var filtered = row.Filtered;
            var std = row.Std;

            for (var gateNumberZeroBased = 0; gateNumberZeroBased < measurements.Count; gateNumberZeroBased++)
            {
                var measurement = measurements[gateNumberZeroBased];
                // Non-finite values are dropped; unlike the station builder, zeros are kept.
                if (double.IsNaN(measurement) || double.IsInfinity(measurement))
                {
                    continue;
                }

                var reason = FilteringReason.None;
                // A filter list shorter than dBdt leaves the remaining positions at None.
                if (filtered is not null && gateNumberZeroBased < filtered.Count)
                {
                    reason = filtered[gateNumberZeroBased];
                }

                // IsEnabled decides from the flags whether the point counts as enabled. The flags
                // are stored on the point either way, but the reason text is set only for disabled
                // points.
                var isDisabled = !reason.IsEnabled();

                // Lists are created lazily, so a gate position with no finite value in any row
                // never gets a key.
                if (!byGate.TryGetValue(gateNumberZeroBased, out var list))
                {
                    list = [];
                    byGate[gateNumberZeroBased] = list;
                }

                // A missing, short, NaN or infinite std entry becomes null instead of a number.
                double? stdValue = null;
                if (std is not null && gateNumberZeroBased < std.Count)
                {
                    var stdVal = std[gateNumberZeroBased];
                    if (!float.IsNaN(stdVal) && !float.IsInfinity(stdVal))
                    {
                        stdValue = stdVal;
                    }
                }

                var moment = row.TransmitterMoment;
                // A membership coordinate wins when the row id is in the map; otherwise the row's
                // own coordinate is chosen by the preference flag.
                var profileCoordinate = membershipCoordinates is not null
                    && membershipCoordinates.TryGetValue(row.RawDataId, out var membershipCoordinate)
                        ? membershipCoordinate
                        : ProfileCoordinateFor(row, preferLineProfile);

                // An unspecified or local DateTime is relabelled as UTC with the same clock
                // values, not converted, so a stored 12:00 becomes 12:00+00:00.
                var timestamp = row.UtmTime.Kind == DateTimeKind.Utc
                    ? new DateTimeOffset(row.UtmTime, TimeSpan.Zero)
                    : new DateTimeOffset(DateTime.SpecifyKind(row.UtmTime, DateTimeKind.Utc), TimeSpan.Zero);

                list.Add(new DataPoint(
                    databaseId: row.RawDataId,
                    dbdt: measurement,
                    distance: profileCoordinate,
                    gpsTimestamp: timestamp,
                    stationIndex: gateNumber,
                    isFiltered: isDisabled,
                    filterReason: isDisabled ? reason.ToString() : null,
                    filterReasonFlags: reason,
                    std: stdValue,
                    moment: moment,
                    latitude: row.GpsLatitude,
                    longitude: row.GpsLongitude,
                    projectId: row.ProjectId,
                    utmX: row.UtmX,
                    utmY: row.UtmY));
            }

            // Advanced once per row after all its values, so every point of one row shares the
            // same station index.
            gateNumber++;
        }

        return ToGateList(byGate);
    }

    /// <summary>
    /// Maps database line id → survey line number for sorting station rows.
    /// </summary>
    private async Task<Dictionary<long, int>> LoadLineNumberByIdAsync(int projectId)
    {
        // Loads all line records of the project, whether or not any rows reference them.
        var lines = await _db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId)
            .ToListAsync();
        // ToDictionary throws if two lines share a LineId.
        return lines.ToDictionary(l => l.LineId, l => l.LineNumber);
    }

    /// <summary>
    /// Turns the accumulated points into the gate list ordered by gate index.
    /// </summary>
    /// <param name="byGate">Accumulated points keyed by gate index.</param>
    /// <returns>Ordered list of <see cref="Gate"/> instances.</returns>
    private static List<Gate> ToGateList(Dictionary<int, List<DataPoint>> byGate)
    {
        // Ordered by key; each Gate gets a copied array and the key as its index. The list
        // position and the gate index can therefore differ when a position had no points. Example:
        // keys {0, 2} give two gates with indices 0 and 2.
        return byGate
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => new Gate([.. kvp.Value], kvp.Key))
            .ToList();
    }

    /// <summary>
    /// Loads generated station-stack rows for one line, optionally filtered by moment.
    /// </summary>
    private async Task<List<StationStackTable>> LoadStationStackRowsAsync(
        int projectId,
        long lineId,
        MomentFilter momentFilter)
    {
        // Rows with a null LineId never match any line.
        var query = _db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId && s.LineId.HasValue && s.LineId.Value == lineId);

        if (momentFilter.ToFilterValue() is { } filterValue)
        {
            return await query
                .Where(r => r.TransmitterMoment == filterValue)
                .ToListAsync();
        }

        return await query.ToListAsync();
    }

    /// <summary>
    /// Orders summary rows before final gate/profile coordinate construction.
    /// </summary>
    /// <param name="stationRows">Database rows.</param>
    /// <param name="lineNumberById">Line number lookup for the project.</param>
    private static List<StationStackTable> OrderStationStackRows(
        List<StationStackTable> stationRows,
        Dictionary<long, int> lineNumberById)
    {
        // The preference comes from whether any line records exist, as in the raw ordering.
        var preferLineProfile = lineNumberById.Count > 0;

        // Line number first, with missing or unknown lines last via int.MaxValue, then coordinate,
        // time and StationId as the final tie-break.
        return stationRows
            .OrderBy(r => r.LineId is long lineId && lineNumberById.TryGetValue(lineId, out var num)
                ? num
                : int.MaxValue)
            .ThenBy(r => ProfileCoordinateFor(r, preferLineProfile))
            .ThenBy(r => r.Time)
            .ThenBy(r => r.StationId)
            .ToList();
    }

    /// <summary>
    /// Expands station-stack rows into gates using the selected profile coordinate.
    /// </summary>
    /// <param name="ordered">Rows in display order.</param>
    /// <param name="preferLineProfile">
    /// When true, use line-local chainage for X coordinates.
    /// </param>
    internal static List<Gate> BuildGatesFromStationStacks(
        List<StationStackTable> ordered,
        bool preferLineProfile,
        IReadOnlyDictionary<long, double>? membershipCoordinates = null,
        long? lineIdOverride = null,
        IReadOnlyDictionary<long, int>? displayStationNumbers = null)
    {
        // Points are keyed by position within dBdt, as in the raw builder.
        var byGate = new Dictionary<int, List<DataPoint>>();
        // Counts rows, including skipped empty ones, and becomes each point's station index.
        var gateNumber = 0;

        foreach (var row in ordered)
        {
            var measurements = row.dBdt;
            if (measurements is null || measurements.Count == 0)
            {
                // Empty rows still advance the counter, so later rows keep their position.
                gateNumber++;
                continue;
            }

            var filtered = row.Filtered;
            var usedPoints = row.UsedPoints;
            var std = row.Std;

            for (var gateNumberZeroBased = 0; gateNumberZeroBased < measurements.Count; gateNumberZeroBased++)
            {
                var measurement = measurements[gateNumberZeroBased];
                // Zeros are skipped here along with NaN and infinity.
                if (double.IsNaN(measurement) || double.IsInfinity(measurement) || measurement == 0)
                {
                    continue;
                }

                // A value is shown only when its UsedPoints entry exists and is positive. A null
                // or short UsedPoints list hides every position it doesn't cover.
                if (usedPoints is null || gateNumberZeroBased >= usedPoints.Count || usedPoints[gateNumberZeroBased] <= 0)
                {
                    continue;
                }

                var reason = FilteringReason.None;
                if (filtered is not null && gateNumberZeroBased < filtered.Count)
                {
                    reason = filtered[gateNumberZeroBased];
                }

                // The generated station row is the accepted-value summary. A
                // slot can retain an estimate even when its raw observations
                // were marked unusable; surface only rows with accepted data.
                if (reason.HasFlag(FilteringReason.NoUsableRaw))
                {
                    continue;
                }

                // Whether the point counts as enabled is decided by IsEnabled on the remaining
                // flags.
                var isDisabled = !reason.IsEnabled();

                if (!byGate.TryGetValue(gateNumberZeroBased, out var list))
                {
                    list = [];
                    byGate[gateNumberZeroBased] = list;
                }

                // A missing, short or non-finite std entry leaves std null.
                double? stdValue = null;
                if (std is not null && gateNumberZeroBased < std.Count)
                {
                    var stdVal = std[gateNumberZeroBased];
                    if (!float.IsNaN(stdVal) && !float.IsInfinity(stdVal))
                    {
                        stdValue = stdVal;
                    }
                }

                var moment = row.TransmitterMoment;
                // Membership coordinates are keyed by StationId here, not by raw row id.
                var profileCoordinate = membershipCoordinates is not null
                    && membershipCoordinates.TryGetValue(row.StationId, out var membershipCoordinate)
                        ? membershipCoordinate
                        : ProfileCoordinateFor(row, preferLineProfile);

                // Non-UTC times are relabelled as UTC without shifting the clock values.
                var timestamp = row.Time.Kind == DateTimeKind.Utc
                    ? new DateTimeOffset(row.Time, TimeSpan.Zero)
                    : new DateTimeOffset(DateTime.SpecifyKind(row.Time, DateTimeKind.Utc), TimeSpan.Zero);

                // stationNumber prefers the membership display number and falls back to the row's
                // own StationNumber.
                list.Add(new DataPoint(
                    databaseId: row.StationId,
                    dbdt: measurement,
                    distance: profileCoordinate,
                    gpsTimestamp: timestamp,
                    stationIndex: gateNumber,
                    isFiltered: isDisabled,
                    filterReason: isDisabled ? reason.ToString() : null,
                    filterReasonFlags: reason,
                    std: stdValue,
                    moment: moment,
                    latitude: row.Latitude,
                    longitude: row.Longitude,
                    stationNumber: displayStationNumbers is not null
                        && displayStationNumbers.TryGetValue(row.StationId, out var displayNumber)
                            ? displayNumber
                            : row.StationNumber,
                    lineId: lineIdOverride ?? row.LineId,
                    projectId: row.ProjectId,
                    utmX: row.UtmX,
                    utmY: row.UtmY));
            }

            // One increment per row, after all its values.
            gateNumber++;
        }

        return ToGateList(byGate);
    }

    /// <summary>
    /// Loads generated station stacks for the selected project-wide moment.
    /// </summary>
    /// <param name="derivedProjectId">The derived project whose rows are being read.</param>
    /// <param name="momentFilter">Which moment to include, or <see cref="MomentFilter.Both"/> for all rows.</param>
    /// <returns>Matching station rows.</returns>
    private async Task<List<StationStackTable>> LoadStationStackRowsAsync(
        long derivedProjectId,
        MomentFilter momentFilter)
    {
        // The project-wide station overload call passes an int project id, which widens to long.
        var query = _db.Query<StationStackTable>().Where(s => s.ProjectId == derivedProjectId);
        if (momentFilter.ToFilterValue() is { } filterValue)
        {
            return await query.Where(r => r.TransmitterMoment == filterValue).ToListAsync();
        }

        return await query.ToListAsync();
    }

    /// <summary>
    /// Each step runs only when its id is given, and a step that finds nothing passes on to the
    /// next. A stale config line id or line id therefore still falls back to the line number. When
    /// several lines match one step, the first row the query returns is used.
    /// </summary>
    private async Task<LineTable?> ResolveLineAsync(
        int projectId,
        int lineNumber,
        long? lineId,
        long? configLineId)
    {
        if (configLineId is long durableLineId)
        {
            var line = await _db.Query<LineTable>()
                .FirstOrDefaultAsync(l => l.ProjectId == projectId && l.ConfigLineId == durableLineId);
            if (line is not null)
            {
                return line;
            }
        }

        if (lineId is long resolvedLineId)
        {
            var line = await _db.Query<LineTable>()
                .FirstOrDefaultAsync(l => l.ProjectId == projectId && l.LineId == resolvedLineId);
            if (line is not null)
            {
                return line;
            }
        }

        // The line number is the last resort and may return null.
        return await _db.Query<LineTable>()
            .FirstOrDefaultAsync(l => l.ProjectId == projectId && l.LineNumber == lineNumber);
    }

    private async Task<List<RawDataTable>> LoadRawDataRows(
        int projectId,
        long lineId,
        MomentFilter momentFilter)
    {
        // Matches only rows whose LineId equals the resolved line, so rows with a null LineId are
        // excluded.
        var query = _db.Query<RawDataTable>()
            .Where(r => r.ProjectId == projectId && r.LineId == lineId);

        if (momentFilter.ToFilterValue() is { } filterValue)
        {
            query = query.Where(r => r.TransmitterMoment == filterValue);
        }

        return await query.ToListAsync();
    }

    private async Task<(List<RawDataTable> Rows, Dictionary<long, double> Coordinates)>
        LoadRawDataRowsForMembershipAsync(
            int projectId,
            long configLineId,
            MomentFilter momentFilter)
    {
        // Table names come from the mapped types; the ids and the moment go in as parameters.
        var rawTable = typeof(RawDataTable).TableName();
        var membershipTable = typeof(RawDataLineMembershipTable).TableName();
        // The clause and the @moment parameter are added under the same condition, so the SQL
        // never has a placeholder without a value.
        var momentClause = momentFilter.ToFilterValue() is null
            ? string.Empty
            : " AND d.TransmitterMoment = @moment";

        using var command = _db.CreateCommand();
        // The inner join keeps only membership rows whose raw row exists in this project. ORDER BY
        // OrderIndex then RawDataId sets the order the builder sees, and the caller keeps that
        // order. The extra aliased column carries the membership's line-local coordinate alongside
        // the raw columns.
        command.CommandText =
            $"""
            SELECT d.*, m.LineProfileCoordinate AS MembershipLineProfileCoordinate
            FROM {membershipTable} AS m
            INNER JOIN {rawTable} AS d ON d.RawDataId = m.RawDataId
            WHERE m.ConfigLineId = @configLineId AND d.ProjectId = @projectId{momentClause}
            ORDER BY m.OrderIndex, m.RawDataId;
            """;
        command.Parameters.AddWithValue("@configLineId", configLineId);
        command.Parameters.AddWithValue("@projectId", projectId);
        if (momentFilter.ToFilterValue() is { } moment)
        {
            // The moment is passed as its integer value.
            command.Parameters.AddWithValue("@moment", (int)moment);
        }

        var rows = new List<RawDataTable>();
        var coordinates = new Dictionary<long, double>();
        // The reader is cast to the SQLite reader type that the row projector takes.
        await using var reader = (SQLiteDataReader)await command.ExecuteReaderAsync();
        // The ordinal is looked up once, before the loop.
        var coordinateOrdinal = reader.GetOrdinal("MembershipLineProfileCoordinate");
        while (await reader.ReadAsync())
        {
            // Projects the d.* columns into a RawDataTable; the membership coordinate is read
            // separately by ordinal.
            var row = SQLiteRowProjector.Project<RawDataTable>(reader);
            rows.Add(row);
            // Indexer assignment means a RawDataId met twice keeps its last coordinate instead of
            // throwing, while the row itself is added twice.
            coordinates[row.RawDataId] = reader.GetDouble(coordinateOrdinal);
        }

        return (rows, coordinates);
    }

    private async Task<(
        List<StationStackTable> Rows,
        Dictionary<long, double> Coordinates,
        Dictionary<long, int> DisplayStationNumbers)> LoadStationRowsForMembershipAsync(
        int projectId,
        long configLineId,
        MomentFilter momentFilter)
    {
        var stationTable = typeof(StationStackTable).TableName();
        var membershipTable = typeof(LineStationTable).TableName();
        var momentClause = momentFilter.ToFilterValue() is null
            ? string.Empty
            : " AND s.TransmitterMoment = @moment";

        using var command = _db.CreateCommand();
        // COALESCE gives stations without a membership line coordinate their global coordinate, so
        // the coordinate read below is not null. The display station number may still be null.
        command.CommandText =
            $"""
            SELECT s.*,
                   COALESCE(m.LineProfileCoordinate, s.GlobalProfileCoordinate) AS MembershipLineProfileCoordinate,
                   m.DisplayStationNumber AS MembershipDisplayStationNumber
            FROM {membershipTable} AS m
            INNER JOIN {stationTable} AS s ON s.StationId = m.StationId
            WHERE m.ConfigLineId = @configLineId AND s.ProjectId = @projectId{momentClause}
            ORDER BY m.OrderIndex, m.StationId;
            """;
        command.Parameters.AddWithValue("@configLineId", configLineId);
        command.Parameters.AddWithValue("@projectId", projectId);
        if (momentFilter.ToFilterValue() is { } moment)
        {
            command.Parameters.AddWithValue("@moment", (int)moment);
        }

        var rows = new List<StationStackTable>();
        var coordinates = new Dictionary<long, double>();
        var displayStationNumbers = new Dictionary<long, int>();
        await using var reader = (SQLiteDataReader)await command.ExecuteReaderAsync();
        var coordinateOrdinal = reader.GetOrdinal("MembershipLineProfileCoordinate");
        var displayNumberOrdinal = reader.GetOrdinal("MembershipDisplayStationNumber");
        while (await reader.ReadAsync())
        {
            var row = SQLiteRowProjector.Project<StationStackTable>(reader);
            rows.Add(row);
            coordinates[row.StationId] = reader.GetDouble(coordinateOrdinal);
            // Null display numbers stay out of the map, so the builder falls back to the row's
            // StationNumber.
            if (!reader.IsDBNull(displayNumberOrdinal))
            {
                displayStationNumbers[row.StationId] = reader.GetInt32(displayNumberOrdinal);
            }
        }

        return (rows, coordinates, displayStationNumbers);
    }

    /// <summary>
    /// Counts membership rows for the config line to tell "no membership yet" apart from
    /// "membership exists, but nothing matched the filters".
    /// </summary>
    private async Task<bool> RawMembershipExistsAsync(long configLineId)
    {
        return await _db.Query<RawDataLineMembershipTable>()
            .CountAsync(m => m.ConfigLineId == configLineId) > 0;
    }

    /// <summary>
    /// Serves the same purpose for station membership, deciding whether the per-line station layout
    /// applies.
    /// </summary>
    private async Task<bool> StationMembershipExistsAsync(long configLineId)
    {
        return await _db.Query<LineStationTable>()
            .CountAsync(m => m.ConfigLineId == configLineId) > 0;
    }

    public async Task<IReadOnlyList<long>> GetFileIdsWithManualDisableAsync(
        int projectId,
        MomentType? moment = null,
        CancellationToken cancellationToken = default)
    {
        // A non-positive project id returns empty without touching the database.
        if (projectId <= 0)
        {
            return Array.Empty<long>();
        }

        var query = _db.Query<RawDataTable>().Where(r => r.ProjectId == projectId);
        if (moment is { } filterMoment)
        {
            // The moment here is a nullable MomentType compared directly, not a MomentFilter.
            query = query.Where(r => r.TransmitterMoment == filterMoment);
        }

        // All matching rows are loaded, and their filter lists are scanned in memory.
        var rows = await query.ToListAsync(cancellationToken);
        if (rows.Count == 0)
        {
            return Array.Empty<long>();
        }

        // A set lists a file with many flagged rows only once; the order of the returned ids is
        // whatever the set enumerates.
        var hit = new HashSet<long>();
        foreach (var row in rows)
        {
            // A row counts if any position carries either manual flag, enable or disable.
            if (!ContainsManualBits(row.Filtered))
            {
                continue;
            }

            hit.Add(row.FileId);
        }

        return hit.Count == 0 ? Array.Empty<long>() : hit.ToArray();
    }

    /// <summary>
    /// Sets one manual flag, clears the other and keeps all other bits, so at most one manual flag
    /// is on. Example: ManualEnable | X with disable true gives ManualDisable | X.
    /// </summary>
    private static FilteringReason ApplyManualFlag(FilteringReason current, bool disable)
    {
        if (!disable)
        {
            return (current | FilteringReason.ManualEnable) & ~FilteringReason.ManualDisable;
        }

        return (current | FilteringReason.ManualDisable) & ~FilteringReason.ManualEnable;
    }

    private static FilteringReason ClearManualBits(FilteringReason current)
    {
        // Removes both manual flags and leaves every other reason bit as it was.
        return current & ~(FilteringReason.ManualDisable | FilteringReason.ManualEnable);
    }

    private static bool ContainsManualBits(List<FilteringReason>? filtered)
    {
        // A null or empty list has no manual bits.
        if (filtered is null || filtered.Count == 0)
        {
            return false;
        }

        foreach (var reason in filtered)
        {
            if (reason.HasFlag(FilteringReason.ManualEnable) || reason.HasFlag(FilteringReason.ManualDisable))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pads with None until the list reaches the count; a longer list is left untouched.
    /// </summary>
    private static void EnsureFilterListCapacity(List<FilteringReason> filtered, int requiredCount)
    {
        while (filtered.Count < requiredCount)
        {
            filtered.Add(FilteringReason.None);
        }
    }

    private static List<FilteringReason> CloneFiltered(
        List<FilteringReason>? source,
        int requiredCount)
    {
        // The spread makes a copy, so changes to the clone never reach the source list. A null
        // source starts empty with room for requiredCount.
        var clone = source is null
            ? new List<FilteringReason>(requiredCount)
            : [.. source];

        EnsureFilterListCapacity(clone, requiredCount);
        return clone;
    }

    private static bool TryClearManualFlags(
        List<FilteringReason>? current,
        int gateCount,
        out List<FilteringReason> cleared)
    {
        // With zero gates nothing is cloned: the current list, or a new empty one, is handed back,
        // and false reports no change.
        if (gateCount == 0)
        {
            cleared = current ?? [];
            return false;
        }

        // Working on a padded copy keeps the caller's list unchanged. Example: [ManualDisable | X,
        // None] with gateCount 3 becomes [X, None, None] and returns true. Entries past gateCount
        // are copied but not cleared.
        var list = CloneFiltered(current, gateCount);

        var anyChanged = false;
        for (var i = 0; i < gateCount; i++)
        {
            var before = list[i];
            var after = ClearManualBits(before);
            if (after != before)
            {
                list[i] = after;
                anyChanged = true;
            }
        }

        cleared = list;
        return anyChanged;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Registers row-change callbacks for stations, raw files, lines and line
    /// memberships at the default subscription priority.
    /// </remarks>
    public IDisposable SubscribeToStackChanges(Action<DataStackChangeNotification> handler)
    {
        // Fails at once on a null handler, before any subscription is made.
        ArgumentNullException.ThrowIfNull(handler);

        // Each callback wraps the handler so that an exception from it is logged rather than
        // thrown back into the database notification path. The bool received is forwarded as
        // databaseChanged.
        Action<bool> stationCallback = dbChanged =>
        {
            try
            {
                handler(new DataStackChangeNotification(
                    rawStacksChanged: false,
                    stationStacksChanged: true,
                    linesChanged: false,
                    databaseChanged: dbChanged));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Data stack change handler threw an exception");
            }
        };

        Action<bool> rawCallback = dbChanged =>
        {
            try
            {
                handler(new DataStackChangeNotification(
                    rawStacksChanged: true,
                    stationStacksChanged: false,
                    linesChanged: false,
                    databaseChanged: dbChanged));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Data stack change handler threw an exception");
            }
        };

        // Line changes set only the lines flag.
        Action<bool> lineCallback = dbChanged =>
        {
            try
            {
                handler(new DataStackChangeNotification(
                    rawStacksChanged: false,
                    stationStacksChanged: false,
                    linesChanged: true,
                    databaseChanged: dbChanged));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Data stack change handler threw an exception");
            }
        };

        // Station membership changes are reported as station stack changes, because membership
        // decides which stations a line shows.
        Action<bool> stationMembershipCallback = dbChanged =>
        {
            try
            {
                handler(new DataStackChangeNotification(
                    rawStacksChanged: false,
                    stationStacksChanged: true,
                    linesChanged: false,
                    databaseChanged: dbChanged));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Data stack change handler threw an exception");
            }
        };

        // Raw membership changes are likewise reported as raw stack changes.
        Action<bool> rawMembershipCallback = dbChanged =>
        {
            try
            {
                handler(new DataStackChangeNotification(
                    rawStacksChanged: true,
                    stationStacksChanged: false,
                    linesChanged: false,
                    databaseChanged: dbChanged));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Data stack change handler threw an exception");
            }
        };

        // A failure partway leaves the earlier subscriptions in place; it is logged, and a
        // disposable is still returned.
        try
        {
            _db.SubscribeToChanges<StationStackTable>(Source, stationCallback, SubscriptionPriority.Default);
            _db.SubscribeToChanges<RawDataTable>(Source, rawCallback, SubscriptionPriority.Default);
            _db.SubscribeToChanges<LineTable>(Source, lineCallback, SubscriptionPriority.Default);
            _db.SubscribeToChanges<LineStationTable>(Source, stationMembershipCallback, SubscriptionPriority.Default);
            _db.SubscribeToChanges<RawDataLineMembershipTable>(Source, rawMembershipCallback, SubscriptionPriority.Default);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Unable to subscribe to data stack change notifications");
        }

        // Disposing unsubscribes the same delegate instances captured above. Each call has its own
        // try, so one failure doesn't stop the rest.
        return new DisposableAction(() =>
        {
            try
            {
                _db.UnsubscribeToChanges<StationStackTable>(Source, stationCallback);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Unable to unsubscribe from station stack changes");
            }

            try
            {
                _db.UnsubscribeToChanges<RawDataTable>(Source, rawCallback);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Unable to unsubscribe from raw stack changes");
            }

            try
            {
                _db.UnsubscribeToChanges<LineTable>(Source, lineCallback);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Unable to unsubscribe from line changes");
            }

            try
            {
                _db.UnsubscribeToChanges<LineStationTable>(Source, stationMembershipCallback);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Unable to unsubscribe from station membership changes");
            }

            try
            {
                _db.UnsubscribeToChanges<RawDataLineMembershipTable>(Source, rawMembershipCallback);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Unable to unsubscribe from raw membership changes");
            }
        });
    }
}
