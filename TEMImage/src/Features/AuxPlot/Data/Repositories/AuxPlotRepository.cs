/*
 * Builds the auxiliary plot series for one project and plot section from SQLite tables:
 * transmitter current per moment, two RxTx distance variants, water depth, sensor temperature, GPS
 * speed and GPS elevation. The assembled result is cached per project and section identifier.
 * GetMetricsAsync checks the cache first; on a miss, FetchMetricsAsync picks where the rows come
 * from: a membership join by config line id, a line lookup by line number, or a coordinate window
 * for paginated sections. Each row is mapped to an X coordinate and per-metric values, which are
 * then filtered and sorted into separate series. The shared cache is emptied whenever the raw
 * data, line or membership tables change or the database closes, and Dispose removes those hooks.
 */
using System.Collections.Concurrent;
using System.Data.SQLite;
using TEMImage.Features.AuxPlot.Domain.Entities;
using TEMImage.Features.AuxPlot.Domain.Interfaces;
using TEMImage.Shared.Database.Attributes;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;
using TEMImage.Shared.Types;
using Microsoft.Extensions.Logging;

namespace TEMImage.Features.AuxPlot.Data.Repositories;

/// <summary>
/// SQLite-based implementation of aux-plot data access.
/// Fetches from RawDataTable and caches results per (ProjectId, SectionId).
/// Cache is cleared via database change notifications from the shared database service.
/// </summary>
public sealed class AuxPlotRepository : IAuxPlotRepository, IDisposable
{
    /// <summary>
    /// The same tag is passed when subscribing and unsubscribing, so Dispose can remove exactly the
    /// handlers registered in the constructor.
    /// </summary>
    private const string Source = "AuxPlot";

    private readonly IDatabaseService _db;
    /// <summary>
    /// Set only when the database service also implements IDbConnectionHandler; when it is null,
    /// database-close events are not observed and only table-change notifications clear the cache.
    /// </summary>
    private readonly IDbConnectionHandler? _connectionHandler;
    private readonly ILogger<AuxPlotRepository>? _logger;

    /// <summary>
    /// Keyed by project id and the section's Identifier string, so two PlotSection instances with
    /// equal identifiers share one entry even if their other fields differ.
    /// </summary>
    private readonly ConcurrentDictionary<(int ProjectId, string SectionId), AuxMetrics> _cache = new();

    /// <summary>
    /// Makes Dispose idempotent, so a second call skips the unsubscribe steps.
    /// </summary>
    private bool _disposed;

    public AuxPlotRepository(IDatabaseService databaseService, ILogger<AuxPlotRepository>? logger = null)
    {
        _db = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _logger = logger;

        _connectionHandler = databaseService as IDbConnectionHandler;
        if (_connectionHandler != null)
        {
            _connectionHandler.OnDatabaseClosed += OnDatabaseClosed;
        }

        // Any change to one of these three tables clears every cached entry, not just those of the
        // affected project.
        _db.SubscribeToChanges<RawDataTable>(Source, ClearCache, SubscriptionPriority.CacheInvalidation);
        _db.SubscribeToChanges<LineTable>(Source, ClearCache, SubscriptionPriority.CacheInvalidation);
        _db.SubscribeToChanges<RawDataLineMembershipTable>(Source, ClearCache, SubscriptionPriority.CacheInvalidation);
    }

    private void OnDatabaseClosed()
    {
        ClearCache();
    }

    /// <summary>
    /// Public, so callers can also force a refresh; after clearing, the next GetMetricsAsync for
    /// each key queries the database again.
    /// </summary>
    public void ClearCache()
    {
        _cache.Clear();
        _logger?.LogDebug("AuxPlot metrics cache cleared");
    }

    public async Task<AuxMetrics> GetMetricsAsync(int projectId, PlotSection? section = null, CancellationToken ct = default)
    {
        // Despite the optional default, a null section throws here.
        ArgumentNullException.ThrowIfNull(section);

        var cacheKey = (projectId, section.Identifier);

        // There is no lock between lookup and fetch, so concurrent callers for the same key may
        // both fetch; TryAdd keeps the first stored result and does not overwrite it.
        if (_cache.TryGetValue(cacheKey, out var cachedMetrics))
            return cachedMetrics;

        var metrics = await FetchMetricsAsync(projectId, section, ct);
        _cache.TryAdd(cacheKey, metrics);

        return metrics;
    }

    /// <summary>
    /// Loads the raw-data rows that belong to one configured line, together
    /// with their line profile coordinates from the membership table.
    /// </summary>
    private async Task<(List<RawDataTable> Rows, Dictionary<long, double> Coordinates)>
        LoadRawDataRowsForMembershipAsync(int projectId, long configLineId, CancellationToken ct)
    {
        // Table names come from the entity types and are interpolated into the SQL, while the line
        // id stays a bound parameter.
        var rawTableName = typeof(RawDataTable).TableName();
        var membershipTableName = typeof(RawDataLineMembershipTable).TableName();

        using var command = _db.CreateCommand();
        // Ordering by UtmTime and then RawDataId breaks time ties deterministically, matching the
        // order used by the non-membership query.
        command.CommandText =
            $@"SELECT d.*, m.LineProfileCoordinate AS MembershipLineProfileCoordinate
FROM {membershipTableName} AS m
INNER JOIN {rawTableName} AS d ON d.RawDataId = m.RawDataId
WHERE m.ConfigLineId = @configLineId
ORDER BY d.UtmTime ASC, d.RawDataId ASC;";
        command.Parameters.AddWithValue("@configLineId", configLineId);

        var rows = new List<RawDataTable>();
        var coordinates = new Dictionary<long, double>();
        await using var reader = (SQLiteDataReader)await command.ExecuteReaderAsync(ct);
        // The alias keeps the membership coordinate apart from RawDataTable's own
        // LineProfileCoordinate column, which d.* also returns.
        var coordinateOrdinal = reader.GetOrdinal("MembershipLineProfileCoordinate");
        while (await reader.ReadAsync(ct))
        {
            var row = SQLiteRowProjector.Project<RawDataTable>(reader);
            rows.Add(row);
            // Keyed by RawDataId: if one raw row appears twice for the same config line, the later
            // coordinate wins while both copies stay in the row list.
            coordinates[row.RawDataId] = reader.GetDouble(coordinateOrdinal);
        }

        return (rows, coordinates);
    }

    private async Task<AuxMetrics> FetchMetricsAsync(int projectId, PlotSection plotSection, CancellationToken ct)
    {
        long? lineId = null;
        Dictionary<long, double>? membershipCoordinates = null;
        List<RawDataTable>? rows = null;
        if (!plotSection.IsSection)
        {
            // A persisted config line id takes precedence; in that case lineId stays null and the
            // rows come only from the membership join.
            if (plotSection.ConfigLineId is { } persistedConfigLineId)
            {
                // Join through the membership table by the stable config line identity.
                (rows, membershipCoordinates) = await LoadRawDataRowsForMembershipAsync(
                    projectId, persistedConfigLineId, ct);
            }
            else
            {
                // Without a config line id, the line is found by project and line number, and the
                // first match is used.
                var linesQuery = _db.Query<LineTable>();
                var line = await linesQuery.FirstOrDefaultAsync(
                    l => l.ProjectId == projectId && l.LineNumber == plotSection.LineNumber, ct);
                lineId = line?.LineId;

                // If the matched line has no config line id, rows stays null and the rows are
                // later filtered from RawDataTable by LineId instead.
                if (line?.ConfigLineId is { } lineConfigLineId)
                {
                    (rows, membershipCoordinates) = await LoadRawDataRowsForMembershipAsync(
                        projectId, lineConfigLineId, ct);
                }

                // With no matching line, both rows and lineId stay null, so the later branch
                // returns EmptyMetrics.
                if (!lineId.HasValue)
                {
                    _logger?.LogWarning(
                        "No line {LineNumber} for project {ProjectId}; falling back to project-wide metrics",
                        plotSection.LineNumber, projectId);
                }
            }
        }

        // Only fetch Instrument from Protocol
        InstrumentType? instrument = null;
        // A failed instrument lookup is logged and swallowed, leaving instrument null and turning
        // water depth off; cancellation is caught here without logging.
        try
        {
            var protocolsQuery = _db.Query<ProtocolTable>();
            var protocol = await protocolsQuery.FirstOrDefaultAsync(p => p.ProjectId == projectId, ct);
            instrument = protocol?.InstrumentType;
        }
        catch (Exception ex)
        {
            if (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex, "Failed to read the instrument type for project {ProjectId}", projectId);
            }
        }

        // Water depth is produced only for the floatTEM instrument; any other or unknown
        // instrument yields an empty series with the flag false.
        var hasWaterDepth = instrument == InstrumentType.floatTEM;

        var distanceQuery = _db.Query<RawDataTable>();
        // This count is project-wide rather than scoped to the section or line: a single row with
        // a parsed RxTxDistance anywhere in the project enables both distance series for every
        // section.
        var hasRxTxDistance = (await distanceQuery.CountAsync(
            r => r.ProjectId == projectId && r.RxTxDistance.HasValue, ct)) > 0;

        if (rows == null)
        {
            var baseQuery = _db.Query<RawDataTable>()
                .Where(r => r.ProjectId == projectId);

            // The window is half-open. With From=0 and To=500, a row at 499.9 is included and a
            // row at exactly 500 falls to the next page.
            if (plotSection.IsSection)
            {
                // Paginated window: filter on the project-level cumulative
                // coordinate so the bounds match the visible transect rows.
                baseQuery = baseQuery.Where(r =>
                    r.GlobalProfileCoordinate >= plotSection.From &&
                    r.GlobalProfileCoordinate < plotSection.To);
            }
            else if (lineId is { } capturedLineId)
            {
                baseQuery = baseQuery.Where(r => r.LineId == capturedLineId);
            }
            else
            {
                // No explicit line requested and no section: short-circuit
                // to empty so the view renders the empty placeholder rather
                // than mixing every recorded line together.
                return EmptyMetrics();
            }

            rows = await baseQuery
                .OrderBy(r => r.UtmTime)
                .ThenBy(r => r.RawDataId)
                .ToListAsync(ct);
        }

        var txCurrentLowMoment = new List<DataPoint1D>();
        var txCurrentHighMoment = new List<DataPoint1D>();

        // Water depth from the depth sounder, shown for float-TEM projects only.
        const string waterDepthKey = "DepthSounder";

        // Electro-magnetic coil distance; the BField variant is kept separate
        // from the EM Distance series rather than selecting one source for both.
        const string coilDistanceKey = "CoilDistance";
        const string coilDistanceBFieldKey = "CoilDistanceBField";

        var hasLineScope = !plotSection.IsSection;
        var metricSeries = new List<(
            double X,
            int RawTemperature,
            double EmDistance,
            double EmDistanceBField,
            double WaterDepth,
            double GpsSpeed,
            double GpsAltitude,
            DateTimeOffset? Time)>();
        foreach (var r in rows)
        {
            double? profileCoordinate;
            if (membershipCoordinates != null)
            {
                // In membership mode, rows that have no membership coordinate are skipped
                // entirely.
                if (!membershipCoordinates.TryGetValue(r.RawDataId, out var membershipCoordinate))
                    continue;
                profileCoordinate = membershipCoordinate;
            }
            else
            {
                // In line scope the per-line coordinate is preferred, falling back to the global
                // one; sections use only the global coordinate, so X matches the window filter
                // applied above.
                profileCoordinate = hasLineScope
                    ? (r.LineProfileCoordinate ?? r.GlobalProfileCoordinate)
                    : r.GlobalProfileCoordinate;
            }
            // Rows whose X is null, NaN or infinite are dropped from every series, not only from
            // the current series.
            if (profileCoordinate is null || !double.IsFinite(profileCoordinate.Value))
                continue;
            var xValue = profileCoordinate.Value;
            // A default UtmTime is treated as missing; otherwise the kind is forced to Utc without
            // any conversion, so the stored value is read as UTC.
            DateTimeOffset? timestamp = r.UtmTime == default
                ? null
                : new DateTimeOffset(DateTime.SpecifyKind(r.UtmTime, DateTimeKind.Utc));
            var point = new DataPoint1D(
                X: xValue,
                Y: r.TxCurrent,
                GpsTimestamp: timestamp);

            // Moments other than Low or High join neither current series, but those rows still
            // feed the other metrics.
            switch (r.TransmitterMoment)
            {
                case MomentType.Low:
                    txCurrentLowMoment.Add(point);
                    break;
                case MomentType.High:
                    txCurrentHighMoment.Add(point);
                    break;
            }

            // RxTx Distance: prefer the dedicated parsed column, then
            // fall back to the device-data buckets.
            var emDistance = r.RxTxDistance ?? double.NaN;
            // Fallback order: the parsed column first, then "CoilDistance" from device 1, then
            // from device 2.
            if (!double.IsFinite(emDistance) &&
                !r.AuxiliaryDevice1Data.TryGetValue(coilDistanceKey, out emDistance) &&
                !r.AuxiliaryDevice2Data.TryGetValue(coilDistanceKey, out emDistance))
            {
                // A failed TryGetValue leaves 0 in the out variable, so NaN is restored
                // explicitly; without this, missing distances would plot as zero.
                emDistance = double.NaN;
            }

            // The B-field variant has no dedicated column and is read only from the device
            // buckets, device 1 before device 2.
            if (!r.AuxiliaryDevice1Data.TryGetValue(coilDistanceBFieldKey, out var emDistanceBField) &&
                !r.AuxiliaryDevice2Data.TryGetValue(coilDistanceBFieldKey, out emDistanceBField))
            {
                emDistanceBField = double.NaN;
            }

            if (!r.AuxiliaryDevice1Data.TryGetValue(waterDepthKey, out var depth) &&
                !r.AuxiliaryDevice2Data.TryGetValue(waterDepthKey, out depth))
            {
                depth = double.NaN;
            }

            metricSeries.Add((
                X: xValue,
                RawTemperature: r.Temperature,
                EmDistance: emDistance,
                EmDistanceBField: emDistanceBField,
                WaterDepth: depth,
                GpsSpeed: r.GpsSpeed,
                GpsAltitude: r.GpsAltitude,
                Time: timestamp));
        }

        // Sort by X up-front so every series fed to the view is ordered.
        txCurrentLowMoment = txCurrentLowMoment.OrderBy(p => p.X).ToList();
        // OrderBy is a stable sort, so points with equal X keep their time order from the query.
        txCurrentHighMoment = txCurrentHighMoment.OrderBy(p => p.X).ToList();

        List<DataPoint1D> waterDepth = [];
        if (hasWaterDepth)
        {
            // Only NaN is filtered here, so an infinite depth value from the device data would
            // still be plotted.
            waterDepth = metricSeries
                .Where(p => !double.IsNaN(p.WaterDepth))
                .Select(p => new DataPoint1D(p.X, p.WaterDepth, p.Time))
                .OrderBy(p => p.X)
                .ToList();
        }

        // Both EM Distance variants are only filled when the project has
        // at least one row with a parsed RxTx distance.
        List<DataPoint1D> rxTxDistance = [];
        List<DataPoint1D> rxTxDistanceBField = [];
        if (hasRxTxDistance)
        {
            // Both distance series are built only when the project-wide check passes; otherwise
            // they stay empty even if the device buckets hold values.
            rxTxDistance = metricSeries
                .Where(p => !double.IsNaN(p.EmDistance))
                .Select(p => new DataPoint1D(p.X, p.EmDistance, p.Time))
                .OrderBy(p => p.X)
                .ToList();

            rxTxDistanceBField = metricSeries
                .Where(p => !double.IsNaN(p.EmDistanceBField))
                .Select(p => new DataPoint1D(p.X, p.EmDistanceBField, p.Time))
                .OrderBy(p => p.X)
                .ToList();
        }

        // RawTemperature is an int, which converted to double is never NaN, so every row in
        // metricSeries yields a temperature point.
        var sensorTemperature = metricSeries
            .Where(p => !double.IsNaN(p.RawTemperature))
            .Select(p => new DataPoint1D(p.X, p.RawTemperature, p.Time))
            .OrderBy(p => p.X)
            .ToList();

        // The GPS series use IsFinite, which drops infinities as well as NaN.
        var gpsSpeed = metricSeries
            .Where(p => double.IsFinite(p.GpsSpeed))
            .Select(p => new DataPoint1D(p.X, p.GpsSpeed, p.Time))
            .OrderBy(p => p.X)
            .ToList();

        var gpsElevation = metricSeries
            .Where(p => double.IsFinite(p.GpsAltitude))
            .Select(p => new DataPoint1D(p.X, p.GpsAltitude, p.Time))
            .OrderBy(p => p.X)
            .ToList();

        // The availability flags report the project-level checks and are not derived from whether
        // the corresponding series ended up non-empty.
        return new AuxMetrics
        {
            TxCurrentLowMoment = txCurrentLowMoment,
            TxCurrentHighMoment = txCurrentHighMoment,
            RxTxDistance = rxTxDistance,
            RxTxDistanceBField = rxTxDistanceBField,
            WaterDepth = waterDepth,
            SensorTemperature = sensorTemperature,
            GpsSpeed = gpsSpeed,
            GpsElevation = gpsElevation,
            RxTxDistanceAvailable = hasRxTxDistance,
            WaterDepthAvailable = hasWaterDepth
        };
    }

    /// <summary>
    /// Returned when there is neither a section nor a resolved line, so the view receives empty
    /// series with both flags false.
    /// </summary>
    private static AuxMetrics EmptyMetrics()
    {
        return new AuxMetrics
        {
            TxCurrentLowMoment = Array.Empty<DataPoint1D>(),
            TxCurrentHighMoment = Array.Empty<DataPoint1D>(),
            RxTxDistance = Array.Empty<DataPoint1D>(),
            RxTxDistanceBField = Array.Empty<DataPoint1D>(),
            WaterDepth = Array.Empty<DataPoint1D>(),
            SensorTemperature = Array.Empty<DataPoint1D>(),
            GpsSpeed = Array.Empty<DataPoint1D>(),
            GpsElevation = Array.Empty<DataPoint1D>(),
            RxTxDistanceAvailable = false,
            WaterDepthAvailable = false
        };
    }

    /// <summary>
    /// Removes the close handler and the three change subscriptions; the cache contents themselves
    /// are left in place.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        if (_connectionHandler != null)
        {
            _connectionHandler.OnDatabaseClosed -= OnDatabaseClosed;
        }

        _db.UnsubscribeToChanges<RawDataTable>(Source, ClearCache);
        _db.UnsubscribeToChanges<LineTable>(Source, ClearCache);
        _db.UnsubscribeToChanges<RawDataLineMembershipTable>(Source, ClearCache);
    }
}
