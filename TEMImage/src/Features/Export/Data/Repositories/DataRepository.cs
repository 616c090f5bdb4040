/*
 * Reads one project's survey data from the database and turns it into ExportData records. A
 * CoordinateTransform built from the project's EPSG code converts stored projected positions to
 * latitude and longitude. Raw readings come out in time order, each tagged with a line number.
 * Station records are built line by line. Lines with a configured line id take their stations from
 * membership rows. Other lines take them from their own stack rows. Stations with no line come
 * last, minus any already exported. Each station group becomes one record that merges its low- and
 * high-moment rows.
 */
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Data.Repositories;

public class DataRepository(
    IDatabaseService databaseService) : IDataRepository
{
    private readonly IDatabaseService _databaseService = databaseService;

    /// <summary>
    /// Gate capacity is the length of the protocol's low- and high-moment gate open-time lists;
    /// lists of 20 and 30 entries give MaxGateCounts(20, 30).
    /// </summary>
    public async Task<MaxGateCounts> GetMaxGatesAsync(
        long projectId,
        CancellationToken ct = default)
    {
        var projectTable = await _databaseService
            .Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .FirstOrDefaultAsync(ct);

        int maxLowMomentGates = projectTable.LowMomentGateOpenTimes.Count;
        int maxHighMomentGates = projectTable.HighMomentGateOpenTimes.Count;

        return new MaxGateCounts(maxLowMomentGates, maxHighMomentGates);
    }

    public async Task<ICollection<ExportData>> GetOrderedRawDataAsync(
        long projectId,
        CancellationToken ct = default)
    {
        int epsg = await _databaseService
            .Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.EPSG)
            .FirstOrDefaultAsync(ct);

        // Built once and shared by every row, mapping the project's EPSG projection to latitude
        // and longitude.
        CoordinateTransform transformer = new(
            CoordinateTransform.EPSG(epsg),
            CoordinateTransform.LatLng);

        var lines = await _databaseService
            .Query<LineTable>()
            .Where(line => line.ProjectId == projectId)
            .ToListAsync(ct);

        // Lets each raw row resolve its line number from memory instead of issuing a query per
        // row.
        Dictionary<long, int> lineNumbersById = lines.ToDictionary(
            line => line.LineId,
            line => line.LineNumber);

        // RawDataId breaks ties between equal timestamps, so rows with the same time keep a stable
        // order between exports.
        var records = await _databaseService
            .Query<RawDataTable>()
            .Where(row => row.ProjectId == projectId)
            .OrderBy(row => row.UtmTime)
            .ThenBy(row => row.RawDataId)
            .ToListAsync(ct);

        return records
            .Select(row =>
                ToRawExportData(
                    row,
                    row.LineId.HasValue &&
                    lineNumbersById.TryGetValue(row.LineId.Value, out var lineNum)
                        ? lineNum
                        : 1,
                    transformer))
            .ToList();
    }

    public async Task<ICollection<ExportData>> GetOrderedStationDataAsync(
        long projectId,
        CancellationToken ct = default)
    {
        int epsg = await _databaseService
            .Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.EPSG)
            .FirstOrDefaultAsync(ct);

        // Ordering by LineNumber makes the output grouped by line in ascending line order.
        var lines = await _databaseService
            .Query<LineTable>()
            .Where(l => l.ProjectId == projectId)
            .OrderBy(l => l.LineNumber)
            .ToListAsync(ct);

        CoordinateTransform transformer = new(
            CoordinateTransform.EPSG(epsg),
            CoordinateTransform.LatLng);

        var records = new List<ExportData>();
        // Collects every station id emitted through a line, so the line-less pass below does not
        // export those stations a second time.
        var exportedStationIds = new HashSet<long>();

        foreach (var line in lines)
        {
            // Configured lines draw stations from the membership table and skip the per-line stack
            // query below through the continue.
            if (line.ConfigLineId is long configLineId)
            {
                var memberships = await _databaseService
                    .Query<LineStationTable>()
                    .Where(
                        membership =>
                            membership.ProjectId == projectId &&
                            membership.ConfigLineId == configLineId)
                    .ToListAsync(ct);

                var rowsById = await LoadStationRowsByIdsAsync(
                    projectId,
                    memberships.Select(membership => membership.StationId),
                    ct);

                // OrderIndex sets station order and StationId breaks ties. Memberships whose
                // station row was not loaded are dropped before rowsById is indexed, so the lookup
                // cannot miss.
                var orderedMemberships = memberships
                    .OrderBy(membership => membership.OrderIndex)
                    .ThenBy(membership => membership.StationId)
                    .Where(membership => rowsById.ContainsKey(membership.StationId))
                    .Select(membership =>
                    {
                        var row = rowsById[membership.StationId];
                        // A membership's DisplayStationNumber, when present, replaces the stack
                        // row's own StationNumber for grouping and output.
                        return new
                        {
                            Row = row,
                            StationNumber = membership.DisplayStationNumber ?? row.StationNumber
                        };
                    })
                    .ToList();

                // GroupBy keeps keys in order of first appearance, so records follow OrderIndex.
                // Rows sharing a station number, such as a low- and a high-moment stack, merge
                // into one record.
                foreach (var stationGroup in orderedMemberships.GroupBy(row => row.StationNumber))
                {
                    AddStationExportRecord(
                        records,
                        line.LineNumber,
                        stationGroup.Key,
                        stationGroup.Select(row => row.Row),
                        transformer);

                    exportedStationIds.UnionWith(
                        stationGroup.Select(row => row.Row.StationId));
                }

                continue;
            }

            // Rows are ordered by Time, so station groups appear in the order of their earliest
            // stack.
            var lineRows = await _databaseService
                .Query<StationStackTable>()
                .Where(row => row.ProjectId == projectId && row.LineId == line.LineId)
                .OrderBy(row => row.Time)
                .ToListAsync(ct);

            foreach (var stationGroup in lineRows.GroupBy(station => station.StationNumber))
            {
                AddStationExportRecord(
                    records,
                    line.LineNumber,
                    stationGroup.Key,
                    stationGroup,
                    transformer);
                exportedStationIds.UnionWith(
                    stationGroup.Select(station => station.StationId));
            }
        }

        var legacyRows = await _databaseService
            .Query<StationStackTable>()
            .Where(row => row.ProjectId == projectId && row.LineId == null)
            .OrderBy(row => row.GlobalProfileCoordinate)
            .ToListAsync(ct);

        foreach (var stationGroup in legacyRows
            .Where(row => !exportedStationIds.Contains(row.StationId))
            .GroupBy(row => row.StationNumber))
        {
            AddStationExportRecord(
                records,
                1,
                stationGroup.Key,
                stationGroup,
                transformer);
        }

        return records;
    }

    /// <summary>
    /// Latitude and longitude both come from the same UTM x/y pair. Only the low-moment block is
    /// filled, with dBdt and no Std, whatever the row's moment.
    /// </summary>
    private ExportData ToRawExportData(
        RawDataTable row,
        int lineNumber,
        CoordinateTransform transformer)
    {
        return new ExportData()
        {
            Moment = row.TransmitterMoment,
            Current = row.TxCurrent,
            TimeStamp = row.UtmTime,
            Latitude = transformer.TransformY(
                row.UtmX,
                row.UtmY),
            Longitude = transformer.TransformX(
                row.UtmX,
                row.UtmY),
            Elevation = row.UtmZ,
            LineNumber = lineNumber,
            LowMomentData = new MomentData()
            {
                Data = row.dBdt.ToArray()
            }
        };
    }

    /// <summary>
    /// The first row supplies current and moment, which relies on groups never being empty.
    /// Position, elevation and time average whichever of the low- and high-moment rows exist. For
    /// example, x values 100 and 104 give 102, and a high-moment row alone gives its own x. A group
    /// with neither moment makes Average throw ArgumentNullException.
    /// </summary>
    private void AddStationExportRecord(
        ICollection<ExportData> records,
        int lineNumber,
        int stationNumber,
        IEnumerable<StationStackTable> stationRows,
        CoordinateTransform transformer)
    {
        var rows = stationRows.ToList();
        var primaryRow = rows[0];
        // Only the first row of each moment is used; further rows of the same moment in the group
        // are ignored.
        var lowMomentRow = rows.FirstOrDefault(
            row => row.TransmitterMoment == MomentType.Low);
        var highMomentRow = rows.FirstOrDefault(
            row => row.TransmitterMoment == MomentType.High);

        records.Add(
            new ExportData()
            {
                Current = primaryRow.TxCurrent,
                Latitude = transformer.TransformY(
                    Average(lowMomentRow?.UtmX, highMomentRow?.UtmX),
                    Average(lowMomentRow?.UtmY, highMomentRow?.UtmY)),
                Longitude = transformer.TransformX(
                    Average(lowMomentRow?.UtmX, highMomentRow?.UtmX),
                    Average(lowMomentRow?.UtmY, highMomentRow?.UtmY)),
                Elevation = Average(
                    ResolvedElevation(lowMomentRow),
                    ResolvedElevation(highMomentRow)),
                LineNumber = lineNumber,
                LowMomentData = lowMomentRow == null ? null : new MomentData()
                {
                    Data = lowMomentRow.dBdt.ToArray(),
                    Std = lowMomentRow.Std.ToArray()
                },
                HighMomentData = highMomentRow == null ? null : new MomentData()
                {
                    Data = highMomentRow.dBdt.ToArray(),
                    Std = highMomentRow.Std.ToArray()
                },
                Moment = primaryRow.TransmitterMoment,
                StationId = stationNumber,
                TimeStamp = Average(
                    lowMomentRow?.Time,
                    highMomentRow?.Time)
            });
    }

    /// <summary>
    /// DigitalElevation wins over UtmZ. A missing row yields null, so Average falls back to the
    /// other moment's elevation.
    /// </summary>
    private static double? ResolvedElevation(StationStackTable? row)
    {
        return row == null ? null : row.DigitalElevation ?? row.UtmZ;
    }

    /// <summary>
    /// Distinct ids are queried in chunks of 500 to keep each Contains list bounded. If an id comes
    /// back twice, the later row overwrites the earlier one.
    /// </summary>
    private async Task<Dictionary<long, StationStackTable>> LoadStationRowsByIdsAsync(
        long projectId,
        IEnumerable<long> stationIds,
        CancellationToken ct)
    {
        var rows = new Dictionary<long, StationStackTable>();

        foreach (var batch in stationIds.Distinct().Chunk(500))
        {
            var ids = batch.ToList();
            var batchRows = await _databaseService
                .Query<StationStackTable>()
                .Where(row => row.ProjectId == projectId && ids.Contains(row.StationId))
                .ToListAsync(ct);

            foreach (var row in batchRows)
            {
                rows[row.StationId] = row;
            }
        }

        return rows;
    }

    /// <summary>
    /// Both null throws. One null returns the other value. Otherwise the mean is returned; 3 and 5
    /// give 4.
    /// </summary>
    private double Average(double? valueA, double? valueB)
    {
        return valueA == null
            ? (valueB == null
                ? throw new ArgumentNullException($"{nameof(valueA)}, {nameof(valueB)}")
                : valueB.Value)
            : valueB == null
                ? valueA.Value
                : (valueA + valueB) / 2.0 ??
                  throw new ArgumentNullException($"{nameof(valueA)}, {nameof(valueB)}");
    }

    /// <summary>
    /// The midpoint is half the signed difference added to valueA, so argument order does not
    /// matter; 10:00:00 and 10:00:04 give 10:00:02.
    /// </summary>
    private DateTime Average(DateTime? valueA, DateTime? valueB)
    {
        return valueA == null
            ? (valueB == null
                ? throw new ArgumentNullException($"{nameof(valueA)}, {nameof(valueB)}")
                : valueB.Value)
            : valueB == null
                ? valueA.Value
                : valueA.Value.AddSeconds(
                    (valueB.Value.Subtract(valueA.Value).TotalSeconds) / 2.0);
    }
}
