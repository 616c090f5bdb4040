/*
 * Reads raw and station-stack rows for boolean filtering and writes their filter reasons back to
 * the database. Project-level queries (project id, processing settings, legacy-import check,
 * target currents) come first. Read methods either build full filter points for a file or project,
 * or build slim id-plus-reason points for given ids. Writes send a point's reasons to the
 * station-stack or raw table depending on its IsStation flag. Lookup methods then connect raw ids
 * to the stations that use them and to their files.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.BooleanFiltering.Data.Repositories;

public sealed class BooleanFilteringRepository : IBooleanFilteringRepository
{
    /// <summary>
    /// Every query and transaction goes through this service.
    /// </summary>
    private readonly IDatabaseService _db;
    private readonly ILogger<BooleanFilteringRepository>? _logger;

    /// <summary>
    /// Used by both SetFilterReason overloads when the caller passes a null or empty source.
    /// </summary>
    private const string DefaultSource = BooleanFilteringDatabaseSource.SourceName;

    public BooleanFilteringRepository(IDatabaseService db, ILogger<BooleanFilteringRepository>? logger = null)
    {
        _db = db;
        _logger = logger;
    }

    // --- Project/file queries ---

    public async Task<long> GetProjectId(long fileId, CancellationToken ct = default)
    {
        // If no file has this id, FirstOrDefaultAsync yields the default for long, so the caller
        // gets 0 and no exception.
        var projectId = await _db.Query<STBFileTable>()
            .Where(r => r.FileId == fileId)
            .Select(file => file.ProjectId) // File entity not needed, Not using GetRawData since we want the id only
            .FirstOrDefaultAsync(ct);
        return projectId;
    }

    public async Task<ProcessingSettings?> GetProcessingSettingsAsync(long projectId, CancellationToken ct = default)
    {
        // The project row holds the settings as serialized text, which
        // ProcessingSettingsSerializer turns into the settings object.
        var json = await _db.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.ProcessingSettings)
            .FirstOrDefaultAsync(ct);
        return ProcessingSettingsSerializer.Deserialize(json);
    }

    public async Task<bool> IsLegacyImportProjectAsync(long projectId, CancellationToken ct = default)
    {
        // A project counts as a legacy import when it owns a file named exactly "legacy-import".
        var legacyFile = await _db.Query<STBFileTable>()
            .Where(f => f.ProjectId == projectId && f.FileName == "legacy-import")
            .FirstOrDefaultAsync(ct);

        return legacyFile is not null;
    }
    public async Task<List<double>> GetTargetCurrentsAsync(long projectId, CancellationToken ct = default)
    {
        // Takes the target currents of the first protocol row found for the project.
        var targetCurrents = await _db.Query<ProtocolTable>()
            .Where(r => r.ProjectId == projectId)
            .Select(proto => proto.TargetCurrents)
            .FirstOrDefaultAsync(ct);
        return targetCurrents;
    }

    // --- Raw/Station queries ---

    public async Task<List<SavableRawFilterPoint>> GetRawAsync(long fileId, CancellationToken ct = default)
    {
        // Loads every raw row of the file and maps each one to a full filter point, carrying its
        // current Filtered reasons so they can be edited and saved back.
        var rawData = await _db.Query<RawDataTable>()
            .Where(r => r.FileId == fileId)
            .ToListAsync(ct);

        return rawData.Select(static data => new SavableRawFilterPoint()
        {
            Channel = data.ReceiverChannel,
            Moment = data.TransmitterMoment,
            DataId = data.RawDataId,
            DBdt = data.dBdt,
            Std = data.Std,
            TxCurrent = data.TxCurrent,
            FilterReason = data.Filtered!
        }).ToList();
    }

    public async Task<List<SavableStationFilterPoint>> GetStationAsync(long projectId, CancellationToken ct = default)
    {
        // Unlike GetRawAsync this is scoped to the whole project, and the project must have a
        // protocol or an InvalidOperationException is thrown.
        var rawRows = await _db.Query<StationStackTable>()
            .Where(r => r.ProjectId == projectId)
            .ToListAsync(ct);

        var protocol = await _db.Query<ProtocolTable>()
            .Where(r => r.ProjectId == projectId)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Project does not have a protocol");

        // Due to how interop works between python/c# doing them in this method means only one
        // call needs to be made to get all the needed land data.
        var lmCenterTime = protocol.LowMomentGateOpenTimes
           .Zip(protocol.LowMomentGateCloseTimes, (o, c) => o + (c - o) / 2)
           .ToList();
        // Each gate's centre is the midpoint of its open and close times, e.g. open 10 and close
        // 30 give 10 + 20 / 2 = 20. Zip stops at the shorter list, so an extra open or close time
        // is dropped.
        var hmCenterTime = protocol.HighMomentGateOpenTimes
           .Zip(protocol.HighMomentGateCloseTimes, (o, c) => o + (c - o) / 2)
           .ToList();

        // Moment 0 takes the low-moment centre times and any other moment takes the high-moment
        // ones. All points of one moment share the same list instance.
        return rawRows.Select(data => new SavableStationFilterPoint()
        {
            Channel = data.ReceiverChannel,
            Moment = data.TransmitterMoment,
            DataId = data.StationId,
            DBdt = data.dBdt,
            Std = data.Std,
            Times = data.TransmitterMoment == 0 ? lmCenterTime : hmCenterTime,
            TxCurrent = data.TxCurrent,
            UsedPoints = data.UsedPoints,
            FilterReason = data.Filtered!
        }).ToList();
    }   

    public async Task<List<SavableFilterPoint>> GetStationPointsAsync(
        IReadOnlyList<long> stationIds,
        CancellationToken ct = default)
    {
        // Yields only id, station flag and current reasons, which is all SetFilterReason needs.
        // Ids with no matching row are just missing from the result.
        var rows = await _db.Query<StationStackTable>()
            .Where(r => stationIds.Contains(r.StationId))
            .ToListAsync(ct);

        return rows.Select(static data => new SavableFilterPoint()
        {
            DataId = data.StationId,
            IsStation = true,
            FilterReason = data.Filtered!
        }).ToList();
    }

    public async Task<List<SavableFilterPoint>> GetRawPointsAsync(
        IReadOnlyList<long> rawIds,
        CancellationToken ct = default)
    {
        // Raw counterpart of GetStationPointsAsync, with IsStation set to false.
        var rows = await _db.Query<RawDataTable>()
            .Where(r => rawIds.Contains(r.RawDataId))
            .ToListAsync(ct);

        return rows.Select(static data => new SavableFilterPoint()
        {
            DataId = data.RawDataId,
            IsStation = false,
            FilterReason = data.Filtered!
        }).ToList();
    }

    // --- Filter flag writes ---

    public async Task SetFilterReason(ISavableFilterPoint dataPoint, string? source = null, CancellationToken ct = default)
    {
        // Only the Filtered column of the single matching row is updated, in the station-stack
        // table or the raw table depending on IsStation.
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;
        await _db.InTransactionAsync(source, async db =>
        {
            if (dataPoint.IsStation)
                await db.UpdateAsync<StationStackTable>(
                    data => data.StationId == dataPoint.DataId,
                    new { Filtered = dataPoint.FilterReason }, ct);
            else
                await db.UpdateAsync<RawDataTable>(
                    data => data.RawDataId == dataPoint.DataId,
                    new { Filtered = dataPoint.FilterReason }, ct);
        }, ct);
    }

    public async Task SetFilterReason(
        IEnumerable<ISavableFilterPoint> dataPoints, string? source = null, CancellationToken ct = default)
    {
        // The sequence is enumerated once, inside the transaction, and split into [id, reasons]
        // rows so each table gets one keyed bulk update.
        source = string.IsNullOrEmpty(source) ? DefaultSource : source;

        await _db.InTransactionAsync(source, async db =>
        {
            // Separate into raw and station
            var rawUpdates = new List<object[]>();
            var stationUpdates = new List<object[]>();

            foreach (var dataPoint in dataPoints)
            {
                // The column order here must match the key column followed by valueColumns in the
                // calls below.
                object[] row = [dataPoint.DataId, dataPoint.FilterReason];
                if (dataPoint.IsStation)
                    stationUpdates.Add(row);
                else
                    rawUpdates.Add(row);
            }

            // An empty group is skipped so no bulk update runs with zero rows, and both updates
            // share the one transaction.
            if (rawUpdates.Count > 0)
            {
                await db.UpdateManyByKeyAsync<RawDataTable>(
                    keyColumn: nameof(RawDataTable.RawDataId),
                    valueColumns: [nameof(RawDataTable.Filtered)],
                    rows: rawUpdates, ct);
            }

            if (stationUpdates.Count > 0)
            {
                await db.UpdateManyByKeyAsync<StationStackTable>(
                    keyColumn: nameof(StationStackTable.StationId),
                    valueColumns: [nameof(StationStackTable.Filtered)],
                    rows: stationUpdates, ct);
            }
        }, ct);
    }

    public async Task<IReadOnlyList<long>> GetStationsAffectedAsync(
        IReadOnlyList<long> affectedRawIds, CancellationToken ct = default)
    {
        // Matches station stacks whose UsedRawIds list contains at least one of the given raw ids,
        // i.e. stations whose values were built from those raw stacks.
        var rows = await _db.Query<StationStackTable>()
            .Where(r => affectedRawIds.Any(v => r.UsedRawIds.Contains(v)))
            .ToListAsync(ct);

        return rows.Select(static data => data.StationId).ToList();
    }

    public async Task<IReadOnlyList<long>> GetRawIdsWithoutStationAsync(
    IReadOnlyList<long> rawIds,
    CancellationToken ct = default)
    {
        // Empty input returns at once without querying.
        if (rawIds.Count == 0)
            return [];

        var rowsContainingRaw = await _db.Query<StationStackTable>()
            .Where(r => rawIds.Any(v => r.UsedRawIds.Contains(v)))
            .ToListAsync(ct);

        // Collects every raw id used by the matched stations, including ids not in the input,
        // since only membership is checked.
        var referenced = new HashSet<long>(
            rowsContainingRaw.SelectMany(static row => row.UsedRawIds));

        // Keep original ordering and distinctness
        return rawIds.Where(id => !referenced.Contains(id))
                     .Distinct()
                     .ToList();
    }

    // FileIds for list of raw ids
    public async Task<IReadOnlyList<long>> GetFileIdsForRawAsync(
    IReadOnlyList<long> rawIds,
    CancellationToken ct = default)
    {
        // Several raw ids from one file give that file id only once.
        var files = await _db.Query<RawDataTable>()
            .Where(r => rawIds.Any(v => v == r.RawDataId))
            .Select(raw => raw.FileId)
            .Distinct()
            .ToListAsync(ct);

        return files;
    }

}
